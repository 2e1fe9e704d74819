/*
 * Covers adding and querying records through the Base endpoints, for typed entities and for tables
 * made on the fly with raw SQL. AddingRecords writes through the plain, list and Db variants and
 * reads the rows back. QueryingRecords checks sorting, column selection, row caps, JSON output and
 * raw SQL over one three-row table. The last test expects an unknown entity or malformed where
 * clause to fail with a message.
 */
using Xunit;

namespace Tiger.Api.Tests
{
    public class RecordsTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory api;

        public RecordsTests(ApiFactory api) => this.api = api;

        [Fact]
        public async Task AddingRecords()
        {
            // No ID is sent, so the 32-character ID in the reply must have been generated by the
            // service.
            var typed = await api.Post("Base/Add", new { Entity = "BAS_CODE_RULE", Data = new { RULE_CODE = "PO", SERIAL_LENGTH = 4 } });
            Assert.Equal(32, typed["Data"]["ID"].ToString().Length);
            // NOTE exists only as a table created here, which shows Add and AddList also work on
            // tables created by raw SQL at runtime.
            await api.Post("Base/ExecuteSqlCommand", new { Data = "CREATE TABLE NOTE (ID TEXT, TEXT TEXT)" });
            await api.Post("Base/Add", new { Entity = "NOTE", Data = new { ID = "n1", TEXT = "a" } });
            await api.Post("Base/AddList", new { Entity = "NOTE", Data = new[] { new { ID = "n2", TEXT = "b" }, new { ID = "n3", TEXT = "c" } } });
            await api.Post("Base/DbAdd", new { Entity = "Employee", Data = new[] { new { name = "张三" } } });

            // The condition TEXT <> 'x' matches all three notes, so TotalCount should be 3.
            var notes = await api.Post("Base/Query", new { Entity = "NOTE", Data = "TEXT <> 'x'" });
            Assert.Equal(3, (int)notes["TotalCount"]);
            var rules = await api.Post("Base/ApiActionAction", new { Entity = "BAS_CODE_RULE", Data = new { RULE_CODE = "PO" } });
            Assert.Equal(4, (int)rules["Data"][0]["SERIAL_LENGTH"]);
            var employee = await api.Post("Base/GetEntity", new { Entity = "Employee", Data = new { id = 1 } });
            Assert.Equal("张三", (string)employee["Data"]["name"]);
        }

        [Fact]
        public async Task QueryingRecords()
        {
            await api.Post("Base/ExecuteSqlCommand", new { Data = "CREATE TABLE ITEM (ID TEXT, N INTEGER)" });
            await api.Post("Base/AddList", new { Entity = "ITEM", Data = new[] { new { ID = "a", N = 1 }, new { ID = "b", N = 2 }, new { ID = "c", N = 3 } } });

            // N > 1 matches b and c; descending order puts c first and MaxNumber 1 keeps only it.
            // TotalCount still counts both matches, and SelectColumns leaves ID out, so it reads
            // as null.
            var sorted = await api.Post("Base/Query", new { Entity = "ITEM", Data = "N > 1", SortingField1 = "N", IsAsc1 = false, SelectColumns = "N", MaxNumber = 1 });
            Assert.Equal(3, (int)sorted["Data"][0]["N"]);
            Assert.Equal(2, (int)sorted["TotalCount"]);
            Assert.Null(sorted["Data"][0]["ID"]);
            // IsReturnJson makes Data a JSON string rather than an array, hence the text search
            // for b's ID.
            var where = await api.Post("Base/QueryWhere", new { Entity = "ITEM", Data = new { Where = "N < 3" }, IsReturnJson = true });
            Assert.Contains("\"ID\":\"b\"", (string)where["Data"]);
            // The Data object works as an equality filter, so N = 2 selects row b.
            var filter = await api.Post("Base/DbBaseHandel", new { Entity = "ITEM", Data = new { N = 2 } });
            Assert.Equal("b", (string)filter["Data"][0]["ID"]);
            // DoAction runs the given SQL directly; the sum over N is 1 + 2 + 3 = 6.
            var sql = await api.Post("Base/DoAction", new { Entity = "ITEM", Data = "select sum(N) S from ITEM" });
            Assert.Equal(6, (int)sql["Data"][0]["S"]);
        }

        [Fact]
        public async Task UnknownEntityOrBadWhereFails()
        {
            var unknown = await api.Post("Base/Add", new { Entity = "NO_TABLE", Data = new { A = 1 } });
            Assert.False((bool)unknown["Success"]);
            // The unbalanced parentheses make the where clause invalid, and the reply must carry
            // an error Message as well as Success false.
            var bad = await api.Post("Base/Query", new { Entity = "BAS_CODE_RULE", Data = "((" });
            Assert.False((bool)bad["Success"]);
            Assert.NotNull(bad["Message"]);
        }
    }
}
