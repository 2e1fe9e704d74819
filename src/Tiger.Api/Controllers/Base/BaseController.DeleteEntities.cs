/*
 * Exposes deletion over HTTP POST: both actions pass the request's data entity and IsAsync flag to
 * Biz.Base.DeleteAsync and wrap the result in a response built from the same ApiAction. Failures
 * are folded into that response rather than surfacing as an error status.
 */
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Tiger.Api.iBiz;
using Rhea.Common;
using System;
using System.Threading.Tasks;
using Tiger.IBusiness;

namespace Tiger.Api.Controllers.Base
{
    /// <summary>
    /// 特别说明：
    /// 1、接口访问只接收Json数据格式，
    /// 2、Post提交参数时， Header 参数 Content-Type : application/json
    /// 3、带双星号 ** 的参数为必传参数
    /// 注意：建议提交的数据和返回值统一使用json格式
    /// 模型MODEL定义的都是返回的字段格式
    /// 以 interface_ 开头的方法是有关接口的方法
    /// </summary>
    public partial class BaseController : ControllerBase
    {
        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> Delete_Arr(ApiAction action)
        {
            ApiAction response;
            try
            {
                // The awaited delete result goes to action.GetResponse, so the reply carries the
                // context of the incoming ApiAction.
                response = action.GetResponse(await Biz.Base.DeleteAsync(action.GetDataEntity(), action.IsAsync));
            }
            catch (Exception ex)
            {
                // An exception becomes a response via CatchExceptionWithLog instead of propagating
                // out of the action.
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }

            // Ok is returned on both paths, so callers must read the ApiAction body to tell
            // success from failure.
            return Ok(response);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> Delete_Entities(ApiAction action)
        {
            ApiAction response;
            try
            {
                // Same body as Delete_Arr; the two actions differ only by method name.
                response = action.GetResponse(await Biz.Base.DeleteAsync(action.GetDataEntity(), action.IsAsync));
            }
            catch (Exception ex)
            {
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }

            // Returns 200 even when the catch branch ran.
            return Ok(response);
        }
    }
}
