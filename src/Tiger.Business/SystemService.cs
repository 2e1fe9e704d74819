using Rhea.Common;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Business
{
    /// <summary>
    /// 系统管理
    /// </summary>
    public class SystemService : ISystem
    {
        public Task<ApiAction> getMenuList(string userId, string rootCode) => throw new NotImplementedException();
        public Task<ApiAction> getMenuListAll(string menuName, string status) => throw new NotImplementedException();
        public Task<ApiAction> SaveMenu(ApiAction<SaveMenuParams> action, bool isAsync) => throw new NotImplementedException();
        public Task<ApiAction> getOrgTreeList(string deptName, string status) => throw new NotImplementedException();
        public Task<ApiAction> getProdTreeList(string deptName) => throw new NotImplementedException();
        public ApiAction SaveRole(ApiAction<SaveRoleStrictlyParams> action) => throw new NotImplementedException();
        public Task<ApiAction> SetRoleToGroupAsync(string groupId, string roleIds) => throw new NotImplementedException();
        public Task<ApiAction> SetSysUserToGroupAsync(string groupId, string userIds, string post) => throw new NotImplementedException();
        public Task<ApiAction> getSysParam(string group, string code) => throw new NotImplementedException();
    }
}
