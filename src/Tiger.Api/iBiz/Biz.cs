/*
 * Provides the model registry, file-location settings and a SQLite data layer that the Biz
 * operations run on. Model classes are found by reflection, and those with an ID or id property
 * are treated as tables, created from their scalar properties. Each Db.Run opens its own
 * connection and transaction, commits after the work and resets the shared cache when rows
 * changed. The insert, update, save and delete helpers take that transaction and treat a record,
 * model or JSON, as the flat set of its scalar values. Select builds paged, sorted SQL over a
 * table or a nested SQL text and can fill child lists, and Repository<T> applies the same helpers
 * to T's table.
 */
using System.Collections;
using Dapper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhea.Common;
using Tiger.Api.DbCache;
using Tiger.Model;
using Tiger.Model.Ext;

namespace Tiger.Api.iBiz
{
    /// <summary>
    /// 业务入口
    /// </summary>
    public static partial class Biz
    {
        /// <summary>
        /// 实体配置
        /// </summary>
        public static class BaseDBConfig
        {
            /// <summary>
            /// Computed once: the top-level classes in the Tiger.Model namespace of the assembly
            /// that holds BAS_CODE_RULE.
            /// </summary>
            public static readonly Type[] Models = typeof(BAS_CODE_RULE).Assembly.GetTypes()
                .Where(t => t.Namespace == "Tiger.Model" && t.IsClass && !t.IsNested).ToArray();

            /// <summary>
            /// 按名称（不分大小写）取 Tiger.Model 的类，entity 为空时按 bizCode
            /// </summary>
            public static Type GetEntityType(string entity, string bizCode)
            {
                // A null or empty entity falls back to bizCode. The name is matched without regard
                // to case, and null is answered when no class matches.
                var name = string.IsNullOrEmpty(entity) ? bizCode : entity;
                return Models.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// 配置
        /// </summary>
        public static class BizConfig
        {
            /// <summary>
            /// Must be set before first use, because the upload paths, download links and every Db
            /// connection read it.
            /// </summary>
            public static IConfiguration Configuration { get; set; }

            /// <summary>
            /// 上传目录 UploadAddress/upload
            /// </summary>
            public static string UploadFolder => Path.GetFullPath(Path.Combine(Configuration["UploadAddress"] ?? "", "upload"));

            /// <summary>
            /// 上传目录中的路径，出了上传目录则拒绝
            /// </summary>
            public static string UploadPath(params string[] parts)
            {
                // GetFullPath resolves .. segments, and in Combine a rooted part replaces
                // everything before it, so the check below sees the real target. For example, with
                // the upload folder /data/upload, ../x.txt resolves to /data/x.txt and is
                // rejected.
                var path = Path.GetFullPath(Path.Combine(parts.Prepend(UploadFolder).ToArray()));
                // The separator is added so a sibling such as /data/upload2 cannot pass a plain
                // prefix test; the upload folder itself is allowed.
                if (path != UploadFolder && !path.StartsWith(UploadFolder + Path.DirectorySeparatorChar))
                {
                    throw new Exception($"{Path.Combine(parts)} 不在上传目录中");
                }
                return path;
            }

            /// <summary>
            /// 上传目录中文件的下载地址
            /// </summary>
            public static string Link(params string[] parts)
            {
                // Null or empty parts, including a missing DownloadAddress, are skipped, so
                // Link(null, "a.png") gives DownloadAddress/a.png.
                return string.Join("/", parts.Prepend(Configuration["DownloadAddress"]).Where(p => !string.IsNullOrEmpty(p)));
            }
        }

        /// <summary>
        /// SQLite 数据访问
        /// </summary>
        public static class Db
        {
            /// <summary>
            /// 表：有主键 ID 或 id 的记录类
            /// </summary>
            public static IEnumerable<Type> Tables => BaseDBConfig.Models.Where(t => !t.IsAbstract && !t.Name.EndsWith("Input")
                && (t.GetProperty("ID") ?? t.GetProperty("id")) != null);

            /// <summary>
            /// 为每个记录类建表
            /// </summary>
            public static void CreateTables()
            {
                // All tables are created in one transaction. IF NOT EXISTS leaves an existing
                // table as it is, so a property added to a class later gets no column.
                Run(tx =>
                {
                    foreach (var type in Tables)
                    {
                        // Only value-type and string properties become columns: id becomes an
                        // auto-increment integer key, ID a text key, and the rest take SqlType.
                        var columns = type.GetProperties().Where(p => IsColumn(p.PropertyType))
                            .Select(p => p.Name == "id" ? "id INTEGER PRIMARY KEY AUTOINCREMENT" : p.Name == "ID" ? "ID TEXT PRIMARY KEY" : $"{p.Name} {SqlType(p.PropertyType)}");
                        tx.Connection.Execute($"CREATE TABLE IF NOT EXISTS {type.Name} ({string.Join(", ", columns)})", null, tx);
                    }
                    return 0;
                });
            }

            private static string SqlType(Type type)
            {
                // A nullable type maps like its underlying type, so int? is INTEGER. Decimal and
                // double are REAL, other primitives and enums are INTEGER, and anything else, such
                // as DateTime or Guid, is TEXT.
                type = Nullable.GetUnderlyingType(type) ?? type;
                return type == typeof(decimal) || type == typeof(double) ? "REAL" : type.IsPrimitive || type.IsEnum ? "INTEGER" : "TEXT";
            }

            /// <summary>
            /// 在一个事务中执行，写入后缓存重新加载
            /// </summary>
            public static T Run<T>(Func<SqliteTransaction, T> work)
            {
                // Opens a fresh connection per call with the Tiger connection string, so
                // total_changes() below counts only this work's writes.
                using var connection = new SqliteConnection(BizConfig.Configuration.GetConnectionString("Tiger"));
                connection.Open();
                using var tx = connection.BeginTransaction();
                // If work throws, Commit is never reached and disposing the transaction rolls it
                // back; the cache is then left alone.
                var result = work(tx);
                // The count is read on the same connection before Commit, and read-only work gives
                // 0.
                var changed = tx.Connection.ExecuteScalar<long>("SELECT total_changes()", null, tx) > 0;
                tx.Commit();
                if (changed)
                {
                    // Runs only after a commit with at least one changed row, so Select and other
                    // reads never clear the cache.
                    Cache.Reset();
                }
                return result;
            }

            /// <summary>
            /// 记录的列：模型的标量属性或 JSON 对象的值
            /// </summary>
            public static JObject Row(object record)
            {
                // A JSON record is used as it is, and a model is serialised first.
                var row = record as JObject ?? JObject.FromObject(record);
                var type = record is JObject ? null : record.GetType();
                // Only plain values are kept, so nested objects and lists such as Details are
                // dropped. For a model, the property must also be declared as a value type or
                // string, so an object-typed property holding a number is left out.
                return new JObject(row.Properties().Where(p => p.Value is JValue && (type == null || IsColumn(type.GetProperty(p.Name).PropertyType))));
            }

            private static bool IsColumn(Type type)
            {
                return type.IsValueType || type == typeof(string);
            }

            /// <summary>
            /// 记录的主键列名
            /// </summary>
            public static string KeyOf(JObject row)
            {
                // The check is case-sensitive: a row with id uses it, and any other row is assumed
                // to key on ID.
                return row.ContainsKey("id") ? "id" : "ID";
            }

            /// <summary>
            /// 记录所在的表
            /// </summary>
            public static string TableOf(object record, string entity)
            {
                // JSON has no class to name the table, so the caller's entity is used; a model
                // names its own table.
                return record is JToken ? entity : record.GetType().Name;
            }

            /// <summary>
            /// 单条记录或列表中的各条
            /// </summary>
            public static List<object> Each(object records)
            {
                // JObject and string are themselves enumerable, of properties and characters, so
                // they are kept whole. Any other sequence, such as a JArray or List, is split, and
                // anything else, null included, becomes a one-item list.
                return records is IEnumerable list && records is not JObject && records is not string
                    ? list.Cast<object>().ToList() : new List<object> { records };
            }

            /// <summary>
            /// 在一个事务中逐条写入，答写入的记录
            /// </summary>
            public static List<object> Write(List<object> records, string entity, Func<SqliteTransaction, string, object, object> write)
            {
                // ToList runs every write inside Run, before the commit and the disposal of the
                // connection; a deferred Select would run after both.
                return Run(tx => records.Select(r => write(tx, TableOf(r, entity), r)).ToList());
            }

            /// <summary>
            /// 记录的列值
            /// </summary>
            public static Dictionary<string, object> Values(JObject row)
            {
                // The cast holds because Row keeps only JValue properties, and each key becomes a
                // Dapper parameter of the same name.
                return row.Properties().ToDictionary(p => p.Name, p => ((JValue)p.Value).Value);
            }

            /// <summary>
            /// 新增，空 ID 给 Guid，id 为 0 时自增
            /// </summary>
            public static object Insert(SqliteTransaction tx, string table, object record)
            {
                var row = Row(record);
                // An ID whose text is empty is replaced by a new Guid written as 32 digits without
                // hyphens.
                if (row.ContainsKey("ID") && row["ID"].ToString() == "")
                {
                    row["ID"] = Guid.NewGuid().ToString("N");
                }
                // An id of 0 is dropped so SQLite assigns the next auto-increment value.
                if (row["id"]?.ToString() == "0")
                {
                    row.Remove("id");
                }
                var values = Values(row);
                // Columns and parameters both come from the row's keys, so only the values present
                // are written.
                tx.Connection.Execute($"INSERT INTO {table} ({string.Join(", ", values.Keys)}) VALUES ({string.Join(", ", values.Keys.Select(k => "@" + k))})", values, tx);
                // When no key was written and the class has id, the generated rowid is read back.
                // For example, {id: 0, Name: "a"} inserts only Name, gets rowid 7 and so ends with
                // id 7.
                if (!row.ContainsKey("ID") && !row.ContainsKey("id") && (record is JObject ? BaseDBConfig.GetEntityType(table, null) : record.GetType())?.GetProperty("id") != null)
                {
                    row["id"] = tx.Connection.ExecuteScalar<long>("SELECT last_insert_rowid()", null, tx);
                }
                // The final values, new keys included, are copied back into the caller's object,
                // which is why the record itself can be returned.
                if (record is JObject obj)
                {
                    obj.Merge(row);
                }
                else
                {
                    JsonConvert.PopulateObject(row.ToString(), record);
                }
                return record;
            }

            /// <summary>
            /// 按主键更新
            /// </summary>
            public static object Update(SqliteTransaction tx, string table, object record)
            {
                var row = Row(record);
                var key = KeyOf(row);
                var values = Values(row);
                // Every column except the key is set, so whatever the record carries, nulls on a
                // model included, overwrites the stored values.
                var sets = values.Keys.Where(k => k != key).Select(k => $"{k} = @{k}");
                // If no row matches, this throws, which aborts the whole Run transaction.
                if (tx.Connection.Execute($"UPDATE {table} SET {string.Join(", ", sets)} WHERE {key} = @{key}", values, tx) == 0)
                {
                    throw new Exception($"{table} 中没有 {key} 为 {row[key]} 的记录");
                }
                return record;
            }

            /// <summary>
            /// 有则更新，无则新增
            /// </summary>
            public static object Save(SqliteTransaction tx, string table, object record)
            {
                var row = Row(record);
                var key = KeyOf(row);
                // The key is compared as text: a present key with a row behind it means update,
                // and anything else means insert, where an empty ID or an id of 0 gets a new key.
                var exists = row[key] != null && Rows(tx, table, $"{key} = @key", new { key = row[key].ToString() }).Count > 0;
                return exists ? Update(tx, table, record) : Insert(tx, table, record);
            }

            /// <summary>
            /// 按主键删除
            /// </summary>
            public static object DeleteRecord(SqliteTransaction tx, string table, object record)
            {
                var row = Row(record);
                var key = KeyOf(row);
                // A missing key gives NULL, which matches no row. The record is returned unchanged
                // so calls can chain, as AddAfterDeleteAsync does.
                tx.Connection.Execute($"DELETE FROM {table} WHERE {key} = @key", new { key = row[key]?.ToString() }, tx);
                return record;
            }

            /// <summary>
            /// 按 where 条件删除，答删除条数
            /// </summary>
            public static int Delete(SqliteTransaction tx, string table, string where, object parameters)
            {
                // An empty or null where adds no WHERE clause and so removes every row of the
                // table.
                return tx.Connection.Execute($"DELETE FROM {table}{Where(where)}", parameters, tx);
            }

            /// <summary>
            /// 按 where 条件读出各行
            /// </summary>
            public static List<JObject> Rows(SqliteTransaction tx, string table, string where, object parameters)
            {
                return Query(tx, $"SELECT * FROM {table}{Where(where)}", parameters);
            }

            private static List<JObject> Query(SqliteTransaction tx, string sql, object parameters)
            {
                // Each Dapper row becomes a JObject keyed by column name.
                return tx.Connection.Query(sql, parameters, tx).Select(r => JObject.FromObject((object)r)).ToList();
            }

            /// <summary>
            /// 主键在 keys 中
            /// </summary>
            public static QueryEntity KeysQuery(Type type, string[] keys)
            {
                // A null type keys on ID; Dapper expands the keys array into one parameter per
                // element.
                var key = type?.GetProperty("id") != null ? "id" : "ID";
                return new QueryEntity { Where = $"{key} IN @keys", SqlParameters = new Dictionary<string, object> { ["keys"] = keys } };
            }

            /// <summary>
            /// 过滤条件：where 文本、JSON 对象的字段或实体已设置的字段
            /// </summary>
            public static QueryEntity Filter(object filter)
            {
                // Text and plain values go to ToQueryEntity as their string form, and null gives
                // an empty QueryEntity with no conditions.
                if (filter == null || filter is string || filter is ValueType)
                {
                    return filter?.ToString().ToQueryEntity() ?? new QueryEntity();
                }
                var row = Row(filter);
                if (filter is not JObject)
                {
                    // Fields still equal to a new instance's are removed, so a default value
                    // cannot be searched for. For example, a model filter with Name a and Qty 0
                    // keeps only Name when Qty defaults to 0. The class needs a parameterless
                    // constructor.
                    var blank = Row(Activator.CreateInstance(filter.GetType()));
                    row.Properties().Where(p => JToken.DeepEquals(p.Value, blank[p.Name])).ToList().ForEach(p => p.Remove());
                }
                return row.ToQueryEntity();
            }

            private static string Where(string where)
            {
                return string.IsNullOrEmpty(where) ? "" : " WHERE " + where;
            }

            private static string BaseSql(QueryEntity query)
            {
                // When Sql is set it becomes a subquery and Entity is ignored. For example, Sql
                // SELECT a FROM t with Where a > 1 gives SELECT * FROM (SELECT a FROM t) WHERE a >
                // 1.
                var from = string.IsNullOrEmpty(query.Sql) ? query.Entity : $"({query.Sql})";
                return $"SELECT {(string.IsNullOrEmpty(query.SelectColumns) ? "*" : query.SelectColumns)} FROM {from}{Where(query.Where)}";
            }

            /// <summary>
            /// 查询的总条数
            /// </summary>
            public static int Count(QueryEntity query)
            {
                return Run(tx => Count(tx, query));
            }

            private static int Count(SqliteTransaction tx, QueryEntity query)
            {
                // The query is wrapped as a subquery, so the count covers every matching row,
                // without ORDER BY or LIMIT.
                return tx.Connection.ExecuteScalar<int>($"SELECT COUNT(*) FROM ({BaseSql(query)})", query.SqlParameters, tx);
            }

            /// <summary>
            /// 查询：排序、分页、列、最大条数、返回 JSON，总数在 TotalCount
            /// </summary>
            public static Result Select(QueryEntity query, bool needInclude = false)
            {
                // A typed list is built only for a plain table query with all columns, where rows
                // can be converted to that class; SQL queries and column selections stay as
                // JObjects.
                var type = string.IsNullOrEmpty(query.Sql) && string.IsNullOrEmpty(query.SelectColumns) ? BaseDBConfig.GetEntityType(query.Entity, null) : null;
                // Takes up to three sort fields, each ASC or DESC, skips blank ones and gives the
                // first field priority.
                var sorting = new[] { (query.SortingField1, query.IsAsc1), (query.SortingField2, query.IsAsc2), (query.SortingField3, query.IsAsc3) }
                    .Where(s => !string.IsNullOrEmpty(s.Item1)).Select(s => s.Item1 + (s.Item2 ? " ASC" : " DESC")).ToList();
                // PageSize wins over Take, and Take wins over MaxNumber; -1 means no limit to
                // SQLite.
                var take = query.PageSize > 0 ? query.PageSize : query.Take > 0 ? query.Take : query.MaxNumber > 0 ? query.MaxNumber : -1;
                // Pages count from 1, and 0 or less counts as page 1, so PageIndex 3 with PageSize
                // 20 gives OFFSET 40. Without a page size, Skip is used.
                var skip = query.PageSize > 0 ? (Math.Max(query.PageIndex, 1) - 1) * query.PageSize : query.Skip;
                var sql = BaseSql(query) + (sorting.Count > 0 ? " ORDER BY " + string.Join(", ", sorting) : "") + $" LIMIT {take} OFFSET {skip}";
                return Run(tx =>
                {
                    // The total and the page are read in one transaction, so both see the same
                    // data.
                    var total = Count(tx, query);
                    var rows = Query(tx, sql, query.SqlParameters);
                    var data = type == null ? rows : new JArray(rows).ToObject(typeof(List<>).MakeGenericType(type));
                    if (needInclude)
                    {
                        Include(tx, data);
                    }
                    // IsReturnJson turns Data into a JSON string, and TotalCount is always the
                    // count without paging.
                    return new Result { Data = query.IsReturnJson ? JsonConvert.SerializeObject(data) : data, TotalCount = total };
                });
            }

            /// <summary>
            /// 填充明细列表，如 MATERIAL_ARRIVAL.Details 按 MATERIAL_ARRIVAL_ID
            /// </summary>
            private static void Include(SqliteTransaction tx, object data)
            {
                foreach (var record in Each(data))
                {
                    // Every List<> property of a record is filled from the table named by its
                    // element type.
                    foreach (var property in record.GetType().GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(List<>)))
                    {
                        var detail = property.PropertyType.GetGenericArguments()[0];
                        var id = record.GetType().GetProperty("ID")?.GetValue(record);
                        // Child rows are matched on a column named after the parent class plus
                        // _ID, against the parent's ID. A parent class without an ID property
                        // gives a null id and so an empty list.
                        property.SetValue(record, new JArray(Rows(tx, detail.Name, $"{record.GetType().Name}_ID = @id", new { id })).ToObject(property.PropertyType));
                    }
                }
            }
        }

        /// <summary>
        /// 通用仓储
        /// </summary>
        public class Repository<T> where T : class
        {
            /// <summary>
            /// 按 where 条件查询
            /// </summary>
            public List<T> Query(string where, object parameters)
            {
                // Opens its own transaction; inside another Run, call the overload that takes tx
                // so the read joins that transaction.
                return Db.Run(tx => Query(tx, where, parameters));
            }

            /// <summary>
            /// 在事务中按 where 条件查询
            /// </summary>
            public List<T> Query(SqliteTransaction tx, string where, object parameters)
            {
                // The table is named by T, and each row is converted to T by matching names.
                return Db.Rows(tx, typeof(T).Name, where, parameters).ConvertAll(r => r.ToObject<T>());
            }

            /// <summary>
            /// 在事务中新增或按主键更新
            /// </summary>
            public T Save(SqliteTransaction tx, T record)
            {
                // Answers the same instance it was given, with any generated key written into it.
                return (T)Db.Save(tx, typeof(T).Name, record);
            }

            /// <summary>
            /// 在事务中按 where 条件删除
            /// </summary>
            public int Delete(SqliteTransaction tx, string where, object parameters)
            {
                // An empty where deletes every row of T's table.
                return Db.Delete(tx, typeof(T).Name, where, parameters);
            }
        }
    }
}
