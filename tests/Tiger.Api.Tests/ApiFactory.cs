/*
 * Hosts the API in memory for tests, pointing its SQLite connection and UploadAddress at a new
 * temp folder, and offers Post for JSON calls under /api/. Used as an xUnit class fixture, it
 * gives each test class its own database; test parallelization is turned off for the whole
 * assembly.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tiger.Api.Tests
{
    /// <summary>
    /// 运行中的程序，每个测试类一个临时数据库
    /// </summary>
    public class ApiFactory : WebApplicationFactory<TigerApiHost.Program>
    {
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // The database file sits in the same folder that UploadAddress names.
            builder.UseSetting("ConnectionStrings:Tiger", $"Data Source={Folder}/test.db");
            builder.UseSetting("UploadAddress", Folder);
            builder.ConfigureServices(s => s.AddSingleton<IStartupFilter, LoopbackFilter>());
        }

        public async Task<JObject> Post(string path, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = await CreateClient().PostAsync("/api/" + path, content);
            // The body is parsed as JSON whatever the status code, so a reply that is not JSON
            // makes the parse throw.
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// 测试主机没有远程地址，给它一个
        /// </summary>
        private class LoopbackFilter : IStartupFilter
        {
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
            {
                // The test server leaves RemoteIpAddress unset, so this middleware sets it to
                // loopback ahead of the rest of the pipeline.
                app.Use((context, go) => { context.Connection.RemoteIpAddress = IPAddress.Loopback; return go(); });
                next(app);
            };
        }
    }
}
