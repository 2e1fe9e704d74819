/*
 * Declares the service contracts that the business classes implement: login, language, monitoring,
 * system administration, job scheduling and Excel import. Most operations return an ApiAction
 * envelope in a Task. The exceptions are GetJson, GetClientMonitor, SaveRole and
 * GetInterfaceService.
 */
using Rhea.Common;
using Tiger.Business;
using Tiger.Model;

namespace Tiger.IBusiness
{
    /// <summary>
    /// 登录（BS 与 CS 分开保存）
    /// </summary>
    public interface ILogin
    {
        /// <summary>
        /// Login expects a plain password here.
        /// </summary>
        Task<ApiAction> BSLogin(ApiAction<UserInfo> action);
        /// <summary>
        /// Login expects the password already as an MD5 hash here.
        /// </summary>
        Task<ApiAction> CSLogin(ApiAction<UserInfo> action);
        /// <summary>
        /// Only the organisation is checked for existence; a failure leaves the session unchanged.
        /// </summary>
        Task<ApiAction> BSSwitchOrgCode(string token, string org, string fty);
        Task<ApiAction> GetBSLoginInfo(string token);
        Task<ApiAction> GetCSLoginInfo(string token);
        Task<ApiAction> BSLogout(string token);
        Task<ApiAction> CSLogout(string token);
    }

    /// <summary>
    /// 多语言
    /// </summary>
    public interface ILanguage
    {
        /// <summary>
        /// A null or empty locale reads zh-CN.
        /// </summary>
        Dictionary<string, string> GetJson(string locale);
    }

    /// <summary>
    /// 监控
    /// </summary>
    public interface IMonitorBus
    {
        ClientMonitor GetClientMonitor();
    }

    /// <summary>
    /// 系统管理：菜单、组织、角色、班组、参数
    /// </summary>
    public interface ISystem
    {
        Task<ApiAction> getMenuList(string userId, string rootCode);
        Task<ApiAction> getMenuListAll(string menuName, string status);
        Task<ApiAction> SaveMenu(ApiAction<SaveMenuParams> action, bool isAsync);
        Task<ApiAction> getOrgTreeList(string deptName, string status);
        Task<ApiAction> getProdTreeList(string deptName);
        /// <summary>
        /// The only synchronous member of this contract; it returns its response directly.
        /// </summary>
        ApiAction SaveRole(ApiAction<SaveRoleStrictlyParams> action);
        Task<ApiAction> SetRoleToGroupAsync(string groupId, string roleIds);
        Task<ApiAction> SetSysUserToGroupAsync(string groupId, string userIds, string post);
        Task<ApiAction> getSysParam(string group, string code);
    }

    /// <summary>
    /// 业务上下文
    /// </summary>
    public interface IBizContext
    {
        /// <summary>
        /// 任务调度，任务未启用时为 null
        /// </summary>
        TskJobService GetInterfaceService();
    }

    /// <summary>
    /// 任务参数
    /// </summary>
    public interface ITskJob
    {
        Task<ApiAction> SaveTskJob(TskParameter parameter);
    }

    /// <summary>
    /// Excel 导入
    /// </summary>
    public interface IImportExcel
    {
        Task<ApiAction> Import(object entity, ImportInput input);
        Task<ApiAction> ImportBatch(object entity, ImportInput input);
        Task<ApiAction> ValidateTableImport(object entity, ImportValidateInput input);
    }
}
