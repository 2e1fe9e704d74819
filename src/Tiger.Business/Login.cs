/*
 * Signs users in against SYS_USER and keeps sessions in two static in-memory maps keyed by a
 * random token, one for BS and one for CS clients. The BS path hashes a plain password to MD5 hex,
 * while CS sends the hash itself; both then share SignIn. Later calls look up, switch or remove a
 * session by token in the matching map, and Find checks both maps. Sessions last until logout or
 * process restart.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Rhea.Common;
using Tiger.Api.iBiz;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Business
{
    /// <summary>
    /// 登录，BS 与 CS 的登录分开保存在内存中
    /// </summary>
    public class Login : ILogin
    {
        /// <summary>
        /// Static, so all Login instances share these sessions. Concurrent dictionaries let
        /// sign-ins and lookups run in parallel.
        /// </summary>
        private static readonly ConcurrentDictionary<string, LoginInfo> _bsLogins = new ConcurrentDictionary<string, LoginInfo>();
        private static readonly ConcurrentDictionary<string, LoginInfo> _csLogins = new ConcurrentDictionary<string, LoginInfo>();

        /// <summary>
        /// 登录信息
        /// </summary>
        public class LoginInfo
        {
            public string Token { get; set; }
            public string UserId { get; set; }
            public string UserCode { get; set; }
            public string UserName { get; set; }
            public string OrgCode { get; set; }
            public string FtyCode { get; set; }
        }

        /// <summary>
        /// 有效的 BS 或 CS 登录，没有时为 null
        /// </summary>
        public static LoginInfo Find(string token)
        {
            // BS is checked first. A null token becomes an empty key, which never equals a
            // generated token.
            return _bsLogins.TryGetValue(token ?? "", out var login) || _csLogins.TryGetValue(token ?? "", out login) ? login : null;
        }

        /// <summary>
        /// BS 登录，密码为明文
        /// </summary>
        public Task<ApiAction> BSLogin(ApiAction<UserInfo> action)
        {
            // Produces uppercase hex. SignIn compares ignoring case, so a lowercase stored hash
            // also matches.
            var md5 = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(action.Data?.Password ?? "")));
            return SignIn(action, _bsLogins, md5);
        }

        /// <summary>
        /// CS 登录，密码已是 md5
        /// </summary>
        public Task<ApiAction> CSLogin(ApiAction<UserInfo> action)
        {
            return SignIn(action, _csLogins, action.Data?.Password);
        }

        private static async Task<ApiAction> SignIn(ApiAction<UserInfo> action, ConcurrentDictionary<string, LoginInfo> logins, string md5)
        {
            // The first user with that code is used.
            var user = new Biz.Repository<SYS_USER>().Query("USER_CODE = @code", new { code = action.Data?.UserCode }).FirstOrDefault();
            if (user == null)
            {
                return action.GetResponse(new ApiAction($"用户 {action.Data?.UserCode} 不存在", false));
            }
            if (!string.Equals(user.PASSWORD, md5, StringComparison.OrdinalIgnoreCase))
            {
                return action.GetResponse(new ApiAction("密码错误", false));
            }
            // The token is a GUID as 32 hex digits. An organisation sent in the request overrides
            // the user's default one.
            var login = new LoginInfo
            {
                Token = Guid.NewGuid().ToString("N"),
                UserId = user.ID,
                UserCode = user.USER_CODE,
                UserName = user.USER_NAME,
                OrgCode = action.Data.OrgCode ?? user.ORG_CODE,
                FtyCode = user.FTY_CODE
            };
            // Signing in again creates a separate session; earlier tokens stay valid.
            logins[login.Token] = login;
            return action.GetResponse(login);
        }

        /// <summary>
        /// 切换组织和工厂
        /// </summary>
        public async Task<ApiAction> BSSwitchOrgCode(string token, string org, string fty)
        {
            // Only BS sessions can switch.
            if (!_bsLogins.TryGetValue(token ?? "", out var login))
            {
                return new ApiAction("登录已失效，请重新登录", false);
            }
            // Only the organisation is checked to exist; the factory code is stored as given.
            if (new Biz.Repository<SYS_ORG>().Query("ORG_CODE = @org", new { org }).Count == 0)
            {
                return new ApiAction($"组织 {org} 不存在", false);
            }
            // Changes the shared LoginInfo, so every later lookup with this token, Find included,
            // sees the new codes.
            login.OrgCode = org;
            login.FtyCode = fty;
            return new ApiAction { Data = login };
        }

        /// <summary>
        /// BS 登录信息
        /// </summary>
        public Task<ApiAction> GetBSLoginInfo(string token)
        {
            return GetLoginInfo(_bsLogins, token);
        }

        /// <summary>
        /// CS 登录信息
        /// </summary>
        public Task<ApiAction> GetCSLoginInfo(string token)
        {
            return GetLoginInfo(_csLogins, token);
        }

        private static async Task<ApiAction> GetLoginInfo(ConcurrentDictionary<string, LoginInfo> logins, string token)
        {
            return logins.TryGetValue(token ?? "", out var login) ? new ApiAction { Data = login } : new ApiAction("登录已失效，请重新登录", false);
        }

        /// <summary>
        /// BS 登出
        /// </summary>
        public Task<ApiAction> BSLogout(string token)
        {
            return Logout(_bsLogins, token);
        }

        /// <summary>
        /// CS 登出
        /// </summary>
        public Task<ApiAction> CSLogout(string token)
        {
            return Logout(_csLogins, token);
        }

        private static async Task<ApiAction> Logout(ConcurrentDictionary<string, LoginInfo> logins, string token)
        {
            // Fails for an unknown or already removed token, which is reported like an expired
            // session.
            return logins.TryRemove(token ?? "", out _) ? new ApiAction("已登出", true) : new ApiAction("登录已失效，请重新登录", false);
        }
    }
}
