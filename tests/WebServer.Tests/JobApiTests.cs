/*
 * Exercises the job endpoints. Jobs are started through task creation, moved between states by the
 * action endpoints, and read back through the list, calendar, summary, detail, stream and log
 * endpoints. A test that checks a list filters by its own client ids, so jobs started by other
 * tests on the shared server stay out of it. Tests that read server-wide counts take one reading
 * before and one after, and compare the difference. Expected lists are in the order the jobs were
 * created. Errors come back in three ways: as an HTTP status, as an errorCode in a 200 body, or
 * inside an "errors" array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

using GALLANIX.WebServer.Handlers.Comet;
using GALLANIX.WebServer.Handlers.DM2;

namespace WebServer.Tests
{
    public class JobApiTests : ApiTest
    {
        public JobApiTests(WebApplicationFactory<Program> factory) : base(factory)
        {
        }

        /// <summary>
        /// Unix seconds, the unit the timeRange bodies and fromStartTime use.
        /// </summary>
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Keeps the answered order, so each Assert.Equal on the result also checks ordering.
        /// </summary>
        private static int[] JobIds(JsonElement list, string property = "jobs") =>
            list.GetProperty(property).EnumerateArray().Select(j => j.GetProperty("jobId").GetInt32()).ToArray();

        private static JsonElement Errors(JsonElement response) => response.GetProperty("errors");

        /// <summary>
        /// Same as StartJob, but through the restore endpoint, so the job's type is Restore.
        /// </summary>
        private async Task<int> StartRestoreJob(int clientId) =>
            (await Post("/CreateTask/Restore", NewTask("Immediate", new object[] { new { clientId } }))).GetProperty("jobIds")[0].GetInt32();

        /// <summary>
        /// Offset and limit go in request headers, not in the query, and the status code is not
        /// checked.
        /// </summary>
        private async Task<JsonElement> ListJobs(string query, int offset = 0, int limit = 100)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/Job?" + query);
            request.Headers.Add("offset", offset.ToString());
            request.Headers.Add("limit", limit.ToString());
            var response = await Client.SendAsync(request);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        [Fact]
        public async Task GetJob_AnswersThatJob_UnknownIdAnswersNone()
        {
            int clientId = NewClientId();
            int jobId = await StartJob(clientId);
            Assert.Equal(new[] { jobId }, JobIds(await Get($"/Job/{jobId}")));
            // An unknown id still answers 200, since Get asserts OK, but with an empty jobs list.
            Assert.Empty(JobIds(await Get("/Job/999999")));
        }

        [Fact]
        public async Task JobList_FiltersByClientCategoryAndType_SortedAndPaged()
        {
            int clientId = NewClientId();
            // Two backup jobs and one restore job for one client; the middle one is then killed.
            int running = await StartJob(clientId), killed = await StartJob(clientId), restore = await StartRestoreJob(clientId);
            await Post($"/Job/{killed}/Action/kill");

            // Without a category, all three jobs come back in creation order.
            Assert.Equal(new[] { running, killed, restore }, JobIds(await ListJobs($"clientId={clientId}")));
            // Active keeps running jobs of both types and drops the killed one. "Active" and
            // "finished" are spelled with different case, and both are expected to match.
            Assert.Equal(new[] { running, restore }, JobIds(await ListJobs($"clientId={clientId}&jobCategory=Active")));
            Assert.Equal(new[] { killed }, JobIds(await ListJobs($"clientId={clientId}&jobCategory=finished")));
            Assert.Equal(new[] { restore }, JobIds(await ListJobs($"clientId={clientId}&jobFilter=Restore")));

            // Backup,Restore keeps all three jobs. Offset 1 with limit 1 then answers only the
            // second, the killed job, while totalRecordsWithoutPaging still counts all 3.
            var page = await ListJobs($"clientId={clientId}&jobFilter=Backup,Restore", offset: 1, limit: 1);
            Assert.Equal(new[] { killed }, JobIds(page));
            Assert.Equal(3, page.GetProperty("totalRecordsWithoutPaging").GetInt32());
            // The header limit stays at 100, yet only two jobs are expected, so
            // pagingConfig.limit=2 in the query is what takes effect.
            Assert.Equal(new[] { running, killed }, JobIds(await ListJobs($"clientId={clientId}&pagingConfig.limit=2")));
        }

        [Fact]
        public async Task TaskDetailsOfAJob_AnswersTheTaskThatStartedIt()
        {
            int jobId = await StartJob(NewClientId());
            var taskId = (await GetJob(jobId)).GetProperty("taskId").GetInt32();
            Assert.Equal(taskId, (await Get($"/Job/{jobId}/TaskDetails")).GetProperty("taskInfo").GetProperty("task").GetProperty("taskId").GetInt32());
            // An unknown job answers errorCode 2 in a 200 body rather than an HTTP error.
            Assert.Equal(2, (await Get("/Job/999999/TaskDetails")).GetProperty("errorCode").GetInt32());
        }

        [Fact]
        public async Task JobActions_ChangeTheStatus()
        {
            int clientId = NewClientId();
            int jobId = await StartJob(clientId), other = await StartJob(clientId);
            // On success, "errors" is JSON null, not an empty array.
            Assert.Equal(JsonValueKind.Null, Errors(await Post($"/Job/{jobId}/Action/Pause")).ValueKind);
            Assert.Equal("Suspended", await Status(jobId));
            await Post($"/Job/{jobId}/Action/Resume");
            Assert.Equal("Running", await Status(jobId));
            await Post($"/Job/{jobId}/Action/kill");
            Assert.Equal("Killed", await Status(jobId));

            // Suspends the second job through the body-based endpoint; Commit then moves a
            // suspended job to Committed.
            await Post("/JobOperation", new { jobs = new[] { new { jobId = other } }, operationType = "Suspend" });
            await Post($"/Job/{other}/Action/Commit");
            Assert.Equal("Committed", await Status(other));
        }

        [Fact]
        public async Task JobActions_Errors_AnswerInPerformJobOperationResp()
        {
            int jobId = await StartJob(NewClientId());
            // Post asserts 200, so these failures arrive only as the errorCode of the first
            // "errors" entry.
            async Task<int> ErrorCode(string url, object body = null) => Errors(await Post(url, body))[0].GetProperty("errorCode").GetInt32();

            // Codes expected here: 1 for an action the job's current state does not allow
            // (resuming a running job), 2 for an unknown job, and 400 for a negative id or a
            // negative autoResumeInSec.
            Assert.Equal(1, await ErrorCode($"/Job/{jobId}/Action/Resume"));
            Assert.Equal(2, await ErrorCode("/Job/999999/Action/kill"));
            Assert.Equal(400, await ErrorCode("/Job/-1/Action/kill"));
            Assert.Equal(400, await ErrorCode($"/Job/{jobId}/Action/Pause", new { autoResumeInSec = -5 }));
            // None of the rejected actions may change the job, so it is still running.
            Assert.Equal("Running", await Status(jobId));
            await Post($"/Job/{jobId}/Action/kill");
            // Killing a job that is already killed counts as a wrong-state action and answers 1.
            Assert.Equal(1, await ErrorCode($"/Job/{jobId}/Action/kill"));
        }

        [Fact]
        public async Task Pause_WithAutoResume_RunsAgainOnceTheTimeHasPassed()
        {
            int jobId = await StartJob(NewClientId());
            // After 2 seconds of auto-resume and a 3-second wait there is 1 second of slack; the
            // test takes at least 3 seconds.
            await Post($"/Job/{jobId}/Action/Pause", new { autoResumeInSec = 2 });
            Assert.Equal("Suspended", await Status(jobId));
            await Task.Delay(3000);
            Assert.Equal("Running", await Status(jobId));
        }

        [Fact]
        public async Task Resubmit_StartsANewJobOfTheSameTask()
        {
            int jobId = await StartJob(NewClientId());
            var resubmitted = await Post($"/Job/{jobId}/Action/Resubmit");
            Assert.NotEqual(jobId, resubmitted.GetProperty("jobId").GetInt32());
            Assert.Equal((await GetJob(jobId)).GetProperty("taskId").GetInt32(), resubmitted.GetProperty("taskId").GetInt32());
            // Unlike the other actions, Resubmit reports errors through the HTTP status: 400 with
            // a message for id 0, and 404 for an unknown id.
            Assert.Equal("Invalid Job id.", (await Post("/Job/0/Action/Resubmit", null, HttpStatusCode.BadRequest)).GetProperty("errorMessage").GetString());
            await Post("/Job/999999/Action/Resubmit", null, HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task RunningDates_AreTheDaysJobsStartedInTheRange()
        {
            await StartJob(NewClientId());
            // The job was just started, so today's UTC date has to appear in the range that starts
            // a minute ago and has no toTime.
            var today = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd");
            Assert.Contains(today, (await Post("/Jobs/Dates", new { timeRange = new { fromTime = Now - 60 } })).GetProperty("dates").EnumerateArray().Select(d => d.GetString()));
            // A range of 1 to 2 seconds after the Unix epoch holds no jobs.
            Assert.Empty((await Post("/Jobs/Dates", new { timeRange = new { fromTime = 1, toTime = 2 } })).GetProperty("dates").EnumerateArray());
        }

        [Fact]
        public async Task Calendar_FinishedBackupJobs_WithTheQueryParameters()
        {
            int clientId = NewClientId();
            int committed = await StartJob(clientId), killed = await StartJob(clientId), restore = await StartRestoreJob(clientId);
            // A fourth job is left running and must be missing from every list below.
            await StartJob(clientId);
            foreach (var id in new[] { committed, restore }) await Post($"/Job/{id}/Action/Commit");
            await Post($"/Job/{killed}/Action/kill");
            string client = "/Jobs/Calendar?clientIdList=" + clientId;

            // By default, only finished backup jobs come back: the committed one and the killed
            // one. The committed restore and the running job are left out.
            Assert.Equal(new[] { committed, killed }, JobIds(await Get(client)));
            Assert.Equal(new[] { committed }, JobIds(await Get(client + "&statusList=Committed")));
            // The killed job is the later of the two finished backups, by start and by finish, so
            // lastBackup answers only that one.
            Assert.Equal(new[] { killed }, JobIds(await Get(client + "&lastBackup=true")));
            Assert.Equal(new[] { restore }, JobIds(await Get(client + "&jobTypeList=Restore")));
            // A start time an hour ahead leaves nothing.
            Assert.Empty(JobIds(await Get(client + $"&fromStartTime={Now + 3600}")));
            // None of these jobs carries application 33.
            Assert.Empty(JobIds(await Get(client + "&applicationIdList=33")));

            // Pacific/Kiritimati is UTC+14, so its date can be a day ahead of UTC: at 12:00 UTC it
            // is already 02:00 on the next day. The expected date is therefore computed at that
            // offset.
            var dates = (await Get(client + "&dateListResponse=true&timezone=Pacific/Kiritimati")).GetProperty("dates");
            Assert.Equal(DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(14)).ToString("yyyy-MM-dd"), dates[0].GetString());

            // Each value that can't be parsed is expected to answer 500, not 400.
            foreach (var bad in new[] { "jobTypeList=Nope", "applicationIdList=x", "clientIdList=x", "timezone=Nowhere/Zone" })
                await Get("/Jobs/Calendar?" + bad, HttpStatusCode.InternalServerError);
        }

        [Fact]
        public async Task JobsSummaryAndStreamInfo_CountByStatus_StreamsWhileRunning()
        {
            // Counts cover all jobs on the server, so only the change of one in each status is
            // checked.
            var before = await Post("/JobsSummary", new { });
            int running = await StartJob(NewClientId()), suspended = await StartJob(NewClientId());
            await Post($"/Job/{suspended}/Action/Pause");
            var after = await Post("/JobsSummary", new { });
            int Count(JsonElement summary, string status) =>
                summary.GetProperty("countByStatus").TryGetProperty(status, out var count) ? count.GetInt32() : 0;
            Assert.Equal(Count(before, "Running") + 1, Count(after, "Running"));
            Assert.Equal(Count(before, "Suspended") + 1, Count(after, "Suspended"));

            var streams = (await Post("/JobStreamInfo", new { jobIds = new[] { running, suspended } })).GetProperty("jobs");
            // One stream for the running job and none for the suspended one, in the order the ids
            // were sent.
            Assert.Equal(new[] { 1, 0 }, streams.EnumerateArray().Select(s => s.GetProperty("numberOfStreams").GetInt32()));
        }

        [Fact]
        public async Task MultiJobOperation_AnswersAResultForEachJob()
        {
            int first = await StartJob(NewClientId()), second = await StartJob(NewClientId());
            // Results are keyed by job id as a string; the unknown id 999999 gets its own entry
            // with errorCode 2, and the known jobs are still killed.
            var results = (await Post("/Jobs/MultiJobOperation", new { jobIds = new[] { first, second, 999999 }, operationType = "Kill" })).GetProperty("results");
            Assert.Equal(JsonValueKind.Null, Errors(results.GetProperty(first.ToString())).ValueKind);
            Assert.Equal(2, Errors(results.GetProperty("999999"))[0].GetProperty("errorCode").GetInt32());
            Assert.Equal("Killed", await Status(second));
        }

        [Fact]
        public async Task SuccessFailCountsAndTopErrors_OfTheFinishedJobs()
        {
            var range = new { timeRange = new { fromTime = Now - 3600 } };
            // Takes the count of the "Killed" entry among the top 5 errors, or 0 when that entry
            // is missing.
            async Task<int> KilledCount() => (await Post("/JobTopMostJobErrors", new { count = 5 })).GetProperty("errors").EnumerateArray()
                .Where(e => e.GetProperty("errorMessage").GetString() == "Killed").Select(e => e.GetProperty("count").GetInt32()).SingleOrDefault();
            var before = await Post("/JobSuccessFail", range);
            int killedBefore = await KilledCount();

            int committed = await StartJob(NewClientId()), killed = await StartJob(NewClientId());
            await Post($"/Job/{committed}/Action/Commit");
            await Post($"/Job/{killed}/Action/kill");

            var after = await Post("/JobSuccessFail", range);
            Assert.Equal(before.GetProperty("successCount").GetInt32() + 1, after.GetProperty("successCount").GetInt32());
            Assert.Equal(before.GetProperty("failCount").GetInt32() + 1, after.GetProperty("failCount").GetInt32());
            // Nothing finished before second 1 of the epoch, so the fail count is 0.
            Assert.Equal(0, (await Post("/JobSuccessFail", new { timeRange = new { toTime = 1 } })).GetProperty("failCount").GetInt32());
            Assert.Equal(killedBefore + 1, await KilledCount());
            // Asking for 0 errors answers an empty list.
            Assert.Empty((await Post("/JobTopMostJobErrors", new { count = 0 })).GetProperty("errors").EnumerateArray());
        }

        [Fact]
        public async Task AdvancedDetailsAndJobDetails_AnswerTheJobAndItsEvents()
        {
            int jobId = await StartJob(NewClientId());
            // infoType=3 answers both the job and its events; infoType=Summary answers the job
            // with "events" set to null.
            var both = await Get($"/Job/{jobId}/AdvancedDetails?infoType=3");
            Assert.Equal(jobId, both.GetProperty("job").GetProperty("jobId").GetInt32());
            Assert.Equal("Started", both.GetProperty("events")[0].GetProperty("description").GetString());
            Assert.Equal(JsonValueKind.Null, (await Get($"/Job/{jobId}/AdvancedDetails?infoType=Summary")).GetProperty("events").ValueKind);
            await Get("/Job/999999/AdvancedDetails?infoType=3", HttpStatusCode.NotFound);

            var details = await Post("/JobDetails", new { jobId });
            Assert.Equal("Running", details.GetProperty("job").GetProperty("status").GetString());
            // A fresh job has exactly one event, its start.
            Assert.Single(details.GetProperty("events").EnumerateArray());
            await Post("/JobDetails", new { jobId = 999999 }, HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task ActiveJobs_ByStartAndEnd_AndForTheCometContext()
        {
            int clientId = NewClientId();
            int first = await StartJob(clientId), second = await StartJob(clientId), killed = await StartJob(clientId);
            await Post($"/Job/{killed}/Action/kill");
            var filter = new { clientList = new[] { new { clientId } } };

            // Only active jobs count, so the killed one is left out. Range 0/10 answers both
            // running jobs, and 1/2 answers only the second.
            Assert.Equal(new[] { first, second }, JobIds(await Post("/Jobs/0/10", filter)));
            Assert.Equal(new[] { second }, JobIds(await Post("/Jobs/1/2", filter)));
            // GET with no filter and a wide range covers every active job on the server.
            var all = JobIds(await Get("/Jobs/0/100000"));
            Assert.Contains(first, all);
            Assert.DoesNotContain(killed, all);

            var jobs = await Post("/Jobs", new { jobFilter = new { client = new { clientId } } });
            Assert.Equal(new[] { first, second }, JobIds(jobs));
            // CometHandler.LastResponse is a static that holds the last /Jobs reply; it is
            // expected to match the jobs just answered.
            Assert.Equal(new[] { first, second }, CometHandler.LastResponse.jobs.Select(j => j.jobId));
        }

        [Fact]
        public async Task ControllerFiltersAndLoad_FromTheJobTable()
        {
            int clientId = NewClientId();
            await StartJob(clientId);
            int paused = await StartJob(clientId);
            await Post($"/Job/{paused}/Action/Pause");

            var filters = await Get("/JobControllerFilters");
            // The filter lists are built from the jobs present, so this client and the Suspended
            // status both have to appear.
            Assert.Contains(clientId, filters.GetProperty("clients").EnumerateArray().Select(c => c.GetInt32()));
            Assert.Contains("Suspended", filters.GetProperty("statuses").EnumerateArray().Select(s => s.GetString()));
            // Keyed by client id as a string; the paused job is not counted, so this client has 1
            // running job.
            Assert.Equal(1, (await Post("/JobLoadSummary", new { })).GetProperty("runningJobsByClient").GetProperty(clientId.ToString()).GetInt32());
        }

        [Fact]
        public async Task ResultsAndLogs_HoldALineAnEvent()
        {
            int jobId = await StartJob(NewClientId());
            // Each action adds one line, after the line written when the job started.
            foreach (var action in new[] { "Pause", "Resume", "kill" }) await Post($"/Job/{jobId}/Action/{action}");

            var logs = (await Get($"/Job/{jobId}/RMANLogs")).GetProperty("logs").EnumerateArray().Select(l => l.GetString()).ToList();
            // The event name is the third space-separated word of each line.
            Assert.Equal(new[] { "Started", "Suspended", "Resumed", "Killed" }, logs.Select(l => l.Split(' ')[2]));
            Assert.Equal(2, (await Get("/Job/999999/RMANLogs")).GetProperty("errorCode").GetInt32());

            var stream = await Client.GetStringAsync($"/Stream/Job/{jobId}/Logs");
            // The stream is the same lines joined by newlines; trimming the final newline keeps
            // Split from adding an empty last entry.
            Assert.Equal(logs, stream.TrimEnd('\n').Split('\n'));
            await Get("/Stream/Job/999999/Logs", HttpStatusCode.NotFound);

            Assert.Empty((await Get($"/Job/{jobId}/FailedItems")).GetProperty("failedItems").EnumerateArray());
            await Get("/Job/999999/FailedItems", HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task JobOptions_AreTheSubtaskAndPatternOfItsTask()
        {
            // A task with no associations, whose pattern gives freq_type as a bare number, since
            // FreqType names no values.
            var task = new { taskInfo = new { task = new { taskType = "Immediate" }, subTasks = new[] { new { pattern = new { freq_type = 1 } } } } };
            int jobId = (await Post("/Task", task)).GetProperty("jobIds")[0].GetInt32();
            var options = (await Post("/GetJobOptions", new { jobId })).GetProperty("subTaskInfo");
            // The options are those of the subtask the job ran, so the subtask ids have to match.
            Assert.Equal((await GetJob(jobId)).GetProperty("subTaskId").GetInt32(), options.GetProperty("subTask").GetProperty("subTaskId").GetInt32());
            Assert.Equal(1, options.GetProperty("pattern").GetProperty("freq_type").GetInt32());
            await Post("/GetJobOptions", new { jobId = 999999 }, HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task OnComplete_RecordsDownloadJobsOnly()
        {
            // A DM2Download completion is recorded by job id in the static CompletedDownloads map,
            // and its reply carries a non-null errorMessage.
            var download = await Post("/Job/action/oncomplete", new { jobId = 424242, jobType = "DM2Download", status = "Completed" });
            Assert.Equal("Completed", DM2DownloadHandler.CompletedDownloads[424242]);
            Assert.NotNull(download.GetProperty("errorMessage").GetString());

            var backup = await Post("/Job/action/oncomplete", new { jobId = 434343, jobType = "Backup", status = "Completed" });
            // A Backup completion is not recorded, and its errorMessage is JSON null.
            Assert.False(DM2DownloadHandler.CompletedDownloads.ContainsKey(434343));
            Assert.Equal(JsonValueKind.Null, backup.GetProperty("errorMessage").ValueKind);
        }
    }
}
