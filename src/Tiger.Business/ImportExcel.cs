using Dapper;
using MiniExcelLibs;
using Newtonsoft.Json.Linq;
using Rhea.Common;
using Tiger.Api.iBiz;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Business
{
    /// <summary>
    /// Excel 导入，任何表通用：表为实体的类名、所给表名或当前请求的 Entity
    /// </summary>
    public class ImportExcel : IImportExcel
    {
        private static string Table(object entity)
        {
            // A string is the table name itself. Any other object gives its class name. Null falls
            // back to the current request's Entity.
            return entity as string ?? entity?.GetType().Name ?? ApiAction.Current?.Entity;
        }

        /// <summary>
        /// 上传目录中的 .xlsx，首行为列名
        /// </summary>
        private static List<JObject> ReadFile(string fileName)
        {
            // The whole sheet is read into memory. Each row's keys are the header texts.
            return MiniExcel.Query(Biz.BizConfig.UploadPath(fileName), useHeaderRow: true).Select(r => JObject.FromObject((object)r)).ToList();
        }

        private static ApiAction Insert(object entity, List<JObject> rows)
        {
            var table = Table(entity);
            var type = Biz.BaseDBConfig.GetEntityType(table, null);
            // With no entity type, rows are written as plain JObjects. Otherwise a value that does
            // not convert throws before anything is written.
            var records = rows.ConvertAll(r => type == null ? r : r.ToObject(type));
            Biz.Db.Write(records, table, Biz.Db.Insert);
            // Data is the number of rows given, not what Write answers.
            return new ApiAction { Data = records.Count };
        }

        /// <summary>
        /// 把上传的 Excel 导入表中
        /// </summary>
        public async Task<ApiAction> Import(object entity, ImportInput input)
        {
            return Insert(entity, ReadFile(input.FileName));
        }

        /// <summary>
        /// 把 Rows 中的记录导入表中
        /// </summary>
        public async Task<ApiAction> ImportBatch(object entity, ImportInput input)
        {
            return Insert(entity, input.Rows);
        }

        /// <summary>
        /// 逐行列出表中没有的列和模型不能接受的值
        /// </summary>
        public async Task<ApiAction> ValidateTableImport(object entity, ImportValidateInput input)
        {
            var table = Table(entity);
            var type = Biz.BaseDBConfig.GetEntityType(table, null);
            // A table that does not exist gives no columns, so every field of every row is
            // reported.
            var columns = Biz.Db.Run(tx => tx.Connection.Query<string>("SELECT name FROM pragma_table_info(@table)", new { table }, tx)).ToList();
            // Rows take precedence over the file. Row counts from 1 and skips the header, so sheet
            // row = Row + 1.
            var report = (input.Rows ?? ReadFile(input.FileName)).Select((row, i) => new
            {
                Row = i + 1,
                Errors = row.Properties().Where(p => !columns.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).Select(p => $"表 {table} 没有列 {p.Name}")
                    .Concat(row.Properties().Where(p => !Fits(type, p)).Select(p => $"列 {p.Name} 不能取值 {p.Value}")).ToList()
            }).Where(r => r.Errors.Count > 0).ToList();
            return report.Count == 0 ? new ApiAction { Data = report } : new ApiAction("导入数据有误", false) { Data = report };
        }

        private static bool Fits(Type type, JProperty column)
        {
            try
            {
                // The property name match is case-sensitive. A column with no matching property,
                // or no type at all, is checked as object, which accepts any value.
                column.Value.ToObject(type?.GetProperty(column.Name)?.PropertyType ?? typeof(object));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
