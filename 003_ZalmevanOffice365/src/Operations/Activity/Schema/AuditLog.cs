/*
 * Models Microsoft Graph audit log queries and the records they return, and builds lookup tables
 * from enums. AuditLogQuery carries the filters for a query and interprets the returned status
 * string. Static constructors fill the record-class table and the workload name/id tables once, on
 * first use of each class. GetAuditLogWorkLoad maps workload enum values to display labels and
 * back.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Microsoft.Graph.Security.AuditLog.Queries.Item.Records;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class AuditLogQuery
    {
        [JsonProperty("@odata.type")]
        public string OdataType { get; set; } = "#microsoft.graph.security.auditLogQuery";
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string FilterStartDateTime { get; set; }
        public string FilterEndDateTime { get; set; }
        public List<string> RecordTypeFilters { get; set; }
        public string KeywordFilter { get; set; }
        public string ServiceFilter { get; set; }
        public List<string> OperationFilters { get; set; }
        public List<string> UserPrincipalNameFilters { get; set; }
        public List<string> IpAddressFilters { get; set; }
        public List<string> ObjectIdFilters { get; set; }
        public List<string> AdministrativeUnitIdFilters { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// A null or empty Status yields Failed, so WaitForComplete is then false. Any other value
        /// goes to EnumUtil.EnumParser, with UnknownFutureValue passed as the fallback.
        /// </summary>
        public AuditLogQueryStatus QueryStatus { get { return !Status.IsNullOrEmpty() ? EnumUtil.EnumParser(Status, AuditLogQueryStatus.UnknownFutureValue, true) : AuditLogQueryStatus.Failed; } }
        /// <summary>
        /// Only NotStarted and Running mean the query is still in progress; any other status ends
        /// the wait.
        /// </summary>
        public bool WaitForComplete { get { return QueryStatus == AuditLogQueryStatus.NotStarted || QueryStatus == AuditLogQueryStatus.Running; } }
        public AuditLogQuery() { }
        /// <summary>
        /// Sets a single record-type filter; the other filters stay null.
        /// </summary>
        public AuditLogQuery(string startDateTime, string endDateTime, string recordType)
        {
            DisplayName = AuditLogQuery.GetQueryName(startDateTime, endDateTime, recordType);
            FilterStartDateTime = startDateTime;
            FilterEndDateTime = endDateTime;
            RecordTypeFilters = new List<string> { recordType };
        }

        public static string GetQueryName(string startDateTime, string endDateTime, string recordType)
        {
            // Joins the parts with spaces: company "C", recordType "T", start "S" and end "E" give
            // "C T S E".
            return $"{InstallationConfig.companyName} {recordType} {startDateTime} {endDateTime}";
        }

    }

    /* Base for collecting Audit log records from GraphAPI auditLogQueries */
    public class AuditLogRecord
    {
        public string OdataType { get; set; } = "#microsoft.graph.security.auditLogRecord";
        public string Id { get; set; }
        public DateTimeOffset CreatedDateTime { get; set; }
        public DateTime CreationDate { get; set; }
        public string AuditLogRecordType { get; set; }
        public string Operation { get; set; }
        public string OrganizationId { get; set; }
        public string UserType { get; set; }
        public string UserId { get; set; }
        public string Service { get; set; }
        public string ObjectId { get; set; }
        public string UserPrincipalName { get; set; }
        public string ClientIp { get; set; }
        public List<string> AdministrativeUnits { get; set; }
        public object AuditData { get; set; }
        public int ResultCount { get; set; }
        public int ResultIndex { get; set; }
    }

    /* Base for collecting AuditLogRecord type details */
    public static class AuditLogRecordClasses
    {
        public static Dictionary<AuditLogRecordType, AuditLogRecordClassInfo> Items = new Dictionary<AuditLogRecordType, AuditLogRecordClassInfo>();
        /// <summary>
        /// For each AuditLogRecordType name, looks up a class with the same name in this assembly
        /// and namespace. Assembly.GetType(string) returns null when no such class exists, so
        /// classType is also null for names without a class; the catch only handles exceptions
        /// thrown by the lookup itself.
        /// </summary>
        static AuditLogRecordClasses()
        {
            var assembly = typeof(AuditLogRecordClasses).Assembly;
            var classNamespace = typeof(AuditLogRecordClasses).Namespace;
            foreach(var enumName in Enum.GetNames(typeof(AuditLogRecordType)))
            {
                var item = new AuditLogRecordClassInfo();
                item.enumType = (AuditLogRecordType)Enum.Parse(typeof(AuditLogRecordType), enumName);
                item.enumId = (int) item.enumType;
                item.enumName = enumName;
                try
                {
                    item.classType = assembly.GetType(classNamespace + "." + item.enumName);
                }
                catch(Exception)
                {
                    Log.Error("Unable to load type info for '" + item.enumName + "'");
                    item.classType = null;
                }
                // If two enum names share a value, the later name overwrites the earlier entry.
                Items[item.enumType] = item;
            }
        }
        public class AuditLogRecordClassInfo
        {
            public AuditLogRecordType enumType;
            public int enumId;
            public string enumName;
            public Type classType;
        }
    }

    /* Audit Log Workload types, maps store enum for normalized group by */
    public static class AuditLogWorkloadTypeExtension
    {
        private static Dictionary<string, int> IdByName = new Dictionary<string, int>();
        public static Dictionary<int, string> NameById = new Dictionary<int, string>();
        static AuditLogWorkloadTypeExtension()
        {
            // Every name gets its own IdByName entry, but when names share a value, the last one
            // wins in NameById.
            foreach (var note in Enum.GetNames(typeof(AuditLogWorkloadType)))
            {
                var enumType = (AuditLogWorkloadType)Enum.Parse(typeof(AuditLogWorkloadType), note);
                IdByName[note] = (int)enumType;
                NameById[(int)enumType] = note;
            }
        }
        /// <summary>
        /// The lookup is case-sensitive. An unknown name throws KeyNotFoundException and a null
        /// name throws ArgumentNullException; both are caught, logged and turned into 0.
        /// </summary>
        public static int GetId(this string name)
        {
            try
            {
                return IdByName[name];
            }
            catch (System.Exception)
            {
                Log.Error("Unknown Workload: " + name);
                return 0;
            }
        }
    }

    public class GetAuditLogWorkLoad
    {
        private static readonly Dictionary<AuditLogWorkloadType, string> auditModules = new Dictionary<AuditLogWorkloadType, string>
        {
            { AuditLogWorkloadType.AzureActiveDirectory,"Entra"},
            { AuditLogWorkloadType.Exchange, "Exchange Online" },
            { AuditLogWorkloadType.SharePoint, "SharePoint & OneDrive" },
            { AuditLogWorkloadType.MicrosoftTeams, "Teams" },
            { AuditLogWorkloadType.MicrosoftStream,"Stream"},
            { AuditLogWorkloadType.PowerBI, "PowerBI" },
            { AuditLogWorkloadType.SecurityComplianceCenter, "Security & Compliance" },
            {AuditLogWorkloadType.OneDrive, "OneDrive" }
        };

        /// <summary>
        /// Workloads missing from auditModules fall back to the enum member name.
        /// </summary>
        public static string GetAuditWorkLoadNameByEnum(AuditLogWorkloadType auditModule)
        {
            try
            {
                return auditModules.TryGetValue(auditModule, out string currentValue)
                     ? currentValue
                     : auditModule.ToString();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return auditModule.ToString();
            }
        }

        /// <summary>
        /// Scans the labels linearly with a case-insensitive ordinal match, so "teams" gives
        /// MicrosoftTeams. A fallback name from GetAuditWorkLoadNameByEnum matches no label and
        /// gives Unknown, so only mapped workloads survive a round trip through both methods.
        /// </summary>
        public static AuditLogWorkloadType GetAuditWorkLoadTypeByName(string auditModuleString)
        {
            foreach (var (key, value) in auditModules)
            {
                if (value.Equals(auditModuleString, StringComparison.OrdinalIgnoreCase))
                {
                    return key;
                }
            }
            return AuditLogWorkloadType.Unknown;
        }
    }
}
