/*
 * Checks the code-rule, system-parameter and parameter-group caches through HTTP, writing the
 * source rows with Base/Add and Base/Update first. The tests share one database, so each uses its
 * own rule ID and rule code.
 */
using Xunit;

namespace Tiger.Api.Tests
{
    public class CacheTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory api;

        public CacheTests(ApiFactory api) => this.api = api;

        [Fact]
        public async Task CodeRules()
        {
            // With RULE_TYPE 2, the Args fill {0} of PREFIX and the serial is padded to
            // SERIAL_LENGTH 3, so "A" gives POA- followed by 001.
            var rule = new { ID = "r1", RULE_CODE = "PO", RULE_TYPE = 2, PREFIX = "PO{0}-", SERIAL_LENGTH = 3, CUR_DATE = "", CUR_SERIAL = 0 };
            await api.Post("Base/Add", new { Entity = "BAS_CODE_RULE", Data = rule });
            var args = new { RuleCode = "PO", Args = new[] { "A" } };
            Assert.Equal("POA-001", (string)(await api.Post("Cache/GenerateCode", new { Data = args }))["Data"]);
            Assert.Equal("POA-002", (string)(await api.Post("Cache/GenerateCode", new { Data = args }))["Data"]);
            // TryGenerateCode returns the next code without using it up, so after GenerateCode
            // reached 002, both calls give 003.
            Assert.Equal("POA-003", (string)(await api.Post("Cache/TryGenerateCode", new { Data = args }))["Data"]);
            Assert.Equal("POA-003", (string)(await api.Post("Cache/TryGenerateCode", new { Data = args }))["Data"]);
            // Verifying by RuleType accepts a code built with another argument and serial, while
            // verifying by RuleCode rejects a code without the PO prefix and puts a message in
            // Data.
            Assert.True((bool)(await api.Post("Cache/VerifyCode", new { Data = new { RuleType = 2, Code = "POB-017" } }))["Success"]);
            var bad = await api.Post("Cache/VerifyCode", new { Data = new { RuleCode = "PO", Code = "SO-1" } });
            Assert.False((bool)bad["Success"]);
            Assert.NotEmpty(bad["Data"]);
            Assert.False((bool)(await api.Post("Cache/GenerateCode", new { Data = new { RuleCode = "NONE" } }))["Success"]);
        }

        [Fact]
        public async Task SerialRestartsOnNewDate()
        {
            // Under DATE_FORMAT yyyy, CUR_DATE 1999 differs from the current year, so the stored
            // serial 7 is not continued and numbering restarts at 01.
            var rule = new { ID = "r2", RULE_CODE = "SO", PREFIX = "SO", DATE_FORMAT = "yyyy", SERIAL_LENGTH = 2, CUR_DATE = "1999", CUR_SERIAL = 7 };
            await api.Post("Base/Add", new { Entity = "BAS_CODE_RULE", Data = rule });
            var code = await api.Post("Cache/GenerateCode", new { Data = new { RuleCode = "SO" } });
            Assert.Equal($"SO{DateTime.Now:yyyy}01", (string)code["Data"]);
        }

        [Fact]
        public async Task SystemParametersReloadAfterWrite()
        {
            await api.Post("Base/Add", new { Entity = "SYS_PARAMGROUP", Data = new { PRMG_CODE = "G1", PRMG_TYPE = "T" } });
            await api.Post("Base/Add", new { Entity = "SYS_PARAM", Data = new { ID = "p1", PRMG_CODE = "G1", PARAM_CODE = "P1", PARAM_VALUE = "v1" } });
            Assert.Equal("v1", (string)(await api.Post("Cache/GetSysParam", new { Data = "P1" }))["Data"]["PARAM_VALUE"]);
            await api.Post("Base/Update", new { Entity = "SYS_PARAM", Data = new { ID = "p1", PRMG_CODE = "G1", PARAM_CODE = "P1", PARAM_VALUE = "v2" } });
            // Expecting v2 here shows that a write through Base/Update must refresh the cached
            // parameter.
            Assert.Equal("v2", (string)(await api.Post("Cache/GetSysParam", new { Data = "P1" }))["Data"]["PARAM_VALUE"]);
            Assert.Equal("T", (string)(await api.Post("Cache/GetSysParamGroup", new { Data = "G1" }))["Data"]["PRMG_TYPE"]);
            // GetSysParamType lists the groups of type T, and this database holds exactly one.
            Assert.Single((await api.Post("Cache/GetSysParamType", new { Data = "T" }))["Data"]);
        }
    }
}
