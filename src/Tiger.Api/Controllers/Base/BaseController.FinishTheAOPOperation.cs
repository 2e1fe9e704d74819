/*
 * Both methods save the request's data entity through Biz.Base, passing along the action's IsAsync
 * flag, and turn the result into the response carried by the same ApiAction. They differ only in
 * whether SaveAsync or SaveListAsync is called.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Rhea.Common;
using System.Dynamic;
using Tiger.IBusiness.MES;
using Tiger.Model;
using Tiger.IBusiness;
using Tiger.Api.iBiz;
using TigerApiHost;

namespace Tiger.Api.Controllers.Base
{
    /// <summary>
    /// 基础控制器。
    /// </summary>
    public partial class BaseController : ControllerBase
    {
        /// <summary>
        /// 完成一个切面操作。
        /// </summary>
        /// <param name="action">ApiAction对象。</param>
        /// <returns>ApiAction对象。</returns>
        public async Task<IActionResult> FinishTheAOPOperation(ApiAction action)
        {
            try
            {
                // The save result goes to GetResponse, and its return value replaces action.
                action = action.GetResponse(await Biz.Base.SaveAsync(action.GetDataEntity(), action.IsAsync));
            }
            catch (Exception ex)
            {
                // On any exception, GetResponse is called without a save result and the exception
                // is handed to CatchExceptionWithLog, so the error does not propagate.
                action = action.GetResponse().CatchExceptionWithLog(ex);
            }
            // Success and failure both return HTTP 200, so callers must read the action body to
            // tell them apart.
            return Ok(action);
        }

        /// <summary>
        /// 完成一个切面操作。
        /// </summary>
        /// <param name="action">ApiAction对象。</param>
        /// <returns>ApiAction对象。</returns>
        public async Task<IActionResult> FinishTheAOPOperationList(ApiAction action)
        {
            try
            {
                // Same flow as the single save, but through SaveListAsync.
                action = action.GetResponse(await Biz.Base.SaveListAsync(action.GetDataEntity(), action.IsAsync));
            }
            catch (Exception ex)
            {
                action = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(action);
        }
    }
}
