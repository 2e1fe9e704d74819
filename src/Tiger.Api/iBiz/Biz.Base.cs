/*
 * Serves generic record operations for whichever table the current API action names. Writes go
 * through Write, which splits the input into records and hands each one to a Db insert, update,
 * save or delete inside one transaction. Reads go through Find, which builds a QueryEntity from
 * the current action, the filter and optional paging, then adds login and organisation checks
 * before calling Db.Select. Methods that return ApiAction wrap their Result with the current
 * action's GetResponse through Respond, while the others hand the Result back as it is. Count and
 * existence checks reuse Find and reduce its TotalCount, and export and upload write files under
 * the upload folder and answer download links.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using MiniExcelLibs;
using Newtonsoft.Json.Linq;
using Rhea.Common;
using Tiger.Model;
using Tiger.Model.Ext;

namespace Tiger.Api.iBiz
{
    public static partial class Biz
    {
        /// <summary>
        /// 通用记录业务，表与分页取自当前请求
        /// </summary>
        public static class Base
        {
            /// <summary>
            /// Falls back to a new ApiActionExt when no action is current, so Entity and the other
            /// fields Find copies then come from that new instance.
            /// </summary>
            private static ApiActionExt Current => ApiAction.Current ?? new ApiActionExt();

            private static ApiAction Respond(Result result)
            {
                return Current.GetResponse(result);
            }

            /// <summary>
            /// The records the caller passes are the ones written: Db.Each keeps references to
            /// them, and Db.Insert copies generated keys back into each, so Data shows new ID or id
            /// values. A JSON record goes to the table named by Current.Entity, and a model goes to
            /// the table named by its class. If one write throws, nothing is committed.
            /// </summary>
            private static Result Write(object records, Func<SqliteTransaction, string, object, object> write)
            {
                Db.Write(Db.Each(records), Current.Entity, write);
                return new Result { Data = records };
            }

            /// <summary>
            /// 新增一条
            /// </summary>
            public static async Task<Result> AddAsync(object entity, bool isAsync)
            {
                return Write(entity, Db.Insert);
            }

            /// <summary>
            /// 批量新增
            /// </summary>
            public static async Task<Result> AddListAsync(object entities, bool isAsync)
            {
                return Write(entities, Db.Insert);
            }

            /// <summary>
            /// 新增一条，答请求的响应
            /// </summary>
            public static async Task<ApiAction> CreateAsync(object entity, bool isAsync)
            {
                // Does the same write as AddAsync; only the wrapping in the action's response
                // differs.
                return Respond(Write(entity, Db.Insert));
            }

            /// <summary>
            /// 批量新增，答请求的响应
            /// </summary>
            public static async Task<ApiAction> BatchCreateAsync(object entities, bool isAsync)
            {
                return Respond(Write(entities, Db.Insert));
            }

            /// <summary>
            /// 按主键更新一条
            /// </summary>
            public static async Task<Result> UpdateAsync(object entity, bool isAsync)
            {
                return Write(entity, Db.Update);
            }

            /// <summary>
            /// 按主键批量更新，答请求的响应
            /// </summary>
            public static async Task<ApiAction> BatchUpdateAsync(object entities, bool isAsync)
            {
                return Respond(Write(entities, Db.Update));
            }

            /// <summary>
            /// 新增或按主键更新一条
            /// </summary>
            public static async Task<Result> SaveAsync(object entity, bool isAsync)
            {
                return Write(entity, Db.Save);
            }

            /// <summary>
            /// 批量新增或按主键更新
            /// </summary>
            public static async Task<Result> SaveListAsync(object entities, bool isAsync)
            {
                return Write(entities, Db.Save);
            }

            /// <summary>
            /// 保存 Data 中的记录，答请求的响应
            /// </summary>
            public static async Task<ApiAction> SaveAsync(object entity, object data, bool isAsync)
            {
                // The table comes from each record in data (its class, or Current.Entity for
                // JSON), as in every Write call.
                return Respond(Write(data, Db.Save));
            }

            /// <summary>
            /// 删除所给记录
            /// </summary>
            public static async Task<Result> DeleteAsync(object entities, bool isAsync)
            {
                // Each record is deleted by its own id or ID value, and the records come back
                // unchanged in Data.
                return Write(entities, Db.DeleteRecord);
            }

            /// <summary>
            /// 按主键删除当前表的记录
            /// </summary>
            public static async Task<ApiAction> DeleteAsync(string[] ids, bool isAsync)
            {
                // The key column is id when the current entity's class has an id property, and ID
                // otherwise, including when the entity name matches no class. Data is the number
                // of rows deleted, which is 0 when no key matches.
                var query = Db.KeysQuery(BaseDBConfig.GetEntityType(Current.Entity, null), ids);
                return Respond(new Result { Data = Db.Run(tx => Db.Delete(tx, Current.Entity, query.Where, query.SqlParameters)) });
            }

            /// <summary>
            /// 先按主键删除再新增
            /// </summary>
            public static async Task<Result> AddAfterDeleteAsync(object entities)
            {
                // DeleteRecord returns the record it was given, so the same record is inserted
                // right after its row is removed. All records share one transaction, so a failed
                // insert leaves the old rows in place.
                return Write(entities, (tx, table, record) => Db.Insert(tx, table, Db.DeleteRecord(tx, table, record)));
            }

            /// <summary>
            /// 按主键取一条
            /// </summary>
            public static async Task<ApiAction> GetEntityAsync(object entity, bool isAsync)
            {
                // The entity's scalar columns become the query, which Find uses as given because
                // it is already a QueryEntity.
                var result = Find(null, Db.Row(entity).ToQueryEntity());
                // Db.Each turns the result list into items, and FirstOrDefault answers null when
                // nothing matched.
                return Respond(new Result { Data = Db.Each(result.Data).FirstOrDefault() });
            }

            /// <summary>
            /// 按过滤条件查询
            /// </summary>
            public static async Task<Result> QueryAsync(object filter, bool isAsync, bool needInclude)
            {
                return Find(null, filter, null, needInclude);
            }

            /// <summary>
            /// 按实体和过滤条件查询
            /// </summary>
            public static async Task<Result> QueryAsync(object entity, object filter, bool isAsync, bool needInclude)
            {
                return Find(entity, filter, null, needInclude);
            }

            /// <summary>
            /// 登录有效时按过滤条件查询
            /// </summary>
            public static async Task<Result> QueryByAuthAsync(object filter, AuthOption option, bool isAsync, bool needInclude)
            {
                return Find(null, filter, option, needInclude);
            }

            /// <summary>
            /// 登录有效时按实体和过滤条件查询
            /// </summary>
            public static async Task<Result> QueryByAuthAsync(object entity, object filter, AuthOption option, bool isAsync, bool needInclude)
            {
                return Find(entity, filter, option, needInclude);
            }

            /// <summary>
            /// 按过滤条件分页查询
            /// </summary>
            public static async Task<Result> QueryPageAsync(object filter, bool isAsync, bool needInclude)
            {
                // Paging applies only when filter is a PageInput, whose PageIndex and PageSize
                // Find copies; otherwise paging comes from the current action.
                return Find(null, filter, null, needInclude);
            }

            /// <summary>
            /// 登录有效时按过滤条件分页查询
            /// </summary>
            public static async Task<Result> QueryByAuthPageAsync(object filter, AuthOption option, bool isAsync, bool needInclude)
            {
                return Find(null, filter, option, needInclude);
            }

            /// <summary>
            /// 分页查询，答请求的响应
            /// </summary>
            public static async Task<ApiAction> QueryPageAsync(object entity, object filter, bool isAsync)
            {
                // Runs without an AuthOption, so no login or organisation check is made.
                return Respond(Find(entity, filter));
            }

            /// <summary>
            /// 按实体和 where 条件或整条 SQL 查询
            /// </summary>
            public static async Task<Result> QuerySqlAsync(object entity, object filter, bool isAsync, bool needInclude)
            {
                return Find(entity, filter, null, needInclude);
            }

            /// <summary>
            /// 按 where 条件或整条 SQL 查询
            /// </summary>
            public static async Task<Result> QuerySqlAsync(object filter, bool isAsync, bool needInclude)
            {
                return Find(null, filter, null, needInclude);
            }

            /// <summary>
            /// 登录有效时按 where 条件或整条 SQL 查询
            /// </summary>
            public static async Task<Result> QuerySqlWithTokenValidationAsync(object filter, AuthOption option, bool isAsync, bool needInclude)
            {
                return Find(null, filter, option, needInclude);
            }

            /// <summary>
            /// 符合条件的条数
            /// </summary>
            public static async Task<Result> CountAsync(object entity, object filter, bool isAsync)
            {
                // Find still reads the matching rows, but only its TotalCount is kept, which is
                // the full match count before paging.
                return Total(Find(entity, filter), false);
            }

            /// <summary>
            /// 登录有效时符合条件的条数
            /// </summary>
            public static async Task<Result> CountByAuthAsync(object entity, object filter, AuthOption option, bool isAsync)
            {
                return Total(Find(entity, filter, option), false);
            }

            /// <summary>
            /// 是否有符合条件的记录
            /// </summary>
            public static async Task<Result> IsExistAsync(object entity, object filter, bool isAsync)
            {
                // For example, a TotalCount of 3 gives Data true and a TotalCount of 0 gives
                // false.
                return Total(Find(entity, filter), true);
            }

            /// <summary>
            /// 登录有效时是否有符合条件的记录
            /// </summary>
            public static async Task<Result> IsExistByAuthAsync(object entity, object filter, AuthOption option, bool isAsync)
            {
                // An expired login comes back as Find's failure result unchanged, not as false.
                return Total(Find(entity, filter, option), true);
            }

            /// <summary>
            /// 把 Where 下的记录写为上传目录中的 .xlsx，答其下载地址
            /// </summary>
            public static async Task<ApiAction> ExportExcelAsync(object entity, ExportInput input, bool isAsync)
            {
                // A null input or Where gives an empty filter, so the whole table is exported,
                // still limited by any paging Find takes from the current action.
                var result = Find(entity, input?.Where);
                // The default name is the entity, an underscore, the 14-digit local time from year
                // to second, and .xlsx.
                var fileName = input?.FileName ?? $"{Current.Entity}_{DateTime.Now:yyyyMMddHHmmss}.xlsx";
                // Each record is reduced to its scalar columns and turned into a name-to-value
                // dictionary, which MiniExcel writes as one sheet row.
                var rows = Db.Each(result.Data).Select(r => Db.Values(Db.Row(r))).ToList();
                // UploadPath throws when the file name would resolve outside the upload folder,
                // and an existing file of that name is replaced.
                MiniExcel.SaveAs(BizConfig.UploadPath(fileName), rows, overwriteFile: true);
                return Respond(new Result { Data = BizConfig.Link(fileName), TotalCount = rows.Count });
            }

            /// <summary>
            /// 保存表单中的文件到上传目录（可带子目录），答各自的下载地址
            /// </summary>
            public static async Task<ApiAction> UploadAsync(IFormFileCollection files, object entity, UploadInput input, bool isAsync)
            {
                // UploadPath rejects a Folder that resolves outside the upload folder before
                // anything is created; CreateDirectory also succeeds when the folder already
                // exists.
                var folder = Directory.CreateDirectory(BizConfig.UploadPath(input?.Folder ?? "")).FullName;
                var links = new List<string>();
                foreach (var file in files)
                {
                    // Only the last segment of the client's file name is kept, so any directory
                    // part is dropped. Files with the same name, in one request or from earlier
                    // ones, overwrite each other.
                    var name = Path.GetFileName(file.FileName);
                    using (var stream = File.Create(Path.Combine(folder, name)))
                    {
                        await file.CopyToAsync(stream);
                    }
                    // Link skips a null or empty Folder, so files at the top of the upload folder
                    // get DownloadAddress/name.
                    links.Add(BizConfig.Link(input?.Folder, name));
                }
                return Respond(new Result { Data = links });
            }

            /// <summary>
            /// Failed results, such as an expired login, pass through unchanged. Otherwise Data
            /// becomes the count, or whether that count is above zero when exists is set.
            /// </summary>
            private static Result Total(Result result, bool exists)
            {
                return result.IsSuccessed ? new Result { Data = exists ? result.TotalCount > 0 : result.TotalCount, TotalCount = result.TotalCount } : result;
            }

            /// <summary>
            /// 按过滤条件查询当前表；有 AuthOption 时须为有效登录，有 ORG_CODE 的表只查登录组织的
            /// </summary>
            private static Result Find(object entity, object filter, AuthOption option = null, bool needInclude = false)
            {
                // A QueryEntity filter is used as given, a PageInput contributes only its Where,
                // and any other filter goes through Db.Filter.
                var condition = filter as QueryEntity ?? Db.Filter(filter is PageInput page ? page.Where : filter);
                // The JSON round trip copies every current-action property whose name matches one
                // of QueryEntity's, so paging or sorting fields carried under the same names come
                // along. After that, the filter's Where, Sql and SqlParameters replace the copied
                // ones.
                var query = JObject.FromObject(Current).ToObject<QueryEntity>();
                // A passed entity's class name picks the table; otherwise the current action's
                // Entity does.
                query.Entity = entity?.GetType().Name ?? Current.Entity;
                query.Where = condition.Where;
                query.Sql = condition.Sql;
                // An empty dictionary is put in place so the organisation parameter below can be
                // added by key.
                query.SqlParameters = condition.SqlParameters ?? new Dictionary<string, object>();
                if (filter is PageInput input)
                {
                    query.PageIndex = input.PageIndex;
                    query.PageSize = input.PageSize;
                }
                if (option != null)
                {
                    // The login is looked up by the option's token; a null answer stops the query
                    // with a failure result instead of reading data.
                    var login = Tiger.Business.Login.Find(option.Token);
                    if (login == null)
                    {
                        return new Result { IsSuccessed = false, Message = "登录已失效，请重新登录" };
                    }
                    // The organisation limit applies only when the target class has an ORG_CODE
                    // property.
                    if (BaseDBConfig.GetEntityType(query.Entity, null)?.GetProperty("ORG_CODE") != null)
                    {
                        // The old condition is wrapped in parentheses so an OR inside it cannot
                        // escape the limit. For example, A = 1 OR B = 2 becomes (A = 1 OR B = 2)
                        // AND ORG_CODE = @AUTH_ORG_CODE.
                        query.Where = (string.IsNullOrEmpty(query.Where) ? "" : $"({query.Where}) AND ") + "ORG_CODE = @AUTH_ORG_CODE";
                        query.SqlParameters["AUTH_ORG_CODE"] = login.OrgCode;
                    }
                }
                return Db.Select(query.ToQueryEntityByContext(option?.Token), needInclude);
            }
        }
    }
}
