/*
 * Exposes HTTP endpoints for scheduled jobs: add, update, start, pause, query and remove jobs,
 * save job parameters, and run a job at once. All actions except SaveTskJob get the job service
 * from IBizContext.GetInterfaceService, which may return null. When it does, most actions reply
 * with a failed ApiAction carrying the message "任务未启用", but GetJob and GetJobs pass the null on.
 * SaveTskJob resolves ITskJob instead and awaits it. Each action builds its reply from a fresh
 * ApiAction, so exceptions raised inside the action come back as a logged error reply with HTTP
 * 200.
 */
using System;
using System.Threading.Tasks;
using Tiger.IBusiness;
using Tiger.Model;
using Rhea;
using Rhea.Common;
using Rhea.Util;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Tiger.Business;
using Microsoft.AspNetCore.Cors;
using Sundial;

namespace Tiger.Api.Controllers.TSK 
{
    /// <summary>
    /// Each action carries its own Route attribute, since ApiController requires attribute routing.
    /// A URL such as api/Tsk/AddJob maps to the method of the same name.
    /// </summary>
    [EnableCors("Any")]
    [ApiController]
    public class TskController : ControllerBase
    {
           
        /// <summary>
        /// 添加任务
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost, Route("api/[controller]/[action]")]
       
        public async Task<IActionResult> AddJob(ApiAction<TskJobParam> action)
        {
            // The reply starts from a new ApiAction rather than from the request's envelope,
            // unlike SYSController, which calls action.GetResponse.
            ApiAction response = new ApiAction();
            try
            {
                // If GetInterfaceService returns null, ?. makes the call null and ?? puts a failed
                // ApiAction in its place. Otherwise AddJob gets both the entity made by
                // NewDataEntity and the typed job parameters.
                response = response.GetResponse(DI.Resolve<IBizContext>().GetInterfaceService()?.AddJob(action.NewDataEntity(), action.Data)??new ApiAction("任务未启用",false), true);
            }
            catch (Exception ex)
            {
                // The catch also covers exceptions from NewDataEntity and from resolving
                // IBizContext, because both run inside the try.
                response = response.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 更新任务
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost, Route("api/[controller]/[action]")]
        public async Task<IActionResult> UpdateJob(ApiAction<TSK_JOB> action)
        {
            ApiAction response = new ApiAction();
            try
            {
                // Only the TSK_JOB payload is forwarded. Unlike AddJob, no entity is made from the
                // envelope.
                response = response.GetResponse(DI.Resolve<IBizContext>().GetInterfaceService()?.UpdateJob(action.Data) ?? new ApiAction("任务未启用", false), true);
            }
            catch (Exception ex)
            {
                response = response.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }
        /// <summary>
        /// 开始任务
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost, Route("api/[controller]/[action]")]
        public async Task<IActionResult> StartJob(ApiAction action)
        {
            ApiAction response = new ApiAction();
            try
            {
                // The untyped Data becomes a string through ToString and serves as the job key. A
                // missing Data passes null.
                response = response.GetResponse(DI.Resolve<IBizContext>().GetInterfaceService()?.StartJob(action.Data?.ToString()) ?? new ApiAction("任务未启用", false), true);
            }
            catch (Exception ex)
            {
                response = response.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 获取指定任务
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost, Route("api/[controller]/[action]")]
        public async Task<IActionResult> GetJob(ApiAction action)
        {
            ApiAction response = new ApiAction();

            try
            {
                // This has no ?? fallback, so when no service is available GetResponse receives
                // null instead of the "任务未启用" failure.
                response = response.GetResponse(DI.Resolve<IBizContext>().GetInterfaceService()?.GetJob(action.Data?.ToString()), true);
            }
            catch (Exception ex)
            {
                response = response.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 获取所有任务
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost, Route("api/[controller]/[action]")]
        public async Task<IActionResult> GetJobs(ApiAction action)
        {
            ApiAction response = new ApiAction();

            try
            {
                // GetJobs takes no arguments and has no fallback. As with GetJob, a missing
                // service passes null to GetResponse.
                response = response.GetResponse(DI.Resolve<IBizContext>().GetInterfaceService()?.GetJobs(), true);
            }
            catch (Exception ex)
            {
                response = response.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 暂停任务
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost, Route("api/[controller]/[action]")]
        public async Task<IActionResult> PauseJob(ApiAction action)
        {
            ApiAction response = new ApiAction();
            try
            {
                // The job key comes from Data the same way as in StartJob, and the same "not
                // enabled" failure applies when there is no service.
                response = response.GetResponse(DI.Resolve<IBizContext>().GetInterfaceService()?.PauseJob(action.Data?.ToString()) ?? new ApiAction("任务未启用", false), true);
            }
            catch (Exception ex)
            {
                response = response.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 删除任务
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost, Route("api/[controller]/[action]")]
        public async Task<IActionResult> RemoveJob(ApiAction action)
        {
            ApiAction response = new ApiAction();
            try
            {
                // This calls the service's RemoveJob. RemoveTskJob below calls a separate service
                // method with the same kind of key.
                response = response.GetResponse(DI.Resolve<IBizContext>().GetInterfaceService()?.RemoveJob(action.Data?.ToString()) ?? new ApiAction("任务未启用", false), true);
            }
            catch (Exception ex)
            {
                response = response.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }
        /// <summary>
        /// 保存任务参数
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost, Route("api/[controller]/[action]")]
        public async Task<IActionResult> SaveTskJob(ApiAction<TskParameter> action)
        {
            ApiAction response = new ApiAction();
            try
            {
                // This skips GetInterfaceService, so it runs even when the job service is missing.
                // It is the only action here that awaits its service call.
                response = response.GetResponse(await DI.Resolve<ITskJob>().SaveTskJob(action.Data), true);
            }
            catch (Exception ex)
            {
                response = response.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }
        /// <summary>
        /// 增加任务
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost, Route("api/[controller]/[action]")]
        public async Task<IActionResult> AddTskJob(ApiAction<FluentJobParam> action)
        {
            ApiAction response = new ApiAction();
            try
            {
                // FluentJobParam goes to AddTskJob together with a new entity from the envelope,
                // following the same pattern as AddJob.
                response = response.GetResponse(DI.Resolve<IBizContext>().GetInterfaceService()?.AddTskJob(action.NewDataEntity(), action.Data) ?? new ApiAction("任务未启用", false), true);
            }
            catch (Exception ex)
            {
                response = response.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }
        /// <summary>
        /// 增加即时执行任务
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost, Route("api/[controller]/[action]")]
        public async Task<IActionResult> ImmediateRun(ApiAction action)
        {
            ApiAction response = new ApiAction();
            try
            {
                // The new entity and Data's string form are both passed. A null Data yields a null
                // string argument.
                response = response.GetResponse(DI.Resolve<IBizContext>().GetInterfaceService()?.ImmediateRun(action.NewDataEntity(), action.Data?.ToString()) ?? new ApiAction("任务未启用", false), true);
            }
            catch (Exception ex)
            {
                response = response.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }
        /// <summary>
        /// 删除任务
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost, Route("api/[controller]/[action]")]
        public async Task<IActionResult> RemoveTskJob(ApiAction action)
        {
            ApiAction response = new ApiAction();
            try
            {
                // This forwards Data's string form to RemoveTskJob and falls back to the "not
                // enabled" failure when there is no service.
                response = response.GetResponse(DI.Resolve<IBizContext>().GetInterfaceService()?.RemoveTskJob(action.Data?.ToString()) ?? new ApiAction("任务未启用", false), true);
            }
            catch (Exception ex)
            {
                response = response.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }
    }
}
