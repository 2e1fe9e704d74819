using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Rhea.Common;
using Tiger.Api.iBiz;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Api.Controllers.Base
{
    /// <summary>
    /// 全局控制器基类
    /// </summary>
    [Route("api/[controller]/[action]"), EnableCors("Any")]
    [ApiController]
    public partial class BaseController : ControllerBase
    {
        /// <summary>
        /// 获化数据统一格式
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [RequestHandle]
        public async Task<IActionResult> GetResponse(ApiActionExt action)
        {
            ApiAction response;
            try
            {
                var authOption = TryDeserializeJson<AuthOption>(action.Options?.ToString());

                if (authOption.IsNullOrEmpty())
                {
                    response = action.ToApiAction().GetResponse(await Biz.Base.QueryAsync(action.GetDataEntity(), action.IsAsync, action.NeedInclude));
                }
                else
                {
                    response = action.ToApiAction().GetResponse(await Biz.Base.QueryByAuthAsync(action.GetDataEntity(), authOption, action.IsAsync, action.NeedInclude));
                }
            }
            catch (Exception e)
            {
                response = action.ToApiAction().GetResponse().CatchExceptionWithLog(e);
            }

            return Ok(response);
        }
    }
}
