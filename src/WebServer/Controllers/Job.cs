/*
 * Exposes HTTP endpoints for jobs: list and detail reads, kill, pause, resume, commit and resubmit
 * actions, calendar and summary queries, and a job-completion callback. Most actions are thin
 * adapters that build or forward a request message to one of three back ends: the CVWebHandlerQAPI
 * dispatcher, a fresh CVJob handler, or the injected job manager database context. The constructor
 * captures the logged-in user id and locale from the web session, and most CVJob calls receive
 * those fields. Shared helpers assemble the larger requests: GetJobListRequestObj builds list
 * queries, PerformJobOperationByTypeHelper validates single-job operations, and requestBuilder
 * turns calendar parameters into a filter. The completion callback instead routes DM2 download
 * jobs to DM2DownloadHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Collections.Specialized;
using System.IO;
using TimeZoneConverter;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Handlers.Comet;
using GALLANIX.WebServer.Handlers.DM2;
using GALLANIX.WebServer.Services;
using ApiMsg;
using AppMsg;
using CvEntitiesMsg;
using TMMsgMsg;
using JobManagerMsg;

namespace GALLANIX.WebServer.Controllers 
{
    /// <summary>
    /// ASP.NET Core creates controllers per request by default, so the session-derived fields below
    /// describe the caller of the current request.
    /// </summary>
    public class Job : CVControllerBase
    {
        /// <summary>
        /// Resolved with GetService, which yields null rather than throwing when no implementation
        /// is registered.
        /// </summary>
        protected ICVAuthDbContext Authorisation { get; }

        /// <summary>
        /// Backs the direct database queries made by the running-job list, job detail, load summary
        /// and job option endpoints.
        /// </summary>
        protected IJobManagerDbContext JMDbContext { get; }

        /// <summary>
        /// Filled once by the constructor from the web session and passed as the acting user id to
        /// CVJob calls.
        /// </summary>
        private int LoggedInUserId;
        private string LoggedInUsername;
        /// <summary>
        /// Session locale cast to int; it is copied into list requests and passed to CVJob calls.
        /// </summary>
        private int CurrentLocaleId;

        public Job(IServiceProvider provider) : base(provider)
        {
            Authorisation = provider.GetService<ICVAuthDbContext>();
            JMDbContext = provider.GetService<IJobManagerDbContext>();

            Guid userGuid;
            // The Guid output is discarded here; PerformJobOperationByTypeHelper reads the session
            // again to get the guid as a string.
            WebSessionInfo.GetLoggedInUserInfo(out userGuid, out LoggedInUserId, out LoggedInUsername);
            CurrentLocaleId = (int)WebSessionInfo.LocaleId;
        }

        #region Read operations

        [HttpGet("Job/{jobId}")]
        public IActionResult GetJobDetails(int jobId)
        {
            // Reuses the list builder with only a job id: the empty type filter and empty category
            // give category All with the default lookup window, and the id becomes a one-element
            // jobId filter. Offset and limit still come from GetConvertHeaderValue with defaults 0
            // and 100.
            var resp = CVWebHandlerQAPI.ProcessMessageQAPI<JobListRequest>(GetJobListRequestObj(null, jobId, string.Empty, string.Empty, 0));
            return Ok(resp);
        }

        [HttpGet("Job/{jobId}/TaskDetails")]
        public IActionResult GetTaskDetailsForJob(int jobId)
        {
            var resp = CVWebHandlerQAPI.ProcessMessageQAPI<GetTaskDetailByJobReq>(new GetTaskDetailByJobReq { jobId = jobId });
            return Ok(resp);
        }

        #endregion Read operations

        #region Mutating operations

        [HttpPost("Job/{jobId}/Action/kill")]
        public IActionResult PerformJobKillOperation(int jobId)
        {
            // Kill, Resume and Commit pass no auto-resume value, so the helper only checks the id
            // and forwards the operation unchanged.
            return Ok(PerformJobOperationByTypeHelper(jobId, JobOperation.Kill));
        }

        [HttpPost("Job/{jobId}/Action/Pause")]
        public IActionResult PerformJobPauseOperation(
                int jobId, 
                [FromBody] NameValueCollection data)
        {
            // Stays null unless the body has an autoResumeInSec entry that parses as an int. A
            // missing body, a missing key or text such as "soon" all fall back to a plain suspend.
            int? autoResumeInSec = null;
            int resumeSeconds;
            if (data != null
                && data.Get("autoResumeInSec") != null
                && int.TryParse(data.Get("autoResumeInSec"), out resumeSeconds))
            {
                autoResumeInSec = resumeSeconds;
            }
            // Example: "300" becomes 300 and the helper switches Suspend to AutoResumeJob. "0"
            // stays a plain Suspend. "-5" produces a 400 error response from the helper.
            return Ok(PerformJobOperationByTypeHelper(jobId, JobOperation.Suspend, autoResumeInSec));
        }

        [HttpPost("Job/{jobId}/Action/Resume")]
        public IActionResult PerformJobResumeOperation(int jobId)
        {
            return Ok(PerformJobOperationByTypeHelper(jobId, JobOperation.Resume));
        }

        [HttpPost("Job/{jobId}/Action/Commit")]
        public IActionResult PerformJobCommitOperation(int jobId)
        {
            return Ok(PerformJobOperationByTypeHelper(jobId, JobOperation.Commit));
        }
        [HttpPost("Job/{jobId}/Action/Resubmit")]
        public IActionResult ResubmitJob(string jobId)
        {
            Logger.Write(Severity.Info, "Processing request for POST /Job/{jobId}/Action/Resubmit");
            // The id is read through GetConvertParameter, not the string action argument. A result
            // of 0, which is also the default passed in, is rejected with ParameterException
            // before any handler is created.
            int id = GetConvertParameter<int>("jobId", 0);
            if (id == 0) throw new ParameterException("Invalid Job id.");

            var jobHandler = new CVJob();

            // Resubmission runs under the session user id and locale captured in the constructor.
            return Ok(jobHandler.ResubmitJob(id, LoggedInUserId, CurrentLocaleId));
        }

        [HttpPost("Jobs/Dates")]
        public IActionResult GetJobRunningDates([FromBody] GetJobRunningDatesReq request)
        {
            Logger.Write(Severity.Info,
                                   "Processing request for POST /Jobs/Dates");
            var jobHandler = new CVJob();
            // The body is forwarded as it is; this action adds only the acting user id and locale.
            return Ok(jobHandler.GetJobRunningDates(request, LoggedInUserId, CurrentLocaleId));
        }

        [HttpGet("Jobs/Calendar")]
        public IActionResult GetCompletedBackupJobDetails()
        {
            Logger.Write(Severity.Info,
                                                "Processing request for GET /Jobs/Calendar");
            CVJob webJobHandler = new CVJob();
            // requestBuilder reads every filter from request parameters and throws
            // HandlerException on bad input, so such a failure leaves this action before the
            // handler is called.
            GetJobCompletedDetailsReq requestObj = requestBuilder();
            Logger.Write(Severity.Info, "Input request :: " + requestObj.ToString());
            var resp = webJobHandler.GetCompletedBackupJobDetails(requestObj, LoggedInUserId, CurrentLocaleId);

            return Ok(resp);
        }

        #endregion Mutating operations

        #region CMD API
        [HttpPost("JobsSummary")]
        public IActionResult GetJobsSummary([FromBody] JobSummaryReq request)
        {
            Logger.Write(Severity.Info, "Request to get JobsSummary.");
            // Unlike the job actions above, these summary handlers receive only the request body;
            // this controller passes them no session user id or locale.
            CVJob webJobHandler = new CVJob();
            var resp = webJobHandler.GetJobsSummaryHandler(request);
            return Ok(resp);
        }

        [HttpPost("JobStreamInfo")]
        public IActionResult GetJobStreamInfo([FromBody] JobStreamInfoReq request)
        {
            Logger.Write(Severity.Info, "Request to get JobStreamInfo.");
            CVJob webJobHandler = new CVJob();
            var resp = webJobHandler.GetJobStreamInfoHandler(request);
            return Ok(resp);
        }

        [HttpPost("Jobs/MultiJobOperation")]
        public IActionResult performMultiJobOperation([FromBody] PerformMultiCellJobOpReq request)
        {
            Logger.Write(Severity.Info, "Request to perform multiJobOperation.");
            CVJob webJobHandler = new CVJob();
            // The body carries its own job list and operation, unlike the single-job requests
            // built by PerformJobOperationByTypeHelper.
            var resp = webJobHandler.PerformMultiJobOperationHandler(request);
            return Ok(resp);
        }

        [HttpPost("JobSuccessFail")]
        public IActionResult GetJobSuccessFailCount([FromBody] JobsSucessFailCountReq request)
        {
            Logger.Write(Severity.Info, "Request to get JobSuccessFailCount.");
            CVJob webJobHandler = new CVJob();
            var resp = webJobHandler.GetJobSuccessFailCountHandler(request);
            return Ok(resp);
        }

        [HttpPost("JobTopMostJobErrors")]
        public IActionResult GetTopMostJobErrors([FromBody] TopMostJobErrorsReq request)
        {
            Logger.Write(Severity.Info, "Request to get TopMostJobErrors.");
            CVJob webJobHandler = new CVJob();
            var resp = webJobHandler.GetTopMostJobErrorsHandler(request);
            return Ok(resp);
        }

        #endregion

        #region Private members

        /// <summary>
        /// Builds a paged, Major-scope job list request from an optional client, job id,
        /// comma-separated job type names, category name and lookup window; GetJobDetails and
        /// GetClientJobs both use it.
        /// </summary>
        public JobListRequest GetJobListRequestObj(ClientEntity entity, int jobId, string eJobType, string jobCategory, int completedJobLookupTime)
        {
            // Set criteria to filter jobs
            var jobRequest = new JobListRequest();
            // Category matching: "" and unrecognized names both give All. A null category also
            // ends up All, because the case-insensitive comparisons return false for null.
            if (jobCategory == "")
            {
                jobRequest.category = JobListCategory.All;
            }
            else if (String.Equals(jobCategory, "active", StringComparison.OrdinalIgnoreCase))
            {
                jobRequest.category = JobListCategory.Active;
            }
            else if (String.Equals(jobCategory, "finished", StringComparison.OrdinalIgnoreCase))
            {
                jobRequest.category = JobListCategory.Finished;
            }
            else if (String.Equals(jobCategory, "all", StringComparison.OrdinalIgnoreCase))
            {
                jobRequest.category = JobListCategory.All;
            }
            else
            {
                jobRequest.category = JobListCategory.All;
            }

            var filter = new JobFilter();
            if (!String.IsNullOrEmpty(eJobType))
            {
                // Type names are parsed case-insensitively. An unknown name throws from Enum.Parse
                // and is not caught here.
                filter.jobTypeList = GetFilterEJobTypeList(eJobType);
            }
            // A zero window selects a default: Active lists get 0 and every other category gets
            // 31536000. Example: category "finished" with 0 yields 31536000, while 600 passes
            // through for any category.
            if (completedJobLookupTime == 0)
            {
                if (jobRequest.category == JobListCategory.Active)
                {
                    filter.completedJobLookupTime = 0;
                }
                else
                {
                    filter.completedJobLookupTime = 31536000;
                }
            }
            else
            {
                filter.completedJobLookupTime = completedJobLookupTime;
            }

            if (entity != null)
            {
                filter.client = entity;
            }

            var page = new PagingConfig();

            // Results sort by jobId ascending. Offset and limit come from GetConvertHeaderValue
            // with defaults 0 and 100.
            page.sortField = "jobId";
            page.sortDirection = SortDir.Asc;
            page.offset = GetConvertHeaderValue<int>("offset", 0, "GetJobListRequestObj");
            page.limit = GetConvertHeaderValue<int>("limit", 100, "GetJobListRequestObj");

            jobRequest.pagingConfig = page;
            jobRequest.jobFilter = filter;
            jobRequest.scope = JobListScope.Major;

            // A jobId of 0 adds no id filter; any other id becomes a one-element list on the same
            // filter object attached above.
            if (jobId != 0)
            {
                var idList = new List<int>();
                idList.Add(jobId);                              
                jobRequest.jobFilter.jobId = idList;
            }
            jobRequest.localeId = CurrentLocaleId;
            return jobRequest;
        }

        /// <summary>
        /// Splits on commas and keeps empty pieces, so a trailing or doubled comma reaches
        /// Enum.Parse as an empty string, which makes it throw. requestBuilder converts that throw
        /// into a BadRequest HandlerException; GetJobListRequestObj lets it propagate.
        /// </summary>
        private static List<EJobType> GetFilterEJobTypeList(string jobFilter)
        {
            var eJobTypeList = new List<EJobType>();
            foreach (string jobType in jobFilter.Split(new char[] { ',' } ))
            {
                eJobTypeList.Add((EJobType)Enum.Parse(typeof(EJobType), jobType, true));
            }

            return eJobTypeList;
        }

        /// <summary>
        /// Builds a client entity that carries only the id and the Client entity type, for the job
        /// filter's client field.
        /// </summary>
        private ClientEntity GetClientEntity(int clientId)
        {
            var client = new ClientEntity();
            client.clientId = clientId;
            client._type_ = EntityType.Client;
            return client;
        }

        /// <summary>
        /// Checks the id and the auto-resume value, then sends a single-job PerformJobOperationReq
        /// to CVJob. Exceptions raised inside the try also come back as a PerformJobOperationResp
        /// rather than escaping.
        /// </summary>
        public PerformJobOperationResp PerformJobOperationByTypeHelper(int jobId, JobOperation jobOperation, int? autoResumeInSec = null)
        {
            // Stays 0 unless Suspend is given an autoResumeInSec value; plain operations send 0.
            int resumeIntervalInSec = 0;
            var resp = new PerformJobOperationResp();
            var jobHandler = new CVJob();
            try
            {
                if (jobId <= 0)
                {
                    // Replaces the blank response with a 400 error response. The call below
                    // proceeds only while resp.errors is null.
                    resp = jobHandler.GetPerformJobOperationErrorResp(400, "Incorrect JobId.");
                }
                else if (jobOperation == JobOperation.Suspend && autoResumeInSec != null)
                {
                    resumeIntervalInSec = (int)autoResumeInSec;
                    // A negative value gets a 400 response and, because it is not above 0, leaves
                    // the operation as plain Suspend.
                    if (resumeIntervalInSec < 0)
                    {
                        resp = jobHandler.GetPerformJobOperationErrorResp(400, "Incorrect auto resume time.");
                    }
                    //if autoResumeInSec == 0, treat it as simple suspend
                    if (resumeIntervalInSec > 0) { jobOperation = JobOperation.AutoResumeJob; }
                }
                // For valid input the freshly constructed response reaches this check unchanged.
                // An error response set above is returned as it is.
                if (resp != null && resp.errors == null)
                {
                    //Only proceed to processOperation if the request was fomralized successfully.
                    Logger.Write(Severity.Info,
                                                 string.Format("Request received to {0} job [{1}] for interval [{2}]",
                                                 jobOperation.ToString(),
                                                 jobId,
                                                 resumeIntervalInSec.ToString()));
                    string userGuid;
                    int userId;
                    string userName;
                    // Read again here because the request needs the user guid as a string, which
                    // the constructor does not keep.
                    WebSessionInfo.GetLoggedInUserInfo(out userGuid, out userId, out userName);
                    // Always one job per request; autoResumeInSec is the local interval, which is
                    // 0 unless Suspend was given a value.
                    var requestObj = new PerformJobOperationReq()
                    {
                        jobs = new List<JobSummary>()
                            {
                                new JobSummary
                                {
                                    jobId = jobId
                                }
                            },
                        userInfo = new UserInfo
                        {
                            userGuid = userGuid
                        },
                        operationType = jobOperation,
                        autoResumeInSec = resumeIntervalInSec
                    };
                    //Perform Job Operation
                    resp = jobHandler.PerformJobOperation(requestObj, LoggedInUserId, CurrentLocaleId);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(Severity.Warning, ex);
                // A caught exception becomes a 500 response carrying the exception message, and
                // the actions above still return it through Ok.
                resp = jobHandler.GetPerformJobOperationErrorResp(500, ex.Message);
            }
            return resp;
        }

        //This function creates the request object and validates the
        //input recieved
        public GetJobCompletedDetailsReq requestBuilder()
        {
            // Collects every calendar filter from request parameters into a
            // GetJobCompletedDetailsReq. List-valued parameters are comma-separated, and each
            // parse failure is logged and raised as a HandlerException.
            bool getDateListResponse = false;
            GetJobCompletedDetailsReq getJobCmpltdDetReqObj = new GetJobCompletedDetailsReq();
            Logger.Write(Severity.Info, "Received completed backup jobs details request. Processing...");
            try
            {
                var jobFilterObj = new JobFilter();

                // An empty or absent jobTypeList leaves the type filter unset.
                string jobTypeList = GetConvertParameter<string>("jobTypeList", string.Empty);
                if (!string.IsNullOrEmpty(jobTypeList))
                {
                    try
                    {
                        jobFilterObj.jobTypeList = GetFilterEJobTypeList(jobTypeList);
                    }
                    catch (Exception e)
                    {
                        Logger.Write(Severity.Warning, e);
                        throw new HandlerException(HttpStatusCode.BadRequest, "Invalid input jobTypeList");
                    }
                }
                string statusList = GetConvertParameter<string>("statusList", string.Empty);
                if (!string.IsNullOrEmpty(statusList))
                {
                    try
                    {
                        // Status names are kept as raw strings, including empty pieces from
                        // doubled commas, and this code checks them against no list.
                        jobFilterObj.statusList = statusList.Split(',', StringSplitOptions.None).ToList();
                    }
                    catch (Exception e)
                    {
                        Logger.Write(Severity.Warning, e);
                        throw new HandlerException(HttpStatusCode.BadRequest, "Invalid input statusList");
                    }
                }

                // The lookup window is set only when a date list is requested, defaulting to
                // 24192000; otherwise the filter keeps its own value.
                getDateListResponse = GetConvertParameter<bool>("dateListResponse", false);
                getJobCmpltdDetReqObj.getDateListResponse = getDateListResponse;
                getJobCmpltdDetReqObj.lookForLastBackup = GetConvertParameter<bool>("lastBackup", false);
                if (getDateListResponse)
                {
                    jobFilterObj.completedJobLookupTime = GetConvertParameter<int>("completedJobLookupTime", 24192000);
                }
                jobFilterObj.showAgedJobs = GetConvertParameter<bool>("agedJobs", false);
                jobFilterObj.startTimeRange = new CVTimeRange();
                // Both start-time bounds default to 0 and pass through as given, with no check
                // that from precedes to.
                jobFilterObj.startTimeRange.fromTime = GetConvertParameter<int>("fromStartTime", 0);
                jobFilterObj.startTimeRange.toTime = GetConvertParameter<int>("toStartTime", 0);
                jobFilterObj.entity = new GenericEntity();
                // Subclient, instance and backupset ids each default to 0 when absent.
                jobFilterObj.entity.subclientId = GetConvertParameter<int>("subclientId", 0);
                jobFilterObj.entity.instanceId = GetConvertParameter<int>("instanceId", 0);
                jobFilterObj.entity.backupsetId = GetConvertParameter<int>("backupsetId", 0);
                // viewLevel and, further down, scope convert straight into enums, defaulting to
                // Instance and Jobs.
                jobFilterObj.viewLevel = GetConvertParameter<LevelView>("viewLevel", LevelView.Instance);
                jobFilterObj.showOnlyArchiveBackupsetJobs = GetConvertParameter<bool>("isArchiverClient", false);

                var applicationIdList = GetConvertParameter<string>("applicationIdList", string.Empty);
                //should not be empty
                if (!string.IsNullOrEmpty(applicationIdList))
                {
                    try
                    {
                        // Example: "33,29" becomes two IDAEntity entries with applicationId 33 and
                        // 29. "33,x" or a trailing comma makes int.Parse throw, which is reported
                        // as Invalid input applicationIdList.
                        var appTypeList = applicationIdList.Split(',', StringSplitOptions.None).Select(int.Parse).ToList();
                        var iDAEntityList = new List<IDAEntity>();
                        foreach (var applicationId in appTypeList)
                        {
                            var appEntity = new IDAEntity();
                            appEntity.applicationId = applicationId;
                            iDAEntityList.Add(appEntity);
                        }
                        jobFilterObj.appType = iDAEntityList;
                    }
                    catch (Exception e)
                    {
                        Logger.Write(Severity.Warning, e);
                        throw new HandlerException(HttpStatusCode.BadRequest, "Invalid input applicationIdList");
                    }
                }

                var clientIdList = GetConvertParameter<string>("clientIdList", string.Empty);
                //should not be empty
                if (!string.IsNullOrEmpty(clientIdList))
                {
                    try
                    {
                        // Parsed the same way as applicationIdList: each id becomes a ClientEntity
                        // with only clientId set.
                        var clientIds = clientIdList.Split(',', StringSplitOptions.None).Select(int.Parse).ToList();
                        var clientEntityList = new List<ClientEntity>();
                        foreach (var clientId in clientIds)
                        {
                            var clientEntity = new ClientEntity();
                            clientEntity.clientId = clientId;
                            clientEntityList.Add(clientEntity);
                        }
                        jobFilterObj.clientList = clientEntityList;
                    }
                    catch (Exception e)
                    {
                        Logger.Write(Severity.Warning, e);
                        throw new HandlerException(HttpStatusCode.BadRequest, "Invalid input clientIdList");
                    }
                }
                getJobCmpltdDetReqObj.databaseId = GetConvertParameter<int>("databaseId", 0);

                var timeZoneString = GetConvertParameter<string>("timezone", string.Empty);
                if (!string.IsNullOrEmpty(timeZoneString))
                {
                    // TZConvert resolves the name and throws for one it cannot map; the outer
                    // handler catches that. The stored name is the resolved TimeZoneInfo Id, which
                    // can differ from the input string.
                    var timeZone = TZConvert.GetTimeZoneInfo(timeZoneString);
                    getJobCmpltdDetReqObj.timeZone = new CVTimeZone();
                    getJobCmpltdDetReqObj.timeZone.TimeZoneName = timeZone.Id;
                }

                getJobCmpltdDetReqObj.scope = GetConvertParameter<JobListScope>("scope", JobListScope.Jobs);
                getJobCmpltdDetReqObj.jobFilter = jobFilterObj;
            }
            catch (Exception e)
            {
                Logger.Write(Severity.Warning, e);
                // A failure in the block ends as a HandlerException with code -1. Its message
                // holds the exception text and the start of the stack trace, with newlines
                // flattened to spaces.
                throw new HandlerException(HandlerError.Handler, -1, string.Format("Unexpected error : {0} at {1}", e.Message, e.StackTrace.Replace('\n', ' ').Remove(13)), null);
            }
            return getJobCmpltdDetReqObj;
        }
        #endregion Private members

        #region Deprecated
        [HttpGet("/Job/{jobId}/AdvancedDetails")]
        public IActionResult GetAdvancedJobDetails(int jobId)
        {
            // infoType is read with no default, and its integer value is sent as jobDetailsNeeded.
            var infoType = GetConvertParameter<AdvanceJobDetailsNeeded>("infoType");
            // commcellId falls back to WebServerConstants.DEFAULT_COMMCELL_ID.
            var commcellId = GetConvertParameter<uint>("commcellId", (uint)WebServerConstants.DEFAULT_COMMCELL_ID);

            var resp = CVWebHandlerQAPI.ProcessMessageQAPI<AdvanceJobDetailsReq>
                                  (new AdvanceJobDetailsReq
                                  {
                                      jobId = jobId,
                                      jobDetailsNeeded = (int)infoType,
                                      commCellId = commcellId
                                  });
            // A reply of type AppMsg.GenericResp is treated as an error: errorCode 2 maps to 404,
            // 5 to 403, and any other code to 500 with the reply as the body. Other reply types
            // return 200.
            AppMsg.GenericResp result = resp as AppMsg.GenericResp;
            if (result != null)
            {
                switch (result.errorCode)
                {
                    case 2:
                        return NotFound();
                    case 5:
                        return Forbid();
                    default:
                        return StatusCode(500, result);
                }
            }
            return Ok(resp);
        }


        [HttpPost("/JobDetails")]
        public IActionResult GetJobDetails([FromBody] JobDetailRequest request)
        {
            // Only the user id is kept. It goes to JMDbContext together with the unchanged body.
            WebSessionInfo.GetLoggedInUserInfo(out string _, out int userId, out string _);

            //Parse Request
            JobDetailResponse resp = JMDbContext.GetRunningJobDetails(userId, request);
            return Ok(resp);
        }

        [HttpGet("Jobs/{start}/{end}")]
        public IActionResult GetJobs_Get(string start, string end)
        {
            // start and end are read through GetConvertParameter, not the string arguments. The
            // limit is end minus start: start 20 and end 50 give offset 20 and limit 30, and an
            // end below start gives a negative limit.
            var startIndex = GetConvertParameter<int>("start", 0);
            var endIndex = GetConvertParameter<int>("end", 0);

            var request = new JobListRequest 
            {
                localeId = CurrentLocaleId,
                pagingConfig = new PagingConfig
                {
                    offset = startIndex,
                    limit = endIndex - startIndex
                }
            };

            //Validate Session
            WebSessionInfo.GetLoggedInUserInfo(out string guid, out int userId, out string _);

            // No jobFilter is set here, unlike the POST variant below, which takes it from the
            // body.
            JobListResponse resp = JMDbContext.GetRunningJobSummary(userId, request);
            return Ok(resp);
        }

        [HttpPost("Jobs/{start}/{end}")]
        public IActionResult GetJobs_Post(string start, string end, [FromBody] JobFilter jobFilter)
        {
            var startIndex = GetConvertParameter<int>("start", 0);
            var endIndex = GetConvertParameter<int>("end", 0);

            var request = new JobListRequest
            {
                localeId = CurrentLocaleId,
                jobFilter = jobFilter,
                pagingConfig = new PagingConfig
                {
                    offset = startIndex,
                    limit = endIndex - startIndex
                }
            };

            //Validate Session
            WebSessionInfo.GetLoggedInUserInfo(out string guid, out int userId, out string _);

            // Same paging arithmetic as the GET variant; the body's filter is passed through
            // unchanged.
            JobListResponse resp = JMDbContext.GetRunningJobSummary(userId, request);
            return Ok(resp);
        }
         [HttpGet("JobControllerFilters")]
        public IActionResult GetJobControllerFilterData()
        {
            var request = new GetJobControllerFilterDataRequest();
            // Sends a request with no fields set and returns whatever the dispatcher replies.
            var resp = CVWebHandlerQAPI.ProcessMessageQAPI<GetJobControllerFilterDataRequest>(request);
            return Ok(resp);
        }

        [HttpPost("JobLoadSummary")]
        public IActionResult getLoadDetail([FromBody] LoadDetailReq loadDetailReq)
        {
            // The body goes to JMDbContext unchanged, with no session user attached.
            LoadDetailResp loadDetailResp = JMDbContext.GetLoadDetail(loadDetailReq);
            return Ok(loadDetailResp);
        }

        [HttpGet("Job")]
        public IActionResult GetClientJobs([FromQuery] int clientId = 0, [FromQuery] string jobFilter = "", [FromQuery] string jobCategory = "", [FromQuery] int completedJobLookupTime = 0)
        {
            // A clientId of 0 means no client filter.
            var client = ((clientId != 0) ? GetClientEntity(clientId) : null);

            // GetJobListRequestObj applies its category, lookup and header paging rules first.
            // CVWebUtil.ReplaceInputParams then receives the result with the session parameters,
            // and its return value is what is dispatched.
            var request = CVWebUtil.ReplaceInputParams(GetJobListRequestObj(client, 0, jobFilter, jobCategory, completedJobLookupTime), WebSessionInfo.Parameters);

            WebSessionInfo.GetLoggedInUserInfo(out string guid, out int userId, out string _);

            var resp = CVWebHandlerQAPI.ProcessMessageQAPI<JobListRequest>(request);
            return Ok(resp);
        }

        [HttpPost("JobOperation")]
        public IActionResult PerformJobOperationRequest([FromBody] PerformJobOperationReq performJobOperationReq)
        {
            var jobHandler = new CVJob();
            // Forwards the caller's body unchanged, so it can name several jobs and any operation
            // type, unlike the single-job requests built by PerformJobOperationByTypeHelper.
            PerformJobOperationResp resp = jobHandler.PerformJobOperation(performJobOperationReq, LoggedInUserId, CurrentLocaleId);
            return Ok(resp);
        }

        [HttpPost("Jobs")]
        public IActionResult GetJobsListSummary([FromBody] JobListRequest jobListRequest)
        {
            //Validate Session
            WebSessionInfo.GetLoggedInUserInfo(out string guid, out int userId, out string _);

            // The body's localeId is overwritten with the session locale before the query.
            jobListRequest.localeId = (int)WebSessionInfo.LocaleId;

            var resp = JMDbContext.GetRunningJobSummary(userId, jobListRequest);

            // Runs after the summary is fetched because CometHandler receives both the request and
            // the response.
            new CometHandler().ProcessOperationForCometContext(jobListRequest, resp);

            return Ok(resp);
        }

        [HttpGet("Job/{jobId}/RMANLogs")]
        public IActionResult GetRMANLogs(int jobId)
        {
            // Besides the job id, rmanLogs is the only option set.
            var request = new GetJobResultsRequest
            {
                jobId = jobId,
                rmanLogs = true
            };
            var resp = CVWebHandlerQAPI.ProcessMessageQAPI<GetJobResultsRequest>(request);
            return Ok(resp);
        }

        [HttpGet("Job/{jobId}/FailedItems")]
        public IActionResult GetFailedItems(int jobId)
        {
            var webJobHandler = new CVJob();
            // Failed items are fetched under the session user id and locale.
            var resp = webJobHandler.GetJobFailedItems(jobId, LoggedInUserId, CurrentLocaleId);
            return Ok(resp);
        }

        [HttpPost("GetJobOptions")]
        public IActionResult GetJobOptions([FromBody] GetJobOptionReq req)
        {
            // The body is passed straight to JMGetJobOption.
            var resp = JMDbContext.JMGetJobOption(req);
            return Ok(resp);
        }

        [HttpGet("Stream/Job/{jobId}/Logs")]
        public Stream GetJobLogs(int jobId)
        {
            CVJob webJobHandler = new CVJob();
            // The route argument is replaced by the value from GetConvertParameter, which is
            // called without a default.
            jobId = GetConvertParameter<int>("jobId");
            Logger.Write(Severity.Info, String.Format("Processing request for GET Stream/Job/{0}/Logs", jobId));
            // Returns the handler's Stream directly rather than wrapping it in an IActionResult.
            return webJobHandler.GetJobLogs(jobId, LoggedInUserId, CurrentLocaleId);
        }

        #endregion Deprecated

        #region ProcessingQueue

        [HttpPost("/Job/action/oncomplete")]
        public IActionResult OnJobCompleteCallback([FromBody] JobCompletionCallbackMsg callBackMsg)
        {
            var resp = new JobManagerMsg.GenericResp();
            // Debug-level log of the callback's job id, type and status.
            Logger.Write(Severity.Debug, $"Received job completion callback for jobId: [{callBackMsg.jobId}] jobType: [{callBackMsg.jobType}] Status:[{callBackMsg.status}]");

            // Only DM2Download and DM2DownloadOnView completions are acted on; any other job type
            // gets the empty JobManagerMsg.GenericResp created above.
            if (callBackMsg.jobType == EJobType.DM2Download || callBackMsg.jobType == EJobType.DM2DownloadOnView)
            {
                //onJobComplete between MJ -> MA!
                resp = new DM2DownloadHandler().OnDownloadJobCompleted(callBackMsg);
            }

            return Ok(resp);
        }

        #endregion ProcessingQueue
    }
}
