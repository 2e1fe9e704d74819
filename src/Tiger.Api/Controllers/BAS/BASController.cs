/*
 * Declares an API controller routed at api/BAS/{action} under the "Any" CORS policy. It holds no
 * actions, so it serves no endpoints.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Tiger.IBusiness;
using Tiger.Model;
using Rhea.Core;
using Rhea.Common;
using Rhea;
using Microsoft.AspNetCore.Cors;

namespace Tiger.Api.Controllers.BAS
{
    [Route("api/[controller]/[action]")]
    [EnableCors("Any")]
    [ApiController]
    public class BASController :  ControllerBase
    {

    }


}
