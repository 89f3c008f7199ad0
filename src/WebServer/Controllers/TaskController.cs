/*
 * An ASP.NET Core controller that exposes HTTP endpoints to create, modify, read and run
 * operations on tasks. The constructor reads the session's user id and locale once, and every
 * action builds or adjusts a request object, passes it to a new CVWebHandlerTask along with that
 * user and locale, and wraps the result in Ok, so errors also come back as a 200 response with an
 * error code in the body. The agent and entity endpoints accept a query-string-style text body
 * that GetAssociationAndAgentsForTask turns into association entities and an agent group
 * selection. The subtask endpoint turns form fields into a schedule Pattern through
 * GetPatternForTask. Both parsers report failures through ReturnGenericError, which fills a
 * localized message and returns the code that the caller puts into a GenericResp.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc;
using AppMgrCppSharp;

using GALLANIX.WebServer.Models;
using GALLANIX.WebServer.Services;
using GALLANIX.WebServer.Handlers;

using CvEntitiesMsg;
using TMMsgMsg;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using Microsoft.AspNetCore.Mvc.Filters;

namespace GALLANIX.WebServer.Controllers
{
    public class TaskController : CVControllerBase
    {
        /// <summary>
        /// Event code used for every input-validation failure in this controller; it is both
        /// returned as the error code and passed to evPrintf to produce the localized message text.
        /// </summary>
        private const int EvWebClientIncorrectInputParameters = 587204048;
        /// <summary>
        /// Maximum length handed to evPrintf when it writes the localized error message into the
        /// caller's string.
        /// </summary>
        private const uint MaxErrorStringLength = 1024;

        /// <summary>
        /// Filled once in the constructor from the web session and passed as the acting user to
        /// every handler call.
        /// </summary>
        private int LoggedInUserId;
        private string LoggedInUsername;
        /// <summary>
        /// Session locale, cast to int; every handler call and every localized error message uses
        /// it.
        /// </summary>
        private int CurrentLocaleId;

        private IServiceProvider ServiceProvider;

       
        /// <summary>
        /// Reads the identity before any action runs, so each request's controller instance carries
        /// its own user. The GUID output is discarded; only the numeric id, the name and the locale
        /// are kept.
        /// </summary>
        public TaskController( IServiceProvider provider ) : base( provider )
        {
            this.WebSessionInfo.GetLoggedInUserInfo(out System.Guid gid, out this.LoggedInUserId, out this.LoggedInUsername );

            this.ServiceProvider = provider;

            this.CurrentLocaleId = (int)(this.WebSessionInfo.LocaleId);      
        }

        /// <summary>
        /// Passes the body unchanged to the handler with the session user and locale; CreateTask on
        /// the "CreateTask" route makes the same call.
        /// </summary>
        [HttpPost("Task")]
        public IActionResult CreateNewTask( [FromBody] CreateTaskReq reqXML )
        {
            CVWebHandlerTask taskHandler = new CVWebHandlerTask();   
          
            CreateTaskResp resp = taskHandler.CreateTask( reqXML, LoggedInUserId, CurrentLocaleId);
            
           
            return Ok( resp );
        }

        [HttpPut("Task")]
        public IActionResult ModifyTask([FromBody] ModifyTaskReq reqXML)
        {
            // This route only modifies: an operation of createOrModify or unknown is rewritten to
            // modify, and other values are left as sent. taskInfo is dereferenced without a check,
            // so the body must contain it.
            if ((TModifyOperationType.createOrModify == reqXML.taskInfo.taskOperation) || (TModifyOperationType.unknown == reqXML.taskInfo.taskOperation))
            {
                reqXML.taskInfo.taskOperation = TModifyOperationType.modify;
            }

            // task and subtask operations are not the same
            List<SubTaskInfo> subtaskInfoArray = reqXML.taskInfo.subTasks;
            // subTasks may be absent, in which case only the task-level operation is normalized.
            if (subtaskInfoArray != null)
            {
                foreach (SubTaskInfo subtask in subtaskInfoArray)
                {
                    // Each subtask gets the same rewrite as the task, because a subtask carries
                    // its own operation value, separate from the task's.
                    if ((TModifyOperationType.createOrModify == subtask.subTaskOperation) || (TModifyOperationType.unknown == subtask.subTaskOperation))
                    {
                        subtask.subTaskOperation = TModifyOperationType.modify;
                    }
                }
            }
            

            CVWebHandlerTask taskHandler = new CVWebHandlerTask();

            // Calls the ModifyTaskReq overload of the handler, after the operation values have
            // been normalized.
            GenericResp resp = taskHandler.ModifyTask(reqXML, LoggedInUserId, CurrentLocaleId);
            return Ok(resp);
        }

        [HttpPut("Task/{taskId}")]
        public IActionResult ModifyTask_Put (uint taskId, [FromBody][AllowNull] SvcModifyTaskReq req )
        {
            // Builds whichever nested levels are missing, so that the route's taskId always has a
            // Task to land in. For example, an empty body {} gets a new ModifyTaskReq, TaskInfo
            // and Task. Each branch creates only the levels below the first null one and keeps
            // anything the client sent.
            if (req.taskModifyReq == null)
            {
                req.taskModifyReq = new ModifyTaskReq();
                req.taskModifyReq.taskInfo = new TaskInfo();
                req.taskModifyReq.taskInfo.task = new Task();
            }
            else if ( req.taskModifyReq.taskInfo == null)
            {
                req.taskModifyReq.taskInfo = new TaskInfo();          
                req.taskModifyReq.taskInfo.task = new Task();
            }
            else if ( req.taskModifyReq.taskInfo.task == null)
            {
                req.taskModifyReq.taskInfo.task = new Task();
            }

            // The route id overwrites any taskId given in the body. Unlike the PUT "Task" route,
            // this one does not rewrite taskOperation values.
            req.taskModifyReq.taskInfo.task.taskId = taskId;

            CVWebHandlerTask taskHandler = new CVWebHandlerTask();

            GenericResp resp = taskHandler.ModifyTask( req, LoggedInUserId, CurrentLocaleId );
            return Ok( resp );
        }

        [HttpGet("Task/{taskId}/Details")]
        public IActionResult GetTaskDetails(int taskId)
        {   
            // The request is built from the route alone; no body is read. The null check ensures
            // taskReq exists before the id is set.
            SvcGetTaskDetailReq req = new SvcGetTaskDetailReq();
            if (req.taskReq == null)
            {
                req.taskReq = new GetTaskDetailReq();
            }
            req.taskReq.taskId = taskId;

            CVWebHandlerTask taskHandler = new CVWebHandlerTask();
            GetTaskDetailResp resp = taskHandler.GetTaskDetails(req, LoggedInUserId, CurrentLocaleId);

            return Ok(resp);
        }

        [HttpPost("Task/{taskId}/Operation/{Type}")]
        public IActionResult TaskOperation_Post ( string taskId, string Type)
        {
            // The route text is converted to a TaskOpType through GetConvertParameter, with
            // TaskOpType.unknownTask as the default value and the parameter and method names
            // passed in for its use.
            TaskOpType taskOpType = GetConvertParameter("Type", Type, TaskOpType.unknownTask, "TaskOperation_Post");
            TaskOperationReq req = new TaskOperationReq();
            req.taskEntities = new List<TaskEntity>();

            // The route segment may hold several comma-separated ids, and each one becomes its own
            // TaskEntity in the same request. For example, "5,7" gives two entities with taskId 5
            // and 7.
            string[] taskIdList = taskId.Split(',');
            foreach (string child in taskIdList)
            {
                // int.Parse throws on a piece that is empty or not numeric, such as the middle
                // piece of "5,,7"; there is no TryParse path here.
                int childId = int.Parse(child);
                TaskEntity entity = new TaskEntity();
                entity.taskId = childId;
                req.taskEntities.Add(entity);
            }
           
            req.opType = taskOpType;

            CVWebHandlerTask taskHandler = new CVWebHandlerTask();

            TaskOperationResp resp = taskHandler.PerformOperationReq(req, LoggedInUserId, CurrentLocaleId);

            return Ok(resp);
        }

        [HttpPost("Task/{taskId}/SubTask/{subTaskId}")]
        public IActionResult ModifySubTask( int taskId, int subTaskId, [FromForm] PatternData data)
        {
            // Builds a one-element subtask list in which only the subtask id and an optional
            // schedule pattern are set, then sends it as a task modification.
            string errorString = String.Empty;

            List<SubTaskInfo> subTasks = new List<SubTaskInfo>();
            SubTaskInfo subTaskInfo = new SubTaskInfo();
            
            Pattern pattern = null;

            subTaskInfo.subTask = new SubTask();
            subTaskInfo.subTask.subTaskId = subTaskId;

            // A parse failure ends the request here, returning the event code and the localized
            // message as a GenericResp without calling the handler.
            int error = GetPatternForTask(data, ref pattern, ref errorString, CurrentLocaleId);
            if (error != 0) return Ok(new GenericResp { errorCode = error, errorMessage = errorString });
            
            // GetPatternForTask assigns a fresh Pattern before it parses anything, so pattern is
            // set whenever the error is 0.
            if (pattern != null) subTaskInfo.pattern = pattern;
            
            subTasks.Add(subTaskInfo);

            CVWebHandlerTask taskHandler = new CVWebHandlerTask();

            // Associations and agent group are passed as null, so this call carries only the
            // subtask change for the route's task.
            GenericResp resp = taskHandler.ModifyTask( taskId, null, null, subTasks, LoggedInUserId, CurrentLocaleId );
            return Ok( resp );
        }

        [HttpPost("Task/{taskId}/Agent/{OperationType}")]
        public IActionResult ModifyTaskAgent(int taskId, string OperationType, [FromBody] string data )
        {
            // Sent as an include change whatever OperationType holds; the body text is parsed by
            // GetAssociationAndAgentsForTask.
            return Ok(ModifyTask(taskId, data, LoggedInUserId, CurrentLocaleId, false, false, true));
        }

        [HttpDelete("Task/{taskId}/Agent")]
        public IActionResult DeleteAgentFromTask(int taskId, [FromBody] string data)
        {
            // Same parsing as the add endpoints, but every resulting entity and agent entry is
            // flagged deleted.
            return Ok(ModifyTask(taskId, data, LoggedInUserId, CurrentLocaleId, true, false, false));
        }

        [HttpPost("Task/{taskId}/Entity/{OperationType}")]
        public IActionResult ModifyTaskEntity(int taskId, string OperationType, [FromBody] string data)
        {
            // operationType can be inclued or exclude
            // if operation type exclude, use exclude true in required function

            if(String.Compare(OperationType, "exclude", true) == 0)
            {
                // Sets only the exclude flag; agent group and agent type entries get no flags in
                // this case, because the parser adds flags to them only for delete or include.
                return Ok(ModifyTask(taskId, data, LoggedInUserId, CurrentLocaleId, false, true, false));
            }
            else
            {
                return Ok(ModifyTask(taskId, data, LoggedInUserId, CurrentLocaleId, false, false, true));
            }
            
        }

        [HttpDelete("Task/{taskId}/Entity")]
        public IActionResult DeleteEntityFromTask(int taskId, [FromBody] string data)
        {
            // Identical to DeleteAgentFromTask: both flag the parsed entities deleted, and the
            // same body keys are accepted by both.
            return Ok(ModifyTask(taskId, data, LoggedInUserId, CurrentLocaleId, true, false, false));
        }

        [HttpPost("CreateTask")]
        public IActionResult CreateTask([FromBody] CreateTaskReq req)
        {
            CVWebHandlerTask taskHandler = new CVWebHandlerTask();

            // Same handler call as CreateNewTask, exposed on a separate route.
            CreateTaskResp resp = taskHandler.CreateTask(req, LoggedInUserId, CurrentLocaleId);

           
            return Ok(resp);
        }

        [HttpPost("modifyTask")]
        public IActionResult ModifyTask([FromBody] SvcModifyTaskReq req)
        {

            CVWebHandlerTask taskHandler = new CVWebHandlerTask();

            // Unlike the PUT "Task" action, the request is passed through with no taskOperation
            // rewriting and no taskId from the route.
            GenericResp resp = taskHandler.ModifyTask(req, LoggedInUserId, CurrentLocaleId);

            return Ok(resp);
        }

        [HttpPost("getTaskDetail")]
        public IActionResult GetTaskDetail([FromBody] SvcGetTaskDetailReq req )
        {
            
            CVWebHandlerTask taskHandler = new CVWebHandlerTask();

            // Takes the full detail request from the body, while GetTaskDetails builds one from a
            // route id.
            GetTaskDetailResp resp = taskHandler.GetTaskDetails(req, LoggedInUserId, CurrentLocaleId);

            return Ok(resp);
        }

        [HttpPost("CreateTask/Restore/DistributedApp")]
        public IActionResult CreateTaskForDistributedRestore([FromBody] CreateTaskReq taskReq)
        {
            CVWebHandlerTask taskHandler = new CVWebHandlerTask();

            // Uses the handler's distributed-restore creation path, with the body passed
            // unchanged.
            CreateTaskResp resp = taskHandler.CreateTaskForDistributedRestore(taskReq, LoggedInUserId, CurrentLocaleId);
            return Ok(resp);
        }

        [HttpPost("CreateTask/Restore")]
        public IActionResult CreateTaskForRestore([FromBody] CreateTaskReq taskReq)
        {

            CVWebHandlerTask taskHandler = new CVWebHandlerTask();
           
            // Uses the handler's restore-specific creation path, and the handler's result is
            // returned directly.
            return Ok(taskHandler.CreateTaskForRestore(taskReq, LoggedInUserId, CurrentLocaleId));
        }

        [HttpPost("TaskOperation")]
        public IActionResult TaskOperation([FromBody] TaskOperationReq req)
        {

            CVWebHandlerTask taskHandler = new CVWebHandlerTask();

            // Takes the operation type and task entities from the body, while TaskOperation_Post
            // builds them from route segments.
            TaskOperationResp resp = taskHandler.PerformOperationReq(req, LoggedInUserId, CurrentLocaleId);

            return Ok(resp);
        }

        /// <summary>
        /// Shared by the agent and entity endpoints. The delete, exclude and include switches are
        /// forwarded to the parser and end up as flags on the built entities. A parser error is
        /// turned into a GenericResp holding the event code and the localized text, and the handler
        /// is not called.
        /// </summary>
        public GenericResp ModifyTask(int taskId, string data, int userid, int localeId, bool delete = false, bool exclude = false, bool include = false  )
        {
            int error = 0;
            string errorString = string.Empty;

            AppGroupSelection appGroup = null;
            List<GenericEntity> associationsList = null;

            // appGroup and associationsList start as null and stay null when the body has no
            // matching keys; the handler then receives null for that part.
            error = GetAssociationAndAgentsForTask(data, delete, exclude, include, ref appGroup, ref associationsList, ref errorString, localeId );

            if (error != 0)
            {
                GenericResp errResp = new GenericResp();
                errResp.errorCode = error;
                errResp.errorMessage = errorString;

                return errResp;
            }

            CVWebHandlerTask taskHandler = new CVWebHandlerTask();
          
            // Subtasks are passed as null, so this call changes only associations and agent
            // selection.
            GenericResp operationStatus = taskHandler.ModifyTask( taskId, associationsList, appGroup, null, userid, localeId );

            return operationStatus;
        }

        /// <summary>
        /// Parses data as a URL query string into two outputs: AgentGroupId and AgentTypeId become
        /// entries in appGroup, and ClientGroupId, ClientId, AppTypeId, InstanceId, BackupSetId and
        /// SubclientId build the association entities. Each key may hold one id or a comma list. At
        /// most one key may be a list: every list value becomes its own association, and single
        /// values are copied into the same field of every association. Returns 0 on success;
        /// otherwise returns the event code and fills errString with the localized message.
        /// </summary>
        protected int GetAssociationAndAgentsForTask(string data, bool delete, bool exclude, bool include, ref AppGroupSelection appGroup, ref List<GenericEntity> associations, ref string errString, int localeId)
        {

            // The *IdList arrays record which keys were present; the final presence checks rely on
            // them being null for absent keys.
            string[] clientGroupIdList = null, clientIdList = null, appTypeIdList = null, instanceIdList = null, backupsetIdList = null;
            string[] subclientIdList = null, entityList = null, appGroupList=null, appTypeList = null;
            string clientGroupId = string.Empty, clientId = string.Empty, appTypeId = string.Empty, instanceId = string.Empty, backupsetId = string.Empty, subclientId = string.Empty;

            string appGroupId = string.Empty;
            string appType = string.Empty;
            int error = 0;
            bool isSuccess = false;
            // Parsed single ids; 0 means absent or listed, and a field is copied into the
            // associations only when its value is above 0.
            int iClientGroupId = 0, iClientId = 0, iAppTypeId = 0, iInstanceId = 0, iBackupsetId = 0, iSubclientId = 0;
            int iAppGroupId = 0, iAppType = 0;
            int retCode = 0;
            bool hasEntityInfo = false;

            EVEventCppSharp _event = new EVEventCppSharp();
            // entityType follows the deepest single-valued key, while entityListType records which
            // key supplied the list; EntityType.me means no list has been seen yet.
            EntityType entityType = EntityType.me, entityListType = EntityType.me;

            // Keys are read in the fixed order of the code below, not in the order they appear in
            // data, so that order decides which parent and child rules apply.
            NameValueCollection parameters = HttpUtility.ParseQueryString(data);

            errString = "";
            if (parameters["AgentGroupId"] != null)
            {
                appGroupId = parameters["AgentGroupId"];
                // Split always yields at least one element. A single element must be numeric, so
                // "" or "abc" fails here, while non-numeric items in a longer list are skipped by
                // the loop below.
                appGroupList = appGroupId.Split(',');
                if(appGroupList.Length == 1)
                {
                    isSuccess = int.TryParse(appGroupId, out iAppGroupId);
                    if (!isSuccess)
                    {
                        return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect agent group input paramenter.", ref errString);
                    }
                    // Writes back the same text that Split produced, so the array is unchanged.
                    appGroupList[0] = appGroupId;
                }

                if (appGroup == null) appGroup = new AppGroupSelection();

                for(int i=0; i<appGroupList.Length; i++)
                {
                    int agroupId = 0;
                    if (int.TryParse(appGroupList[i], out agroupId))
                    {
                        IDAGroupEntity groupEntity = new IDAGroupEntity();

                        if (appGroup.appGroups == null)
                            appGroup.appGroups = new List<IDAGroupEntity>();

                        groupEntity.appGroupId = agroupId;
                        groupEntity._type_ = EntityType.DAGroupEntity;
                        // Flags are created only for delete or include; an exclude request leaves
                        // the agent group entries without flags.
                        if (delete || include)
                        {
                            groupEntity.flags = new EntityFlags();
                            groupEntity.flags.deleted = delete;
                            groupEntity.flags.include = include;
                        }
                        appGroup.appGroups.Add(groupEntity);
                    }
                }
            }

            if (parameters["AgentTypeId"] != null)
            {
                appType = parameters["AgentTypeId"];
                // Handled the same way as AgentGroupId, but the entries go to appGroup.appTypes.
                appTypeList = appType.Split(',');
                if (appTypeList.Length == 1)
                {
                    isSuccess = int.TryParse(appType, out iAppType);
                    if (!isSuccess)
                    {
                        return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect agent id input paramenter.", ref errString);
                    }
                    appTypeList[0] = appType;
                }

                if (appGroup == null) appGroup = new AppGroupSelection();

                for (int i = 0; i < appTypeList.Length; i++)
                {
                    int atype = 0;
                    if (int.TryParse(appTypeList[i], out atype))
                    {
                        AgentTypeEntity groupEntity = new AgentTypeEntity();

                        if (appGroup.appTypes == null)
                            appGroup.appTypes = new List<AgentTypeEntity>();

                        groupEntity.appTypeId = atype;
                        groupEntity._type_ = EntityType.AppEntity;
                        if (delete || include)
                        {
                            groupEntity.flags = new EntityFlags();
                            groupEntity.flags.deleted = delete;
                            groupEntity.flags.include = include;
                        }
                        appGroup.appTypes.Add(groupEntity);
                    }
                }
            }


            // Entity keys start here. error counts how many of these keys carry a list, and more
            // than one list is rejected after all keys are read.
            if (parameters["ClientGroupId"] != null)
            {
                hasEntityInfo = true;
                // entityType is set before the list check, so a ClientGroupId list also leaves
                // entityType as ClientGroup. The keys below set their type only when they hold a
                // single value.
                entityType = EntityType.ClientGroup;
                clientGroupId = parameters["ClientGroupId"];
                clientGroupIdList = clientGroupId.Split(',');

                if (clientGroupIdList.Length > 1)
                {
                    error++;
                    entityListType = entityType;
                    entityList = clientGroupIdList;
                }
                else
                {
                    isSuccess = int.TryParse(clientGroupId, out iClientGroupId);
                    if (!isSuccess)
                    {
                        return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect client group input paramenter.", ref errString);
                    }
                }
            }

            if (parameters["ClientId"] != null)
            {
                hasEntityInfo = true;
                clientId = parameters["ClientId"];
                clientIdList = clientId.Split(',');
                
                if (clientIdList.Length > 1)
                {
                    error++;
                    entityListType = EntityType.ClientEntity;
                    entityList = clientIdList;
                }
                else
                {
                    isSuccess = int.TryParse(clientId, out iClientId);
                    if (!isSuccess)
                    {
                        return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect client input paramenter.", ref errString);
                    }
                    // A single child id above 0 is refused once a parent key has supplied a list.
                    // For example, "ClientGroupId=1,2&ClientId=5" fails here, while "ClientId=0"
                    // after a list passes and adds no field.
                    if (iClientId > 0 && entityListType != EntityType.me)
                    {
                        return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect client input paramenter. Cannot have list parent entity with child entity", ref errString);
                    }
                    entityType = EntityType.ClientEntity;
                }
            }

            if (parameters["AppTypeId"] != null)
            {
                hasEntityInfo = true;
                appTypeId = parameters["AppTypeId"];
                appTypeIdList = appTypeId.Split(',');

                // AppTypeId follows the same list, single and parent-list rules as ClientId.
                if (appTypeIdList.Length > 1)
                {
                    error++;
                    entityListType = EntityType.AppEntity;
                    entityList = appTypeIdList;
                }
                else
                {
                    isSuccess = int.TryParse(appTypeId, out iAppTypeId);
                    if (!isSuccess)
                    {
                        return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect apptype input paramenter.", ref errString);
                    }
                    if (iAppTypeId > 0 && entityListType != EntityType.me)
                    {
                        return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect apptype input paramenter. Cannot have list parent entity with child entity", ref errString);
                    }
                    entityType = EntityType.AppEntity;
                }
            }

            

            if (parameters["InstanceId"] != null)
            {
                hasEntityInfo = true;
                instanceId = parameters["InstanceId"];
                instanceIdList = instanceId.Split(',');

                // InstanceId follows the same list, single and parent-list rules as ClientId.
                if (instanceIdList.Length > 1)
                {
                    error++;
                    entityListType = EntityType.InstanceEntity;
                    entityList = instanceIdList;
                }
                else
                {
                    isSuccess = int.TryParse(instanceId, out iInstanceId);
                    if (!isSuccess)
                    {
                        return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect instance input paramenter.", ref errString);
                    }
                    if (iInstanceId > 0 && entityListType != EntityType.me)
                    {
                        return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect instance input paramenter. Cannot have list parent entity with child entity", ref errString);
                    }
                    entityType = EntityType.InstanceEntity;
                }
            }

            if (parameters["BackupSetId"] != null)
            {
                hasEntityInfo = true;
                backupsetId = parameters["BackupSetId"];
                backupsetIdList = backupsetId.Split(',');
                
                // BackupSetId follows the same list, single and parent-list rules as ClientId.
                if (backupsetIdList.Length > 1)
                {
                    error++;
                    entityListType = EntityType.BackupSetEntity;
                    entityList = backupsetIdList;
                }
                else
                {
                    isSuccess = int.TryParse(backupsetId, out iBackupsetId);
                    if (!isSuccess)
                    {
                        return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect backupset input paramenter.", ref errString);
                    }
                    if (iBackupsetId > 0 && entityListType != EntityType.me)
                    {
                        return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect backupset input paramenter. Cannot have list parent entity with child entity", ref errString);
                    }
                    entityType = EntityType.BackupSetEntity;
                }
            }

            if (parameters["SubclientId"] != null)
            {
                hasEntityInfo = true;
                subclientId = parameters["SubclientId"];
                subclientIdList = subclientId.Split(',');

                // SubclientId is the last key read, so a single subclient id fails whenever any
                // earlier key was a list.
                if (subclientIdList.Length > 1)
                {
                    error++;
                    entityListType = EntityType.SubclientEntity;
                    entityList = subclientIdList;
                }
                else
                {
                    isSuccess = int.TryParse(subclientId, out iSubclientId);
                    if (!isSuccess)
                    {
                        return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect sbuclient input paramenter.", ref errString);
                    }
                    if (iSubclientId > 0 && entityListType != EntityType.me)
                    {
                        return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect subclient input paramenter. Cannot have list parent entity with child entity", ref errString);
                    }
                    entityType = EntityType.SubclientEntity;
                }
            }


            // Logs the raw text of every key before validation, so rejected input also appears in
            // the log.
            Logger.Write(Severity.info, "Inputs: clientGroupId [" + clientGroupId + "] clientId [" + clientId + "]" + 
                                            " appTypeId [" + appTypeId + "] instanceId [" + instanceId + "]" +
                                            " backupsetId [" + backupsetId + "] subclientId [" + subclientId + "]" +
                                            " sAppGroup [" + appGroupId + "] sAppType [" + appType + "]"   ,
                "GetAssociationAndAgentsForTask", 516);
            Logger.Write(Severity.info, String.Format("Action: delete [{0}] exclude[{1}] include[{2}]", delete, exclude, include),
                "GetAssociationAndAgentsForTask", 517);


            // Fails when none of the eight keys is present. When only agent keys are present,
            // hasEntityInfo stays false and associations are not built.
            if (clientGroupIdList == null && clientIdList == null && appTypeIdList == null && instanceIdList == null && backupsetIdList == null && subclientIdList == null && appTypeList == null && appGroupList == null)
            {
                return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect input paramenter. Missing entity information", ref errString);
            }
            
            // AppTypeId needs ClientId, BackupSetId or SubclientId alongside it; ClientGroupId or
            // InstanceId alone does not satisfy this check.
            if (appTypeIdList != null && clientIdList == null && backupsetIdList == null && subclientIdList == null)
            {
                return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect input paramenter. Input cannot consists of only appTypes", ref errString);
            }

            // InstanceId has the same requirement as AppTypeId: ClientId, BackupSetId or
            // SubclientId must be present too.
            if (instanceIdList != null && clientIdList == null && backupsetIdList == null && subclientIdList == null)
            {
                return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect input paramenter. Input cannot consists of only instances", ref errString);
            }

            // error is the count of list-valued keys, so "ClientId=1,2&BackupSetId=3,4" gives 2
            // and is rejected.
            if (error > 1)
            {
                return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect input paramenter. Cannot have more than one list as input", ref errString);
            }

            // The do-while builds at least one association, which is the only one when no key is a
            // list. For example, "ClientId=2&BackupSetId=4,5" gives two associations, both with
            // clientId 2 and with backupsetId 4 and 5, and each has type BackupSetEntity.
            if (hasEntityInfo)
            {
                int i = 0;
                // Replaces whatever list the caller passed in.
                associations = new List<GenericEntity>();
                do
                {
                    int childId = 0;
                    GenericEntity childEntity = new GenericEntity();

                    childEntity._type_ = entityType;

                    // List items are parsed only here. An empty or non-numeric item, as in "4,,5",
                    // ends the whole call with the input error, and associations already added
                    // stay in the list.
                    if ((entityList!=null) && (entityList[i] != null) && !int.TryParse(entityList[i], out childId))
                    {
                        Logger.Write(Severity.error, "Invalid entity list value [" + entityList[i] + "]", "GetAssociationAndAgentsForTask", 546);
                        retCode = EvWebClientIncorrectInputParameters;
                        _event.evPrintf((uint)retCode, ref errString, MaxErrorStringLength, localeId);
                        return retCode;
                    }

                    // At each level a single id takes priority; otherwise, if this level is the
                    // list key, the current list value is used and the entity's type becomes the
                    // list type.
                    if (iClientGroupId > 0)
                    {
                        childEntity.clientGroupId = iClientGroupId;
                    }
                    else if (entityListType == EntityType.ClientGroup)
                    {
                        childEntity.clientGroupId = childId;
                        childEntity._type_ = entityListType;
                    }

                    if (iClientId > 0)
                    {
                        childEntity.clientId = iClientId;
                    }
                    else if (entityListType == EntityType.ClientEntity)
                    {
                        childEntity.clientId = childId;
                        childEntity._type_ = entityListType;
                    }

                    if (iAppTypeId > 0)
                    {
                        childEntity.applicationId = iAppTypeId;
                    }
                    else if (entityListType == EntityType.AppEntity)
                    {
                        childEntity.applicationId = childId;
                        childEntity._type_ = entityListType;
                    }


                    if (iInstanceId > 0)
                    {
                        childEntity.instanceId = iInstanceId;
                    }
                    else if (entityListType == EntityType.InstanceEntity)
                    {
                        childEntity.instanceId = childId;
                        childEntity._type_ = entityListType;
                    }

                    if (iBackupsetId > 0)
                    {
                        childEntity.backupsetId = iBackupsetId;
                    }
                    else if (entityListType == EntityType.BackupSetEntity)
                    {
                        childEntity.backupsetId = childId;
                        childEntity._type_ = entityListType;
                    }

                    if (iSubclientId > 0)
                    {
                        childEntity.subclientId = iSubclientId;
                    }
                    else if (entityListType == EntityType.SubclientEntity)
                    {
                        childEntity.subclientId = childId;
                        childEntity._type_ = entityListType;
                    }

                    // Every association gets a flags object, but only the switches that are true
                    // are set on it.
                    childEntity.flags = new EntityFlags();

                    if (delete == true)
                    {
                        childEntity.flags.deleted = delete;
                    }

                    if (exclude == true)
                    {
                        childEntity.flags.exclude = exclude;
                    }

                    if (include == true)
                    {
                        childEntity.flags.include = include;
                    }
                    associations.Add(childEntity);

                    // Without a list there is exactly one association, so the loop stops after the
                    // first pass.
                    if (entityList == null)
                        break;

                } while (++i < entityList.Length);
            }

            // retCode is 0 here unless the list-parse path above returned early.
            return (retCode);
        }

        /// <summary>
        /// Converts the form strings into a Pattern, field by field. A null field, or null data, is
        /// skipped. A field that is present must parse as an int, and the first failure returns the
        /// event code with a partly filled pattern. The only default applied is
        /// freq_recurrence_factor = 1.
        /// </summary>
        public int GetPatternForTask( PatternData data, ref Pattern pattern, ref string errString, int localeId )
        {
            int error = 0;
            int value = 0;
            EVEventCppSharp _event = new EVEventCppSharp();

            // The pattern is created before any check, so callers get a non-null object even on
            // failure.
            pattern = new Pattern();
            if (data?.freq_type != null)
            {
                if (!int.TryParse(data.freq_type, out value))
                {
                    return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect freq_type input paramenter.", ref errString);
                }
                // Any integer is cast to FreqType without a range check.
                pattern.freq_type = (FreqType)value;
            }

            if (data?.freq_interval != null)
            {
                if (!int.TryParse(data.freq_interval, out value))
                {
                    return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect freq_interval input paramenter.", ref errString);
                }
                // Negative text is accepted by int.TryParse before the uint cast; for example,
                // "-1" becomes 4294967295 unless the build enables overflow checking. The other
                // uint fields below behave the same way.
                pattern.freq_interval = (uint)value;
            }

            if (data?.active_start_date != null)
            {
                if (!int.TryParse(data.active_start_date, out value))
                {
                    return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect active_start_date input paramenter.", ref errString);
                }
                pattern.active_start_date = (uint)value;
            }

            if (data?.active_start_time != null)
            {
                if (!int.TryParse(data.active_start_time, out value))
                {
                    return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect active_start_time input paramenter.", ref errString);
                }
                // The start and end times stay signed int, unlike the date and interval fields.
                pattern.active_start_time = value;
            }

            if (data?.freq_recurrence_factor != null)
            {
                if (!int.TryParse(data.freq_recurrence_factor, out value))
                {
                    return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect freq_recurrence_factor input paramenter.", ref errString);
                }
                pattern.freq_recurrence_factor = (uint)value;
            }
            else
            {
                // A missing recurrence factor becomes 1, so a request without it never sends 0.
                pattern.freq_recurrence_factor = 1;
            }

            if (data?.freq_subday_interval != null)
            {
                if (!int.TryParse(data.freq_subday_interval, out value))
                {
                    return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect freq_subday_interval input paramenter.", ref errString);
                }
                pattern.freq_subday_interval = (uint)value;
            }

            if (data?.active_end_date != null)
            {
                if (!int.TryParse(data.active_end_date, out value))
                {
                    return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect active_end_date input paramenter.", ref errString);
                }
                pattern.active_end_date = (uint)value;
            }

            if (data?.active_end_time != null)
            {
                if (!int.TryParse(data.active_end_time, out value))
                {
                    return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect active_end_time input paramenter.", ref errString);
                }
                pattern.active_end_time = value;
            }

            if (data?.active_end_occurence != null)
            {
                if (!int.TryParse(data.active_end_occurence, out value))
                {
                    return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect active_end_occurence input paramenter.", ref errString);
                }
                pattern.active_end_occurence = (uint)value;
            }

            if (data?.freq_restart_interval != null)
            {
                if (!int.TryParse(data.freq_restart_interval, out value))
                {
                    return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect freq_restart_interval input paramenter.", ref errString);
                }
                pattern.freq_restart_interval = (uint)value;
            }
            if (data?.timezoneId != null)
            {
                if(!int.TryParse(data.timezoneId, out value))
                {
                    return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect time zone id input paramenter.", ref errString);
                }
                // The time zone and calendar objects are created only when their ids are given,
                // and otherwise stay as the new Pattern left them.
                pattern.timeZone = new CVTimeZone();
                pattern.timeZone.TimeZoneID = (uint)value;
            }
            if (data?.calendarId != null)
            {
                if (!int.TryParse(data.calendarId, out value))
                {
                    return ReturnGenericError(_event, EvWebClientIncorrectInputParameters, localeId, "Incorrect calendar id input paramenter.", ref errString);
                }
                pattern.calendar = new CalendarEntity();
                pattern.calendar.calendarId = value;
            }


            return error;
        }

        /// <summary>
        /// The English errorMsg is only written to the log. The caller receives errString, which
        /// evPrintf fills from errorCode in the given locale up to MaxErrorStringLength, together
        /// with errorCode as the return value.
        /// </summary>
        protected int ReturnGenericError(EVEventCppSharp _event, int errorCode, int localeId, string errorMsg, ref string errString)
        {
         
            Logger.Write(Severity.error, errorMsg, "ReturnGenericError", 742);
            _event.evPrintf((uint)errorCode, ref errString, MaxErrorStringLength, localeId);

            return (errorCode);
        }
    }

    /// <summary>
    /// Form-bound schedule fields for ModifySubTask, all kept as text; null means the field was not
    /// posted, and GetPatternForTask converts and checks each one.
    /// </summary>
    public class PatternData
    {
        public string freq_type { get; set; }
        public string freq_interval { get; set; }
        public string active_start_date { get; set; }
        public string active_start_time { get; set; }
        public string freq_recurrence_factor { get; set; }
        public string freq_subday_interval { get; set; }
        public string active_end_date { get; set; }
        public string active_end_time { get; set; }
        public string active_end_occurence { get; set; }
        public string freq_restart_interval { get; set; }
        public string timezoneId { get; set; }
        public string calendarId { get; set; }
    }
}
