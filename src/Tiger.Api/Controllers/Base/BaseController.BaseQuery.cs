/*
 * Handles a query request by reading optional authorization options from the action, then running
 * either a plain or an option-restricted query through Biz.Base and turning the result into an API
 * response. Exceptions are logged into that response, so failures return inside an HTTP 200 result
 * rather than as an error status.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Rhea.Common;
using Tiger.Api.iBiz;
using Tiger.IBusiness;
using Tiger.IBusiness.MES;
using Tiger.Model;

namespace Tiger.Api.Controllers.Base
{

    public partial class BaseController : ControllerBase
    {
        public async Task<IActionResult> BaseQuery(ApiActionExt action)
        {
            ApiAction res;
            try
            {
                var option = this.TryDeserializeJson<AuthOption>(action.Options?.ToString());
                // When the options are absent or come back empty, the plain query runs; otherwise
                // the options are passed along to restrict it.
                if (option.IsNullOrEmpty())
                    res = (await Biz.Base.QueryAsync(action.GetDataEntity(), action.IsAsync, action.NeedInclude)).GetResponse(action.ToApiAction());
                else
                    res = (await Biz.Base.QueryByAuthAsync(action.GetDataEntity(), option, action.IsAsync, action.NeedInclude)).GetResponse(action.ToApiAction());
            }
            catch (Exception e)
            {
                res = action.ToApiAction().GetResponse().CatchExceptionWithLog(e);
            }
            return Ok(res);
        }
    }
}
