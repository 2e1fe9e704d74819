/*
 * Receives client heartbeat posts at System/Client/Heartbeat and forwards the posted client data,
 * together with the caller's IP, to the client monitor obtained from the resolved IMonitorBus.
 * Failures become an error reply that is still returned with Ok.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Rhea.Common;
using Rhea.Common.Web;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Tiger.IBusiness;

namespace Tiger.Api.Controllers.Base
{
    [Route("System/[controller]/[action]")]
    [EnableCors("Any")]
    [ApiController]
    public class ClientController : ControllerBase
    {
        /// <summary>
        /// 客户端心跳探测
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> Heartbeat([FromBody] ApiAction<Rhea.Common.Client> action)
        {
            ApiAction response;
            try
            {
                var clientIP = Request.HttpContext.Connection.RemoteIpAddress.ToString().Replace("::ffff:", "");
                response = action.GetResponse<ApiAction>(await DI.Resolve<IMonitorBus>().GetClientMonitor().Heartbeat(action.Data, clientIP));
            }
            catch (Exception ex)
            {
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }
    }
}
