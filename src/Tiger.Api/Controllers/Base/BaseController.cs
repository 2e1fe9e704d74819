/*
 * Serves a generic POST API in which every action takes an envelope carrying an entity name, a
 * business code, an action name and JSON Data, and hands the work to a shared business object for
 * adds, updates, deletes, queries, counts, SQL commands, enum lists, imports and file uploads.
 * Most write actions resolve an entity type from the entity name and business code and log any
 * remark. They then turn Data into either an untyped JSON object or a typed model through the
 * HandleJson overloads. Two business codes are routed to a material-arrival business instead of
 * the shared one. Most actions catch exceptions and still answer with HTTP 200, carrying the error
 * inside the returned envelope.
 */
using Rhea.Common;
using Tiger.IBusiness;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Rhea.Common.Helper;
using System;
using System.IO;
using System.Threading.Tasks;
using Tiger.Model;
using Tiger.Model.Ext;
using Tiger.Model.File;
using Microsoft.AspNetCore.Builder;
using System.Collections.Generic;
using Permissions = Tiger.Model.Permissions;
using static Tiger.Api.iBiz.Biz;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tiger.Api.Controllers.Base
{
    [Route("api/[controller]/[action]")]
    [EnableCors("Any")]
    [ApiController]
    public partial class BaseController : ControllerBase
    {
        /// <summary>
        /// The task, message and location-inventory repositories are passed only to the
        /// material-arrival business, and the inventory repository only to the DeleteInventory_M
        /// routine, together with a validation callback.
        /// </summary>
        private readonly Repository<WMS_TASK> _tasks;
        private readonly Repository<SYS_MESSAGE> _sysMessageRepository;
        private readonly Repository<WMS_LOCATION_INVENTORY> _locationInventoryRepository;
        private readonly Repository<WMS_INVENTORY> _inventoryRepository;
        private readonly ILogger<BaseController> _logger;

        /// <summary>
        /// Every dependency is stored as given; none is checked for null here.
        /// </summary>
        public BaseController(iBiz.Biz.Business business, Repository<WMS_TASK> tasks, Repository<SYS_MESSAGE> sysMessageRepository,
            Repository<WMS_LOCATION_INVENTORY> locationInventoryRepository, Repository<WMS_INVENTORY> inventoryRepository, ILogger<BaseController> logger)
        {
            Business = business;
            _tasks = tasks;
            _sysMessageRepository = sysMessageRepository;
            _locationInventoryRepository = locationInventoryRepository;
            _inventoryRepository = inventoryRepository;
            _logger = logger;
        }

        /// <summary>
        /// 通用业务
        /// </summary>
        private iBiz.Biz.Business Business { get; }

        /// <summary>
        /// 有备注时记录操作备注和业务编码
        /// </summary>
        private void AddRemarkExecute(object remarkExecuteObj, bool isExecute, object[] parameters)
        {
            // Nothing is logged when the remark is null or empty. The business code is read from
            // the second slot of parameters, so callers that pass only { true } log a null code,
            // while callers that pass { true, BizCode } log the code.
            if (!remarkExecuteObj.IsNullOrEmpty())
            {
                _logger.LogInformation("{BizCode} {Remark}", parameters.Length > 1 ? parameters[1] : null, remarkExecuteObj);
            }
        }

        /// <summary>
        /// JSON 作为 Entity 表的无类型记录
        /// </summary>
        private object HandleJson(ApiAction action, string json)
        {
            // Parses the raw Data text into a JObject, the untyped form used when no entity type
            // is resolved. Null text or JSON that is not an object makes Parse throw, and the
            // calling action's catch turns that into an error response.
            return JObject.Parse(json);
        }

        /// <summary>
        /// JSON 对象不变，新实体以 Data 填充
        /// </summary>
        private object HandleJson(ApiAction action, object entity)
        {
            // Items that were already deserialized as JSON tokens, such as the elements of a
            // List<dynamic> read by Newtonsoft, pass through untouched.
            if (entity is JToken)
            {
                return entity;
            }
            // Otherwise the given object is filled from the whole Data text, not from a list item.
            // Properties missing from the JSON keep whatever value the object already had.
            JsonConvert.PopulateObject(action.Data.ToString(), entity);
            return entity;
        }

        /// <summary>
        /// JSON 或以 Data 填充的新实体，作为该模型
        /// </summary>
        private object HandleJson(ApiAction action, object entity, Type type)
        {
            // With no type the item is returned as it is. A JSON token is converted straight into
            // the target type, and any other object falls through to the populate overload.
            // Example: in AddList an element {"Name":"A"} with a resolved type becomes an instance
            // of that type through ToObject.
            return type == null ? entity : entity is JToken json ? json.ToObject(type) : HandleJson(action, entity);
        }

        #region Add
        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> Add([FromBody] ApiAction action)
        {
            // The entity type can be null when no model matches the entity name and business code.
            var entityType = BaseDBConfig.GetEntityType(action.Entity, action.BizCode);
            var parameters = new object[] { true };
            AddRemarkExecute(action.RemarkExecuteObj, true, parameters);
            // The resolved type, the shared business, the HandleJson converter and the method name
            // AddAsync are passed to ExecuteResult as a string. This action has no try/catch of
            // its own, so any exception leaves the method.
            var response = await action.ExecuteResult<ApiAction, dynamic>(entityType, Business, null, HandleJson, "AddAsync", true, parameters);
            return Ok(response);
        }
        #endregion

        #region AddList
        /// <summary>
        /// 批量新增
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> AddList([FromBody] ApiAction action)
        {

            try
            {
                var entityType = BaseDBConfig.GetEntityType(action.Entity, action.BizCode);
                var parameters = new object[] { true };
                AddRemarkExecute(action.RemarkExecuteObj, true, parameters);
                // Data must be a JSON array, and each element is converted separately by
                // HandleJson. If Data does not parse, TryDeserializeJson returns null and
                // ConvertAll throws, and the catch below reports that.
                return Ok(await Business.AddListAsync(action,
                   TryDeserializeJson<List<dynamic>>(action.Data?.ToString()).ConvertAll(p => HandleJson(action, p, entityType)), true));
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }
        }
        #endregion

        #region Update
        /// <summary>
        /// 更新  有实体类和表名 （写库是以table为准，实体类必须区分大小写，因为有返回实体）
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>   
        [HttpPost]
        public async Task<IActionResult> Update([FromBody] ApiAction action)
        {

            try
            {
                // Update and UpdateByColumn build the same payload and call UpdateAsync with the
                // same arguments.
                var entityType = BaseDBConfig.GetEntityType(action.Entity, action.BizCode);
                var parameters = new object[] { true };
                AddRemarkExecute(action.RemarkExecuteObj, true, parameters);
                // Without a resolved type the whole Data text becomes one JObject. With a type,
                // NewDataEntity supplies an object that is then either converted with ToObject or
                // filled from Data, depending on whether that object is a JSON token.
                return Ok(await Business.UpdateAsync(action,
                   entityType == null
                   ? HandleJson(action, action.Data?.ToString())
                   : HandleJson(action, action.NewDataEntity(), entityType), true));
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }
        }
        #endregion

        #region UpdateList
        /// <summary>
        /// 批量更新
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>   
        [HttpPost]
        public async Task<IActionResult> UpdateList([FromBody] ApiAction action)
        {

            try
            {
                var entityType = BaseDBConfig.GetEntityType(action.Entity, action.BizCode);
                var parameters = new object[] { true };
                AddRemarkExecute(action.RemarkExecuteObj, true, parameters);
                var list = TryDeserializeJson<List<dynamic>>(action.Data?.ToString());
                // For this business code the parsed list goes to the material-arrival business
                // with the task, message and location-inventory repositories. This path skips
                // entity-type conversion and the shared business entirely.
                if (action.BizCode == "MTERIALARRIVAL_MESSAGE")
                {
                    return Ok(await iBiz.Biz.MaterialArrival.MaterialArrivalIBusiness.GetIBusiness()
                        .UpdateMasterAndDetailAsync(list, _tasks, _sysMessageRepository
                        , _locationInventoryRepository));
                }
                // For every other code each list item is converted. Without a type an item stays a
                // JObject through the two-argument HandleJson; with a type it becomes an instance
                // of that type.
                return Ok(await Business.UpdateListAsync(action,
                    list.ConvertAll(p => entityType == null
                    ? HandleJson(action, p)
                    : HandleJson(action, p, entityType)), true));
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }
        }
        #endregion

        #region UpdateByColumn
        /// <summary>
        /// 根据实体列更新 
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> UpdateByColumn([FromBody] ApiAction action)
        {
            try
            {
                var entityType = BaseDBConfig.GetEntityType(action.Entity, action.BizCode);
                var parameters = new object[] { true };
                AddRemarkExecute(action.RemarkExecuteObj, true, parameters);
                // Same conversion as Update: a JObject when no type resolves, otherwise a typed
                // model built from NewDataEntity.
                return Ok(await Business.UpdateAsync(action,
                    entityType == null
                    ? HandleJson(action, action.Data?.ToString())
                    : HandleJson(action, action.NewDataEntity(), entityType), true));
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }
        }
        #endregion

        #region Delete
        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> Delete([FromBody] ApiAction action)
        {

            try
            {
                // The business code goes into the second slot so the remark log records it.
                var parameters = new object[] { true, action.BizCode };
                AddRemarkExecute(action.RemarkExecuteObj, true, parameters);
                // Data is parsed as a query entity and adjusted by the request context before it
                // reaches any delete routine.
                var query = action.Data?.ToString().ToQueryEntityByContext();
                Task<ApiAction> delAction;
                // MATERIAL_ARRIVAL_INBOUND removes a master record through the material-arrival
                // business with the task repository. Other codes choose by ActionName:
                // DeleteInventory_I, DeleteInventory_M (which also receives a callback that
                // forwards to ValidateInventoryOperation with the action name, plus the inventory
                // repository), or the generic DeleteAsync.
                if (action.BizCode == "MATERIAL_ARRIVAL_INBOUND")
                {
                    delAction = iBiz.Biz.MaterialArrival.MaterialArrivalIBusiness.GetIBusiness().DelMaster(query, _tasks);
                }
                else delAction = action.ActionName == "DeleteInventory_I"
                    ? Business.DeleteInventory_I(action, BaseDBConfig.GetEntityType(action.Entity, action.BizCode), query, parameters)
                    : action.ActionName == "DeleteInventory_M"
                    ? Business.DeleteInventory_M(action, BaseDBConfig.GetEntityType(action.Entity, action.BizCode), query, parameters
                    , (tx, inventory, business, bizCode, list) => Business.ValidateInventoryOperation(tx, inventory, business, bizCode, list, action.ActionName),
                    _inventoryRepository)
                    : Business.DeleteAsync(action, BaseDBConfig.GetEntityType(action.Entity, action.BizCode), query, parameters);

                // The chosen delete task is awaited only here. Its result is applied to the
                // incoming action, and the action itself is returned as the response.
                action.SetSuccessResponseByResult(await delAction);
                return Ok(action);
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }
        }
        #endregion

        #region DeleteList
        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> DeleteList([FromBody] ApiAction action)
        {
            try
            {
                var parameters = new object[] { true, action.BizCode };
                AddRemarkExecute(action.RemarkExecuteObj, true, parameters);
                // Data is read as comma-separated keys; for example "7,8,9" gives three keys.
                // These are passed to the delete routines together with an empty query string.
                var keys = action.Data?.ToString().Split(',');
                Task<ApiAction> delAction;
                // For the material-arrival code only the first key is used, so "7,8" deletes by 7
                // alone.
                if (action.BizCode == "MATERIAL_ARRIVAL_INBOUND")
                {
                    keys[0].ToQueryEntityByContext();
                    delAction = iBiz.Biz.MaterialArrival.MaterialArrivalIBusiness.GetIBusiness().DelMaster(keys[0], _tasks);
                }
                else delAction =
                   action.ActionName == "DeleteInventory_I"
                   ? Business.DeleteInventory_I(action, BaseDBConfig.GetEntityType(action.Entity, action.BizCode), "", parameters, keys)
                   : action.ActionName == "DeleteInventory_M"
                    ? Business.DeleteInventory_M(action, BaseDBConfig.GetEntityType(action.Entity, action.BizCode), "", parameters
                    , (tx, inventory, business, bizCode, list) => Business.ValidateInventoryOperation(tx, inventory, business, bizCode, list, action.ActionName)
                    , _inventoryRepository, keys)
                   : Business.DeleteAsync(action, BaseDBConfig.GetEntityType(action.Entity, action.BizCode), "", parameters, keys);

                // As in Delete, the routine's result is applied to the incoming action, which is
                // what the client receives.
                action.SetSuccessResponseByResult(await delAction);
                return Ok(action);
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }
        }
        #endregion

        #region DeleteWhere
        /// <summary>
        /// 多事物批量删除
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> DeleteWhere([FromBody] ApiAction action)
        {
            try
            {

                // The business code is included so the remark log records it.
                var parameters = new object[] { true, action.BizCode };
                AddRemarkExecute(action.RemarkExecuteObj, true, parameters);
                // Data is read as a JSON array of strings, and the whole list goes to the chosen
                // delete routine. Unlike Delete and DeleteList, there is no material-arrival
                // branch here.
                var actions = TryDeserializeJson<List<string>>(action.Data?.ToString());
                var delAction = action.ActionName == "DeleteInventory_I"
                    ? Business.DeleteInventory_I(action, BaseDBConfig.GetEntityType(action.Entity, action.BizCode), actions, parameters)
                    : action.ActionName == "DeleteInventory_M"
                    ? Business.DeleteInventory_M(action, BaseDBConfig.GetEntityType(action.Entity, action.BizCode), actions, parameters
                    , (tx, inventory, business, bizCode, list) => Business.ValidateInventoryOperation(tx, inventory, business, bizCode, list, action.ActionName)
                    , _inventoryRepository)
                    : Business.DeleteAsync(action, BaseDBConfig.GetEntityType(action.Entity, action.BizCode), actions, parameters);

                // The awaited result is applied to the action, which is returned as the response.
                action.SetSuccessResponseByResult(await delAction);
                return Ok(action);
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }
        }
        #endregion

        #region Json 序列化
        /// <summary>
        /// Returns default(T) instead of throwing when the text is not valid JSON for T. Null text
        /// also throws inside JsonConvert and is swallowed the same way, so callers get null for
        /// list and query types.
        /// </summary>
        private T TryDeserializeJson<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
                return default(T);
            }
        }
        #endregion

        #region Query

        /// <summary>
        /// 根据上下文查询（如果传ModelName则按实体类查询，以后确定所有sql都支持的话，不用实体类 )
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> Query([FromBody] ApiActionExt action)
        {
            try
            {
                // Data is parsed into a query entity using the entity, selected columns and
                // MaxNumber, then adjusted by context. The envelope's entity, paging, three sort
                // keys and business code then overwrite the matching query fields.
                var query = action.Data?.ToString().ToQueryEntity(action.Entity, action.SelectColumns, action.MaxNumber).ToQueryEntityByContext();
                query.Entity = action.Entity;
                query.SelectColumns = action.SelectColumns;
                query.IsReturnJson = action.IsReturnJson;
                query.PageIndex = action.PageIndex;
                query.PageSize = action.PageSize;
                query.SortingField1 = action.SortingField1;
                query.IsAsc1 = action.IsAsc1;
                query.SortingField2 = action.SortingField2;
                query.IsAsc2 = action.IsAsc2;
                query.SortingField3 = action.SortingField3;
                query.IsAsc3 = action.IsAsc3;
                query.BizCode = action.BizCode;
                //把传过来的总记录数也传回去
                query.TotalCount = action.TotalCount;
                // ExecuteResult receives the finished query first, and ExecuteResultAsync, which
                // takes no query argument, is awaited afterwards. That is why every field must be
                // set before the first call.
                action.ExecuteResult(query);
                return Ok(await action.ExecuteResultAsync());
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }

        }

        /// <summary>
        /// 根据上下文查询 （如果传ModelName则按实体类查询，以后确定所有sql都支持的话，不用实体类 )
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> QueryWhere([FromBody] ApiActionExt action)
        {
            try
            {
                // Unlike Query, Data here is itself a serialized QueryEntity and is deserialized
                // directly, with no context step. If the JSON is invalid the result is null, the
                // property writes below throw, and the catch reports the error.
                var query = TryDeserializeJson<QueryEntity>(action.Data?.ToString());
                query.Entity = action.Entity;
                query.SelectColumns = action.SelectColumns;
                query.IsReturnJson = action.IsReturnJson;
                query.PageIndex = action.PageIndex;
                query.PageSize = action.PageSize;
                query.SortingField1 = action.SortingField1;
                query.IsAsc1 = action.IsAsc1;
                query.SortingField2 = action.SortingField2;
                query.IsAsc2 = action.IsAsc2;
                query.SortingField3 = action.SortingField3;
                query.IsAsc3 = action.IsAsc3;
                query.BizCode = action.BizCode;
                //把传过来的总记录数也传回去
                query.TotalCount = action.TotalCount;
                // Same two-step execution as Query: the query is handed over first, then the
                // action runs.
                action.ExecuteResult(query);
                return Ok(await action.ExecuteResultAsync());
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }

        }

        #endregion

        #region QueryPage
        [HttpPost]
        public async Task<IActionResult> QueryPage([FromBody] ApiActionExt action)
        {
            try
            {
                // Parsing matches Query, but only two sort keys are copied. The query is given to
                // QueryPageAsync instead of being run through the action.
                var query = action.Data?.ToString().ToQueryEntity(action.Entity, action.SelectColumns,
                    action.MaxNumber).ToQueryEntityByContext();
                query.Entity = action.Entity;
                query.SelectColumns = action.SelectColumns;
                query.IsReturnJson = action.IsReturnJson;
                query.PageIndex = action.PageIndex;
                query.PageSize = action.PageSize;
                query.SortingField1 = action.SortingField1;
                query.IsAsc1 = action.IsAsc1;
                query.SortingField2 = action.SortingField2;
                query.IsAsc2 = action.IsAsc2;
                query.BizCode = action.BizCode;
                //把传过来的总记录数也传回去
                query.TotalCount = action.TotalCount;
                // The shared business receives both the envelope and the query for the paged
                // lookup.
                return Ok(await Business.QueryPageAsync(action, query));
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }
        }
        #endregion

        #region QueryCustomPage

        /// <summary>
        /// 根据上下文查询 （如果传ModelName则按实体类查询，以后确定所有sql都支持的话，不用实体类 )
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> QueryCustomPage([FromBody] ApiActionExt action)
        {
            try
            {
                var query = TryDeserializeJson<QueryEntity>(action.Data?.ToString());
                query.Entity = action.Entity;
                query.SelectColumns = action.SelectColumns;
                query.IsReturnJson = action.IsReturnJson;
                query.PageIndex = action.PageIndex;
                query.PageSize = action.PageSize;
                query.SortingField1 = action.SortingField1;
                query.IsAsc1 = action.IsAsc1;
                query.SortingField2 = action.SortingField2;
                query.IsAsc2 = action.IsAsc2;
                query.BizCode = action.BizCode;
                //把传过来的总记录数也传回去
                query.TotalCount = action.TotalCount;
                // QueryCustomPageAsync is called with the envelope and its business code.
                return Ok(await Business.QueryCustomPageAsync(action, action.BizCode));
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }

        }

        #endregion

        #region QueryCustom

        /// <summary>
        /// 根据上下文查询（组合SQL自定义) 
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> QueryCustom([FromBody] ApiActionExt action)
        {
            try
            {
                var query = TryDeserializeJson<QueryEntity>(action.Data?.ToString());
                query.Entity = action.Entity;
                query.SelectColumns = action.SelectColumns;
                query.IsReturnJson = action.IsReturnJson;
                query.PageIndex = action.PageIndex;
                query.PageSize = action.PageSize;
                query.SortingField1 = action.SortingField1;
                query.IsAsc1 = action.IsAsc1;
                query.SortingField2 = action.SortingField2;
                query.IsAsc2 = action.IsAsc2;
                query.IsAsc3 = action.IsAsc3;
                // Besides paging, this action copies Take and Skip from the envelope.
                query.Take = action.Take;
                query.Skip = action.Skip;
                query.BizCode = action.BizCode;
                //把传过来的总记录数也传回去
                query.TotalCount = action.TotalCount;
                // QueryCustomAsync is called with the envelope and its business code.
                return Ok(await Business.QueryCustomAsync(action, action.BizCode));
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }

        }
        #endregion

        #region QuerySQL
        /// <summary>
        /// 根据上下文查询（组合SQL自定义) 
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> QuerySQL([FromBody] ApiActionExt action)
        {
            try
            {
                // Data is parsed with no entity or column hints before the context step.
                var query = action.Data?.ToString().ToQueryEntity().ToQueryEntityByContext();
                query.Entity = action.Entity;
                query.SelectColumns = action.SelectColumns;
                query.IsReturnJson = action.IsReturnJson;
                query.PageIndex = action.PageIndex;
                query.PageSize = action.PageSize;
                query.SortingField1 = action.SortingField1;
                query.IsAsc1 = action.IsAsc1;
                query.SortingField2 = action.SortingField2;
                query.IsAsc2 = action.IsAsc2;
                query.IsAsc3 = action.IsAsc3;
                query.Take = action.Take;
                query.Skip = action.Skip;
                query.BizCode = action.BizCode;
                //把传过来的总记录数也传回去
                query.TotalCount = action.TotalCount;
               
                // The envelope's SQL parameters are attached last, so QuerySQLAsync receives them
                // along with the query.
                query.SqlParameters = action.SqlParameters;
                return Ok(await Business.QuerySQLAsync(action, query));
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }

        }
        #endregion

        #region QuerySQLPage
        /// <summary>
        /// 根据上下文查询（组合SQL自定义) 
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> QuerySQLPage([FromBody] ApiActionExt action)
        {
            try
            {
                // Parsing and field copying match QuerySQL; only the business call differs.
                var query = action.Data?.ToString().ToQueryEntity().ToQueryEntityByContext();
                query.Entity = action.Entity;
                query.SelectColumns = action.SelectColumns;
                query.IsReturnJson = action.IsReturnJson;
                query.PageIndex = action.PageIndex;
                query.PageSize = action.PageSize;
                query.SortingField1 = action.SortingField1;
                query.IsAsc1 = action.IsAsc1;
                query.SortingField2 = action.SortingField2;
                query.IsAsc2 = action.IsAsc2;

                query.IsAsc3 = action.IsAsc3;
                query.Take = action.Take;
                query.Skip = action.Skip;
                query.BizCode = action.BizCode;
                //把传过来的总记录数也传回去
                query.TotalCount = action.TotalCount;
                // The SQL parameters travel with the query to the paged SQL call.
                query.SqlParameters = action.SqlParameters;
                return Ok(await Business.QuerySQLPageAsync(action, query));
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }

        }
        #endregion

        #region Count
        /// <summary>
        /// 根据上下文查询
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> Count([FromBody] ApiAction action)
        {
            try
            {
                // Only the entity is copied onto the query; paging and sort fields are not used
                // for a count.
                var query = action.Data?.ToString().ToQueryEntity().ToQueryEntityByContext();
                query.Entity = action.Entity;
                var parameters = new object[] { true, action.BizCode };
                AddRemarkExecute(action.RemarkExecuteObj, true, parameters);
                // The count runs against the resolved entity type with { true, BizCode } as
                // parameters, and GetResponse wraps the result.
                var result = await Business.QueryCountAsync(BaseDBConfig.GetEntityType(action.Entity, action.BizCode), query, parameters);
                return Ok(action.GetResponse(result, true));
            }

            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }
        }
        #endregion

        #region ExecuteSqlCommand
        /// <summary>
        /// 执行SQL命令
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> ExecuteSqlCommand([FromBody] ApiAction action)
        {
            try
            {
                // Data is passed as the command text together with the IsAsync flag. No entity
                // type or remark logging is involved.
                var response = action.GetResponse(await Business.ExecuteSqlCommandAsync(action.Data?.ToString(), action.IsAsync), true);
                return Ok(response);
            }

            catch (Exception ex)
            {
                // The catch builds its error on GetResponse() rather than on the incoming action.
                return Ok(action.GetResponse().CatchExceptionWithLog(ex));
            }
        }
        #endregion

        #region QueryEnum

        /// <summary>
        /// 查询枚举 
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public IActionResult QueryEnum([FromBody] ApiAction action)
        {
            try
            {
                // With empty Data the full enum list for the new data entity is returned.
                // Otherwise Data is passed as the second argument of EnumHelper.GetList.
                ApiAction result = string.IsNullOrEmpty(action.Data?.ToString())
                    ? action.GetResponse(EnumHelper.GetList(action.NewDataEntity()))
                    : action.GetResponse(EnumHelper.GetList(action.NewDataEntity(), action.Data?.ToString()));
                return Ok(result);
            }
            catch (Exception ex)
            {
                return Ok(action.GetResponse().CatchExceptionWithLog(ex));
            }

        }

        #endregion

        #region AddAfterDeleteAsync

        /// <summary>
        /// 先删再新增 
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> AddAfterDeleteAsync([FromBody] ApiAction action)
        {

            try
            {
                var parameters = new object[] { true, action.BizCode };
                AddRemarkExecute(action.RemarkExecuteObj, true, parameters);
                // Data is parsed through ToQueryEntity before the context step. This query selects
                // the rows to delete, and the same Data text is reused below for the add.
                var query = action.Data?.ToString().ToQueryEntity().ToQueryEntityByContext();
                //先删
                var deleteResponse = action.ActionName == "DeleteInventory_I"
                    ? await Business.DeleteInventory_I(action, BaseDBConfig.GetEntityType(action.Entity, action.BizCode), query, parameters)
                    : action.ActionName == "DeleteInventory_M"
                    ? await Business.DeleteInventory_M(action, BaseDBConfig.GetEntityType(action.Entity, action.BizCode), query, parameters
                    , (tx, inventory, business, bizCode, list) => Business.ValidateInventoryOperation(tx, inventory, business, bizCode, list, action.ActionName)
                    , _inventoryRepository)
                    : await Business.DeleteAsync(action, BaseDBConfig.GetEntityType(action.Entity, action.BizCode), query, parameters);

                // The add runs only after a successful delete. Otherwise the delete response is
                // returned as it is and nothing is added.
                if (deleteResponse.Success)
                {
                    // Success and StateCode are set on the action before the add is attempted.
                    action.Success = true;
                    action.StateCode = StateCode.Success;
                //删成功后
                    var parameters2 = new object[] { true };
                    AddRemarkExecute(action.RemarkExecuteObj, true, parameters2);
                    // This step branches on DataType rather than on a resolved entity type. The
                    // typed path uses the two-argument HandleJson, which fills NewDataEntity from
                    // Data without any ToObject conversion.
                    var addAction = await Business.AddAsync(action,
                        action.DataType == null ?
                        HandleJson(action, action.Data?.ToString()) :
                        HandleJson(action, action.NewDataEntity()), parameters2);

                // The add result is applied to the action, which is returned as the response.
                action.SetSuccessResponseByResult(addAction);
                return Ok(action);
                }
                // On a failed delete, the client receives the delete response object instead of
                // the incoming action.
                return Ok(deleteResponse);

            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }
        }
        #endregion

        #region 上传文件
        [HttpPost]
        public async Task<IActionResult> Upload([FromForm] string entityName, IFormFile file)
        {
            // A missing or empty file is rejected with 400 before any disk access.
            if (file == null || file.Length == 0)
                return BadRequest("No file uploaded.");
            string folderName;
            //不同上传类型上传到不同的目录
            if (entityName == "BAS_LABEL_TEMP" || entityName == "BAS_LABEL_VAR")
                folderName = "upload/Template";
            else
                folderName = "upload";

            // Only the file-name part of the client's name is kept. If UploadAddress is missing
            // the path is relative to the process working directory, and FileMode.Create replaces
            // any existing file with the same name.
            var path = Path.Combine(BizConfig.Configuration["UploadAddress"] ?? "", folderName, Path.GetFileName(file.FileName));
            using (var stream = new FileStream(path, FileMode.Create))
            {
                await file.CopyToAsync(stream);
            }
            // The returned path follows the storage choice. A BAS_LABEL_TEMP file named a.txt
            // gives DownloadAddress + "/Template/a.txt", while other entities give DownloadAddress
            // + "/a.txt".
            var downFolderName = !(entityName == "BAS_LABEL_TEMP" || entityName == "BAS_LABEL_VAR") ? "" : "/Template";
            return Ok(new { fileName = file.FileName, contentType = file.ContentType, length = file.Length, path 
                = BizConfig.Configuration["DownloadAddress"]+ downFolderName + "/" + Path.GetFileName(file.FileName) });
        }
        #endregion

        #region ImportExcel

        /// <summary>
        /// 导入Excel数据
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> ImportExcel([FromBody] ApiAction<ImportInput> action)
        {
            try
            {
                // A one-slot parameter array is used, so the remark log records no business code.
                var parameters = new object[] { true };
                AddRemarkExecute(action.RemarkExecuteObj, true, parameters);
                // The import is delegated with the entity name, the Data cast to ImportInput and
                // the business code. Exceptions become error responses through the catch.
                var response = await Business.ImportExcel(action.Entity, action.Data as ImportInput, action.BizCode, parameters);
                return Ok(response);
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }
        }
        #endregion

        #region ValidateTableImport

        /// <summary>
        /// 验证表数据
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> ValidateTableImport([FromBody] ApiAction<ImportValidateInput> action)
        {
            try
            {
                var parameters = new object[] { true };
                AddRemarkExecute(action.RemarkExecuteObj, true, parameters);
                // Validation is delegated the same way as the import, with the Data cast to
                // ImportValidateInput.
                var response = await Business.ValidateTableImport(action.Entity, action.Data as ImportValidateInput, action.BizCode, parameters);
                return Ok(response);
            }
            catch (Exception ex)
            {
                return Ok(action.CatchExceptionWithLog(ex));
            }
        }
        #endregion

    }
}
