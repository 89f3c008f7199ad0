/*
 * Turns task create, modify, detail and operation calls into CommServe messages. Failures surface
 * as HandlerExceptions, except in ModifyTask, which returns them. Creating a task takes three
 * steps: the create message, a detail lookup on the new task id, and, only when the stored task is
 * Immediate, one start-job message for each pair of entity and subtask. The job ids from those
 * starts fill the response. The restore variants first rewrite the request, and they differ in
 * which entities the jobs run for.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GALLANIX.WebServer.Models;
using CvEntitiesMsg;
using JobManagerMsg;
using TMMsgMsg;
using GenericResp = CvEntitiesMsg.GenericResp;

namespace GALLANIX.WebServer.Handlers
{
    // Task requests to the CommServe. An Immediate task starts a job for each of its subtasks at once.
    public class CVWebHandlerTask
    {
        public CreateTaskResp CreateTask(CreateTaskReq request, int userId, int localeId)
        {
            // Starts one job per subtask, for the first association; with no associations the
            // entity passed is null.
            return CreateTask(request, userId, FirstAssociation);
        }

        public CreateTaskResp CreateTaskForRestore(CreateTaskReq request, int userId, int localeId)
        {
            return CreateTask(AsRestore(request), userId, FirstAssociation);
        }

        // One restore job for each client that the task associates.
        public CreateTaskResp CreateTaskForDistributedRestore(CreateTaskReq request, int userId, int localeId)
        {
            // Clients with id 0 or less are dropped, and each client keeps only its first
            // association. Associations for clients 3, 3, 5 and 0, with two subtasks, give two
            // entities and four jobs.
            return CreateTask(AsRestore(request), userId,
                taskInfo => (taskInfo.associations ?? new List<GenericEntity>()).Where(a => a.clientId > 0).GroupBy(a => a.clientId).Select(g => g.First()));
        }

        public GenericResp ModifyTask(ModifyTaskReq request, int userId, int localeId)
        {
            // Errors are copied into the response instead of being thrown, so the caller must
            // check errorCode.
            return CVWebHandlerQAPI.ProcessMessage<GenericResp>(request,
                error => new GenericResp { errorCode = error.errorCode, errorMessage = error.errorMessage });
        }

        public GenericResp ModifyTask(SvcModifyTaskReq request, int userId, int localeId)
        {
            return ModifyTask(request.taskModifyReq, userId, localeId);
        }

        public GenericResp ModifyTask(int taskId, List<GenericEntity> associations, AppGroupSelection appGroup, List<SubTaskInfo> subTasks, int userId, int localeId)
        {
            var taskInfo = new TaskInfo
            {
                task = new Task { taskId = (uint)taskId },
                taskOperation = TModifyOperationType.modify,
                associations = associations,
                appGroup = appGroup,
                subTasks = subTasks
            };
            return ModifyTask(new ModifyTaskReq { taskInfo = taskInfo }, userId, localeId);
        }

        public GetTaskDetailResp GetTaskDetails(SvcGetTaskDetailReq request, int userId, int localeId)
        {
            return CVWebHandlerQAPI.ProcessMessage<GetTaskDetailResp>(request.taskReq);
        }

        public TaskOperationResp PerformOperationReq(TaskOperationReq request, int userId, int localeId)
        {
            return CVWebHandlerQAPI.ProcessMessage<TaskOperationResp>(request);
        }

        private static IEnumerable<GenericEntity> FirstAssociation(TaskInfo taskInfo)
        {
            return new[] { taskInfo.associations?.FirstOrDefault() };
        }

        private static CreateTaskReq AsRestore(CreateTaskReq request)
        {
            // The request is changed in place; a request without a task is sent unchanged.
            if (request?.taskInfo?.task == null) return request;
            request.taskInfo.task.taskType = TaskType.Immediate;
            foreach (var subTask in request.taskInfo.subTasks ?? new List<SubTaskInfo>())
                (subTask.subTask ??= new SubTask()).subTaskType = SubTaskType.Restore;
            return request;
        }

        private CreateTaskResp CreateTask(CreateTaskReq request, int userId, Func<TaskInfo, IEnumerable<GenericEntity>> entitiesToRun)
        {
            var response = CVWebHandlerQAPI.ProcessMessage<CreateTaskResp>(request);
            var taskInfo = CVWebHandlerQAPI.ProcessMessage<GetTaskDetailResp>(new GetTaskDetailReq { taskId = (int)response.taskId }).taskInfo;
            // The stored task, not the request, decides whether jobs start.
            if (taskInfo.task.taskType != TaskType.Immediate) return response;
            // Entities form the outer loop, so job ids come grouped by entity, in subtask order.
            // ToList starts the jobs here, and a failed start throws after the earlier jobs have
            // already started.
            response.jobIds = (from entity in entitiesToRun(taskInfo)
                               from subTask in taskInfo.subTasks ?? new List<SubTaskInfo>()
                               select CVWebHandlerQAPI.ProcessMessage<JobSummary>(new StartJobReq
                               {
                                   taskId = response.taskId,
                                   subTaskId = subTask.subTask.subTaskId,
                                   entity = entity,
                                   userId = userId
                               }).jobId).ToList();
            return response;
        }
    }
}
