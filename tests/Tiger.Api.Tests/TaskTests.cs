/*
 * Drives the scheduled-job endpoints under Tsk, using small SQL jobs that insert marker numbers
 * into a TICK table so that their runs can be counted. Jobs run in the background, so tests poll
 * through Until instead of reading once, and they wait a fixed time before and after pausing or
 * removing a job to check that runs have stopped. Each job uses its own marker number, which keeps
 * the counts apart. A second class starts the app with TaskEnabled set to false and expects job
 * calls to be refused with a message.
 */
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tiger.Api.Tests
{
    public class TaskTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory api;

        public TaskTests(ApiFactory api)
        {
            this.api = api;
            // xUnit builds a new instance for each test, so the table may already exist;
            // constructors cannot await, hence Wait.
            api.Post("Base/ExecuteSqlCommand", new { Data = "CREATE TABLE IF NOT EXISTS TICK (N INTEGER)" }).Wait();
        }

        /// <summary>
        /// Data holds the job record under Job together with a Running flag, or null once the job
        /// is gone.
        /// </summary>
        private async Task<JToken> Job(string id) => (await api.Post("Tsk/GetJob", new { Data = id }))["Data"];

        /// <summary>
        /// 等到条件成立，最多 5 秒
        /// </summary>
        private static async Task<JToken> Until(Func<Task<JToken>> read, Func<JToken, bool> done)
        {
            // The first read is immediate; after that there are at most 25 more reads spaced 200
            // ms apart, and the last value is returned even if the condition never held.
            var value = await read();
            for (var i = 0; i < 25 && !done(value); i++)
            {
                await Task.Delay(200);
                value = await read();
            }
            return value;
        }

        /// <summary>
        /// Counts TICK rows carrying marker n, which identifies the job that wrote them.
        /// </summary>
        private async Task<int> Ticks(int n) => (int)(await api.Post("Base/Count", new { Entity = "TICK", Data = $"N = {n}" }))["Data"];

        [Fact]
        public async Task JobLifecycle()
        {
            var added = await api.Post("Tsk/AddJob", new { Data = new { JOB_NAME = "tick", JOB_SQL = "INSERT INTO TICK VALUES (1)", PERIOD = 1 } });
            var id = (string)added["Data"]["ID"];
            // Waits for at least two runs, which shows the job repeats on its period and is not
            // run just once.
            var job = await Until(() => Job(id), j => (int)j["Job"]["RUN_COUNT"] >= 2);
            Assert.True((bool)job["Running"]);
            Assert.True(await Ticks(1) >= 2);
            await api.Post("Tsk/PauseJob", new { Data = id });
            // The 300 ms pause lets a run already under way finish before the count is sampled;
            // 1300 ms later the count must not have moved.
            await Task.Delay(300);
            var paused = (int)(await Job(id))["Job"]["RUN_COUNT"];
            await Task.Delay(1300);
            Assert.Equal(paused, (int)(await Job(id))["Job"]["RUN_COUNT"]);
            await api.Post("Tsk/RemoveJob", new { Data = id });
            Assert.Equal(JTokenType.Null, (await Job(id)).Type);
            // Once the job is removed, start, pause and remove must all fail for its ID.
            foreach (var gone in new[] { "StartJob", "PauseJob", "RemoveJob" })
            {
                Assert.False((bool)(await api.Post("Tsk/" + gone, new { Data = id }))["Success"]);
            }
            Assert.DoesNotContain((await api.Post("Tsk/GetJobs", new { }))["Data"], j => (string)j["Job"]["ID"] == id);
        }

        [Fact]
        public async Task ImmediateRunAndFluentJobs()
        {
            // SaveTskJob stores the job without scheduling it, so Running is false until something
            // starts it.
            var saved = await api.Post("Tsk/SaveTskJob", new { Data = new { JOB_NAME = "once", JOB_SQL = "INSERT INTO TICK VALUES (2)", PERIOD = 60 } });
            var id = (string)saved["Data"]["ID"];
            Assert.False((bool)(await Job(id))["Running"]);
            // ImmediateRun executes the SQL once and reports that 1 row was affected.
            Assert.Equal("影响 1 行", (string)(await api.Post("Tsk/ImmediateRun", new { Data = id }))["Data"]);
            Assert.Equal(1, await Ticks(2));

            await api.Post("Tsk/AddTskJob", new { Data = new { JOB_NAME = "fluent", JOB_SQL = "INSERT INTO TICK VALUES (3)", PERIOD = 1 } });
            // Ticks returns an int, which converts implicitly to JToken so it can pass through
            // Until.
            await Until(async () => await Ticks(3), n => (int)n > 0);
            // RemoveTskJob looks the job up by its name; a second removal must fail because
            // nothing is left.
            Assert.True((bool)(await api.Post("Tsk/RemoveTskJob", new { Data = "fluent" }))["Success"]);
            Assert.False((bool)(await api.Post("Tsk/RemoveTskJob", new { Data = "fluent" }))["Success"]);
            await Task.Delay(300);
            var count = await Ticks(3);
            await Task.Delay(1300);
            Assert.Equal(count, await Ticks(3));
        }

        [Fact]
        public async Task FailingSqlIsRecordedAndKeepsSchedule()
        {
            var added = await api.Post("Tsk/AddJob", new { Data = new { JOB_NAME = "bad", JOB_SQL = "INSERT INTO NOPE VALUES (1)", PERIOD = 1 } });
            var id = (string)added["Data"]["ID"];
            // The insert targets a missing table, so every run fails; the error naming NOPE is
            // kept in LAST_RESULT and the job stays scheduled.
            var job = await Until(() => Job(id), j => (int)j["Job"]["RUN_COUNT"] >= 2);
            Assert.Contains("NOPE", (string)job["Job"]["LAST_RESULT"]);
            Assert.True((bool)job["Running"]);
            await api.Post("Tsk/RemoveJob", new { Data = id });
        }

        [Fact]
        public async Task PeriodBelowOneIsRefused()
        {
            // Both ways of adding a job must reject a period of 0 and store nothing under that
            // name.
            var added = await api.Post("Tsk/AddJob", new { Data = new { JOB_NAME = "zero", JOB_SQL = "SELECT 1", PERIOD = 0 } });
            var saved = await api.Post("Tsk/SaveTskJob", new { Data = new { JOB_NAME = "zero", JOB_SQL = "SELECT 1", PERIOD = 0 } });
            Assert.False((bool)added["Success"]);
            Assert.False((bool)saved["Success"]);
            Assert.DoesNotContain((await api.Post("Tsk/GetJobs", new { }))["Data"], j => (string)j["Job"]["JOB_NAME"] == "zero");
        }
    }

    public class TasksOffTests : IClassFixture<TasksOffTests.Factory>
    {
        public class Factory : ApiFactory
        {
            /// <summary>
            /// The base setup runs first, then TaskEnabled is set to false on top of it.
            /// </summary>
            protected override void ConfigureWebHost(IWebHostBuilder builder)
            {
                base.ConfigureWebHost(builder);
                builder.UseSetting("TaskEnabled", "false");
            }
        }

        private readonly Factory api;

        public TasksOffTests(Factory api) => this.api = api;

        [Fact]
        public async Task TasksSwitchedOff()
        {
            var added = await api.Post("Tsk/AddJob", new { Data = new { JOB_NAME = "x", JOB_SQL = "SELECT 1", PERIOD = 1 } });
            Assert.Equal("任务未启用", (string)added["Message"]);
            // Even StartJob on an ID that was never stored reports the disabled message, not a
            // not-found error.
            Assert.Equal("任务未启用", (string)(await api.Post("Tsk/StartJob", new { Data = "x" }))["Message"]);
        }
    }
}
