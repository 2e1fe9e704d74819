/*
 * Handles a POST request that asks whether an entity exists, running a plain check or an
 * auth-option-aware check, and returns the result with HTTP 200 even when an exception occurs.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Rhea;
using Rhea.Common;
using Tiger.Api.iBiz;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Api.Controllers.Base
{
    /// <summary>
    /// 基础控制器类
    /// </summary>
    public partial class BaseController : ControllerBase
    {
        /// <summary>
        /// 判断实体是否存在（异步版本）
        /// </summary>
        /// <param name="action">操作请求对象</param>
        /// <returns>响应结果</returns>
        [HttpPost]
        public async Task<IActionResult> IsExist(ApiAction action)
        {
            ApiAction response;
            try
            {
                // When Options is null, the parser is given null rather than a string.
                var authOption = TryDeserializeJson<AuthOption>(action.Options?.ToString());
                // A missing or empty auth option selects the check that takes no AuthOption.
                if (authOption.IsNullOrEmpty())
                {
                    response = action.GetResponse(
                        await Biz.Base.IsExistAsync(action.NewDataEntity(), action.GetDataEntity(), action.IsAsync)
                        );
                }
                else
                {
                    response = action.GetResponse(
                        await Biz.Base.IsExistByAuthAsync(action.NewDataEntity(), action.GetDataEntity(), authOption, action.IsAsync)
                        );
                }
            }
            catch (Exception exc)
            {
                // The exception goes into a new response through CatchExceptionWithLog and is not
                // rethrown.
                response = action.GetResponse().CatchExceptionWithLog(exc);
            }

            return this.Ok(response);
        }
    }
}
