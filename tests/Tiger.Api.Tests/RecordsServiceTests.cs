/*
 * Exercises the generic Base record endpoints against the SYS_ORG table: updating, saving or
 * replacing, deleting, paging, raw SQL, custom queries and enum-driven batch tables. Each test
 * seeds rows through Orgs and then checks the result through Total, which asks the same API for a
 * row count. xUnit shares one ApiFactory across every test in this class, so each test uses its
 * own ID prefix (U, S, D, P, C). Its count filters therefore ignore rows left by the other tests.
 */
using Xunit;

namespace Tiger.Api.Tests
{
    public class RecordsServiceTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory api;

        public RecordsServiceTests(ApiFactory api) => this.api = api;

        /// <summary>
        /// Saves one active SYS_ORG row per code, with ID and ORG_CODE both set to the code,
        /// awaiting each post in turn.
        /// </summary>
        private async Task Orgs(params string[] codes)
        {
            foreach (var code in codes)
            {
                await api.Post("Base/Save/Save", new { Entity = "SYS_ORG", Data = new { ID = code, ORG_CODE = code, STATUS = "1" } });
            }
        }

        /// <summary>
        /// Counts SYS_ORG rows matching a raw where clause; the response's Data field holds the
        /// number.
        /// </summary>
        private async Task<int> Total(string where) => (int)(await api.Post("Base/Count", new { Entity = "SYS_ORG", Data = where }))["Data"];

        [Fact]
        public async Task Updating()
        {
            await Orgs("U1", "U2");
            // Update sends the whole record while UpdateList sends only ID and ORG_NAME, so both
            // full and partial payloads are expected to set the name.
            await api.Post("Base/Update", new { Entity = "SYS_ORG", Data = new { ID = "U1", ORG_CODE = "U1", ORG_NAME = "一" } });
            await api.Post("Base/UpdateList", new { Entity = "SYS_ORG", Data = new[] { new { ID = "U2", ORG_NAME = "二" } } });
            Assert.Equal(2, await Total("ORG_NAME IN ('一', '二')"));
            // Updating an ID with no matching row is expected to come back with Success false
            // rather than silently doing nothing.
            var missing = await api.Post("Base/Update", new { Entity = "SYS_ORG", Data = new { ID = "none" } });
            Assert.False((bool)missing["Success"]);
        }

        [Fact]
        public async Task SavingAndReplacing()
        {
            await Orgs("S1");
            // S1 already exists and S2 does not, so one list call is expected to update S1's code
            // to S1b and insert S2.
            await api.Post("Base/FinishTheAOPOperationList", new { Entity = "SYS_ORG", Data = new[] { new { ID = "S1", ORG_CODE = "S1b" }, new { ID = "S2", ORG_CODE = "S2" } } });
            // Replaces S2 with a record whose code is S2b; together with S1b that gives the count
            // of 2 checked below.
            await api.Post("Base/AddAfterDeleteAsync", new { Entity = "SYS_ORG", Data = new { ID = "S2", ORG_CODE = "S2b" } });
            Assert.Equal(2, await Total("ORG_CODE IN ('S1b', 'S2b')"));
            // Sending id 0 to the Employee entity is expected to hand back a generated id above
            // zero.
            var employee = await api.Post("Base/AddAfterDeleteAsync", new { Entity = "Employee", Data = new { id = 0, name = "e" } });
            Assert.True((int)employee["Data"]["id"] > 0);
        }

        [Fact]
        public async Task Deleting()
        {
            await Orgs("D1", "D2", "D3", "D4", "D5");
            // Each delete endpoint takes a different Data shape: a where clause, a bare ID, an
            // array of where clauses, and a typed IdInput object named by DataType.
            await api.Post("Base/Delete", new { Entity = "SYS_ORG", Data = "ORG_CODE = 'D1'" });
            await api.Post("Base/DeleteList", new { Entity = "SYS_ORG", Data = "D2" });
            await api.Post("Base/DeleteWhere", new { Entity = "SYS_ORG", Data = new[] { "ID = 'D3'", "ID = 'D4'" } });
            await api.Post("Base/DeleteStr", new { Entity = "SYS_ORG", DataType = "IdInput", Data = new { id = "D5" } });
            Assert.Equal(0, await Total("ID LIKE 'D%'"));
            await Orgs("D6");
            // The second clause is invalid, and the test expects the whole batch to be undone, so
            // D6 must survive.
            var bad = await api.Post("Base/DeleteWhere", new { Entity = "SYS_ORG", Data = new[] { "ID = 'D6'", "no such column" } });
            Assert.False((bool)bad["Success"]);
            Assert.Equal(1, await Total("ID = 'D6'"));
        }

        [Fact]
        public async Task PagingAndSql()
        {
            await Orgs("P1", "P2", "P3");
            // With rows P1 to P3 sorted by ID and two per page, page 2 holds only P3, which shows
            // pages are counted from 1; TotalCount still reports all 3 matches.
            var page = await api.Post("Base/QueryPage", new { Entity = "SYS_ORG", Data = "ID LIKE 'P%'", PageIndex = 2, PageSize = 2, SortingField1 = "ID" });
            Assert.Equal("P3", (string)page["Data"][0]["ID"]);
            Assert.Equal(3, (int)page["TotalCount"]);
            // The @p placeholder is filled from SqlParameters, so the pattern reaches the query as
            // a parameter, not as text in the SQL.
            var sql = await api.Post("Base/QuerySQL", new { Data = "select count(*) N from SYS_ORG where ID LIKE @p", SqlParameters = new { p = "P%" } });
            Assert.Equal(3, (int)sql["Data"][0]["N"]);
        }

        [Fact]
        public async Task CustomQueryCountAndExists()
        {
            await Orgs("C1");
            // A BAS_CUSTOM_QUERY row maps the business code ORGS to a SQL text, and QueryCustom
            // then narrows that SQL with the given Where.
            await api.Post("Base/Add", new { Entity = "BAS_CUSTOM_QUERY", Data = new { BIZ_CODE = "ORGS", SQL_TEXT = "select ORG_CODE from SYS_ORG" } });
            var custom = await api.Post("Base/QueryCustom", new { BizCode = "ORGS", Data = new { Where = "ORG_CODE = 'C1'" } });
            Assert.Single(custom["Data"]);
            // IsExist and DbCount both filter by the fields of the Data object rather than by a
            // where string.
            var exists = await api.Post("Base/IsExist", new { Entity = "SYS_ORG", Data = new { ORG_CODE = "C1" } });
            Assert.True((bool)exists["Data"]);
            var count = await api.Post("Base/DbCount", new { Entity = "SYS_ORG", Data = new { ORG_CODE = "C1" } });
            Assert.Equal(1, (int)count["Data"]);
        }

        [Fact]
        public async Task EnumsAndProductionTables()
        {
            var enums = await api.Post("Base/QueryEnum", new { Entity = "TableEntityInput", Data = "TableEntityType" });
            // Position 21 of the TableEntityType enum list is expected to be Formula.
            Assert.Equal("Formula", (string)enums["Data"][21]["Name"]);
            // Two rows, a and b, are created; the update renames id 1 to A and the delete removes
            // id 2, so exactly one row named A is left.
            await api.Post("Base/BatchCreate", new { Entity = "Formula", Data = new[] { new { name = "a" }, new { name = "b" } } });
            await api.Post("Base/BatchUpdate", new { Entity = "Formula", DataType = "TableEntityInput", Data = new { TableEntityType = "Formula", list = new[] { new { id = 1, name = "A" } } } });
            await api.Post("Base/BatchDelete", new { Entity = "Formula", DataType = "TableEntityInput", Data = new { TableEntityType = "ProFormula", ids = new[] { 2 } } });
            var rows = await api.Post("Base/Query", new { Entity = "Formula", Data = "" });
            Assert.Equal("A", (string)rows["Data"][0]["name"]);
            Assert.Single(rows["Data"]);
        }
    }
}
