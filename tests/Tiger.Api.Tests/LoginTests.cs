/*
 * Drives the BS and CS login flows, org switching, where placeholders filled from a token,
 * language texts and the client heartbeat over HTTP. The users admin in O1 and bob in O2, and the
 * org O2, are saved before every test.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tiger.Api.Tests
{
    public class LoginTests : IClassFixture<ApiFactory>
    {
        /// <summary>
        /// Stored as the PASSWORD of both users and sent unchanged by the CS login.
        /// </summary>
        private const string Md5 = "e10adc3949ba59abbe56e057f20f883e";
        private readonly ApiFactory api;

        public LoginTests(ApiFactory api)
        {
            this.api = api;
            // xUnit builds a new instance for each test while the fixture database lasts for the
            // whole class, so these saves run again each time with the same IDs. Wait is used
            // because a constructor cannot await.
            api.Post("Base/Save/Save", new { Entity = "SYS_USER", Data = new { ID = "u1", USER_CODE = "admin", PASSWORD = Md5, ORG_CODE = "O1" } }).Wait();
            api.Post("Base/Save/Save", new { Entity = "SYS_USER", Data = new { ID = "u2", USER_CODE = "bob", PASSWORD = Md5, ORG_CODE = "O2" } }).Wait();
            api.Post("Base/Save/Save", new { Entity = "SYS_ORG", Data = new { ID = "o2", ORG_CODE = "O2" } }).Wait();
        }

        private async Task<JObject> Get(string path) => JObject.Parse(await api.CreateClient().GetStringAsync("/" + path));

        [Fact]
        public async Task BSLoginFlow()
        {
            var login = await api.Post("Login/LoginAsync", new { Data = new { UserCode = "admin", Password = "123456" } });
            var token = (string)login["Data"]["Token"];
            // O2 has a SYS_ORG row, so switching to it succeeds, while NONE has no row and must
            // fail.
            Assert.Equal("O2", (string)(await Get($"api/Login/SwitchOrgCode?token={token}&org=O2&fty=F2"))["Data"]["OrgCode"]);
            Assert.False((bool)(await Get($"api/Login/SwitchOrgCode?token={token}&org=NONE&fty=F2"))["Success"]);
            Assert.Equal("admin", (string)(await Get($"api/Login/GetLoginInfo?token={token}"))["Data"]["UserCode"]);
            await api.Post("Login/LogoutAsync", new { Data = token });
            // After logout, the same token must no longer give login info.
            Assert.False((bool)(await Get($"api/Login/GetLoginInfo?token={token}"))["Success"]);
        }

        [Fact]
        public async Task CSLoginFlow()
        {
            var login = await api.Post("Login/CSLoginAsync", new { Data = new { UserCode = "bob", Password = Md5 } });
            var token = (string)login["Data"]["Token"];
            Assert.Equal("bob", (string)(await Get($"api/Login/CSGetLoginInfo?token={token}"))["Data"]["UserCode"]);
            // A CS token must not be accepted by the BS GetLoginInfo.
            Assert.False((bool)(await Get($"api/Login/GetLoginInfo?token={token}"))["Success"]);
            await api.Post("Login/CSLogoutAsync", new { Data = token });
            Assert.False((bool)(await Get($"api/Login/CSGetLoginInfo?token={token}"))["Success"]);
        }

        [Fact]
        public async Task WrongPasswordOrUserFails()
        {
            Assert.False((bool)(await api.Post("Login/LoginAsync", new { Data = new { UserCode = "admin", Password = "x" } }))["Success"]);
            Assert.False((bool)(await api.Post("Login/LoginAsync", new { Data = new { UserCode = "nobody", Password = "x" } }))["Success"]);
        }

        [Fact]
        public async Task AuthorizedQuery()
        {
            var login = await api.Post("Login/LoginAsync", new { Data = new { UserCode = "admin", Password = "123456" } });
            var options = new { Token = (string)login["Data"]["Token"] };
            // {UserCode} in the where text is filled from the session of the token in Options, so
            // only the admin row matches.
            var users = await api.Post("Base/BaseQuery", new { Entity = "SYS_USER", Data = "USER_CODE = '{UserCode}'", Options = options });
            Assert.Equal("admin", (string)Assert.Single(users["Data"])["USER_CODE"]);
            var expired = await api.Post("Base/RequestAsync", new { Entity = "SYS_USER", Data = new { }, Options = new { Token = "old" } });
            // An unknown token must make the request fail.
            Assert.False((bool)expired["Success"]);
        }

        [Fact]
        public async Task LanguageTexts()
        {
            await api.Post("Base/Add", new { Entity = "SYS_LANGUAGE", Data = new { LOCALE = "zh-CN", LANG_KEY = "save", LANG_VALUE = "保存" } });
            await api.Post("Base/Add", new { Entity = "SYS_LANGUAGE", Data = new { LOCALE = "en-US", LANG_KEY = "save", LANG_VALUE = "Save" } });
            // Without a locale parameter, the zh-CN text is returned.
            Assert.Equal("保存", (string)(await Get("api/Language/Get"))["save"]);
            Assert.Equal("Save", (string)(await Get("api/Language/Get?locale=en-US"))["save"]);
        }

        [Fact]
        public async Task ClientHeartbeat()
        {
            // Post prefixes /api/, and the .. segment is removed when the URI is resolved, so the
            // request reaches /System/Client/Heartbeat.
            var beat = await api.Post("../System/Client/Heartbeat", new { Data = new { ID = "c1", Name = "PDA", Version = "1.0" } });
            // This is the loopback address that ApiFactory's startup filter sets.
            Assert.Equal("127.0.0.1", (string)beat["Data"]["Client"]["IP"]);
            Assert.NotNull(beat["Data"]["ServerTime"]);
        }
    }
}
