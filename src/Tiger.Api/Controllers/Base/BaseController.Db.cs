/*
 * Exposes two generic database endpoints on the shared base controller: one adds the entities
 * carried in a request, the other counts records. The count switches to an authorization-aware
 * query when the request options yield an auth option. Both endpoints turn any exception into a
 * logged error response and still return HTTP 200, so callers must check the response envelope for
 * failure.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Rhea.Common;
using Tiger.Api.iBiz;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Api.Controllers.Base
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public partial class BaseController : ControllerBase
    {
        /// <summary>
        /// 接收通用的Api请求
        /// </summary>
        /// <param name="action">公共Api参数</param>
        /// <returns></returns>
        public async Task<IActionResult> DbAdd(ApiAction action)
        {
            ApiAction result;
            try
            {
                // The request's data entities go to the business layer's list add, with the
                // request's IsAsync flag passed through.
                result = action.GetResponse(await Biz.Base.AddListAsync(action.GetDataEntity(), action.IsAsync));
            }
            catch (Exception ex)
            {
                result = action.GetResponse().CatchExceptionWithLog(ex);
            }

            return Ok(result);
        }

        /// <summary>
        ///     获取总数
        /// </summary>
        /// <param name="action">公共Api参数</param>
        /// <returns></returns>
        public async Task<IActionResult> DbCount(ApiAction action)
        {
            ApiAction result;
            try
            {
                // The options object is turned back into text and parsed as an auth option.
                var authOption = TryDeserializeJson<AuthOption>(action.Options?.ToString());
                // An empty auth option selects the plain count, and a present one selects the
                // auth-filtered count.
                if (authOption.IsNullOrEmpty())
                    result = action.GetResponse(await Biz.Base.CountAsync(action.NewDataEntity(), action.GetDataEntity(),
                        action.IsAsync));
                else
                    result = action.GetResponse(await Biz.Base.CountByAuthAsync(action.NewDataEntity(), action.GetDataEntity(),
                        authOption, action.IsAsync));
            }
            catch (Exception ex)
            {
                result = action.GetResponse().CatchExceptionWithLog(ex);
            }

            return Ok(result);
        }
    }
}
