/*
 * Exposes system-administration HTTP endpoints for menus, organization and group trees, roles,
 * group membership and system parameters. Every action resolves ISystem from the DI container on
 * each request and passes its query or body values through unchanged, so the controller keeps no
 * state and needs no call order. The query actions return the service result wrapped in Ok as it
 * is. The two group-assignment actions unpack SpecificEntity's Extend fields, build the reply with
 * GetResponse, and turn exceptions into a logged error reply. SpecificEntity is a loose request
 * body whose fields mean different things in different actions.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Tiger.IBusiness;
using Tiger.Model;
using Rhea.Core;
using Rhea.Common;
using Rhea;
using Microsoft.AspNetCore.Cors;

namespace Tiger.Api.Controllers.SYS
{
    /// <summary>
    /// The route template uses the method name as it stands, so a call such as GET
    /// api/SYS/getMenuList?userId=..&amp;rootCode=.. reaches getMenuList. ApiController makes
    /// complex parameters bind from the body and rejects invalid models with 400 before the action
    /// runs.
    /// </summary>
    [Route("api/[controller]/[action]")]
    [EnableCors("Any")]
    [ApiController]
    public class SYSController :  ControllerBase
    {
        /// <summary>
        /// 获得系统菜单
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="rootCode"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IActionResult> getMenuList(string userId, string rootCode)
        {
            // Both values come from the query string. A value the client leaves out arrives as
            // null and is passed to the service as null.
            return Ok(await DI.Resolve<ISystem>().getMenuList(userId, rootCode));
        }


        /// <summary>
        /// 获取菜单数据
        /// </summary>
        /// <param name="menuName"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IActionResult> getMenuListAll(string menuName, string status)
        {
            // Both filters go to the service unchecked, so an empty or missing name or status is
            // left for getMenuListAll to handle.
            return Ok(await DI.Resolve<ISystem>().getMenuListAll(menuName, status));
        }
        /// <summary>
        /// 保存菜单数据
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> SaveMenuAsync([FromBody] ApiAction<SaveMenuParams> action)
        {
            // The whole ApiAction envelope is passed on, not just its Data, together with a
            // literal true whose meaning belongs to ISystem.SaveMenu.
            return Ok(await DI.Resolve<ISystem>().SaveMenu(action, true));
        }
        /// <summary>
        /// 获取组织架构数据
        /// </summary>
        /// <param name="deptName"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IActionResult> getOrgTreeList(string deptName, string status)
        {
            // Like getMenuListAll, this forwards the name filter and status straight to the
            // service.
            return Ok(await DI.Resolve<ISystem>().getOrgTreeList(deptName, status));
        }

        /// <summary>
        /// 获取班组数据
        /// </summary>
        /// <param name="deptName"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IActionResult> getProdTreeList(string deptName)
        {
            // Only the name filter goes to getProdTreeList. This call takes no status argument.
            return Ok(await DI.Resolve<ISystem>().getProdTreeList(deptName));
        }
        /// <summary>
        /// 保存角色数据
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> SaveRoleAsync([FromBody] ApiAction<SaveRoleStrictlyParams> action)
        {
            // Unlike its neighbours, this passes SaveRole's return value to Ok without await. The
            // method has no await, so it runs synchronously.
            return Ok(DI.Resolve<ISystem>().SaveRole(action));
        }
        /// <summary>
        /// 设置角色到班组
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> SetRoleToGroupAsync([FromBody] ApiAction<SpecificEntity> action)
        {
            // Assigned in both branches below, so it always holds a value before Ok.
            ApiAction response;
            try
            {


                // The null-conditional reads pass nulls to the service when the body has no Data,
                // rather than throwing here. The reply is built from the incoming action's
                // envelope.
                response = action.GetResponse(await DI.Resolve<ISystem>().SetRoleToGroupAsync(action.Data?.Extend1, action.Data?.Extend2), true);

            }
            catch (Exception ex)
            {
                // An exception from resolving or calling the service becomes a logged error reply.
                // The client still gets HTTP 200 with the failure inside the envelope.
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }

            return Ok(response);
        }

        /// <summary>
        /// 获取系统参数
        /// </summary>
        /// <param name="group"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IActionResult> getSysParam(string group, string code)
        {
            return Ok(await DI.Resolve<ISystem>().getSysParam(group, code));
        }
        /// <summary>
        /// 班组中添加用户
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> SetSysUserToGroup([FromBody] ApiAction<SpecificEntity> action)
        {
            ApiAction response;
            try
            {

                // Same pattern as SetRoleToGroupAsync, but three Extend fields are forwarded, each
                // null when Data is missing.
                response = action.GetResponse(await DI.Resolve<ISystem>().SetSysUserToGroupAsync(action.Data?.Extend1, action.Data?.Extend2, action.Data?.Extend3), true);

            }
            catch (Exception ex)
            {
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }

            return Ok(response);
        }
    }

    /// <summary>
    /// A general request body. SetRoleToGroupAsync reads Extend1 and Extend2, and SetSysUserToGroup
    /// reads Extend1 through Extend3.
    /// </summary>
    public class SpecificEntity
    {
        /// <summary>
        /// 公共对象
        /// </summary>
        public string EntityStr { get; set; }
        /// <summary>
        /// 编号
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// 用户编号
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// 扩展字段1
        /// </summary>
        public string Extend1 { get; set; }

        /// <summary>
        /// 扩展字段2
        /// </summary>
        public string Extend2 { get; set; }

        /// <summary>
        /// 扩展字段3
        /// </summary>
        public string Extend3 { get; set; }
    }
}
