// 控制器的 using 所引用、但无需内容的命名空间
namespace Rhea.Core { }
namespace Rhea.Util { }
namespace Rhea.Common.Web { }
namespace Tiger.Model.File { }
namespace Tiger.Model.Permissions { }
namespace Tiger.IBusiness.MES { }
