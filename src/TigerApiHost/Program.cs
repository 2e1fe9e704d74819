/*
 * Builds and runs the ASP.NET Core host. It registers MVC with Newtonsoft JSON, an open CORS
 * policy and singleton services. After building it sets static configuration, creates tables,
 * eagerly resolves the job service and serves the upload folder before mapping controllers.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json.Serialization;
using Rhea.Common;
using Tiger.Api.iBiz;
using Tiger.Business;
using Tiger.IBusiness;

namespace TigerApiHost
{
    /// <summary>
    /// 程序入口
    /// </summary>
    public class Program
    {
        /// <summary>
        /// 启动程序
        /// </summary>
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // DefaultContractResolver writes property names as declared, so USER_CODE stays
            // uppercase instead of camelCase; validation failures come back as 200 OK with an
            // ApiAction, e.g. "A required; B invalid".
            builder.Services.AddControllers(o => o.SuppressAsyncSuffixInActionNames = false)
                .AddNewtonsoftJson(o => o.SerializerSettings.ContractResolver = new DefaultContractResolver())
                .ConfigureApiBehaviorOptions(o => o.InvalidModelStateResponseFactory = context => new OkObjectResult(new ApiAction(
                    string.Join("; ", context.ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage)), false)));
            builder.Services.AddCors(o => o.AddPolicy("Any", p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddSingleton<Biz.Business>();
            builder.Services.AddSingleton(typeof(Biz.Repository<>));
            builder.Services.AddSingleton<ILogin, Login>();
            builder.Services.AddSingleton<ILanguage, Language>();
            builder.Services.AddSingleton<IMonitorBus, MonitorBus>();
            builder.Services.AddSingleton<ISystem, SystemService>();
            builder.Services.AddSingleton<TskJobService>();
            // IBizContext and ITskJob resolve to the one TskJobService instance, sharing its
            // state.
            builder.Services.AddSingleton<IBizContext>(s => s.GetService<TskJobService>());
            builder.Services.AddSingleton<ITskJob>(s => s.GetService<TskJobService>());
            builder.Services.AddSingleton<IImportExcel, ImportExcel>();

            var app = builder.Build();
            Biz.BizConfig.Configuration = app.Configuration;
            DI.ServiceProvider = app.Services;
            Biz.Db.CreateTables();
            // Singletons are built lazily, so this resolve constructs TskJobService at startup.
            app.Services.GetService<TskJobService>();
            // PhysicalFileProvider throws if its root is missing; CreateDirectory also makes the
            // parent.
            Directory.CreateDirectory(Path.Combine(Biz.BizConfig.UploadFolder, "Template"));
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Biz.BizConfig.UploadFolder), RequestPath = app.Configuration["DownloadAddress"], ServeUnknownFileTypes = true, DefaultContentType = "application/octet-stream" });
            app.UseCors("Any");
            app.MapControllers();
            app.Run();
        }
    }
}
