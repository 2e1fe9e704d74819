/*
 * Runs a generic query request: it reads optional auth settings from the request's Options, calls
 * the base query with or without them, and wraps the outcome, or any caught exception, in an
 * ApiAction.
 */
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Rhea.Common;
using System.Text.Json.Serialization;
using Tiger.Api.iBiz;
using Tiger.IBusiness;
using Tiger.IBusiness.MES;
using Tiger.Model;

namespace Tiger.Api.Controllers.Base
{
    /// <summary>
    /// Api基类
    /// </summary>
    public partial class BaseController : ControllerBase
    {


        /// <summary>
        /// 增删改查具体业务
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public virtual async Task<IActionResult> DbBaseHandel(ApiActionExt action)
        {
            ApiAction result;

            try
            {
                // Options is stringified with a null check first, so a missing Options passes null
                // to the deserializer.
                AuthOption option = TryDeserializeJson<AuthOption>(action.Options?.ToString());

                //无鉴权
                if (option.IsNullOrEmpty())
                {
                    result = action.ToApiAction().GetResponse(await Biz.Base.QueryAsync(action.NewDataEntity(), action.GetDataEntity(), action.IsAsync,action.NeedInclude));
                }
                //有鉴权
                else
                {
                    // Same query as the branch above, but the parsed option is passed to
                    // QueryByAuthAsync.
                    result = action.ToApiAction().GetResponse(await Biz.Base.QueryByAuthAsync(action.NewDataEntity(), action.GetDataEntity(),option,action.IsAsync, action.NeedInclude));
                }

            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into the response body instead of propagating.
                result = action.ToApiAction().GetResponse().CatchExceptionWithLog(ex);
            }
            // Success and failure both return HTTP 200, so callers must inspect the ApiAction, not
            // the status code.
            return Ok(result);
        }



    }
}
