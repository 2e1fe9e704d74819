using Rhea.Common;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Business
{
    /// <summary>
    /// 任务调度
    /// </summary>
    public class TskJobService : IBizContext, ITskJob
    {
        public TskJobService GetInterfaceService() => throw new NotImplementedException();
        public ApiAction AddJob(object entity, TskJobParam param) => throw new NotImplementedException();
        public ApiAction UpdateJob(TSK_JOB job) => throw new NotImplementedException();
        public void StartJob(string id) => throw new NotImplementedException();
        public void PauseJob(string id) => throw new NotImplementedException();
        public void RemoveJob(string id) => throw new NotImplementedException();
        public object GetJob(string id) => throw new NotImplementedException();
        public object GetJobs() => throw new NotImplementedException();
        public ApiAction AddTskJob(object entity, FluentJobParam param) => throw new NotImplementedException();
        public ApiAction ImmediateRun(object entity, string id) => throw new NotImplementedException();
        public void RemovefJob(string name) => throw new NotImplementedException();
        public Task<ApiAction> SaveTskJob(TskParameter parameter) => throw new NotImplementedException();
    }
}
