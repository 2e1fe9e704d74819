/*
 * Runs the JOB_SQL of TSK_JOB rows on System.Threading timers, one timer per job ID, and keeps
 * rows and timers in step: start, pause, update and remove change the row, then add, replace or
 * stop the timer. Timers live only in this process, so at construction the rows with STATUS 1 are
 * rescheduled, but only when TaskEnabled is true. Each tick reloads the job by ID, runs its SQL
 * and writes back the time, run count and result. A second dictionary holds jobs that live only in
 * memory, keyed by name, whose results are not stored.
 */
using System.Collections.Concurrent;
using Dapper;
using Rhea.Common;
using Tiger.Api.iBiz;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Business
{
    /// <summary>
    /// 任务调度：TSK_JOB 的 JOB_SQL 每 PERIOD 秒执行一次（STATUS 为 1 时），启动时恢复运行中的任务
    /// </summary>
    public class TskJobService : IBizContext, ITskJob, IDisposable
    {
        /// <summary>
        /// A missing TaskEnabled setting reads as false, and then no stored job is resumed.
        /// </summary>
        private readonly bool _enabled;
        /// <summary>
        /// Timers of stored jobs, keyed by job ID; GetJob and GetJobs report a job as running
        /// exactly when its ID is here.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer> _timers = new ConcurrentDictionary<string, Timer>();
        private readonly ConcurrentDictionary<string, Timer> _fluentJobs = new ConcurrentDictionary<string, Timer>();

        public TskJobService(IConfiguration configuration)
        {
            _enabled = configuration.GetValue<bool>("TaskEnabled");
            if (_enabled)
            {
                Jobs("STATUS = 1", null).ForEach(job => Schedule(job));
            }
        }

        /// <summary>
        /// 任务未启用时为 null
        /// </summary>
        public TskJobService GetInterfaceService()
        {
            return _enabled ? this : null;
        }

        private static List<TSK_JOB> Jobs(string where, object parameters)
        {
            return new Biz.Repository<TSK_JOB>().Query(where, parameters);
        }

        private void Schedule(TSK_JOB job)
        {
            Stop(_timers, job.ID);
            var period = TimeSpan.FromSeconds(job.PERIOD);
            // The first run comes one period after scheduling, not at once; for example, PERIOD 60
            // runs at 60 s, 120 s and so on.
            _timers[job.ID] = new Timer(_ =>
            {
                try
                {
                    // Only the ID is used, so each tick reads the current row and picks up a
                    // changed JOB_SQL; a changed PERIOD takes effect only after Schedule runs
                    // again.
                    Execute(job.ID);
                }
                catch (Exception ex)
                {
                    // Errors are caught here because an exception escaping a timer callback on the
                    // thread pool ends the process.
                    new ApiAction().CatchExceptionWithLog(ex);
                }
            }, null, period, period);
        }

        private static bool Stop(ConcurrentDictionary<string, Timer> jobs, string key)
        {
            // ConcurrentDictionary throws on a null key, so a null key is looked up as the empty
            // string.
            if (jobs.TryRemove(key ?? "", out var timer))
            {
                timer.Dispose();
                return true;
            }
            return false;
        }

        /// <summary>
        /// 执行一次并记录时间、次数和结果（出错时为错误信息）
        /// </summary>
        private static string Execute(string id)
        {
            // STATUS is not checked here, so ImmediateRun also runs a paused job. A missing row
            // gives null, which ImmediateRun reports as not found.
            var job = Jobs("ID = @id", new { id }).FirstOrDefault();
            if (job == null)
            {
                return null;
            }
            // RunSql turns SQL errors into text, so a failing job still has its run counted, with
            // the error message as LAST_RESULT.
            var result = RunSql(job.JOB_SQL);
            Biz.Db.Run(tx => tx.Connection.Execute("UPDATE TSK_JOB SET LAST_RUN_TIME = @time, RUN_COUNT = RUN_COUNT + 1, LAST_RESULT = @result WHERE ID = @id",
                new { time = DateTime.Now, result, id }, tx));
            return result;
        }

        /// <summary>
        /// 执行 SQL，答影响行数或错误信息
        /// </summary>
        private static string RunSql(string sql)
        {
            try
            {
                return $"影响 {Biz.Db.Run(tx => tx.Connection.Execute(sql, null, tx))} 行";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        private static int SetStatus(string id, int status)
        {
            return Biz.Db.Run(tx => tx.Connection.Execute("UPDATE TSK_JOB SET STATUS = @status WHERE ID = @id", new { status, id }, tx));
        }

        /// <summary>
        /// 有改动的任务为成功，否则答任务不存在
        /// </summary>
        private static ApiAction Done(string id, bool found)
        {
            return found ? new ApiAction() : new ApiAction($"任务 {id} 不存在", false);
        }

        /// <summary>
        /// 新增任务并开始
        /// </summary>
        public ApiAction AddJob(object entity, TskJobParam param)
        {
            if (param.PERIOD < 1)
            {
                return new ApiAction($"任务周期须至少 1 秒，不能是 {param.PERIOD}", false);
            }
            var job = new TSK_JOB { JOB_NAME = param.JOB_NAME, JOB_SQL = param.JOB_SQL, PERIOD = param.PERIOD, STATUS = 1 };
            // The row is written before the timer starts, and the timer is keyed by job.ID as the
            // object holds it after the insert.
            Biz.Db.Run(tx => Biz.Db.Insert(tx, nameof(TSK_JOB), job));
            Schedule(job);
            return new ApiAction { Data = job };
        }

        /// <summary>
        /// 更新任务名、SQL、周期，运行中的按新设置重新计时
        /// </summary>
        public ApiAction UpdateJob(TSK_JOB job)
        {
            // job itself serves as the Dapper parameter object, so its ID property fills @ID.
            var stored = Jobs("ID = @ID", job).FirstOrDefault();
            if (stored == null)
            {
                return new ApiAction($"任务 {job.ID} 不存在", false);
            }
            // A null name, a null SQL, or a PERIOD of zero or less keeps the stored value.
            stored.JOB_NAME = job.JOB_NAME ?? stored.JOB_NAME;
            stored.JOB_SQL = job.JOB_SQL ?? stored.JOB_SQL;
            stored.PERIOD = job.PERIOD > 0 ? job.PERIOD : stored.PERIOD;
            Biz.Db.Run(tx => Biz.Db.Update(tx, nameof(TSK_JOB), stored));
            // Only a job that already has a timer is rescheduled, so updating a paused job leaves
            // it paused; rescheduling restarts the countdown from zero.
            if (_timers.ContainsKey(stored.ID))
            {
                Schedule(stored);
            }
            return new ApiAction { Data = stored };
        }

        /// <summary>
        /// 开始任务
        /// </summary>
        public ApiAction StartJob(string id)
        {
            var found = SetStatus(id, 1) > 0;
            // The timer is built from the row as read back, and any earlier timer for the ID is
            // replaced.
            Jobs("ID = @id", new { id }).ForEach(Schedule);
            return Done(id, found);
        }

        /// <summary>
        /// 暂停任务
        /// </summary>
        public ApiAction PauseJob(string id)
        {
            var found = SetStatus(id, 0) > 0;
            Stop(_timers, id);
            return Done(id, found);
        }

        /// <summary>
        /// 删除任务
        /// </summary>
        public ApiAction RemoveJob(string id)
        {
            // The timer stops even when no row is deleted.
            Stop(_timers, id);
            return Done(id, Biz.Db.Run(tx => Biz.Db.Delete(tx, nameof(TSK_JOB), "ID = @id", new { id })) > 0);
        }

        /// <summary>
        /// 任务及是否在运行
        /// </summary>
        public object GetJob(string id)
        {
            return Jobs("ID = @id", new { id }).Select(job => new { Job = job, Running = _timers.ContainsKey(job.ID) }).FirstOrDefault();
        }

        /// <summary>
        /// 全部任务及是否在运行
        /// </summary>
        public object GetJobs()
        {
            return Jobs(null, null).Select(job => new { Job = job, Running = _timers.ContainsKey(job.ID) }).ToList();
        }

        /// <summary>
        /// 立即执行一次
        /// </summary>
        public ApiAction ImmediateRun(object entity, string id)
        {
            var result = Execute(id);
            return result == null ? new ApiAction($"任务 {id} 不存在", false) : new ApiAction { Data = result };
        }

        /// <summary>
        /// 只在内存中的任务，按任务名
        /// </summary>
        public ApiAction AddTskJob(object entity, FluentJobParam param)
        {
            // A job added under an existing name replaces the old timer. Nothing is written to
            // TSK_JOB, so these jobs do not survive a restart.
            Stop(_fluentJobs, param.JOB_NAME);
            var period = TimeSpan.FromSeconds(param.PERIOD);
            // RunSql catches SQL errors itself, and the result text it returns is dropped.
            _fluentJobs[param.JOB_NAME] = new Timer(_ => RunSql(param.JOB_SQL), null, period, period);
            return new ApiAction { Data = param };
        }

        /// <summary>
        /// 删除内存中的任务
        /// </summary>
        public ApiAction RemoveTskJob(string name)
        {
            return Done(name, Stop(_fluentJobs, name));
        }

        /// <summary>
        /// 保存任务，不开始
        /// </summary>
        public async Task<ApiAction> SaveTskJob(TskParameter parameter)
        {
            if (parameter.PERIOD < 1)
            {
                return new ApiAction($"任务周期须至少 1 秒，不能是 {parameter.PERIOD}", false);
            }
            // No timer is created, so the job does not run until StartJob; Data is whatever
            // Db.Insert returns.
            var job = new TSK_JOB { JOB_NAME = parameter.JOB_NAME, JOB_SQL = parameter.JOB_SQL, PERIOD = parameter.PERIOD };
            return new ApiAction { Data = Biz.Db.Run(tx => Biz.Db.Insert(tx, nameof(TSK_JOB), job)) };
        }

        /// <summary>
        /// 停止全部计时器
        /// </summary>
        public void Dispose()
        {
            // Timers of both kinds are removed and disposed, so no further ticks are scheduled.
            _timers.Keys.ToList().ForEach(id => Stop(_timers, id));
            _fluentJobs.Keys.ToList().ForEach(name => Stop(_fluentJobs, name));
        }
    }
}
