/*
 * Exposes the shared base endpoints for paged queries, saves, Excel export, file upload and batch
 * import. Each action creates a new data entity from the incoming ApiAction and hands it to an
 * asynchronous business method, mostly on Biz.Base, together with the request data and the IsAsync
 * flag. Any exception thrown by that call is converted into an ApiAction by CatchExceptionWithLog.
 * Because every action wraps its result in Ok, failures are reported in the response body rather
 * than through the HTTP status.
 */
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Rhea.Common;
using Tiger.Api.iBiz;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Api.Controllers.Base
{
    public partial class BaseController : ControllerBase
    {
        /// <summary>
        /// 基础分页列表查询
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost, Route("QueryPage")]
        public async Task<IActionResult> QueryPage(ApiAction<PageInput> action)
        {
            // The response entity is typed for PageInput and built before the try, so the paging
            // call fills it in while the request's own data entity supplies the query criteria.
            var dataEntity = action.GetResponse<PageInput>().NewDataEntity();
            ApiAction response;
            try
            {
                response = await Biz.Base.QueryPageAsync(dataEntity, action.GetDataEntity(), action.IsAsync);
            }
            catch (Exception ex)
            {
                // Errors become an ApiAction as well, so the client still receives HTTP 200 and
                // must check the body to detect failure.
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 基础保存或更新(单条数据)支持多表捆绑序列化保存(多对一关系)
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost, Route("Save")]
        public async Task<IActionResult> Save(ApiAction action)
        {
            var dataEntity = action.NewDataEntity();
            ApiAction response;
            try
            {
                // The business layer receives both the fresh entity and the submitted data entity,
                // which can bundle several related tables into one save.
                response = await Biz.Base.SaveAsync(dataEntity, action.GetDataEntity(), action.IsAsync);
            }
            catch (Exception ex)
            {
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 导出文件
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost, Route("ExportExcel")]
        public async Task<IActionResult> ExportExcel(ApiAction<ExportInput> action)
        {
            var api = action.GetResponse<ExportInput>();
            ApiAction response;
            try
            {
                // The export settings are taken directly from action.Data.
                response = await Biz.Base.ExportExcelAsync(api.NewDataEntity(), action.Data!, action.IsAsync);
            }
            catch (Exception ex)
            {
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <returns></returns>
        [HttpPost, Route("Upload")]
        [RequestSizeLimit(1_024 * 1_024 * 200)]//200M
        public async Task<IActionResult> Upload([FromForm] ApiAction<UploadInput> action)
        {
            ApiAction response;
            try
            {
                // The files are read from the raw form collection rather than from the bound
                // action. The attribute above limits the whole request to 1,024 × 1,024 × 200 =
                // 209,715,200 bytes.
                response = await Biz.Base.UploadAsync(HttpContext.Request.Form.Files, action.NewDataEntity(), action.Data, action.IsAsync);
            }
            catch (Exception ex)
            {
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 导入批次
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost, Route("ImportBatch")]
        public async Task<IActionResult> ImportBatch(ApiAction<ImportInput> action)
        {
            ApiAction response;
            try
            {
                // The importer is chosen at run time from the type name sent by the client. If the
                // resolved object is not an IImportExcel, biz is null and the call below throws,
                // and the catch block handles that exception.
                var biz = DI.Resolve(action.Data!.typeFullName) as IImportExcel;
                response = await biz.ImportBatch(action.NewDataEntity(), action.Data);
            }
            catch (Exception ex)
            {
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }
    }
}
