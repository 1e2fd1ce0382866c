/*
 * Defines the persisted audit-event entity, a post-ingest transform that fills its derived fields,
 * and static helpers that repair user GUIDs, remap operation ids and read time bounds. Transform
 * runs per record before storage: it parses the AppAccessContext, normalises ResultStatus to a
 * numeric id, resolves the user GUID and type through UserIdCache, and adds country data from the
 * client IP. The data-access helpers work on the table named by AuditRecordMap. They use raw SQL
 * for updates and HQL for the time queries. AuditRecordMap maps the columns under a composite
 * (TenantId, Id) key and builds indexes once, through a batch tracker.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Utils.nHibernate.Attributes;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Helper;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.SqlCommand;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class AuditRecord
    {
        /// <summary>
        /// Joined with the underscored class name in AuditRecordMap.tableName, so changing it
        /// renames the table every raw SQL statement here targets.
        /// </summary>
        public const string TablePrefix = "O365Audit_";
        /// <summary>
        /// Property names read from the JSON object inside AppAccessContext by
        /// UpdateAppAccessContext.
        /// </summary>
        private const string AppAccessContextSessionIdKey = "AADSessionId";
        private const string AppAccessContextTokenIdKey = "UniqueTokenId";
        /// <summary>
        /// Given to records whose UserId is exactly "SecurityComplianceAlerts", instead of a cache
        /// lookup.
        /// </summary>
        private Guid AlertsGuid = Guid.Parse("7228f07f-efee-4159-9393-000000000001");
        #region Constants
        /// <summary>
        /// GetUserGuid returns these ids for the literal "anonymous" user and for ids starting with
        /// "urn:spo:anon", so those rows get a non-empty GUID without a cache entry.
        /// </summary>
        private static Guid WellKnownIdAnonymousUser = new Guid("ad036500-0000-0000-0000-000000000002");
        private static Guid WellKnownIdExternalUser = new Guid("ad036500-0000-0000-0000-000000000001");
        private static Guid WellKnownIdNonUser = new Guid("ad036500-0000-0000-0000-000000000000");
        #endregion
        #region Properties

        // Primary key
        public virtual int TenantId { get; set; }
        public virtual Guid Id { get; set; }
        public virtual Guid UserGuid { get; set; }
        /// <summary>
        /// The numeric ids below are written by code outside this class; Transform only derives
        /// ResultStatusId, UserGuid and UserType.
        /// </summary>
        public virtual int RecordType { get; set; }
        public virtual int WorkloadId { get; set; }
        public virtual int CategoryId { get; set; }
        public virtual int OperationId { get; set; }
        public virtual DateTime CreationTime { get; set; }
        /// <summary>
        /// Set in Transform from CreationTime.ToLocalTime(); if CreationTime has Kind Unspecified,
        /// .NET treats it as UTC for that conversion.
        /// </summary>
        public virtual DateTime LocalTime { get; set; }
        /// <summary>
        /// The attribute comes from the persistence utilities and is applied only to the time
        /// Transform stamps with DateTime.Now.
        /// </summary>
        [DateTimeWithMs]
        public virtual DateTime InsertTime { get; set; }
        public virtual string Operation { get; set; }
        public virtual Guid OrganizationId { get; set; }
        public virtual int UserType { get; set; }
        public virtual string UserKey { get; set; }
        public virtual string Workload { get; set; }
        public virtual string ResultStatus { get; set; }
        /// <summary>
        /// 1 for success or a null status, 0 for failure, -2 for any text Transform cannot
        /// classify.
        /// </summary>
        public virtual int ResultStatusId { get; set; }
        public virtual string ObjectId { get; set; }
        public virtual string UserId { get; set; }
        public virtual string ClientIp { get; set; }
        public virtual string Details { get; set; }
        public virtual int Version { get; set; }
        /// <summary>
        /// OperationInfo and the split fields through splitData have no column in AuditRecordMap,
        /// so they exist only in memory.
        /// </summary>
        public virtual string OperationInfo { get; set; }
        public virtual bool IsTruncated { get; set; }
        public virtual bool isInserted { get; set; }
        public virtual Guid? splitId { get; set; }
        public virtual int totalSplitRecord { get; set; }
        public virtual int seqNumber { get; set; }
        public virtual string Country { get; set; }
        public virtual string Continent { get; set; }
        public virtual Dictionary<int, string> splitData { get; set; }

        public virtual bool IsSystemEvent { get; set; }

        /// <summary>
        /// Holds whatever the deserializer produced: a JObject, a JArray, or something else, which
        /// UpdateAppAccessContext ignores.
        /// </summary>
        public virtual object AppAccessContext { get; set; }
        public virtual string AadSessionId { get; set; }
        public virtual string UniqueTokenId { get; set; }
        #endregion
        #region Transforms
        /// <summary>
        /// Identity matches the composite key in AuditRecordMap, as NHibernate needs for composite
        /// ids. A null argument compares unequal, because the lifted int comparison gives false and
        /// &amp;&amp; stops there.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = (AuditRecord)obj;
            return other?.TenantId == this.TenantId && other.Id == this.Id;
        }

        public override int GetHashCode()
        {
            // For tenant 5 this hashes the string "5|<guid>", so records equal under Equals share
            // a hash.
            var identity = new List<object> { TenantId, Id };
            return string.Join("|", identity).GetHashCode();
        }

        public virtual void Transform()
        {
            // A throw at any step is logged, and the remaining steps are skipped, so fields set
            // before the failure keep their new values.
            try
            {
                // Runs first so AadSessionId and UniqueTokenId are filled before
                // AuditOperationInfo.Transform sees the record.
                UpdateAppAccessContext();
                AuditOperationInfo.Transform(this);
                LocalTime = CreationTime.ToLocalTime();
                InsertTime = DateTime.Now;

                // Exact words are checked before prefixes. "Succeeded" gives 1 and "Failure" gives
                // 0 through the "fail" prefix. "PartiallySucceeded" matches no rule and gives -2,
                // because the prefix tests look only at the start.
                if (ResultStatus == null)
                    ResultStatusId = 1;//Null is considered as success
                else
                {
                    var lowerrStatus = ResultStatus.ToLower();
                    if (lowerrStatus.EqualsAnyOf("true", "success", "succeeded"))
                        ResultStatusId = 1;
                    else if (lowerrStatus.EqualsAnyOf("false", "fail", "failed", "error"))
                        ResultStatusId = 0;
                    else if (lowerrStatus.StartsWith("succ"))
                        ResultStatusId = 1;
                    else if (lowerrStatus.StartsWith("fail"))
                        ResultStatusId = 0;
                    else
                        ResultStatusId = -2;
                }
                // A zero GUID from GetUserGuid means the user could not be resolved;
                // UpdateUserGuid(int) later selects such rows and tries again.
                if (UserId == "SecurityComplianceAlerts")
                    UserGuid = AlertsGuid;
                else
                    UserGuid = GetUserGuid(TenantId, UserId);
                if (!string.IsNullOrEmpty(ClientIp))
                {
                    // Fields stay unchanged when the lookup returns null; otherwise the map must
                    // hold both "country" and "continent" keys.
                    var ctryMap = IPUtil.IpToCountryConversion(ClientIp);
                    if (ctryMap != null)
                    {
                        Country = ctryMap["country"];
                        Continent = ctryMap["continent"];
                    }
                }
                if (UserId.Contains("NT AUTHORITY\\SYSTEM"))
                {
                    IsSystemEvent = true;
                }
                // Zero means no type came with the record, so one is derived from the admin and
                // guest caches.
                if (UserType == 0)
                {
                    UserType = GetUserType(TenantId, UserId);
                }
                // Lower-casing happens last, after the lookups, which lower-case the id themselves
                // in GetUserType.
                if (UserId.IsValidEmail())
                {
                    UserId = UserId.ToLower();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private void UpdateAppAccessContext()
        {
            try
            {
                // Takes the object directly, or the first array element when that element is an
                // object; any other shape leaves both ids as they were.
                var aacObj = AppAccessContext as JObject ?? (AppAccessContext as JArray)?.FirstOrDefault() as JObject;
                if (aacObj != null)
                {
                    AadSessionId = aacObj.Value<string>(AppAccessContextSessionIdKey);
                    UniqueTokenId = aacObj.Value<string>(AppAccessContextTokenIdKey);
                }

                // Also reached when the context held no session key, so subclasses can supply the
                // id from another source.
                if (AadSessionId.IsNullOrEmpty())
                    AadSessionId = ResolveSessionIdFallback();
            }
            catch (Exception ex)
            {
                // Failures are logged with the record Id and not rethrown, so Transform continues
                // with the result status and user steps.
                Log.Exception(ex, $"Exception occurred while parsing AppAccessContext for the audit record : {Id}");
            }
        }

        /// <summary>
        /// The base class has no other source and returns null, leaving AadSessionId empty.
        /// </summary>
        protected virtual string ResolveSessionIdFallback() => null;

        /// <summary>
        /// Reads a list of {Name, Value} objects: the input is serialised to JSON, parsed as an
        /// array, and the Value of the first element whose Name matches ignoring case is returned.
        /// For [{"Name":"Browser","Value":"x"}] and "browser" the result is "x". Null input, no
        /// match, non-object elements, JSON that is not an array and any exception all give null.
        /// </summary>
        protected static string GetNameValuePairValue(object nameValuePairs, string name)
        {
            try
            {
                if (nameValuePairs == null)
                    return null;

                var nvpArray = JsonConvert.DeserializeObject<JArray>(nameValuePairs.ToJsonString());
                if (nvpArray == null)
                    return null;

                var matched = nvpArray.OfType<JObject>()
                        .FirstOrDefault(nvp => string.Equals(nvp.Value<string>("Name"), name, StringComparison.OrdinalIgnoreCase));

                return matched?.Value<string>("Value");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Exception occurred while reading '{name}' from a name/value pair collection");
                return null;
            }
        }

        /// <summary>
        /// Admin and guest together beat either alone; guest status comes from the cache or from
        /// "#ext#" or "tenantanon#" in the lower-cased id. A null upn throws at ToLower.
        /// </summary>
        public static int GetUserType(int tenantId, string upn)
        {
            if (UserIdCache.IsAdminUser(tenantId, upn.ToLower()) && UserIdCache.IsGuestUser(tenantId, upn.ToLower()))
            {
                return (int)O365UserType.AdminGuestUser;
            }
            else if (UserIdCache.IsAdminUser(tenantId, upn.ToLower()))
            {
                return (int)O365UserType.AdminUser;
            }
            else
            if (UserIdCache.IsGuestUser(tenantId, upn.ToLower()) || upn.ToLower().Contains("#ext#") || upn.ToLower().Contains("tenantanon#"))
            {
                return (int)O365UserType.GuestUser;
            }

            return (int)O365UserType.StandardUser;
        }
        #endregion
        
        /// <summary>
        /// With fromExtendedProperties set, the argument is name/value pair data and not a user
        /// agent. It is turned into a dictionary, and only a "User Agent" entry containing
        /// "Mozilla" is passed on to ParseUtil.UserAgentParser. Any other case, or an exception,
        /// returns null.
        /// </summary>
        public static Dictionary<string, string> HandleExtendedPropertiesAndUserAgent(string UserAgent, bool fromExtendedProperties = false)
        {
            try
            {
                if (fromExtendedProperties)
                {
                    var parseExtendedProperties = JsonConvert.DeserializeObject<Dictionary<string, string>>(AuditValueTransformer.NameValuePairTransformer_Audit(UserAgent));
                    UserAgent = parseExtendedProperties != null && parseExtendedProperties.ContainsKey("User Agent") && parseExtendedProperties["User Agent"].Contains("Mozilla") ? parseExtendedProperties["User Agent"] : null;
                }
                if (UserAgent != null)
                    return ParseUtil.UserAgentParser(UserAgent);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }
        #region Data access
        /// <summary>
        /// Rewrites every row with the temporary operation id, in all tenants, to the new operation
        /// and category ids. Returns the affected row count, or -1 after a logged exception.
        /// </summary>
        public static int UpdateTempOperationId(int tempOperationId, int newOperationId, int categoryId)
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    var query = $"update {AuditRecordMap.tableName} set {"OperationId".CamelCaseToUnderscroreCase()}={newOperationId},{"CategoryId".CamelCaseToUnderscroreCase()}={categoryId} where {"OperationId".CamelCaseToUnderscroreCase()}={tempOperationId}";
                    var sql = session.CreateSQLQuery(query);
                    return sql.ExecuteUpdate();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return -1;
        }

        /// <summary>
        /// The bool from each tenant's run is not checked; each run logs its own failures.
        /// </summary>
        public static void UpdateUserGuidForOthers()
        {
            foreach (var tenant in TenantInfo.GetTenantsForSync())
            {
                Log.Info("Updating for " + tenant.TenantFriendlyName + "...");
                UpdateUserGuid(tenant.TenantId);
            }
        }
        /// <summary>
        /// First collects the distinct UserIds of rows with an admin, guest, zero or not-found type
        /// and a null or empty GUID, then closes the session. Each id is resolved again, and for
        /// those that resolve every row of that user in the tenant is updated, whatever its type.
        /// It returns true once the loop ends, even if single updates logged errors.
        /// </summary>
        public static bool UpdateUserGuid(int tenantId)
        {
            try
            {
                List<object> list;
                using (var session = DBService.GetSession())
                {
                    var criteria = session.CreateCriteria<AuditRecord>();
                    criteria.Add(Restrictions.Eq("TenantId", tenantId));
                    criteria.Add(Restrictions.In("UserType", new List<int> { 0, (int)RecordUserType.NotFound, (int)O365UserType.AdminUser, (int)O365UserType.GuestUser, (int)O365UserType.AdminGuestUser }));
                    criteria.Add(Restrictions.Or(
                        Restrictions.IsNull("UserGuid"),
                        Restrictions.Eq("UserGuid", Guid.Empty)));
                    var projection = Projections.ProjectionList();
                    // Grouping on UserId makes the projection return one string per distinct user,
                    // which the loop casts directly.
                    projection.Add(Projections.GroupProperty("UserId"));
                    criteria.SetProjection(projection);

                    list = criteria.List<object>().ToList();
                }

                var totalUpdated = 0;
                var uniqueUsers = 0;
                var updateCount = 0;

                foreach (var objectId in list)
                {
                    var userId = (string)objectId;
                    var userGuid = GetUserGuid(tenantId, userId);
                    // Unresolved users are skipped and left for a later run.
                    if (userGuid != Guid.Empty)
                    {
                        updateCount = UpdateUserGuid(tenantId, userId, userGuid);
                        totalUpdated += updateCount;
                        uniqueUsers++;
                    }
                }

                Log.Info($"Updated records: {totalUpdated} - Total users: {uniqueUsers}");

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        private static Guid GetUserGuid(int tenantId, string objectId)
        {
            // Lookup order: the cache first, then the SharePoint anonymous-link prefix, then the
            // literal "anonymous"; Guid.Empty means none matched.
            var userGuid = UserIdCache.Get(tenantId, objectId);
            if (userGuid != Guid.Empty)
                return userGuid;
            if (objectId.StartsWith("urn:spo:anon"))
                return WellKnownIdExternalUser;
            if (objectId == "anonymous")
                return WellKnownIdAnonymousUser;
            return Guid.Empty;
        }

        private static int UpdateUserGuid(int tenantId, string userId, Guid userGuid)
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    // The GUID and user id are bound as parameters; the tenant id is an int placed
                    // into the text. Returns the affected row count, or -1 after a logged
                    // exception.
                    var qStr = $"update {AuditRecordMap.tableName} set {("UserGuid".CamelCaseToUnderscroreCase())} = :{nameof(UserGuid)} where {"TenantId".CamelCaseToUnderscroreCase()} ={tenantId} and {nameof(UserId).CamelCaseToUnderscroreCase()} = :{nameof(UserId)};";
                    var query = session.CreateSQLQuery(qStr)
                    .SetParameter(nameof(UserGuid), userGuid)
                    .SetParameter(nameof(UserId), userId);
                    return query.ExecuteUpdate();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, " ");
            }
            return -1;
        }
        #endregion
        /// <summary>
        /// The base record is never split; subclasses may override this.
        /// </summary>
        public virtual bool IsSplit()
        {
            return false;
        }

        /// <summary>
        /// Returns the newest CreationTime for the tenant, marked as UTC, or DateTime.MinValue when
        /// the tenant has none or the query throws.
        /// </summary>
        public static DateTime GetLatestCreationTime(int tenantId)
        {
            try
            {
                // HQL uses the entity and property names, not the table and column names used by
                // the raw SQL above. When the tenant has no rows, MAX yields null and the ToString
                // call throws, which leads to the MinValue return.
                var query = $"SELECT MAX({nameof(CreationTime)}) FROM {nameof(AuditRecord)} WHERE {nameof(TenantId)} = '{tenantId}'";
                var creationTime = DBService.GetSession(false).CreateQuery(query).List();
                if (creationTime != null && creationTime.Count > 0)
                {
                    // The value is parsed from its string form, then marked UTC without shifting
                    // the clock time.
                    var latestChangeTime = DateTime.SpecifyKind(DateTime.Parse(creationTime[0].ToString()), DateTimeKind.Utc);
                    return latestChangeTime;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Returns the oldest CreationTime marked as UTC, or DateTime.MinValue on failure. The
        /// latest-time method returns the same sentinel, so a pair whose latest time failed spans
        /// no time.
        /// </summary>
        public static DateTime GetOldestCreationTime(int tenantId)
        {
            try
            {
                // Same shape as the latest-time query, with MIN; the variable name is reused from
                // that method.
                var query = $"SELECT MIN({nameof(CreationTime)}) FROM {nameof(AuditRecord)} WHERE {nameof(TenantId)} = '{tenantId}'";
                var creationTime = DBService.GetSession(false).CreateQuery(query).List();
                if (creationTime != null && creationTime.Count > 0)
                {
                    var latestChangeTime = DateTime.SpecifyKind(DateTime.Parse(creationTime[0].ToString()), DateTimeKind.Utc);
                    return latestChangeTime;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Maps columns named by the underscored forms of the property names, which the raw SQL and
    /// index helpers rebuild with the same extension.
    /// </summary>
    public class AuditRecordMap : ClassMapping<AuditRecord>
    {
        public static string tableName = $"{AuditRecord.TablePrefix}{typeof(AuditRecord).Name.CamelCaseToUnderscroreCase()}";
        
        public AuditRecordMap()
        {
            Table(tableName);
            // The two key parts must stay in step with Equals and GetHashCode in AuditRecord.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Id);
            });
            Property(x => x.WorkloadId);
            Property(x => x.OperationId);
            Property(x => x.CreationTime);
            Property(x => x.LocalTime);
            Property(x => x.InsertTime);
            Property(x => x.OrganizationId);
            Property(x => x.UserType);
            Property(x => x.UserKey, mapping => mapping.Length(4001));
            // UserGuid and CategoryId are declared not nullable, so Transform must always give
            // UserGuid a value, if only Guid.Empty.
            Property(x => x.UserGuid, nullable => nullable.NotNullable(true));
            Property(x => x.ResultStatus, mapping => mapping.Length(4001));
            Property(x => x.ResultStatusId);
            Property(x => x.ObjectId, mapping => mapping.Length(4001));
            Property(x => x.UserId, mapping => mapping.Length(4001));
            Property(x => x.ClientIp, mapping => mapping.Length(4001));
            Property(x => x.Version);
            Property(x => x.Details, mapping => mapping.Length(4001));
            Property(x => x.RecordType);
            Property(x => x.Workload, mapping => mapping.Length(4001));
            Property(x => x.CategoryId, nullable => nullable.NotNullable(true));
            Property(x => x.Operation, mapping => mapping.Length(4001));
            Property(x => x.AadSessionId, mapping => mapping.Length(4001));
            Property(x => x.UniqueTokenId, mapping => mapping.Length(4001));
            Property(x => x.IsTruncated);
            Property(x => x.Country, mapping => mapping.Length(4001));
            Property(x => x.Continent, mapping => mapping.Length(4001));
            Property(x => x.IsSystemEvent);
        }

        /// <summary>
        /// The tracker remembers which named index tasks have finished, so after all succeed later
        /// calls return true at once without touching the database.
        /// </summary>
        public static bool CreateIndexes()
        {
            var indexTracker = new BatchExecutionTracker("DBIndex" + "_" + nameof(AuditRecord), false);
            if (!indexTracker.HasAnyPendingTask())
                return true;

            // CreationTime is indexed in descending order, matching newest-first reads; each task
            // name is the table name plus a suffix.
            indexTracker.Execute(tableName + "_creation_time", () => DBService.CreateIndex(tableName, new List<string> { nameof(AuditRecord.CreationTime).CamelCaseToUnderscroreCase() + " DESC" }));
            indexTracker.Execute(tableName + "_workload_operation", () => DBService.CreateIndex(tableName, new List<string> { nameof(AuditRecord.WorkloadId).CamelCaseToUnderscroreCase(), nameof(AuditRecord.OperationId).CamelCaseToUnderscroreCase() }));
            indexTracker.Execute(tableName + "_operation_id", () => DBService.CreateIndex(tableName, new List<string> { nameof(AuditRecord.OperationId).CamelCaseToUnderscroreCase() }));
            indexTracker.Execute(tableName + "_object_id", () => DBService.CreateIndex(tableName, new List<string> { nameof(AuditRecord.ObjectId).CamelCaseToUnderscroreCase() }));
            indexTracker.Execute(tableName + "_user_guid", () => DBService.CreateIndex(tableName, new List<string> { nameof(AuditRecord.UserGuid).CamelCaseToUnderscroreCase() }));
            indexTracker.Execute(tableName + "_user_id", () => DBService.CreateIndex(tableName, new List<string> { nameof(AuditRecord.UserId).CamelCaseToUnderscroreCase() }));
            indexTracker.Execute(tableName + "_result_status_id", () => DBService.CreateIndex(tableName, new List<string> { nameof(AuditRecord.ResultStatusId).CamelCaseToUnderscroreCase() }));
            indexTracker.Execute(tableName + "_local_time", () => DBService.CreateIndex(tableName, new List<string> { nameof(AuditRecord.LocalTime).CamelCaseToUnderscroreCase() }));
            // A partial index on (TenantId, AadSessionId) that covers only rows with a session id.
            indexTracker.Execute(tableName + "_aad_session_id", () => DBService.CreateIndex(tableName, new List<string> { nameof(AuditRecord.TenantId).CamelCaseToUnderscroreCase(), nameof(AuditRecord.AadSessionId).CamelCaseToUnderscroreCase() }, whereCondition: (nameof(AuditRecord.AadSessionId).CamelCaseToUnderscroreCase() + " IS NOT NULL")));

            // One failing index does not block the others; any
            // failures remain pending and make the result false.
            indexTracker.Done();

            // True only when every index task has completed in this or an earlier call.
            var status = !indexTracker.HasAnyPendingTask();
            Log.Info($"DBIndex Status: {status}");
            return status;
        }
    }
}
