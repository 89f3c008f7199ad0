using JobManagerMsg;

namespace GALLANIX.WebServer.Handlers.Comet
{
    // The comet context: the last job list request and its answer, kept for clients that wait for changes.
    public class CometHandler
    {
        public static JobListRequest LastRequest { get; private set; }

        public static JobListResponse LastResponse { get; private set; }

        public void ProcessOperationForCometContext(JobListRequest request, JobListResponse response)
        {
            LastRequest = request;
            LastResponse = response;
        }
    }
}
