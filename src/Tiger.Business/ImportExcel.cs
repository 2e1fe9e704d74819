using Rhea.Common;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Business
{
    /// <summary>
    /// Excel 导入
    /// </summary>
    public class ImportExcel : IImportExcel
    {
        public Task<ApiAction> Import(object entity, ImportInput input) => throw new NotImplementedException();
        public Task<ApiAction> ImportBatch(object entity, ImportInput input) => throw new NotImplementedException();
        public Task<ApiAction> ValidateTableImport(object entity, ImportValidateInput input) => throw new NotImplementedException();
    }
}
