/*
 * Tests the SYS endpoints for menus, roles, groups, organisations and system parameters. Rows are
 * made through SYS save calls or generic Base adds, and the results are read back through GET
 * endpoints under /api/SYS/ via the Get helper. The menu test builds a chain from user to group to
 * role to menus, and expects the user's menu tree to hold only what that chain grants.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tiger.Api.Tests
{
    public class SystemTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory api;

        public SystemTests(ApiFactory api) => this.api = api;

        /// <summary>
        /// GET endpoints are called with a fresh client and the body is parsed as a JSON object.
        /// </summary>
        private async Task<JObject> Get(string path) => JObject.Parse(await api.CreateClient().GetStringAsync("/api/SYS/" + path));

        private async Task<string> Role(string code, params string[] menus)
        {
            // Saves a role along with its list of menu codes and returns the ID the service gives
            // the role.
            var role = await api.Post("SYS/SaveRoleAsync", new { Data = new { Role = new { ROLE_CODE = code }, MenuCodes = menus } });
            return (string)role["Data"]["ID"];
        }

        [Fact]
        public async Task MenusOfUserThroughGroupAndRole()
        {
            // Builds a menu tree whose root SYS has two children, USER and ROLE.
            foreach (var (code, parent) in new[] { ("SYS", (string)null), ("USER", "SYS"), ("ROLE", "SYS") })
            {
                await api.Post("SYS/SaveMenuAsync", new { Data = new { Menu = new { MENU_CODE = code, PARENT_CODE = parent, STATUS = "1" } } });
            }
            await api.Post("Base/Add", new { Entity = "SYS_GROUP", Data = new { ID = "g1" } });
            await api.Post("Base/Add", new { Entity = "SYS_USER", Data = new { ID = "u1", USER_CODE = "admin" } });
            // The role grants SYS and USER but not ROLE.
            var role = await Role("ADMIN", "SYS", "USER");
            // Extend1 carries the group ID and Extend2 the role ID; for the user link below,
            // Extend2 is the user ID and Extend3 a label.
            await api.Post("SYS/SetRoleToGroupAsync", new { Data = new { Extend1 = "g1", Extend2 = role } });
            await api.Post("SYS/SetSysUserToGroup", new { Data = new { Extend1 = "g1", Extend2 = "u1", Extend3 = "班长" } });

            // With an empty root code the tree begins at SYS, and under it only USER should
            // appear, because the role does not grant ROLE.
            var tree = await Get("getMenuList?userId=u1&rootCode=");
            Assert.Equal("USER", (string)Assert.Single(tree["Data"][0]["children"])["MENU_CODE"]);
            // The full list ignores roles, so SYS keeps both of its active children.
            Assert.Equal(2, (await Get("getMenuListAll?status=1"))["Data"][0]["children"].Count());
            Assert.False((bool)(await Get("getMenuList?userId=nobody&rootCode=SYS"))["Success"]);
        }

        [Fact]
        public async Task RoleSavesExactlyTheGivenMenus()
        {
            var id = await Role("QC", "A", "B");
            // Saving again with the role's ID and only C must replace A and B, not add to them.
            await api.Post("SYS/SaveRoleAsync", new { Data = new { Role = new { ID = id, ROLE_CODE = "QC" }, MenuCodes = new[] { "C" } } });
            var links = await api.Post("Base/Query", new { Entity = "SYS_ROLE_MENU", Data = $"ROLE_ID = '{id}'" });
            Assert.Equal("C", (string)Assert.Single(links["Data"])["MENU_CODE"]);
        }

        [Fact]
        public async Task OrgAndWorkGroupTrees()
        {
            await api.Post("Base/Add", new { Entity = "SYS_ORG", Data = new { ORG_CODE = "HQ", ORG_NAME = "总部", STATUS = "1" } });
            // PARENT_CODE HQ places WS under HQ in the org tree.
            await api.Post("Base/Add", new { Entity = "SYS_ORG", Data = new { ORG_CODE = "WS", ORG_NAME = "车间", PARENT_CODE = "HQ", STATUS = "1" } });
            await api.Post("Base/Add", new { Entity = "SYS_GROUP", Data = new { ID = "g2", GROUP_NAME = "一班", ORG_CODE = "WS" } });
            var orgs = await Get("getOrgTreeList?status=1");
            Assert.Equal("WS", (string)orgs["Data"][0]["children"][0]["ORG_CODE"]);
            // The department name is not ASCII, so it is escaped before going into the query
            // string.
            var prod = await Get("getProdTreeList?deptName=" + Uri.EscapeDataString("车间"));
            Assert.Equal("一班", (string)prod["Data"][0]["children"][0]["GROUP_NAME"]);
        }

        [Fact]
        public async Task UnknownGroupOrRoleFails()
        {
            // Linking fails both when the group is unknown and when the group exists but the role
            // does not.
            Assert.False((bool)(await api.Post("SYS/SetRoleToGroupAsync", new { Data = new { Extend1 = "none", Extend2 = "r" } }))["Success"]);
            await api.Post("Base/Add", new { Entity = "SYS_GROUP", Data = new { ID = "g3" } });
            Assert.False((bool)(await api.Post("SYS/SetRoleToGroupAsync", new { Data = new { Extend1 = "g3", Extend2 = "none" } }))["Success"]);
        }

        [Fact]
        public async Task SystemParameter()
        {
            await api.Post("Base/Add", new { Entity = "SYS_PARAM", Data = new { PRMG_CODE = "G", PARAM_CODE = "P", PARAM_VALUE = "v" } });
            Assert.Equal("v", (string)(await Get("getSysParam?group=G&code=P"))["Data"]["PARAM_VALUE"]);
        }
    }
}
