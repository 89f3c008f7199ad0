// Stand-in for ApiMsg, the product's library of command-line API messages, which can't be had:
// plain classes with the members that the web server uses.
using System.Collections.Generic;
using CvEntitiesMsg;
using JobManagerMsg;

namespace ApiMsg
{
    public class JobSummaryReq
    {
    }

    public class JobSummaryResp
    {
        public Dictionary<string, int> countByStatus { get; set; }
    }

    public class JobStreamInfoReq
    {
        public List<int> jobIds { get; set; }
    }

    public class JobStreamInfo
    {
        public int jobId { get; set; }
        public string status { get; set; }
        public int numberOfStreams { get; set; }
    }

    public class JobStreamInfoResp
    {
        public List<JobStreamInfo> jobs { get; set; }
    }

    public class PerformMultiCellJobOpReq
    {
        public List<int> jobIds { get; set; }
        public JobOperation operationType { get; set; }
    }

    public class PerformMultiCellJobOpResp
    {
        public Dictionary<int, PerformJobOperationResp> results { get; set; }
    }

    public class JobsSucessFailCountReq
    {
        public CVTimeRange timeRange { get; set; }
    }

    public class JobsSucessFailCountResp
    {
        public int successCount { get; set; }
        public int failCount { get; set; }
    }

    public class TopMostJobErrorsReq
    {
        public int count { get; set; }
    }

    public class JobErrorCount
    {
        public string errorMessage { get; set; }
        public int count { get; set; }
    }

    public class TopMostJobErrorsResp
    {
        public List<JobErrorCount> errors { get; set; }
    }
}
