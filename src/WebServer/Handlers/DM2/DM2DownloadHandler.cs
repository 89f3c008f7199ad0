/*
 * Keeps a process-wide record of finished download jobs and answers each completion callback with
 * a message describing it.
 */
using System.Collections.Concurrent;
using GALLANIX.WebServer.Services;
using JobManagerMsg;

namespace GALLANIX.WebServer.Handlers.DM2
{
    // Download jobs: records their completion, by job id, with the status they ended in.
    public class DM2DownloadHandler
    {
        public static ConcurrentDictionary<int, string> CompletedDownloads { get; } = new ConcurrentDictionary<int, string>();

        public GenericResp OnDownloadJobCompleted(JobCompletionCallbackMsg message)
        {
            // A repeated callback for the same job overwrites the earlier status.
            CompletedDownloads[message.jobId] = message.status;
            var text = $"Download job [{message.jobId}] completed with status [{message.status}].";
            Logger.Write(Severity.Info, text);
            return new GenericResp { errorMessage = text };
        }
    }
}
