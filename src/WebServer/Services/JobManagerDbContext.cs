/*
 * Answers Job Manager queries from the CommServe's jobs, some by message and some by reading its
 * job list directly. A job id that matches no job throws a 404 HandlerException.
 */
using System.Linq;
using System.Net;
using GALLANIX.WebServer.Handlers;
using JobManagerMsg;
using Stubs;
using TMMsgMsg;

namespace GALLANIX.WebServer.Services
{
    // The web server's view of the Job Manager's database.
    public interface IJobManagerDbContext
    {
        JobListResponse GetRunningJobSummary(int userId, JobListRequest request);

        JobDetailResponse GetRunningJobDetails(int userId, JobDetailRequest request);

        LoadDetailResp GetLoadDetail(LoadDetailReq request);

        GetJobOptionResp JMGetJobOption(GetJobOptionReq request);
    }

    // That database is the CommServe stand-in's job table here.
    public class JobManagerDbContext : IJobManagerDbContext
    {
        private readonly CommServe commServe;

        public JobManagerDbContext(CommServe commServe)
        {
            this.commServe = commServe;
        }

        public JobListResponse GetRunningJobSummary(int userId, JobListRequest request)
        {
            // The caller's request is changed so that only active jobs are listed.
            request.category = JobListCategory.Active;
            return (JobListResponse)commServe.ProcessMessage(request);
        }

        public JobDetailResponse GetRunningJobDetails(int userId, JobDetailRequest request)
        {
            var job = FindJob(request.jobId);
            return new JobDetailResponse { job = job, events = job.events };
        }

        /// <summary>
        /// Counts jobs with status "Running" per client, and a job without an entity counts under
        /// 0. Running jobs on clients 2, 2 and 7 give {2: 2, 7: 1}.
        /// </summary>
        public LoadDetailResp GetLoadDetail(LoadDetailReq request) => new LoadDetailResp
        {
            runningJobsByClient = commServe.Jobs.Where(j => j.status == "Running")
                .GroupBy(j => j.entity?.clientId ?? 0).ToDictionary(g => g.Key, g => g.Count())
        };

        public GetJobOptionResp JMGetJobOption(GetJobOptionReq request)
        {
            var job = FindJob(request.jobId);
            // Any reply other than task details gives a null task and so a null subTaskInfo.
            // Otherwise the subtask whose id matches the job's is picked, or null if none matches.
            var task = commServe.ProcessMessage(new GetTaskDetailByJobReq { jobId = job.jobId }) as GetTaskDetailResp;
            return new GetJobOptionResp { subTaskInfo = task?.taskInfo.subTasks?.Find(s => s.subTask.subTaskId == job.subTaskId) };
        }

        private JobSummary FindJob(int jobId) =>
            commServe.Jobs.Find(j => j.jobId == jobId) ?? throw new HandlerException(HttpStatusCode.NotFound, $"Job [{jobId}] not found.");
    }
}
