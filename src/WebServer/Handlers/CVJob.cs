/*
 * Answers job requests by sending messages through CVWebHandlerQAPI.ProcessMessage and reshaping
 * what comes back. Lists come from GetJobs and are reduced with LINQ into counts, days, stream
 * entries and error rankings, while operations and resubmits are sent as PerformJobOperationReq
 * and StartJobReq. The class holds no state, and every call goes to the CommServe set on
 * CVWebHandlerQAPI. Error answers throw a HandlerException, 404 for errorCode 2 and 400 otherwise,
 * except in PerformJobOperation, which turns them into an ordinary response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using ApiMsg;
using AppMsg;
using CvEntitiesMsg;
using JobManagerMsg;

namespace GALLANIX.WebServer.Handlers
{
    // Job requests: each is answered from the CommServe's job list and job operations.
    public class CVJob
    {
        /// <summary>
        /// Starts a new job for the same task, subtask and entity as jobId, in the name of userId.
        /// </summary>
        public JobSummary ResubmitJob(int jobId, int userId, int localeId)
        {
            // A missing job throws here, so no start request is sent.
            var job = GetJob(jobId);
            return CVWebHandlerQAPI.ProcessMessage<JobSummary>(new StartJobReq { taskId = job.taskId, subTaskId = job.subTaskId, entity = job.entity, userId = userId });
        }

        // The days on which jobs started in the time range.
        public GetJobRunningDatesResp GetJobRunningDates(GetJobRunningDatesReq request, int userId, int localeId)
        {
            // Each job whose start time falls in request.timeRange gives its start day, always in
            // UTC.
            return new GetJobRunningDatesResp { dates = Days(GetJobs(new JobFilter { startTimeRange = request.timeRange }), TimeZoneInfo.Utc) };
        }

        // Finished backup jobs; only the latest with lookForLastBackup, only their days with getDateListResponse.
        public GetJobCompletedDetailsResp GetCompletedBackupJobDetails(GetJobCompletedDetailsReq request, int userId, int localeId)
        {
            (request.jobFilter ??= new JobFilter()).jobTypeList ??= new List<EJobType> { EJobType.Backup };
            // The defaults were written onto request.jobFilter itself, so the caller's request
            // changes. A missing filter becomes an empty one, and a missing type list becomes
            // Backup only; a type list the caller gave is kept.
            var jobs = GetJobs(request.jobFilter, JobListCategory.Finished);
            // Latest end time wins, with the higher id breaking a tie: jobs 7 and 9 both ending at
            // 100 give job 9. An empty list stays empty.
            if (request.lookForLastBackup) jobs = jobs.OrderByDescending(j => j.jobEndTime).ThenByDescending(j => j.jobId).Take(1).ToList();
            // Without a date list, the jobs go back as listed and timeZone is not read.
            if (!request.getDateListResponse) return new GetJobCompletedDetailsResp { jobs = jobs };
            // FindSystemTimeZoneById throws for a name the system does not know, and that is not
            // caught here.
            var timeZone = request.timeZone == null ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(request.timeZone.TimeZoneName);
            // Days are taken from start times, not end times, even though these jobs are finished.
            return new GetJobCompletedDetailsResp { dates = Days(jobs, timeZone) };
        }

        public JobSummaryResp GetJobsSummaryHandler(JobSummaryReq request)
        {
            // Lists jobs of all categories with no filter and counts them by status. For example,
            // two Running and one Failed give Running 2, Failed 1.
            return new JobSummaryResp { countByStatus = GetJobs(null).GroupBy(j => j.status).ToDictionary(g => g.Key, g => g.Count()) };
        }

        // A job holds a data stream while it runs.
        public JobStreamInfoResp GetJobStreamInfoHandler(JobStreamInfoReq request)
        {
            // Status is compared with "Running" exactly, and ids the list does not return are
            // missing from the result.
            return new JobStreamInfoResp
            {
                jobs = GetJobs(new JobFilter { jobId = request.jobIds })
                    .Select(j => new JobStreamInfo { jobId = j.jobId, status = j.status, numberOfStreams = j.status == "Running" ? 1 : 0 }).ToList()
            };
        }

        public PerformMultiCellJobOpResp PerformMultiJobOperationHandler(PerformMultiCellJobOpReq request)
        {
            // Duplicate ids are sent once, each in its own request with user id 0. Because
            // PerformJobOperation returns errors instead of throwing, one failing job leaves the
            // others' results in place.
            return new PerformMultiCellJobOpResp
            {
                results = request.jobIds.Distinct().ToDictionary(id => id, id => PerformJobOperation(new PerformJobOperationReq
                {
                    jobs = new List<JobSummary> { new JobSummary { jobId = id } },
                    operationType = request.operationType
                }, 0, 0))
            };
        }

        // Of the jobs that ended in the time range, Completed and Committed succeeded, Killed and Failed failed.
        public JobsSucessFailCountResp GetJobSuccessFailCountHandler(JobsSucessFailCountReq request)
        {
            // Only statuses named exactly are counted, so any other status falls in neither count.
            var jobs = GetJobs(new JobFilter { endTimeRange = request.timeRange }, JobListCategory.Finished);
            return new JobsSucessFailCountResp
            {
                successCount = jobs.Count(j => j.status == "Completed" || j.status == "Committed"),
                failCount = jobs.Count(j => j.status == "Killed" || j.status == "Failed")
            };
        }

        // The reasons that failed jobs ended with, commonest first.
        public TopMostJobErrorsResp GetTopMostJobErrorsHandler(TopMostJobErrorsReq request)
        {
            // Each job needs at least one event, or Last throws. Ties in count keep the list's
            // order, and Take caps the result at request.count.
            return new TopMostJobErrorsResp
            {
                errors = GetJobs(new JobFilter { statusList = new List<string> { "Killed", "Failed" } }, JobListCategory.Finished)
                    .GroupBy(j => j.events.Last().description)
                    .Select(g => new JobErrorCount { errorMessage = g.Key, count = g.Count() })
                    .OrderByDescending(e => e.count).Take(request.count).ToList()
            };
        }

        public PerformJobOperationResp GetPerformJobOperationErrorResp(int errorCode, string errorMessage)
        {
            // Wraps one code and message as the single entry of errors, so an error becomes an
            // ordinary response instead of an exception.
            return new PerformJobOperationResp
            {
                errors = new List<JobManagerMsg.GenericResp> { new JobManagerMsg.GenericResp { errorCode = errorCode, errorMessage = errorMessage } }
            };
        }

        /// <summary>
        /// Writes userId into the caller's request, creating userInfo when missing, before
        /// forwarding it.
        /// </summary>
        public PerformJobOperationResp PerformJobOperation(PerformJobOperationReq request, int userId, int localeId)
        {
            (request.userInfo ??= new UserInfo()).userId = userId;
            // The onError callback replaces the throwing default, which lets
            // PerformMultiJobOperationHandler collect a result for every job.
            return CVWebHandlerQAPI.ProcessMessage<PerformJobOperationResp>(request,
                error => GetPerformJobOperationErrorResp(error.errorCode, error.errorMessage));
        }

        public GetJobResultsResponse GetJobFailedItems(int jobId, int userId, int localeId)
        {
            return CVWebHandlerQAPI.ProcessMessage<GetJobResultsResponse>(new GetJobResultsRequest { jobId = jobId });
        }

        // The job's log, a line an event.
        public Stream GetJobLogs(int jobId, int userId, int localeId)
        {
            // rmanLogs is set so that the answer carries log lines.
            var results = CVWebHandlerQAPI.ProcessMessage<GetJobResultsResponse>(new GetJobResultsRequest { jobId = jobId, rmanLogs = true });
            // Lines are joined with \n and end with one, so "a" and "b" give "a\nb\n" in UTF-8. A
            // null logs list makes string.Join throw.
            return new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", results.logs) + "\n"));
        }

        private static List<JobSummary> GetJobs(JobFilter filter, JobListCategory category = JobListCategory.All)
        {
            // Any error answer throws from ProcessMessage; otherwise the jobs list comes back as
            // given.
            return CVWebHandlerQAPI.ProcessMessage<JobListResponse>(new JobListRequest { category = category, jobFilter = filter }).jobs;
        }

        private static JobSummary GetJob(int jobId)
        {
            // Only the Summary flag is asked, and the answer's job is the one field used.
            return CVWebHandlerQAPI.ProcessMessage<AdvanceJobDetailsResp>(
                new AdvanceJobDetailsReq { jobId = jobId, jobDetailsNeeded = (int)AdvanceJobDetailsNeeded.Summary }).job;
        }

        private static List<string> Days(IEnumerable<JobSummary> jobs, TimeZoneInfo timeZone)
        {
            // Converts Unix seconds into a yyyy-MM-dd day in timeZone, so a job near midnight can
            // fall on different days in different zones. Repeated days collapse into one, and this
            // format sorts as text in date order.
            return jobs.Select(j => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(j.jobStartTime), timeZone).ToString("yyyy-MM-dd"))
                .Distinct().OrderBy(day => day).ToList();
        }
    }
}
