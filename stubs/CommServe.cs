// Stand-in for the CommServe, the product's central server that keeps the tasks and runs them as jobs on
// client machines. It is not rebuilt: tasks and jobs live in memory with ids counted up from 1, and a job
// runs no agent, so it stays Running until an operation ends it. Errors come back as AppMsg.GenericResp
// (errorCode 2: not found).
using System;
using System.Collections.Generic;
using System.Linq;
using AppMsg;
using CvEntitiesMsg;
using JobManagerMsg;
using TMMsgMsg;
using GenericResp = AppMsg.GenericResp;

namespace Stubs
{
    public class CommServe
    {
        private static readonly string[] Active = { "Running", "Suspended" };

        // What each operation may change: the statuses it starts from, the one it ends in, and its event.
        private static readonly Dictionary<JobOperation, (string[] from, string to, string description)> Operations =
            new Dictionary<JobOperation, (string[], string, string)>
            {
                [JobOperation.Kill] = (Active, "Killed", "Killed"),
                [JobOperation.Commit] = (Active, "Committed", "Committed"),
                [JobOperation.Suspend] = (new[] { "Running" }, "Suspended", "Suspended"),
                [JobOperation.AutoResumeJob] = (new[] { "Running" }, "Suspended", "Suspended"),
                [JobOperation.Resume] = (new[] { "Suspended" }, "Running", "Resumed"),
            };

        private readonly object sync = new object();
        private readonly List<TaskInfo> tasks = new List<TaskInfo>();
        private readonly List<JobSummary> jobs = new List<JobSummary>();
        private uint lastTaskId;
        private int lastSubTaskId, lastJobId;

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // The job table, as the Job Manager's database holds it.
        public List<JobSummary> Jobs
        {
            get { lock (sync) { ResumeDueJobs(); return jobs.ToList(); } }
        }

        public object ProcessMessage(object request)
        {
            lock (sync)
            {
                ResumeDueJobs();
                switch (request)
                {
                    case CreateTaskReq r: return CreateTask(r.taskInfo);
                    case ModifyTaskReq r: return ModifyTask(r.taskInfo);
                    case GetTaskDetailReq r: return GetTask((uint)r.taskId);
                    case GetTaskDetailByJobReq r: return FindJob(r.jobId) is JobSummary job ? GetTask(job.taskId) : JobNotFound(r.jobId);
                    case TaskOperationReq r: return TaskOperation(r);
                    case StartJobReq r: return StartJob(r);
                    case JobListRequest r: return ListJobs(r);
                    case PerformJobOperationReq r: return PerformJobOperation(r);
                    case AdvanceJobDetailsReq r: return GetAdvancedDetails(r);
                    case GetJobControllerFilterDataRequest _:
                        return new GetJobControllerFilterDataResp
                        {
                            clients = jobs.Select(j => j.entity?.clientId ?? 0).Where(id => id > 0).Distinct().OrderBy(id => id).ToList(),
                            jobTypes = jobs.Select(j => j.jobType).Distinct().OrderBy(t => t).ToList(),
                            statuses = jobs.Select(j => j.status).Distinct().OrderBy(s => s).ToList()
                        };
                    case GetJobResultsRequest r:
                        var found = FindJob(r.jobId);
                        if (found == null) return JobNotFound(r.jobId);
                        return new GetJobResultsResponse
                        {
                            jobId = found.jobId,
                            logs = r.rmanLogs ? found.events.Select(e => $"{DateTimeOffset.FromUnixTimeSeconds(e.time):u} {e.description} (user {e.userId})").ToList() : null,
                            failedItems = new List<string>()
                        };
                    default:
                        return Error(1, "Unsupported message " + request?.GetType().Name);
                }
            }
        }

        private static GenericResp Error(int errorCode, string errorMessage) => new GenericResp { errorCode = errorCode, errorMessage = errorMessage };

        private static GenericResp JobNotFound(long jobId) => Error(2, $"Job [{jobId}] not found.");

        private static GenericResp TaskNotFound(uint taskId) => Error(2, $"Task [{taskId}] not found.");

        private TaskInfo FindTask(uint taskId) => tasks.Find(t => t.task.taskId == taskId);

        private static SubTaskInfo FindSubTask(TaskInfo task, int subTaskId) => task.subTasks?.Find(s => s.subTask.subTaskId == subTaskId);

        private static GenericResp SubTaskNotFound(uint taskId, int subTaskId) => Error(2, $"Subtask [{subTaskId}] not found in task [{taskId}].");

        private JobSummary FindJob(long jobId) => jobs.Find(j => j.jobId == jobId);

        private object GetTask(uint taskId) => FindTask(taskId) is TaskInfo info ? new GetTaskDetailResp { taskInfo = info } : TaskNotFound(taskId);

        private object CreateTask(TaskInfo info)
        {
            if (info?.task == null) return Error(1, "The task information is missing.");
            info.task.taskId = ++lastTaskId;
            foreach (var subTask in info.subTasks ?? new List<SubTaskInfo>())
            {
                subTask.subTask ??= new SubTask();
                subTask.subTask.subTaskId = ++lastSubTaskId;
            }
            tasks.Add(info);
            return new CreateTaskResp { taskId = info.task.taskId };
        }

        // Subtasks are found by id and take the new pattern; associations, agent groups and agent types are
        // added or replaced by their ids, and removed when flagged deleted.
        private object ModifyTask(TaskInfo change)
        {
            var stored = FindTask(change?.task?.taskId ?? 0);
            if (stored == null) return TaskNotFound(change?.task?.taskId ?? 0);
            var subTasks = change.subTasks ?? new List<SubTaskInfo>();
            foreach (var subTask in subTasks)
                if (FindSubTask(stored, subTask.subTask?.subTaskId ?? 0) == null) return SubTaskNotFound(stored.task.taskId, subTask.subTask?.subTaskId ?? 0);
            foreach (var subTask in subTasks)
            {
                var target = FindSubTask(stored, subTask.subTask.subTaskId);
                target.pattern = subTask.pattern ?? target.pattern;
            }

            stored.associations = Merge(stored.associations, change.associations,
                e => (e.clientGroupId, e.clientId, e.applicationId, e.instanceId, e.backupsetId, e.subclientId), e => e.flags);
            if (change.appGroup != null)
            {
                stored.appGroup ??= new AppGroupSelection();
                stored.appGroup.appGroups = Merge(stored.appGroup.appGroups, change.appGroup.appGroups, g => g.appGroupId, g => g.flags);
                stored.appGroup.appTypes = Merge(stored.appGroup.appTypes, change.appGroup.appTypes, t => t.appTypeId, t => t.flags);
            }
            return new CvEntitiesMsg.GenericResp();
        }

        private static List<T> Merge<T>(List<T> stored, List<T> changes, Func<T, object> key, Func<T, EntityFlags> flags)
        {
            if (changes == null) return stored;
            var merged = stored ?? new List<T>();
            foreach (var change in changes)
            {
                merged.RemoveAll(e => Equals(key(e), key(change)));
                if (flags(change)?.deleted != true) merged.Add(change);
            }
            return merged;
        }

        private object TaskOperation(TaskOperationReq request)
        {
            if (request.opType == TaskOpType.unknownTask) return Error(1, "Unknown task operation.");
            var entities = request.taskEntities ?? new List<TaskEntity>();
            foreach (var entity in entities)
                if (FindTask((uint)entity.taskId) == null) return TaskNotFound((uint)entity.taskId);
            foreach (var entity in entities)
            {
                var task = FindTask((uint)entity.taskId);
                if (request.opType == TaskOpType.delete) tasks.Remove(task);
                else task.task.disabled = request.opType == TaskOpType.disable;
            }
            return new TaskOperationResp();
        }

        private object StartJob(StartJobReq request)
        {
            var task = FindTask(request.taskId);
            if (task == null) return TaskNotFound(request.taskId);
            var subTask = FindSubTask(task, request.subTaskId);
            if (subTask == null) return SubTaskNotFound(request.taskId, request.subTaskId);
            var job = new JobSummary
            {
                jobId = ++lastJobId,
                taskId = request.taskId,
                subTaskId = request.subTaskId,
                jobType = subTask.subTask.subTaskType == SubTaskType.Restore ? EJobType.Restore : EJobType.Backup,
                entity = request.entity,
                jobStartTime = Now
            };
            SetStatus(job, "Running", "Started", request.userId);
            jobs.Add(job);
            return job;
        }

        private JobListResponse ListJobs(JobListRequest request)
        {
            var filter = request.jobFilter ?? new JobFilter();
            var now = Now;
            var found = jobs
                .Where(j => request.category == JobListCategory.All || (request.category == JobListCategory.Active) == Active.Contains(j.status))
                .Where(j => Active.Contains(j.status) || filter.completedJobLookupTime == 0 || j.jobEndTime >= now - filter.completedJobLookupTime)
                .Where(j => filter.jobId == null || filter.jobId.Contains(j.jobId))
                .Where(j => filter.jobTypeList == null || filter.jobTypeList.Contains(j.jobType))
                .Where(j => filter.statusList == null || filter.statusList.Contains(j.status, StringComparer.OrdinalIgnoreCase))
                .Where(j => filter.client == null || filter.client.clientId == j.entity?.clientId)
                .Where(j => filter.clientList == null || filter.clientList.Any(c => c.clientId == j.entity?.clientId))
                .Where(j => filter.appType == null || filter.appType.Any(a => a.applicationId == j.entity?.applicationId))
                .Where(j => IsWithin(filter.entity, j.entity))
                .Where(j => InRange(filter.startTimeRange, j.jobStartTime) && InRange(filter.endTimeRange, j.jobEndTime))
                .OrderBy(j => j.jobId)
                .ToList();
            var page = request.pagingConfig ?? new PagingConfig();
            return new JobListResponse
            {
                jobs = found.Skip(page.offset).Take(page.limit > 0 ? page.limit : found.Count).ToList(),
                totalRecordsWithoutPaging = found.Count
            };
        }

        // A filter entity matches every job whose entity has the same ids where the filter names one.
        private static bool IsWithin(GenericEntity filter, GenericEntity entity) =>
            filter == null ||
            new[] { (filter.clientId, entity?.clientId), (filter.applicationId, entity?.applicationId), (filter.instanceId, entity?.instanceId),
                    (filter.backupsetId, entity?.backupsetId), (filter.subclientId, entity?.subclientId) }
                .All(ids => ids.Item1 == 0 || ids.Item1 == ids.Item2);

        private static bool InRange(CVTimeRange range, long time) =>
            range == null || ((range.fromTime == 0 || time >= range.fromTime) && (range.toTime == 0 || time <= range.toTime));

        private object PerformJobOperation(PerformJobOperationReq request)
        {
            var rule = Operations[request.operationType];
            var targets = new List<JobSummary>();
            foreach (var item in request.jobs ?? new List<JobSummary>())
            {
                var job = FindJob(item.jobId);
                if (job == null) return JobNotFound(item.jobId);
                if (!rule.from.Contains(job.status)) return Error(1, $"Job [{job.jobId}] is {job.status}: {request.operationType} is not allowed.");
                targets.Add(job);
            }
            foreach (var job in targets)
            {
                SetStatus(job, rule.to, rule.description, request.userInfo?.userId ?? 0);
                if (request.operationType == JobOperation.AutoResumeJob) job.autoResumeTime = Now + request.autoResumeInSec;
            }
            return new PerformJobOperationResp();
        }

        private static void SetStatus(JobSummary job, string status, string description, int userId)
        {
            job.status = status;
            job.autoResumeTime = 0;
            if (!Active.Contains(status)) job.jobEndTime = Now;
            job.events.Add(new JobEvent { time = Now, description = description, userId = userId });
        }

        private void ResumeDueJobs()
        {
            foreach (var job in jobs.Where(j => j.status == "Suspended" && j.autoResumeTime > 0 && j.autoResumeTime <= Now))
                SetStatus(job, "Running", "Resumed", 0);
        }

        private object GetAdvancedDetails(AdvanceJobDetailsReq request)
        {
            var job = FindJob(request.jobId);
            if (job == null) return JobNotFound(request.jobId);
            var needed = (AdvanceJobDetailsNeeded)request.jobDetailsNeeded;
            return new AdvanceJobDetailsResp
            {
                jobId = job.jobId,
                job = needed.HasFlag(AdvanceJobDetailsNeeded.Summary) ? job : null,
                events = needed.HasFlag(AdvanceJobDetailsNeeded.Events) ? job.events : null
            };
        }
    }
}
