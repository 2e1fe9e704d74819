/*
 * Generic controller operations that hand an ApiAction together with records or query conditions
 * to Biz.Db, then wrap the outcome with action.GetResponse. Writes go through Db.Write, with
 * Db.Insert or Db.Update passed as the operation. Deletes first turn keys, where text, a list of
 * where texts or a QueryEntity into QueryEntity objects via Queries. The inventory deletes work
 * inside one Db.Run transaction: they read the rows to be removed, let an optional validate
 * callback veto them, put their quantities back onto WMS_INVENTORY, and then delete. None of the
 * async methods awaits anything, so each does its work before its task is returned.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Rhea.Common;
using Tiger.IBusiness;
using Tiger.Model;
using Tiger.Model.Ext;

namespace Tiger.Api.iBiz
{
    public static partial class Biz
    {
        /// <summary>
        /// 控制器的通用业务
        /// </summary>
        public class Business
        {
            /// <summary>
            /// 新增一条
            /// </summary>
            public async Task<ApiAction> AddAsync(ApiAction action, object record, params object[] parameters)
            {
                // The single record is wrapped in a list so it can share Db.Write with the batch
                // path; the response carries only element [0] of what Write returns.
                return action.GetResponse(Db.Write(new List<object> { record }, action.Entity, Db.Insert)[0]);
            }

            /// <summary>
            /// 批量新增
            /// </summary>
            public async Task<ApiAction> AddListAsync(ApiAction action, List<object> list, params object[] parameters)
            {
                return action.GetResponse(Db.Write(list, action.Entity, Db.Insert));
            }

            /// <summary>
            /// 按主键更新一条
            /// </summary>
            public async Task<ApiAction> UpdateAsync(ApiAction action, object record, params object[] parameters)
            {
                return action.GetResponse(Db.Write(new List<object> { record }, action.Entity, Db.Update)[0]);
            }

            /// <summary>
            /// 按主键批量更新
            /// </summary>
            public async Task<ApiAction> UpdateListAsync(ApiAction action, List<object> list, params object[] parameters)
            {
                return action.GetResponse(Db.Write(list, action.Entity, Db.Update));
            }

            /// <summary>
            /// 删除：where 文本、主键、where 文本列表（一个事务）或查询条件，Data 为删除条数
            /// </summary>
            public async Task<ApiAction> DeleteAsync(ApiAction action, Type entityType, object where, object[] parameters, string[] keys = null)
            {
                var table = entityType?.Name ?? action.Entity;
                // Every query runs in the one transaction that Db.Run supplies, and Data is the
                // sum of the counts from each Db.Delete; for example, two where texts that remove
                // 3 and 2 rows give 5.
                return action.GetResponse(Db.Run(tx => Queries(entityType, where, keys).Sum(q => Db.Delete(tx, table, q.Where, q.SqlParameters))));
            }

            /// <summary>
            /// keys wins over where. A List&lt;string&gt; becomes one QueryEntity per text, each
            /// resolved through ToQueryEntityByContext first. Any other where is used as is if it
            /// is a QueryEntity, and is otherwise read as where text.
            /// </summary>
            private static List<QueryEntity> Queries(Type entityType, object where, string[] keys)
            {
                return keys != null ? new List<QueryEntity> { Db.KeysQuery(entityType, keys) }
                    : where is List<string> list ? list.ConvertAll(w => w.ToQueryEntityByContext().ToQueryEntity())
                    : new List<QueryEntity> { where as QueryEntity ?? (where as string).ToQueryEntity() };
            }

            /// <summary>
            /// 删除库存单据并从 WMS_INVENTORY 扣回数量
            /// </summary>
            public async Task<ApiAction> DeleteInventory_I(ApiAction action, Type entityType, object where, object[] parameters, string[] keys = null)
            {
                // No validate callback is passed, so quantities go back to inventory without any
                // stock check.
                return await DeleteInventory_M(action, entityType, where, parameters, null, new Repository<WMS_INVENTORY>(), keys);
            }

            /// <summary>
            /// 删除库存单据并从 WMS_INVENTORY 扣回数量，先经 validate 检查
            /// </summary>
            public async Task<ApiAction> DeleteInventory_M(ApiAction action, Type entityType, object where, object[] parameters,
                Func<SqliteTransaction, Repository<WMS_INVENTORY>, Business, string, List<JObject>, ApiAction> validate,
                Repository<WMS_INVENTORY> inventoryRepository, string[] keys = null)
            {
                var table = entityType?.Name ?? action.Entity;
                var queries = Queries(entityType, where, keys);
                return Db.Run(tx =>
                {
                    // The rows are read before anything is deleted, in the same transaction, so
                    // validate and the deduction loop see the rows the delete will target.
                    var rows = queries.SelectMany(q => Db.Rows(tx, table, q.Where, q.SqlParameters)).ToList();
                    var validation = validate?.Invoke(tx, inventoryRepository, this, action.BizCode, rows);
                    // A failed validation returns before any inventory row is saved or any delete
                    // runs.
                    if (validation?.Success == false)
                    {
                        return validation;
                    }
                    foreach (var row in rows)
                    {
                        var stocks = inventoryRepository.Query(tx, "MATERIAL_CODE = @code", new { code = (string)row["MATERIAL_CODE"] });
                        var left = (decimal)row["QTY"];
                        foreach (var stock in stocks)
                        {
                            // 逐条扣到零，余下的记在最后一条
                            var take = stock == stocks.Last() ? left : Math.Min(left, Math.Max(stock.QTY, 0));
                            stock.QTY -= take;
                            left -= take;
                            inventoryRepository.Save(tx, stock);
                        }
                    }
                    // The delete runs only after every stock row has been saved, and Data is the
                    // total number of rows deleted.
                    return action.GetResponse(queries.Sum(q => Db.Delete(tx, table, q.Where, q.SqlParameters)));
                });
            }

            /// <summary>
            /// 库存是否够扣
            /// </summary>
            public ApiAction ValidateInventoryOperation(SqliteTransaction tx, Repository<WMS_INVENTORY> inventoryRepository, Business business,
                string bizCode, List<JObject> list, string actionName)
            {
                // Rows are grouped per material, so several rows of one material are checked
                // together against its total stock. The first material found short returns a
                // failure, and later materials are not checked. Because of the extra actionName
                // parameter, DeleteInventory_M can take this method only through a lambda that
                // supplies that text.
                foreach (var material in list.GroupBy(r => (string)r["MATERIAL_CODE"]))
                {
                    // Example: stock rows of 5 and 3 total 8; request rows of 6 and 4 total 10, so
                    // the check fails.
                    var stock = inventoryRepository.Query(tx, "MATERIAL_CODE = @code", new { code = material.Key }).Sum(s => s.QTY);
                    if (stock < material.Sum(r => (decimal)r["QTY"]))
                    {
                        return new ApiAction($"物料 {material.Key} 库存不足，{actionName} 后库存将小于零", false);
                    }
                }
                return new ApiAction();
            }

            /// <summary>
            /// 分页查询
            /// </summary>
            public async Task<ApiAction> QueryPageAsync(ApiActionExt action, QueryEntity query)
            {
                return action.GetResponse(Db.Select(query));
            }

            /// <summary>
            /// 按 where 条件或整条 SQL 查询
            /// </summary>
            public Task<ApiAction> QuerySQLAsync(ApiActionExt action, QueryEntity query)
            {
                // Returns exactly what QueryPageAsync returns; whether the result is paged depends
                // on the fields of query, not on this method.
                return QueryPageAsync(action, query);
            }

            /// <summary>
            /// 按 where 条件或整条 SQL 分页查询
            /// </summary>
            public Task<ApiAction> QuerySQLPageAsync(ApiActionExt action, QueryEntity query)
            {
                return QueryPageAsync(action, query);
            }

            /// <summary>
            /// BAS_CUSTOM_QUERY 中该 BizCode 的 SQL，按 Data 的 Where 过滤
            /// </summary>
            public async Task<ApiAction> QueryCustomAsync(ApiActionExt action, string bizCode)
            {
                // The configuration row is read in its own transaction. A bizCode with no
                // BAS_CUSTOM_QUERY row throws instead of returning a failed ApiAction.
                var custom = Db.Run(tx => Db.Rows(tx, nameof(BAS_CUSTOM_QUERY), "BIZ_CODE = @bizCode", new { bizCode })).FirstOrDefault()
                    ?? throw new Exception($"未配置自定义查询 {bizCode}");
                // Round-tripping action through JObject copies every property with a matching name
                // into a new QueryEntity before Sql and Where are set.
                var query = JObject.FromObject(action).ToObject<QueryEntity>();
                query.Sql = (string)custom["SQL_TEXT"];
                // Where is taken only when Data is a JObject; any other Data leaves Where null.
                query.Where = (action.Data as JObject)?["Where"]?.ToString();
                return action.GetResponse(Db.Select(query.ToQueryEntityByContext()));
            }

            /// <summary>
            /// 自定义查询分页
            /// </summary>
            public Task<ApiAction> QueryCustomPageAsync(ApiActionExt action, string bizCode)
            {
                return QueryCustomAsync(action, bizCode);
            }

            /// <summary>
            /// 符合条件的条数
            /// </summary>
            public async Task<Result> QueryCountAsync(Type entityType, QueryEntity query, object[] parameters)
            {
                return new Result { Data = Db.Count(query) };
            }

            /// <summary>
            /// 执行 SQL 命令，答影响行数
            /// </summary>
            public async Task<int> ExecuteSqlCommandAsync(string sql, bool isAsync)
            {
                return Db.Run(tx => tx.Connection.Execute(sql, null, tx));
            }

            /// <summary>
            /// 从上传的 Excel 导入
            /// </summary>
            public Task<ApiAction> ImportExcel(string entity, ImportInput input, string bizCode, object[] parameters)
            {
                return DI.Resolve<IImportExcel>().Import(entity, input);
            }

            /// <summary>
            /// 逐行验证导入数据
            /// </summary>
            public Task<ApiAction> ValidateTableImport(string entity, ImportValidateInput input, string bizCode, object[] parameters)
            {
                return DI.Resolve<IImportExcel>().ValidateTableImport(entity, input);
            }
        }
    }
}
