/*
 * Serves system administration: menu, organisation and team trees, role and team membership
 * writes, and parameter lookup. Reads go through Rows, which runs a filtered table query in one
 * Db.Run call and returns JObjects. Tree then nests those rows by PARENT_CODE into children
 * arrays. Each write runs inside one Db.Run callback. The membership setters first check the team
 * and every given ID through Missing, and stop with a failure response before writing.
 */
using Newtonsoft.Json.Linq;
using Rhea.Common;
using Tiger.Api.iBiz;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Business
{
    /// <summary>
    /// 系统管理：菜单、组织、班组、角色、参数
    /// </summary>
    public class SystemService : ISystem
    {
        /// <summary>
        /// Returns JObjects so that Tree can attach a children property to them.
        /// </summary>
        private static List<JObject> Rows(string table, string where, object parameters)
        {
            return Biz.Db.Run(tx => Biz.Db.Rows(tx, table, where, parameters));
        }

        /// <summary>
        /// 按 PARENT_CODE 组成树，子节点在 children
        /// </summary>
        private static List<JObject> Tree(List<JObject> nodes, string codeField, string root, Func<string, IEnumerable<JObject>> extra = null)
        {
            // Recursive local function: pick selects the nodes of one level, and each selected
            // node gets its subtree attached.
            List<JObject> Children(Func<JObject, bool> pick)
            {
                return nodes.Where(pick).Select(node =>
                {
                    var code = (string)node[codeField];
                    // Child rows come first, then any extra nodes for this code, such as teams
                    // under a department. Nodes are changed in place.
                    node["children"] = new JArray(Children(c => (string)c["PARENT_CODE"] == code).Concat(extra?.Invoke(code) ?? new List<JObject>()));
                    return node;
                }).ToList();
            }
            // Without a root, any node whose PARENT_CODE matches no code in the list is top-level.
            // For example, if a name filter keeps a child but drops its parent, the child appears
            // at the top.
            return string.IsNullOrEmpty(root)
                ? Children(n => !nodes.Any(p => (string)p[codeField] == (string)n["PARENT_CODE"]))
                : Children(n => (string)n["PARENT_CODE"] == root);
        }

        /// <summary>
        /// 用户经班组、角色可用的菜单树
        /// </summary>
        public async Task<ApiAction> getMenuList(string userId, string rootCode)
        {
            if (Rows(nameof(SYS_USER), "ID = @userId", new { userId }).Count == 0)
            {
                return new ApiAction($"用户 {userId} 不存在", false);
            }
            // Menus reach a user through group membership, then group roles, then role menus.
            // ORDER BY SEQ orders siblings because Tree keeps list order.
            var menus = Rows(nameof(SYS_MENU), @"MENU_CODE IN (SELECT rm.MENU_CODE FROM SYS_ROLE_MENU rm
                JOIN SYS_GROUP_ROLE gr ON gr.ROLE_ID = rm.ROLE_ID JOIN SYS_GROUP_USER gu ON gu.GROUP_ID = gr.GROUP_ID
                WHERE gu.USER_ID = @userId) ORDER BY SEQ", new { userId });
            // With a rootCode, the result is the nodes under that code; the root node itself is
            // not included.
            return new ApiAction { Data = Tree(menus, "MENU_CODE", rootCode) };
        }

        /// <summary>
        /// 全部菜单树，按名称和状态过滤
        /// </summary>
        public async Task<ApiAction> getMenuListAll(string menuName, string status)
        {
            // A null filter switches its condition off through "@x IS NULL OR".
            var menus = Rows(nameof(SYS_MENU), "(@menuName IS NULL OR MENU_NAME LIKE '%' || @menuName || '%') AND (@status IS NULL OR STATUS = @status) ORDER BY SEQ", new { menuName, status });
            return new ApiAction { Data = Tree(menus, "MENU_CODE", null) };
        }

        /// <summary>
        /// 新增或按 ID 更新菜单
        /// </summary>
        public async Task<ApiAction> SaveMenu(ApiAction<SaveMenuParams> action, bool isAsync)
        {
            // The Save result passes through GetResponse, so a returned ApiAction or Result has
            // its outcome copied.
            return action.GetResponse(Biz.Db.Run(tx => Biz.Db.Save(tx, nameof(SYS_MENU), action.Data.Menu)));
        }

        /// <summary>
        /// 组织树，按名称和状态过滤
        /// </summary>
        public async Task<ApiAction> getOrgTreeList(string deptName, string status)
        {
            var orgs = Rows(nameof(SYS_ORG), "(@deptName IS NULL OR ORG_NAME LIKE '%' || @deptName || '%') AND (@status IS NULL OR STATUS = @status)", new { deptName, status });
            return new ApiAction { Data = Tree(orgs, "ORG_CODE", null) };
        }

        /// <summary>
        /// 部门树，班组在其部门下
        /// </summary>
        public async Task<ApiAction> getProdTreeList(string deptName)
        {
            var orgs = Rows(nameof(SYS_ORG), "@deptName IS NULL OR ORG_NAME LIKE '%' || @deptName || '%'", new { deptName });
            var groups = Rows(nameof(SYS_GROUP), null, null);
            // Teams are read once, unfiltered, and attached by ORG_CODE after each department's
            // sub-departments.
            return new ApiAction { Data = Tree(orgs, "ORG_CODE", null, code => groups.Where(g => (string)g["ORG_CODE"] == code)) };
        }

        /// <summary>
        /// 保存角色及其菜单（恰为所给菜单）
        /// </summary>
        public ApiAction SaveRole(ApiAction<SaveRoleStrictlyParams> action)
        {
            var role = action.Data.Role;
            Biz.Db.Run(tx =>
            {
                Biz.Db.Save(tx, nameof(SYS_ROLE), role);
                // All of the role's menu links are deleted before the given ones are inserted in
                // the same callback, so the role ends with exactly the listed menus. A null
                // MenuCodes leaves it with none.
                Biz.Db.Delete(tx, nameof(SYS_ROLE_MENU), "ROLE_ID = @ID", role);
                action.Data.MenuCodes?.ForEach(code => Biz.Db.Insert(tx, nameof(SYS_ROLE_MENU), new SYS_ROLE_MENU { ROLE_ID = role.ID, MENU_CODE = code }));
                return role;
            });
            return action.GetResponse(role);
        }

        /// <summary>
        /// 班组的角色设为所给角色
        /// </summary>
        public async Task<ApiAction> SetRoleToGroupAsync(string groupId, string roleIds)
        {
            // Empty entries are dropped, and a null roleIds counts as empty.
            var roles = (roleIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            var missing = Missing(groupId, nameof(SYS_ROLE), roles);
            if (missing != null)
            {
                return missing;
            }
            Biz.Db.Run(tx =>
            {
                // Replace semantics: all of the group's roles are removed before the given ones
                // are added.
                Biz.Db.Delete(tx, nameof(SYS_GROUP_ROLE), "GROUP_ID = @groupId", new { groupId });
                // ToList forces the lazy Select to run inside the Run callback; without it no
                // inserts would happen.
                return roles.Select(id => Biz.Db.Insert(tx, nameof(SYS_GROUP_ROLE), new SYS_GROUP_ROLE { GROUP_ID = groupId, ROLE_ID = id })).ToList();
            });
            return new ApiAction { Data = roles };
        }

        /// <summary>
        /// 用户加入班组，Extend3 为岗位
        /// </summary>
        public async Task<ApiAction> SetSysUserToGroupAsync(string groupId, string userIds, string post)
        {
            var users = (userIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            var missing = Missing(groupId, nameof(SYS_USER), users);
            if (missing != null)
            {
                return missing;
            }
            Biz.Db.Run(tx => users.Select(id =>
            {
                // Add semantics: only each given user's existing link is deleted, so re-adding
                // updates POST and other members stay.
                Biz.Db.Delete(tx, nameof(SYS_GROUP_USER), "GROUP_ID = @groupId AND USER_ID = @id", new { groupId, id });
                return Biz.Db.Insert(tx, nameof(SYS_GROUP_USER), new SYS_GROUP_USER { GROUP_ID = groupId, USER_ID = id, POST = post });
            }).ToList());
            return new ApiAction { Data = users };
        }

        /// <summary>
        /// 班组或所给记录不存在时的失败响应
        /// </summary>
        private static ApiAction Missing(string groupId, string table, string[] ids)
        {
            if (Rows(nameof(SYS_GROUP), "ID = @groupId", new { groupId }).Count == 0)
            {
                return new ApiAction($"班组 {groupId} 不存在", false);
            }
            // Duplicate input IDs are reported once, because Except yields distinct values. For
            // example, ids ["1","2","2"] with found ["1"] gives unknown ["2"].
            var found = Rows(table, "ID IN @ids", new { ids }).Select(r => (string)r["ID"]);
            var unknown = ids.Except(found).ToList();
            // Null means the team and every ID exist.
            return unknown.Count > 0 ? new ApiAction($"{table} 中不存在 {string.Join(",", unknown)}", false) : null;
        }

        /// <summary>
        /// 参数组中的参数
        /// </summary>
        public async Task<ApiAction> getSysParam(string group, string code)
        {
            // Data is null when no parameter matches both group and code.
            return new ApiAction { Data = Rows(nameof(SYS_PARAM), "PRMG_CODE = @group AND PARAM_CODE = @code", new { group, code }).FirstOrDefault() };
        }
    }
}
