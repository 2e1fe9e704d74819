/*
 * Exercises file upload and download, Excel export and re-import, batch import chosen by importer
 * type name, and row validation of import data against the running API.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tiger.Api.Tests
{
    public class FileTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory api;

        public FileTests(ApiFactory api) => this.api = api;

        private async Task<JObject> Upload(string path, string field, params (string Name, string Value)[] fields)
        {
            // The form carries one file part, holding the text hello under the given field name
            // with the filename label.prn, followed by the plain string fields.
            var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("hello")), field, "label.prn" } };
            foreach (var (name, value) in fields)
            {
                form.Add(new StringContent(value), name);
            }
            return JObject.Parse(await (await api.CreateClient().PostAsync("/api/Base/" + path, form)).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task UploadAndDownload()
        {
            var upload = await Upload("Upload", "file", ("entityName", "BAS_LABEL_TEMP"));
            // The single-file endpoint returns its download link at top level as path, while
            // Upload/Upload returns a Data array of links; both must serve back the uploaded text.
            Assert.Equal("hello", await api.CreateClient().GetStringAsync((string)upload["path"]));
            var form = await Upload("Upload/Upload", "files", ("Entity", "X"), ("Data.Folder", "docs"));
            Assert.Equal("hello", await api.CreateClient().GetStringAsync((string)form["Data"][0]));
        }

        [Fact]
        public async Task ExportAndImportExcel()
        {
            await api.Post("Base/AddList", new { Entity = "SYS_LANGUAGE", Data = new[] { new { LOCALE = "x", LANG_KEY = "a" }, new { LOCALE = "x", LANG_KEY = "b" } } });
            // Data.Where picks the rows to export and FileName names the file; Data holds its
            // download URL.
            var export = await api.Post("Base/ExportExcel/ExportExcel", new { Entity = "SYS_LANGUAGE", Data = new { Where = "LOCALE = 'x'", FileName = "lang.xlsx" } });
            Assert.Equal(200, (int)(await api.CreateClient().GetAsync((string)export["Data"])).StatusCode);
            // Both reads sort by LANG_KEY, so the final comparison does not depend on row order.
            var before = await api.Post("Base/Query", new { Entity = "SYS_LANGUAGE", Data = "LOCALE = 'x'", SortingField1 = "LANG_KEY" });
            await api.Post("Base/Delete", new { Entity = "SYS_LANGUAGE", Data = "LOCALE = 'x'" });

            // The import reads back the file exported above, by the same FileName, after the rows
            // were deleted, and must recreate both rows.
            var import = await api.Post("Base/ImportExcel", new { Entity = "SYS_LANGUAGE", Data = new { FileName = "lang.xlsx" } });
            Assert.Equal(2, (int)import["Data"]);
            var after = await api.Post("Base/Query", new { Entity = "SYS_LANGUAGE", Data = "LOCALE = 'x'", SortingField1 = "LANG_KEY" });
            Assert.Equal(before["Data"].ToString(), after["Data"].ToString());
            var missing = await api.Post("Base/ImportExcel", new { Entity = "SYS_LANGUAGE", Data = new { FileName = "none.xlsx" } });
            Assert.False((bool)missing["Success"]);
        }

        [Fact]
        public async Task BatchImport()
        {
            var rows = new[] { new { LOCALE = "y", LANG_KEY = "k" } };
            // typeFullName picks the importer class by its full name; an unknown name must fail
            // instead of importing.
            var import = await api.Post("Base/ImportBatch/ImportBatch", new { Entity = "SYS_LANGUAGE", Data = new { typeFullName = "Tiger.Business.ImportExcel", Rows = rows } });
            Assert.Equal(1, (int)import["Data"]);
            var unknown = await api.Post("Base/ImportBatch/ImportBatch", new { Entity = "SYS_LANGUAGE", Data = new { typeFullName = "No.Such", Rows = rows } });
            Assert.False((bool)unknown["Success"]);
        }

        [Fact]
        public async Task ValidateImport()
        {
            // The second row has a non-numeric SERIAL_LENGTH and an extra COLOR field; the report
            // must list only that row, numbered 2, with two errors.
            var rows = new object[] { new { RULE_CODE = "A", SERIAL_LENGTH = 3 }, new { RULE_CODE = "B", SERIAL_LENGTH = "x", COLOR = "red" } };
            var report = await api.Post("Base/ValidateTableImport", new { Entity = "BAS_CODE_RULE", Data = new { Rows = rows } });
            Assert.False((bool)report["Success"]);
            Assert.Equal(2, (int)Assert.Single(report["Data"])["Row"]);
            Assert.Equal(2, report["Data"][0]["Errors"].Count());
            // Validating the first row alone must pass.
            var clean = await api.Post("Base/ActionImportValidate", new { Entity = "BAS_CODE_RULE", Data = new { typeFullName = "Tiger.Business.ImportExcel", Rows = rows.Take(1) } });
            Assert.True((bool)clean["Success"]);
        }
    }
}
