/*
 * Shared controller actions that pass a request's data to a business service and always answer
 * HTTP 200, with the result or a logged exception carried in the ApiAction body. BaseAction sends
 * the data entity to the base update service; ActionImportValidate picks an import validator by
 * the type name in the request.
 */
using Microsoft.AspNetCore.Mvc;
using Rhea.Common;
using System.Threading.Tasks;
using Tiger.Api.iBiz;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Api.Controllers.Base
{
    public partial class BaseController : ControllerBase
    {
        /// <summary>
        /// 业务抽象方法,执行业务根据不同接口实现不同方法
        /// </summary>
        /// <param name="action">业务函数</param>
        /// <returns>业务结果</returns>
        public async Task<IActionResult> BaseAction(ApiAction action)
        {
            ApiAction actionResult;

            try
            {
                // The action's IsAsync flag goes to the service along with the entity, and the
                // service result is wrapped back into a response of the same action.
                actionResult = action.GetResponse(await Biz.Base.UpdateAsync(action.GetDataEntity(), action.IsAsync));
            }
            catch (System.Exception ex)
            {
                actionResult = action.GetResponse().CatchExceptionWithLog(ex);
            }

            return Ok(actionResult);
        }

        /// <summary>
        /// 导入验证通用接口
        /// </summary>
        /// <param name="action">业务函数</param>
        public async Task<IActionResult> ActionImportValidate(ApiAction<ImportValidateInput> action)
        {
            ApiAction actionResult;

            try
            {
                // If the resolved object is not an IImportExcel, the as cast yields null and the
                // call below throws, which the catch turns into an error response.
                var iImportExcel = DI.Resolve(action.Data.typeFullName) as IImportExcel;
                actionResult = action.GetResponse(await iImportExcel.ValidateTableImport(action.NewDataEntity(), action.Data));
            }
            catch (System.Exception ex)
            {
                actionResult = action.GetResponse().CatchExceptionWithLog(ex);
            }

            return Ok(actionResult);
        }
    }
}
