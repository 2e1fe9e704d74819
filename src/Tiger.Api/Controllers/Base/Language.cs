/*
 * Returns the language JSON for the locale query parameter by passing it to the resolved ILanguage
 * service. There is no try/catch here, so exceptions go to the ASP.NET Core pipeline.
 */
using Rhea.Common;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Tiger.IBusiness;

namespace Tiger.Api.Controllers.Base
{
    [Route("api/[controller]/[action]")]
    [ApiController]
    public class Language: ControllerBase
    {
        /// <summary>
        /// 获取语言json
        /// </summary>
        /// <param name="locale">语言类型，默认zh-CN</param>
        [HttpGet]
        public async Task<IActionResult> Get(string locale)
        {
            var result = DI.Resolve<ILanguage>().GetJson(locale);
            return Ok(result);
        }
    }
}
