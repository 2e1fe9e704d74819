// 替身：Sundial 是一个定时任务包，这里的包源没有提供它。
// TskController 只写了 using Sundial;，没有调用其中任何成员，所以这里只声明这个命名空间；
// 任务的定时执行由 Tiger.Business.TskJobService 完成。
namespace Sundial
{
}
