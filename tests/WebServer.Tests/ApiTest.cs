/*
 * Base for the API tests, which all run against one in-process server and its job and task state.
 * The "server" collection hands each test the same WebApplicationFactory, and every test gets its
 * own HttpClient from it. Send builds the request, checks the status code and parses the reply;
 * Get and Post wrap it. NewTask builds the body of a task creation request, StartJob uses it to
 * start a job, and GetJob and Status read that job back. Jobs from all tests pile up in the shared
 * server, so NewClientId gives a test a client id it can filter by.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace WebServer.Tests
{
    // One server for all tests: the CommServe stand-in behind it is one for the program.
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<WebApplicationFactory<Program>>
    {
    }

    [Collection("server")]
    public abstract class ApiTest
    {
        /// <summary>
        /// Shared by every test class in the process, so ids never repeat; the first NewClientId
        /// call answers 1001. Interlocked keeps the ids unique even when calls overlap.
        /// </summary>
        private static int lastClientId = 1000;

        protected readonly HttpClient Client;

        protected ApiTest(WebApplicationFactory<Program> factory)
        {
            // xUnit builds a new test class instance for each test, so each test gets a fresh
            // client on the shared server.
            Client = factory.CreateClient();
        }

        // A client id that no other test uses, so that a test sees only its own jobs.
        protected static int NewClientId() => Interlocked.Increment(ref lastClientId);

        protected async Task<JsonElement> Send(HttpMethod method, string url, object body = null, HttpStatusCode status = HttpStatusCode.OK)
        {
            // HttpContent, such as form content, is sent as it is; any other object is serialized
            // to JSON. A plain string therefore goes out as a JSON string literal: "ClientId=2" is
            // sent as "\"ClientId=2\"".
            var request = new HttpRequestMessage(method, url) { Content = body as HttpContent ?? (body == null ? null : JsonContent.Create(body)) };
            var response = await Client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // The message carries the actual status and the reply body, so a failure shows what
            // the server answered.
            Assert.True(status == response.StatusCode, $"{method} {url}: {response.StatusCode} {text}");
            // An empty body gives a default JsonElement (Undefined kind), and calling GetProperty
            // on it throws InvalidOperationException.
            return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
        }

        protected Task<JsonElement> Get(string url, HttpStatusCode status = HttpStatusCode.OK) => Send(HttpMethod.Get, url, null, status);

        protected Task<JsonElement> Post(string url, object body = null, HttpStatusCode status = HttpStatusCode.OK) => Send(HttpMethod.Post, url, body, status);

        protected static object NewTask(string taskType, object[] associations, int subTasks = 1)
        {
            // The same anonymous object is repeated, so the request holds that many identical
            // Backup subtasks with no id and no pattern.
            var subTaskList = Enumerable.Repeat<object>(new { subTask = new { subTaskType = "Backup" } }, subTasks).ToArray();
            return new { taskInfo = new { task = new { taskType }, associations, subTasks = subTaskList } };
        }

        // Creates an Immediate backup task for the client and answers its one job's id.
        protected async Task<int> StartJob(int clientId)
        {
            var created = await Post("/Task", NewTask("Immediate", new object[] { new { clientId } }));
            // With NewTask's single subtask, the reply lists one job id, which is read from index
            // 0.
            return created.GetProperty("jobIds")[0].GetInt32();
        }

        /// <summary>
        /// GET /Job/{id} answers a list under "jobs", and its first entry is taken; an unknown id
        /// would throw here, because that list is empty.
        /// </summary>
        protected async Task<JsonElement> GetJob(int jobId) => (await Get($"/Job/{jobId}")).GetProperty("jobs")[0];

        protected async Task<string> Status(int jobId) => (await GetJob(jobId)).GetProperty("status").GetString();
    }
}
