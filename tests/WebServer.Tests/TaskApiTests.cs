/*
 * Exercises the task endpoints: creation, modification through several request shapes, details,
 * enabling, disabling and deleting, subtask patterns from form fields, agent and entity edits, and
 * restore tasks. Most tests create a Schedule task through CreateTask, so that no job starts, and
 * then read the stored task back through /Task/{id}/Details, so each change is checked where it is
 * kept and not only in the reply. Errors come either as an HTTP status or as an errorCode in a 200
 * body: 2 for an unknown task or subtask, and IncorrectInputParameters for input that is rejected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace WebServer.Tests
{
    public class TaskApiTests : ApiTest
    {
        /// <summary>
        /// The errorCode expected for rejected input, compared exactly as given.
        /// </summary>
        private const int IncorrectInputParameters = 587204048;

        public TaskApiTests(WebApplicationFactory<Program> factory) : base(factory)
        {
        }

        /// <summary>
        /// Schedule is the default, since a Schedule task starts no job.
        /// </summary>
        private async Task<int> CreateTask(int clientId, string taskType = "Schedule")
        {
            return (await Post("/CreateTask", NewTask(taskType, new object[] { new { clientId } }))).GetProperty("taskId").GetInt32();
        }

        private async Task<JsonElement> TaskInfo(int taskId) => (await Get($"/Task/{taskId}/Details")).GetProperty("taskInfo");

        /// <summary>
        /// Reads only the first subtask; the tasks these tests create have one.
        /// </summary>
        private static int SubTaskId(JsonElement taskInfo) => taskInfo.GetProperty("subTasks")[0].GetProperty("subTask").GetProperty("subTaskId").GetInt32();

        /// <summary>
        /// Formats each association as "client/subclient", adding " excluded" when flags is an
        /// object with exclude true. For example, clientId 2, subclientId 6 with exclude true gives
        /// "2/6 excluded". Every association answered has to carry clientId, subclientId and flags,
        /// or GetProperty throws.
        /// </summary>
        private static IEnumerable<string> Associations(JsonElement taskInfo) =>
            taskInfo.GetProperty("associations").EnumerateArray()
                .Select(a => $"{a.GetProperty("clientId")}/{a.GetProperty("subclientId")}{(a.GetProperty("flags").ValueKind == JsonValueKind.Object && a.GetProperty("flags").GetProperty("exclude").GetBoolean() ? " excluded" : "")}");

        [Fact]
        public async Task CreateTask_ImmediateStartsARunningJobForEachSubtask_ScheduleStartsNone()
        {
            int clientId = NewClientId();
            var created = await Post("/Task", NewTask("Immediate", new object[] { new { clientId } }, subTasks: 2));
            var jobIds = created.GetProperty("jobIds").EnumerateArray().Select(j => j.GetInt32()).ToList();

            // An Immediate task with two subtasks starts two jobs.
            Assert.Equal(2, jobIds.Count);
            var job = await GetJob(jobIds[0]);
            Assert.Equal("Running", job.GetProperty("status").GetString());
            Assert.Equal(clientId, job.GetProperty("entity").GetProperty("clientId").GetInt32());
            Assert.Equal(created.GetProperty("taskId").GetInt32(), job.GetProperty("taskId").GetInt32());

            var scheduled = await Post("/CreateTask", NewTask("Schedule", new object[] { new { clientId } }));
            // A Schedule task starts nothing, so jobIds is JSON null, not an empty array.
            Assert.Equal(JsonValueKind.Null, scheduled.GetProperty("jobIds").ValueKind);
            // A body with no taskInfo is rejected with 400.
            await Post("/Task", new { }, HttpStatusCode.BadRequest);
        }

        [Fact]
        public async Task ModifyTask_ChangesTheStoredTask_OnEachEndpoint()
        {
            int taskId = await CreateTask(NewClientId());
            int subTaskId = SubTaskId(await TaskInfo(taskId));

            // PUT /Task takes the task id from the body; the new pattern, freq_type 4, replaces
            // the stored one of that subtask.
            var pattern = new { taskInfo = new { task = new { taskId }, taskOperation = "createOrModify", subTasks = new[] { new { subTask = new { subTaskId }, subTaskOperation = "unknown", pattern = new { freq_type = 4 } } } } };
            Assert.Equal(0, (await Send(HttpMethod.Put, "/Task", pattern)).GetProperty("errorCode").GetInt32());
            // PUT /Task/{id} wraps the request in taskModifyReq and takes the task id from the
            // route, so the body carries no task at all.
            var added = new { taskModifyReq = new { taskInfo = new { associations = new[] { new { clientId = 77, subclientId = 0 } } } } };
            await Send(HttpMethod.Put, $"/Task/{taskId}", added);
            var info = await TaskInfo(taskId);
            Assert.Equal(4, info.GetProperty("subTasks")[0].GetProperty("pattern").GetProperty("freq_type").GetInt32());
            Assert.Contains("77/0", Associations(info));

            // The deleted flag removes client 77's association even though subclientId is left
            // out.
            var removed = new { taskModifyReq = new { taskInfo = new { task = new { taskId }, associations = new[] { new { clientId = 77, flags = new { deleted = true } } } } } };
            await Post("/modifyTask", removed);
            Assert.DoesNotContain("77/0", Associations(await TaskInfo(taskId)));
        }

        [Fact]
        public async Task ModifyTask_UnknownTaskOrSubtask_AnswersAnErrorAndChangesNothing()
        {
            int taskId = await CreateTask(NewClientId());
            var unknownTask = await Send(HttpMethod.Put, "/Task/999999", new { });
            // An unknown id in the route answers errorCode 2 in a 200 body.
            Assert.Equal(2, unknownTask.GetProperty("errorCode").GetInt32());

            // A new association for client 78 is sent together with an unknown subtask. The whole
            // request must fail, so the association is not added either.
            var unknownSubTask = new { taskInfo = new { task = new { taskId }, associations = new[] { new { clientId = 78 } }, subTasks = new[] { new { subTask = new { subTaskId = 999999 } } } } };
            Assert.Equal(2, (await Send(HttpMethod.Put, "/Task", unknownSubTask)).GetProperty("errorCode").GetInt32());
            Assert.DoesNotContain(Associations(await TaskInfo(taskId)), a => a.StartsWith("78/"));
        }

        [Fact]
        public async Task TaskDetails_ByIdOrBody_UnknownIdIsNotFound()
        {
            int clientId = NewClientId();
            int taskId = await CreateTask(clientId);
            // The body form wraps the id in taskReq.
            var detail = await Post("/getTaskDetail", new { taskReq = new { taskId } });
            Assert.Equal(taskId, detail.GetProperty("taskInfo").GetProperty("task").GetProperty("taskId").GetInt32());
            Assert.Equal(clientId, (await TaskInfo(taskId)).GetProperty("associations")[0].GetProperty("clientId").GetInt32());
            await Get("/Task/999999/Details", HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task TaskOperation_DisablesEnablesDeletesEachListedTask_UnknownTypeIsAnError()
        {
            int first = await CreateTask(NewClientId()), second = await CreateTask(NewClientId());
            // The route takes ids separated by commas, and both tasks are disabled; the second one
            // is checked.
            await Post($"/Task/{first},{second}/Operation/disable");
            Assert.True((await TaskInfo(second)).GetProperty("task").GetProperty("disabled").GetBoolean());
            await Post("/TaskOperation", new { taskEntities = new[] { new { taskId = second } }, opType = "enable" });
            Assert.False((await TaskInfo(second)).GetProperty("task").GetProperty("disabled").GetBoolean());

            // An unknown operation name answers 400.
            await Post($"/Task/{first}/Operation/bogus", null, HttpStatusCode.BadRequest);
            // One unknown id makes the whole request answer 404. The first task still exists
            // afterwards, since deleting it at the next line has to succeed.
            await Post($"/Task/{first},999999/Operation/delete", null, HttpStatusCode.NotFound);
            await Post($"/Task/{first}/Operation/delete");
            await Get($"/Task/{first}/Details", HttpStatusCode.NotFound);
        }

        [Fact]
        public async Task ModifySubTask_ReplacesThePattern_ABadFieldAnswersTheEventTextAndChangesNothing()
        {
            int taskId = await CreateTask(NewClientId());
            int subTaskId = SubTaskId(await TaskInfo(taskId));
            // Form fields are mapped to pattern fields: timezoneId goes to timeZone.TimeZoneID and
            // calendarId to calendar.calendarId.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["freq_type"] = "8", ["freq_interval"] = "2", ["timezoneId"] = "5", ["calendarId"] = "3" });
            Assert.Equal(0, (await Post($"/Task/{taskId}/SubTask/{subTaskId}", form)).GetProperty("errorCode").GetInt32());

            // A field that is not a number is rejected with the event text and code, and the
            // pattern stored from the first form stays as it was.
            var bad = await Post($"/Task/{taskId}/SubTask/{subTaskId}", new FormUrlEncodedContent(new Dictionary<string, string> { ["freq_type"] = "abc" }));
            Assert.Equal(IncorrectInputParameters, bad.GetProperty("errorCode").GetInt32());
            Assert.Equal("Incorrect input parameters.", bad.GetProperty("errorMessage").GetString());

            var pattern = (await TaskInfo(taskId)).GetProperty("subTasks")[0].GetProperty("pattern");
            Assert.Equal(8, pattern.GetProperty("freq_type").GetInt32());
            Assert.Equal(2, pattern.GetProperty("freq_interval").GetInt32());
            // freq_recurrence_factor was not sent, yet it reads 1.
            Assert.Equal(1, pattern.GetProperty("freq_recurrence_factor").GetInt32());
            Assert.Equal(5, pattern.GetProperty("timeZone").GetProperty("TimeZoneID").GetInt32());
            Assert.Equal(3, pattern.GetProperty("calendar").GetProperty("calendarId").GetInt32());
        }

        [Fact]
        public async Task Agents_AreAddedAndRemoved()
        {
            int taskId = await CreateTask(NewClientId());
            // The data goes out as a JSON string, not as a form. It adds groups 1 and 2 and type
            // 33; deleting group 1 then leaves group 2 and type 33.
            Assert.Equal(0, (await Post($"/Task/{taskId}/Agent/add", "AgentGroupId=1,2&AgentTypeId=33")).GetProperty("errorCode").GetInt32());
            await Send(HttpMethod.Delete, $"/Task/{taskId}/Agent", "AgentGroupId=1");

            var appGroup = (await TaskInfo(taskId)).GetProperty("appGroup");
            Assert.Equal(new[] { 2 }, appGroup.GetProperty("appGroups").EnumerateArray().Select(g => g.GetProperty("appGroupId").GetInt32()));
            Assert.Equal(new[] { 33 }, appGroup.GetProperty("appTypes").EnumerateArray().Select(t => t.GetProperty("appTypeId").GetInt32()));
        }

        [Fact]
        public async Task Entities_AreIncludedExcludedAndRemoved()
        {
            int clientId = NewClientId();
            int taskId = await CreateTask(clientId);
            // Client 2 with subclients 5 and 6 is included, 6 is then marked excluded and 5 is
            // removed. The task's own client, with subclient 0, stays first.
            await Post($"/Task/{taskId}/Entity/include", "ClientId=2&SubclientId=5,6");
            await Post($"/Task/{taskId}/Entity/exclude", "ClientId=2&SubclientId=6");
            await Send(HttpMethod.Delete, $"/Task/{taskId}/Entity", "ClientId=2&SubclientId=5");

            Assert.Equal(new[] { $"{clientId}/0", "2/6 excluded" }, Associations(await TaskInfo(taskId)));
        }

        /// <summary>
        /// Inputs expected to be rejected: no data, a client id that is not a number, two client
        /// ids with subclient ids, an app type alone, and client group ids mixed with a client id.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("ClientId=x")]
        [InlineData("ClientId=2,3&SubclientId=5,6")]
        [InlineData("AppTypeId=33")]
        [InlineData("ClientGroupId=1,2&ClientId=3")]
        public async Task Entities_InputRules_AnswerIncorrectInputParameters(string data)
        {
            int taskId = await CreateTask(NewClientId());
            var response = await Post($"/Task/{taskId}/Entity/include", data);
            Assert.Equal(IncorrectInputParameters, response.GetProperty("errorCode").GetInt32());
        }

        [Fact]
        public async Task Restore_StartsOneRestoreJob_DistributedOneForEachClient()
        {
            // A restore request given as Schedule still starts a Restore job at once, and the task
            // is stored as Immediate.
            var restore = await Post("/CreateTask/Restore", NewTask("Schedule", new object[] { new { clientId = 4 } }));
            var job = await GetJob(restore.GetProperty("jobIds")[0].GetInt32());
            Assert.Equal("Restore", job.GetProperty("jobType").GetString());
            Assert.Equal("Immediate", (await TaskInfo(restore.GetProperty("taskId").GetInt32())).GetProperty("task").GetProperty("taskType").GetString());

            // Client 4 appears twice, so one job starts for each distinct client, in order of
            // first appearance: 4, then 5.
            var clients = new object[] { new { clientId = 4 }, new { clientId = 5 }, new { clientId = 4, subclientId = 2 } };
            var distributed = await Post("/CreateTask/Restore/DistributedApp", NewTask("Immediate", clients));
            var jobs = new List<JsonElement>();
            foreach (var jobId in distributed.GetProperty("jobIds").EnumerateArray()) jobs.Add(await GetJob(jobId.GetInt32()));
            Assert.Equal(new[] { 4, 5 }, jobs.Select(j => j.GetProperty("entity").GetProperty("clientId").GetInt32()));
            Assert.All(jobs, j => Assert.Equal("Restore", j.GetProperty("jobType").GetString()));
        }
    }
}
