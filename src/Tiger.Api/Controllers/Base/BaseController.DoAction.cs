/*
 * Each action converts the incoming ApiActionExt to an ApiAction, sends its data entity with the
 * IsAsync and NeedInclude flags to a query method on the iBiz field's Biz.Base service, and wraps
 * the result in the ApiAction's response. The actions differ only in that call: the first also
 * passes a newly created entity, the second does not, and the third adds token validation.
 */
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Rhea.Common;
using System;
using System.Threading.Tasks;
using Tiger.IBusiness;
using Tiger.Model;
using static Rhea.Common.ApiAction;

namespace Tiger.Api.Controllers.Base
{
    /// <summary>
    /// WebApi
    /// </summary>
    public partial class BaseController : ControllerBase
    {
        /// <summary>
        /// 处理请求模型
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public async virtual Task<IActionResult> DoAction(ApiActionExt action)
        {
            ApiAction result;
            try
            {
                result = action.ToApiAction().GetResponse(await iBiz.Biz.Base.QuerySqlAsync(action.NewDataEntity(), action.GetDataEntity(), action.IsAsync, action.NeedInclude)); //业务操作结果
            }
            catch (Exception ex)
            {
                // GetResponse() with no data builds a response that CatchExceptionWithLog fills
                // with the logged error, so a failure still reaches the client as a normal body.
                result = action.ToApiAction().GetResponse().CatchExceptionWithLog(ex); //异常处理
            }

            // Success and failure both return HTTP 200, so clients must read the ApiAction body to
            // tell them apart.
            return Ok(result);
        }

        /// <summary>
        /// 处理请求模型 不新建实体
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public async virtual Task<IActionResult> DoActionWithoutNewEntity(ApiActionExt action)
        {
            ApiAction result;
            try
            {
                result = action.ToApiAction().GetResponse(await iBiz.Biz.Base.QuerySqlAsync(action.GetDataEntity(), action.IsAsync, action.NeedInclude)); //业务操作结果
            }
            catch (Exception ex)
            {
                result = action.ToApiAction().GetResponse().CatchExceptionWithLog(ex); //异常处理
            }

            return Ok(result);
        }

        /// <summary>
        /// 处理请求模型 带数据验证
        /// </summary>
        /// <param name="action"></param>
        /// <param name="authOption"></param>
        /// <returns></returns>
        public async virtual Task<IActionResult> DoActionWithValidation(ApiActionExt action, [FromQuery] AuthOption authOption) // 处理对数据库的操作结果
        {
            ApiAction result;
            try
            {
                // authOption is bound from the query string and drives the token check that the
                // other two actions skip.
                result = action.ToApiAction().GetResponse(await iBiz.Biz.Base.QuerySqlWithTokenValidationAsync(action.GetDataEntity(), authOption, action.IsAsync, action.NeedInclude)); //业务操作结果
            }
            catch (Exception ex)
            {
                result = action.ToApiAction().GetResponse().CatchExceptionWithLog(ex); //异常处理
            }
            return Ok(result);
        }
    }
}
