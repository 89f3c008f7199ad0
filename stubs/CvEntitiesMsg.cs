// Stand-in for CvEntitiesMsg, the product's library of entity messages shared by its services,
// which can't be had: plain classes with the members that the web server and the CommServe stand-in use.
using System.Collections.Generic;

namespace CvEntitiesMsg
{
    public enum EntityType { me, Client, ClientGroup, ClientEntity, AppEntity, InstanceEntity, BackupSetEntity, SubclientEntity, DAGroupEntity }

    public enum SortDir { Asc }

    public class EntityFlags
    {
        public bool deleted { get; set; }
        public bool exclude { get; set; }
        public bool include { get; set; }
    }

    public class GenericEntity
    {
        public int clientGroupId { get; set; }
        public int clientId { get; set; }
        public int applicationId { get; set; }
        public int instanceId { get; set; }
        public int backupsetId { get; set; }
        public int subclientId { get; set; }
        public EntityType _type_ { get; set; }
        public EntityFlags flags { get; set; }
    }

    public class ClientEntity
    {
        public int clientId { get; set; }
        public EntityType _type_ { get; set; }
    }

    public class IDAEntity
    {
        public int applicationId { get; set; }
    }

    public class IDAGroupEntity
    {
        public int appGroupId { get; set; }
        public EntityType _type_ { get; set; }
        public EntityFlags flags { get; set; }
    }

    public class AgentTypeEntity
    {
        public int appTypeId { get; set; }
        public EntityType _type_ { get; set; }
        public EntityFlags flags { get; set; }
    }

    public class TaskEntity
    {
        public int taskId { get; set; }
    }

    public class CalendarEntity
    {
        public int calendarId { get; set; }
    }

    public class CVTimeZone
    {
        public string TimeZoneName { get; set; }
        public uint TimeZoneID { get; set; }
    }

    // Unix seconds; 0 leaves that end of the range open.
    public class CVTimeRange
    {
        public long fromTime { get; set; }
        public long toTime { get; set; }
    }

    public class PagingConfig
    {
        public string sortField { get; set; }
        public SortDir sortDirection { get; set; }
        public int offset { get; set; }
        public int limit { get; set; }
    }

    public class UserInfo
    {
        public string userGuid { get; set; }
        public int userId { get; set; }
    }

    public class GenericResp
    {
        public int errorCode { get; set; }
        public string errorMessage { get; set; }
    }
}
