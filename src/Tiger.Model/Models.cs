/*
 * Plain data shapes with auto-properties only and no behavior. They cover request bodies bound
 * from JSON, row classes with uppercase underscore property names, an enum paired with a family of
 * empty TableEntity subclasses, and a query description in a second namespace. JObject from
 * Newtonsoft carries rows whose shape is not fixed at compile time. Unless an initializer says
 * otherwise, reference-type properties start as null and value types as zero or false, so
 * consumers must handle fields the JSON omits.
 */
using Newtonsoft.Json.Linq;

namespace Tiger.Model
{
    #region 请求模型
    public class AuthOption
    {
        public string Token { get; set; }
    }

    public class PageInput
    {
        /// <summary>
        /// PageIndex and PageSize are plain ints, so a request that omits them binds both as 0;
        /// Where is free text whose meaning is left to the consumer.
        /// </summary>
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public string Where { get; set; }
    }

    public class UploadInput
    {
        public string Folder { get; set; }
    }

    public class ExportInput
    {
        public string Where { get; set; }
        public string FileName { get; set; }
    }

    public class ImportInput
    {
        /// <summary>
        /// Serialized under this exact lowercase-first name; Newtonsoft matches property names
        /// case-insensitively when binding, so any casing of the key is accepted.
        /// </summary>
        public string typeFullName { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Each row is an untyped JObject, so its column names and value types are only checked by
        /// whoever reads them; the list is null when the body omits Rows.
        /// </summary>
        public List<JObject> Rows { get; set; }
    }

    /// <summary>
    /// Adds no members, so it binds exactly the same JSON as ImportInput; the separate type only
    /// lets a signature ask for it distinctly.
    /// </summary>
    public class ImportValidateInput : ImportInput
    {
    }

    public class IdInput
    {
        /// <summary>
        /// A string here, whereas TableEntity.id is an int.
        /// </summary>
        public string id { get; set; }
    }

    public class GenerateCodeEntity
    {
        public string RuleCode { get; set; }
        public string[] Args { get; set; }
    }

    public class VerifyCodeEntity
    {
        public string RuleCode { get; set; }
        /// <summary>
        /// Nullable, so an absent value stays null and can be told apart from 0, unlike the plain
        /// int RULE_TYPE on BAS_CODE_RULE.
        /// </summary>
        public int? RuleType { get; set; }
        public string Code { get; set; }
    }

    public class UserInfo
    {
        public string UserCode { get; set; }
        public string Password { get; set; }
        public string OrgCode { get; set; }
    }

    public class SaveMenuParams
    {
        public SYS_MENU Menu { get; set; }
    }

    public class SaveRoleStrictlyParams
    {
        public SYS_ROLE Role { get; set; }
        /// <summary>
        /// Null, not empty, when the request omits it.
        /// </summary>
        public List<string> MenuCodes { get; set; }
    }

    /// <summary>
    /// 任务参数：任务名、SQL、周期（秒）
    /// </summary>
    public class TskJobParam
    {
        public string JOB_NAME { get; set; }
        public string JOB_SQL { get; set; }
        /// <summary>
        /// A plain int, so an omitted period binds as 0.
        /// </summary>
        public int PERIOD { get; set; }
    }

    /// <summary>
    /// This class and FluentJobParam below add nothing, so both bind the same three fields as
    /// TskJobParam.
    /// </summary>
    public class TskParameter : TskJobParam
    {
    }

    public class FluentJobParam : TskJobParam
    {
    }

    /// <summary>
    /// 生产表批量删除、更新的数据
    /// </summary>
    public class TableEntityInput
    {
        /// <summary>
        /// Newtonsoft binds an enum from either its name or its number, and the number follows
        /// declaration order in TableEntityType.
        /// </summary>
        public TableEntityType TableEntityType { get; set; }
        /// <summary>
        /// Ints, the same type as TableEntity.id; null when omitted.
        /// </summary>
        public int[] ids { get; set; }
        /// <summary>
        /// The initializer means a body that omits list leaves it empty rather than null, unlike
        /// ids and model.
        /// </summary>
        public List<JObject> list { get; set; } = new List<JObject>();
        public JObject model { get; set; }
    }
    #endregion

    #region 基础与系统
    public class BAS_CODE_RULE
    {
        public string ID { get; set; }
        public string RULE_CODE { get; set; }
        public string RULE_NAME { get; set; }
        public int RULE_TYPE { get; set; }
        public string PREFIX { get; set; }
        /// <summary>
        /// DATE_FORMAT and CUR_DATE are strings, so their format is whatever writers store;
        /// SERIAL_LENGTH and CUR_SERIAL are ints that default to 0.
        /// </summary>
        public string DATE_FORMAT { get; set; }
        public int SERIAL_LENGTH { get; set; }
        public string CUR_DATE { get; set; }
        public int CUR_SERIAL { get; set; }
    }

    public class BAS_CUSTOM_QUERY
    {
        public string ID { get; set; }
        public string BIZ_CODE { get; set; }
        public string SQL_TEXT { get; set; }
    }

    public class SYS_PARAM
    {
        public string ID { get; set; }
        public string PRMG_CODE { get; set; }
        public string PARAM_CODE { get; set; }
        public string PARAM_NAME { get; set; }
        public string PARAM_VALUE { get; set; }
    }

    public class SYS_PARAMGROUP
    {
        public string ID { get; set; }
        public string PRMG_CODE { get; set; }
        public string PRMG_NAME { get; set; }
        public string PRMG_TYPE { get; set; }
    }

    public class SYS_LANGUAGE
    {
        public string ID { get; set; }
        public string LOCALE { get; set; }
        public string LANG_KEY { get; set; }
        public string LANG_VALUE { get; set; }
    }

    public class SYS_USER
    {
        public string ID { get; set; }
        public string USER_CODE { get; set; }
        public string USER_NAME { get; set; }
        public string PASSWORD { get; set; }
        public string ORG_CODE { get; set; }
        public string FTY_CODE { get; set; }
    }

    public class SYS_ORG
    {
        public string ID { get; set; }
        public string ORG_CODE { get; set; }
        public string ORG_NAME { get; set; }
        public string PARENT_CODE { get; set; }
        public string STATUS { get; set; }
    }

    /// <summary>
    /// 班组
    /// </summary>
    public class SYS_GROUP
    {
        public string ID { get; set; }
        public string GROUP_CODE { get; set; }
        public string GROUP_NAME { get; set; }
        public string ORG_CODE { get; set; }
    }

    public class SYS_MENU
    {
        public string ID { get; set; }
        public string MENU_CODE { get; set; }
        public string MENU_NAME { get; set; }
        public string PARENT_CODE { get; set; }
        public string URL { get; set; }
        public int SEQ { get; set; }
        public string STATUS { get; set; }
    }

    public class SYS_ROLE
    {
        public string ID { get; set; }
        public string ROLE_CODE { get; set; }
        public string ROLE_NAME { get; set; }
    }

    public class SYS_ROLE_MENU
    {
        public string ID { get; set; }
        public string ROLE_ID { get; set; }
        public string MENU_CODE { get; set; }
    }

    public class SYS_GROUP_ROLE
    {
        public string ID { get; set; }
        public string GROUP_ID { get; set; }
        public string ROLE_ID { get; set; }
    }

    public class SYS_GROUP_USER
    {
        public string ID { get; set; }
        public string GROUP_ID { get; set; }
        public string USER_ID { get; set; }
        public string POST { get; set; }
    }

    public class TSK_JOB
    {
        public string ID { get; set; }
        public string JOB_NAME { get; set; }
        public string JOB_SQL { get; set; }
        public int PERIOD { get; set; }
        public int STATUS { get; set; }
        /// <summary>
        /// Nullable, so it holds null when no time is stored, while RUN_COUNT and STATUS fall back
        /// to 0.
        /// </summary>
        public DateTime? LAST_RUN_TIME { get; set; }
        public int RUN_COUNT { get; set; }
        public string LAST_RESULT { get; set; }
    }

    public class SMS_SEND
    {
        public string ID { get; set; }
        public string TRACE_ID { get; set; }
        public string PHONE { get; set; }
        public string CONTENT { get; set; }
        public int STATUS { get; set; }
        public string RECEIPT { get; set; }
    }
    #endregion

    #region 仓储
    public class MATERIAL_ARRIVAL
    {
        public string ID { get; set; }
        public string ARRIVAL_NO { get; set; }
        public string STATUS { get; set; }
        /// <summary>
        /// Not filled by anything in this class; it stays null until a caller assigns it.
        /// </summary>
        public List<MATERIAL_ARRIVAL_DETAIL> Details { get; set; }
    }

    public class MATERIAL_ARRIVAL_DETAIL
    {
        public string ID { get; set; }
        public string MATERIAL_ARRIVAL_ID { get; set; }
        public string MATERIAL_CODE { get; set; }
        public string LOCATION_CODE { get; set; }
        /// <summary>
        /// Quantities are decimal, so fractional amounts keep exact base-10 values.
        /// </summary>
        public decimal QTY { get; set; }
    }

    public class WMS_TASK
    {
        public string ID { get; set; }
        public string SOURCE_ID { get; set; }
        public string MATERIAL_CODE { get; set; }
        public string LOCATION_CODE { get; set; }
        public decimal QTY { get; set; }
    }

    public class SYS_MESSAGE
    {
        public string ID { get; set; }
        public string TITLE { get; set; }
        public string CONTENT { get; set; }
        /// <summary>
        /// Not nullable, so an unset value is DateTime.MinValue rather than null.
        /// </summary>
        public DateTime CREATE_TIME { get; set; }
    }

    public class WMS_INVENTORY
    {
        public string ID { get; set; }
        public string MATERIAL_CODE { get; set; }
        public decimal QTY { get; set; }
    }

    public class WMS_LOCATION_INVENTORY
    {
        public string ID { get; set; }
        public string LOCATION_CODE { get; set; }
        public string MATERIAL_CODE { get; set; }
        public decimal QTY { get; set; }
    }

    /// <summary>
    /// 库存单据
    /// </summary>
    public class WMS_INVENTORY_DOC
    {
        public string ID { get; set; }
        public string MATERIAL_CODE { get; set; }
        public decimal QTY { get; set; }
    }
    #endregion

    #region 生产表
    /// <summary>
    /// Members take implicit values from 0 in declaration order: Employee is 0, Bom is 2 and
    /// Production_Certificate is 30, so inserting a member mid-list shifts every later number that
    /// clients send.
    /// </summary>
    public enum TableEntityType
    {
        Employee,
        Menu,
        Bom,
        BomDetail,
        LIMS_Record,
        LIMS_Record_Formula,
        ProducProductionBill,
        ProducProductionCard,
        ProducProductionBatch,
        ProDevice,
        ProFormula,
        DeviceWeighing,
        PagerConfig,
        ProcessProcedure,
        ProductionCard,
        MCUSTOM,
        PAction,
        PKcInventoryLibrar,
        ProcessProcedureType,
        DeviceType,
        ProductionBatch,
        Formula,
        ProductionLineFeeding,
        WorkIndicatoPlan,
        BasicReason,
        QCCheckPlan,
        EquipmentSchedul,
        ProLabel,
        ProductionCardDetail,
        ProductionPackage,
        Production_Certificate
    }

    /// <summary>
    /// 生产表的公共字段
    /// </summary>
    public abstract class TableEntity
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// None of these subclasses add members, so each serializes to the same id and name fields and
    /// only the CLR type differs.
    /// </summary>
    public class Employee : TableEntity { }
    public class Menu : TableEntity { }
    public class Bom : TableEntity { }
    public class BomDetail : TableEntity { }
    public class LIMS_Record : TableEntity { }
    public class LIMS_Record_Formula : TableEntity { }
    public class ProductionBill : TableEntity { }
    public class ProductionCard : TableEntity { }
    public class ProductionBatch : TableEntity { }
    public class Device : TableEntity { }
    public class Formula : TableEntity { }
    public class DeviceWeighing : TableEntity { }
    public class PagerConfig : TableEntity { }
    public class ProcessProcedure : TableEntity { }
    public class MCUSTOM : TableEntity { }
    public class PAction : TableEntity { }
    public class PKcInventoryLibrar : TableEntity { }
    public class ProcessProcedureType : TableEntity { }
    public class DeviceType : TableEntity { }
    public class PFeeding : TableEntity { }
    public class WorkIndicatoPlan : TableEntity { }
    public class BasicReason : TableEntity { }
    public class QCCheckPlan : TableEntity { }
    public class EquipmentSchedul : TableEntity { }
    public class ProLabel : TableEntity { }
    public class ProductionCardDetail : TableEntity { }
    public class ProductionPackage : TableEntity { }
    public class ProductionCertificate : TableEntity { }
    #endregion
}

namespace Tiger.Model.Ext
{
    /// <summary>
    /// 查询条件
    /// </summary>
    public class QueryEntity
    {
        public string Entity { get; set; }
        public string Where { get; set; }
        public string Sql { get; set; }
        public string SelectColumns { get; set; }
        /// <summary>
        /// MaxNumber, PageIndex, PageSize, TotalCount, Take and Skip are plain ints that default to
        /// 0 when not set.
        /// </summary>
        public int MaxNumber { get; set; }
        public bool IsReturnJson { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        /// <summary>
        /// The sorting fields default to null, so a query with none set carries no ordering.
        /// </summary>
        public string SortingField1 { get; set; }
        public string SortingField2 { get; set; }
        public string SortingField3 { get; set; }
        /// <summary>
        /// The initializers make every sort direction ascending unless the caller explicitly sends
        /// false.
        /// </summary>
        public bool IsAsc1 { get; set; } = true;
        public bool IsAsc2 { get; set; } = true;
        public bool IsAsc3 { get; set; } = true;
        public string BizCode { get; set; }
        public int TotalCount { get; set; }
        public int Take { get; set; }
        public int Skip { get; set; }
        /// <summary>
        /// Null unless supplied; values are typed as object, so each one is taken as whatever JSON
        /// produced.
        /// </summary>
        public Dictionary<string, object> SqlParameters { get; set; }
    }
}
