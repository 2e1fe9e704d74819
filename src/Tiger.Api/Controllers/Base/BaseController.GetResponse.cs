/*
 * Passes an ApiAction's data entity to a Biz.Base add operation and wraps the result back into the
 * action's response. Any exception is handed to CatchExceptionWithLog instead. Both outcomes are
 * returned through Ok, so the client gets status 200 either way.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Rhea.Common;
using Newtonsoft.Json.Linq;
using Tiger.Api.iBiz;
using Tiger.IBusiness;

namespace Tiger.Api.Controllers.Base;

public partial class BaseController : ControllerBase
{
    public async Task<IActionResult> GetResponse(ApiAction action)
    {
        ApiAction apiResponse;
        try
        {
            // The action's IsAsync flag is forwarded to AddAsync along with the entity.
            apiResponse = action.GetResponse(await Biz.Base.AddAsync(action.GetDataEntity(), action.IsAsync));
        }
        catch (Exception ex)
        {
            apiResponse = action.GetResponse().CatchExceptionWithLog(ex);
        }
        return Ok(apiResponse);
    }

    public async Task<IActionResult> GetAddAfterDeleteResponse(ApiAction action)
    {
        ApiAction apiResponse;
        try
        {
            // Unlike GetResponse, this call passes no IsAsync flag.
            apiResponse = action.GetResponse(await Biz.Base.AddAfterDeleteAsync(action.GetDataEntity()));
        }
        catch (Exception ex)
        {
            apiResponse = action.GetResponse().CatchExceptionWithLog(ex);
        }
        return Ok(apiResponse);
    }
}
