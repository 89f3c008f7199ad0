/*
 * Envelopes whose single property holds the task message that the task handler forwards.
 */
using TMMsgMsg;

namespace GALLANIX.WebServer.Models
{
    public class SvcModifyTaskReq
    {
        public ModifyTaskReq taskModifyReq { get; set; }
    }

    public class SvcGetTaskDetailReq
    {
        public GetTaskDetailReq taskReq { get; set; }
    }
}
