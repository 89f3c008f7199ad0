// Stand-in for AppMsg, the product's library of application messages, which can't be had:
// plain classes with the members that the web server and the CommServe stand-in use.
using System;
using System.Collections.Generic;
using JobManagerMsg;

namespace AppMsg
{
    [Flags]
    public enum AdvanceJobDetailsNeeded { Summary = 1, Events = 2 }

    public class GenericResp
    {
        public int errorCode { get; set; }
        public string errorMessage { get; set; }
    }

    public class AdvanceJobDetailsReq
    {
        public int jobId { get; set; }
        public int jobDetailsNeeded { get; set; }
        public uint commCellId { get; set; }
    }

    public class AdvanceJobDetailsResp
    {
        public int jobId { get; set; }
        public JobSummary job { get; set; }
        public List<JobEvent> events { get; set; }
    }
}
