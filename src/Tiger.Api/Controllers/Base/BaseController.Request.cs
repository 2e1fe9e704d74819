/*
 * Runs a paged query for the action's data entity, scoped by an auth option when the action's
 * options carry one, and wraps the result in the action's response.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Tiger.Api.iBiz;
using Rhea.Common;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Api.Controllers.Base
{
    public partial class BaseController : ControllerBase
    {
        public async Task<IActionResult> RequestAsync(ApiActionExt action)
        {
            dynamic result;
            try
            {
                // The parsed options pick the query: empty means an unscoped page, anything else
                // limits the page by that auth option.
                var authOption = TryDeserializeJson<AuthOption>(action.Options?.ToString());
                if (authOption.IsNullOrEmpty())
                {
                    result = action.ToApiAction().GetResponse(await Biz.Base.QueryPageAsync(action.GetDataEntity(), action.IsAsync, action.NeedInclude));
                }
                else
                {
                    result = action.ToApiAction().GetResponse(await Biz.Base.QueryByAuthPageAsync(action.GetDataEntity(), authOption, action.IsAsync, action.NeedInclude));
                }
            }
            catch (Exception e)
            {
                // Errors are logged and put into the same response shape, so the caller still gets
                // HTTP 200 with the failure in the body.
                result = action.ToApiAction().GetResponse().CatchExceptionWithLog(e);
            }
            return Ok(result);
        }
    }
}
