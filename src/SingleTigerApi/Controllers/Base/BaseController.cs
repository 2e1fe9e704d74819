using Microsoft.AspNetCore.Mvc;

namespace Tiger.Api.Controllers.Base
{
    public partial class BaseController : ControllerBase
    {
    }
}
