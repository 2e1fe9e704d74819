/*
 * Reads optional auth options from the request, runs the base query with or without them, and
 * wraps the result, or any caught exception, in an ApiAction response.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Rhea.Common;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Api.Controllers.Base;

/// <summary>
///     系统默认控制层
/// </summary>
public partial class BaseController : ControllerBase
{
    /// <summary>
    ///     接口统一入口
    /// </summary>
    /// <param name="action">请求模型</param>
    /// <returns>响应模型</returns>
    public async Task<IActionResult> ApiActionAction(ApiActionExt action)
    {
        ApiAction response;
        try
        {
            // The ?. hands over null when Options is missing instead of throwing.
            var authOption = TryDeserializeJson<AuthOption>(action.Options?.ToString());
            if (authOption.IsNullOrEmpty()) // 不需要权限Option
            {
                // The no-auth branch is taken when the options parse to nothing.
                response = action.ToApiAction().GetResponse(await Tiger.Api.iBiz.Biz.Base.QueryAsync(action.GetDataEntity(), action.IsAsync, action.NeedInclude));
            }
            else // 需要权限Option
            {
                response = action.ToApiAction().GetResponse(await Tiger.Api.iBiz.Biz.Base.QueryByAuthAsync(action.GetDataEntity(), authOption, action.IsAsync, action.NeedInclude));
            }
        }
        catch (Exception ex)
        {
            // Parsing or query failures become a response here rather than escaping the action.
            response = action.ToApiAction().GetResponse().CatchExceptionWithLog(ex);
        }
        // The status is 200 on every path, so errors travel inside the response body.
        return Ok(response);
    }
}
