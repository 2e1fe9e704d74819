/*
 * Exposes login, factory switching, login-info lookup and logout for two client kinds, BS and CS,
 * under api/Login/{action}. Each action resolves ILogin per request and returns its result with
 * Ok. The controller builds no response itself and catches nothing, so exceptions from ILogin
 * reach the ASP.NET Core pipeline. Token-based calls take the token from the query string or from
 * the request body's Data.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Rhea.Common;
using Rhea.Common.Web;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Api.Controllers.Base
{
    [Route("api/[controller]/[action]")]
    [ApiController]
    public class LoginController : ControllerBase
    {
        #region BS
        /// <summary>
        /// BS登录
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> LoginAsync([FromBody] ApiAction<UserInfo> action)
        {
            return Ok(await DI.Resolve<ILogin>().BSLogin(action));
        }

        /// <summary>
        /// 切换工厂
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IActionResult> SwitchOrgCode(string token, string org, string fty)
        {
            return Ok(await DI.Resolve<ILogin>().BSSwitchOrgCode(token, org, fty));
        }

        /// <summary>
        /// 获取BS登录信息
        /// </summary>
        /// <param name="action">不传表示从请求头取</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IActionResult> GetLoginInfo(string token)
        {
            // An empty or missing token query value falls back to the raw Authorization header,
            // which is used as-is, including any scheme prefix; an absent header yields an empty
            // string.
            var _token = string.IsNullOrEmpty(token) ? Request.Headers["Authorization"].ToString() : token;
            return Ok(await DI.Resolve<ILogin>().GetBSLoginInfo(_token));
        }

        /// <summary>
        /// BS登出
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> LogoutAsync([FromBody] ApiAction action)
        {
            // The token to end is Data as a string; a null Data passes null to BSLogout.
            return Ok(await DI.Resolve<ILogin>().BSLogout(action.Data?.ToString()));
        }
        #endregion

        #region CS
        /// <summary>
        /// CS登录
        /// 密码需要md5加密后提交
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> CSLoginAsync([FromBody] ApiAction<UserInfo> action)
        {
            return Ok(await DI.Resolve<ILogin>().CSLogin(action));
        }

        /// <summary>
        /// 获取CS登录信息
        /// </summary>
        /// <param name="action">不传表示从请求头取</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<IActionResult> CSGetLoginInfo(string token)
        {
            // Applies the same query-or-header fallback as GetLoginInfo, but for the CS session.
            var _token = string.IsNullOrEmpty(token) ? Request.Headers["Authorization"].ToString() : token;
            return Ok(await DI.Resolve<ILogin>().GetCSLoginInfo(_token));
        }

        /// <summary>
        /// CS登出
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> CSLogoutAsync([FromBody] ApiAction action)
        {
            // As with LogoutAsync, a null Data sends null to CSLogout.
            return Ok(await DI.Resolve<ILogin>().CSLogout(action.Data?.ToString()));
        }
        #endregion
    }
}
