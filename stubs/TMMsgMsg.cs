// Stand-in for TMMsgMsg, the product's library of task messages, which can't be had:
// plain classes with the members that the web server and the CommServe stand-in use.
using System.Collections.Generic;
using CvEntitiesMsg;

namespace TMMsgMsg
{
    public enum TaskType { Immediate = 1, Schedule = 2 }

    public enum SubTaskType { Backup = 1, Restore = 2 }

    public enum TaskOpType { unknownTask, enable, disable, delete }

    public enum TModifyOperationType { unknown, createOrModify, modify }

    // The schedule frequencies are numbers that the CommServe's scheduler reads; none is named here.
    public enum FreqType { }

    public class Task
    {
        public uint taskId { get; set; }
        public TaskType taskType { get; set; }
        public bool disabled { get; set; }
    }

    public class SubTask
    {
        public int subTaskId { get; set; }
        public SubTaskType subTaskType { get; set; }
    }

    public class Pattern
    {
        public FreqType freq_type { get; set; }
        public uint freq_interval { get; set; }
        public uint active_start_date { get; set; }
        public int active_start_time { get; set; }
        public uint freq_recurrence_factor { get; set; }
        public uint freq_subday_interval { get; set; }
        public uint active_end_date { get; set; }
        public int active_end_time { get; set; }
        public uint active_end_occurence { get; set; }
        public uint freq_restart_interval { get; set; }
        public CVTimeZone timeZone { get; set; }
        public CalendarEntity calendar { get; set; }
    }

    public class SubTaskInfo
    {
        public SubTask subTask { get; set; }
        public TModifyOperationType subTaskOperation { get; set; }
        public Pattern pattern { get; set; }
    }

    public class AppGroupSelection
    {
        public List<IDAGroupEntity> appGroups { get; set; }
        public List<AgentTypeEntity> appTypes { get; set; }
    }

    public class TaskInfo
    {
        public Task task { get; set; }
        public TModifyOperationType taskOperation { get; set; }
        public List<GenericEntity> associations { get; set; }
        public AppGroupSelection appGroup { get; set; }
        public List<SubTaskInfo> subTasks { get; set; }
    }

    public class CreateTaskReq
    {
        public TaskInfo taskInfo { get; set; }
    }

    public class CreateTaskResp
    {
        public uint taskId { get; set; }
        public List<int> jobIds { get; set; }
    }

    public class ModifyTaskReq
    {
        public TaskInfo taskInfo { get; set; }
    }

    public class GetTaskDetailReq
    {
        public int taskId { get; set; }
    }

    public class GetTaskDetailByJobReq
    {
        public long jobId { get; set; }
    }

    public class GetTaskDetailResp
    {
        public TaskInfo taskInfo { get; set; }
    }

    public class TaskOperationReq
    {
        public List<TaskEntity> taskEntities { get; set; }
        public TaskOpType opType { get; set; }
    }

    public class TaskOperationResp
    {
    }
}
