// Stand-in for JobManagerMsg, the product's library of Job Manager messages, which can't be had:
// plain classes with the members that the web server and the CommServe stand-in use.
using System.Collections.Generic;
using System.Text.Json.Serialization;
using CvEntitiesMsg;
using TMMsgMsg;

namespace JobManagerMsg
{
    public enum JobListCategory { All, Active, Finished }

    public enum JobListScope { Major, Jobs }

    public enum LevelView { Instance }

    public enum EJobType { Backup, Restore, DM2Download, DM2DownloadOnView }

    public enum JobOperation { Kill, Suspend, Resume, Commit, AutoResumeJob }

    public class GenericResp
    {
        public int errorCode { get; set; }
        public string errorMessage { get; set; }
    }

    public class JobFilter
    {
        public List<int> jobId { get; set; }
        public List<EJobType> jobTypeList { get; set; }
        public List<string> statusList { get; set; }
        // Finished jobs are listed only when they ended this many seconds ago at most; 0 sets no limit.
        public int completedJobLookupTime { get; set; }
        public bool showAgedJobs { get; set; }
        public ClientEntity client { get; set; }
        public List<ClientEntity> clientList { get; set; }
        public List<IDAEntity> appType { get; set; }
        public GenericEntity entity { get; set; }
        public CVTimeRange startTimeRange { get; set; }
        public CVTimeRange endTimeRange { get; set; }
        public LevelView viewLevel { get; set; }
        public bool showOnlyArchiveBackupsetJobs { get; set; }
    }

    public class JobEvent
    {
        public long time { get; set; }
        public string description { get; set; }
        public int userId { get; set; }
    }

    public class JobSummary
    {
        public int jobId { get; set; }
        public uint taskId { get; set; }
        public int subTaskId { get; set; }
        public EJobType jobType { get; set; }
        public string status { get; set; }
        public GenericEntity entity { get; set; }
        public long jobStartTime { get; set; }
        public long jobEndTime { get; set; }
        public long autoResumeTime { get; set; }
        [JsonIgnore]
        public List<JobEvent> events { get; set; } = new List<JobEvent>();
    }

    public class JobListRequest
    {
        public JobListCategory category { get; set; }
        public JobFilter jobFilter { get; set; }
        public PagingConfig pagingConfig { get; set; }
        public JobListScope scope { get; set; }
        public int localeId { get; set; }
    }

    public class JobListResponse
    {
        public List<JobSummary> jobs { get; set; }
        public int totalRecordsWithoutPaging { get; set; }
    }

    public class StartJobReq
    {
        public uint taskId { get; set; }
        public int subTaskId { get; set; }
        public GenericEntity entity { get; set; }
        public int userId { get; set; }
    }

    public class PerformJobOperationReq
    {
        public List<JobSummary> jobs { get; set; }
        public UserInfo userInfo { get; set; }
        public JobOperation operationType { get; set; }
        public int autoResumeInSec { get; set; }
    }

    public class PerformJobOperationResp
    {
        public List<GenericResp> errors { get; set; }
    }

    public class GetJobRunningDatesReq
    {
        public CVTimeRange timeRange { get; set; }
    }

    public class GetJobRunningDatesResp
    {
        public List<string> dates { get; set; }
    }

    public class GetJobCompletedDetailsReq
    {
        public bool getDateListResponse { get; set; }
        public bool lookForLastBackup { get; set; }
        public int databaseId { get; set; }
        public CVTimeZone timeZone { get; set; }
        public JobListScope scope { get; set; }
        public JobFilter jobFilter { get; set; }
    }

    public class GetJobCompletedDetailsResp
    {
        public List<JobSummary> jobs { get; set; }
        public List<string> dates { get; set; }
    }

    public class JobDetailRequest
    {
        public int jobId { get; set; }
    }

    public class JobDetailResponse
    {
        public JobSummary job { get; set; }
        public List<JobEvent> events { get; set; }
    }

    public class GetJobControllerFilterDataRequest
    {
    }

    public class GetJobControllerFilterDataResp
    {
        public List<int> clients { get; set; }
        public List<EJobType> jobTypes { get; set; }
        public List<string> statuses { get; set; }
    }

    public class LoadDetailReq
    {
    }

    public class LoadDetailResp
    {
        public Dictionary<int, int> runningJobsByClient { get; set; }
    }

    public class GetJobResultsRequest
    {
        public int jobId { get; set; }
        public bool rmanLogs { get; set; }
    }

    public class GetJobResultsResponse
    {
        public int jobId { get; set; }
        public List<string> logs { get; set; }
        public List<string> failedItems { get; set; }
    }

    public class GetJobOptionReq
    {
        public int jobId { get; set; }
    }

    public class GetJobOptionResp
    {
        public SubTaskInfo subTaskInfo { get; set; }
    }

    public class JobCompletionCallbackMsg
    {
        public int jobId { get; set; }
        public EJobType jobType { get; set; }
        public string status { get; set; }
    }
}
