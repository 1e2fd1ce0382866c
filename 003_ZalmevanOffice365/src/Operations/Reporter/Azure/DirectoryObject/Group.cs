/*
 * Maps one directory group, as read through Microsoft Graph, onto a persisted row and keeps
 * counters on the group table up to date. Transform turns the raw JSON text of several properties
 * into enum bit flags, a group-type code, a visibility code and license names.
 * HandleDirObjProperties takes a delta change set, turns owner and member entries into
 * DirectoryLink rows through HandleGroupMembership, and cascades deletion to links and role
 * memberships. The static Update methods recompute per-group counts with set-based SQL UPDATE ...
 * FROM statements, either for a whole tenant or for chunks of changed group ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Constants;
using Zalmevan.Office365.MicrosoftTeam.Data;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.LocalCache;
using Zalmevan.Office365.Operations.Statistics;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.ProductCore.Essentials.CustomJsonConverters;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect.Function;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{ 
    /// <summary>
    /// Persisted group entity. Most string properties hold raw JSON text as received and are
    /// decoded by Transform; the int and flag properties hold values derived here or by the static
    /// SQL updates below.
    /// </summary>
    public class Group : DirectoryObject, IChangeTrack
    { 
        public virtual DateTime deletionTimestamp { get; set; }

        public virtual string description { get; set; }

        public virtual bool dirSyncEnabled { get; set; }

        public virtual string displayName { get; set; }

        public virtual DateTime lastDirSyncTime { get; set; }

        public virtual string mail { get; set; }

        public virtual bool mailEnabled { get; set; }

        public virtual string mailNickname { get; set; }

        public virtual string onPremisesSecurityIdentifier { get; set; }

        public virtual string provisioningErrors { get; set; }

        public virtual string proxyAddresses { get; set; }

        public virtual bool securityEnabled { get; set; }

        /// <summary>
        /// Holds counts rather than object references.
        /// </summary>
        public virtual int manager { get; set; }

        public virtual int directReports { get; set; }

        /// <summary>
        /// Compared with zero by UpdateIsEmptyProperty to set isEmpty.
        /// </summary>
        public virtual int members { get; set; }

        public virtual int memberOf { get; set; }

        public virtual bool isEmpty { get; set; }

        /// <summary>
        /// Number of non-deleted member links whose target user has isGuestUser set, written by
        /// UpdateExternalUserCount and UpdateExternalUserForChangedGroups.
        /// </summary>
        public virtual int externalUserCount { get; set; }

        /// <summary>
        /// Number of distinct conditional access policies that reference this group, written by
        /// UpdateCAPolicyCount.
        /// </summary>
        public virtual int caPolicyCount { get; set; }

        /// <summary>
        /// Number of distinct resourceId values among this group's app role assignments, written by
        /// UpdateAppAssignmentCount.
        /// </summary>
        public virtual int appAssignmentCount { get; set; }

        public virtual string assignedLabels { get; set; }

        /// <summary>
        /// JSON array of license objects, each read for its skuId key; Transform writes the
        /// friendly names into groupAssignedLicenses.
        /// </summary>
        public virtual string assignedLicenses { get; set; }

        /// <summary>
        /// Comma-joined subscription friendly names, or null when there are no licenses.
        /// </summary>
        public virtual string groupAssignedLicenses { get; set; }

        public virtual string classification { get; set; }

        public virtual DateTime createdDateTime { get; set; }

        public virtual DateTime expirationDateTime { get; set; }

        /// <summary>
        /// JSON array of strings. Transform reads it to set membershipType, groupTypesFlag and
        /// groupType.
        /// </summary>
        public virtual string groupTypes { get; set; }

        public virtual bool hasMembersWithLicenseErrors { get; set; }

        public virtual bool isAssignableToRole { get; set; }

        public virtual string licenseProcessingState { get; set; }

        public virtual string membershipRule { get; set; }

        public virtual string membershipRuleProcessingState { get; set; }

        public virtual string membersWithLicenseErrors { get; set; }

        public virtual string onPremisesDomainName { get; set; }

        public virtual string onPremisesNetBiosName { get; set; }

        public virtual string onPremisesProvisioningErrors { get; set; }

        public virtual string onPremisesSamAccountName { get; set; }

        public virtual string permissionGrants { get; set; }

        public virtual string preferredDataLocation { get; set; }

        public virtual string preferredLanguage { get; set; }

        public virtual DateTime renewedDateTime { get; set; }

        public virtual string securityIdentifier { get; set; }

        public virtual string settings { get; set; }

        public virtual string theme { get; set; }

        public virtual string transitiveMemberOf { get; set; }

        public virtual string transitiveMembers { get; set; }

        public virtual string visibility { get; set; }

        /// <summary>
        /// Set by Transform: 1 or 2 for the null-visibility cases it handles, 0 when parsing fails
        /// otherwise, else the parsed TeamsVisibility value.
        /// </summary>
        public virtual int visibilityCode { get; set; }

        /// <summary>
        /// Bitwise OR of every recognised Data.GroupTypes name found in groupTypes.
        /// </summary>
        public virtual long groupTypesFlag { get; set; }

        public virtual string creationOptions { get; set; } 

        /// <summary>
        /// Bitwise OR of CreationOptions values, parsed after non-alphanumeric characters are
        /// stripped from each entry.
        /// </summary>
        public virtual long creationOptionsFlag { get; set; }

        /// <summary>
        /// Bitwise OR of ResourceProvisioningOptions values. An entry that fails to parse
        /// contributes the Unknown bit.
        /// </summary>
        public virtual long resourceProvisioningOptionsFlag { get; set; }

        public virtual string resourceProvisioningOptions { get; set; }

        /// <summary>
        /// Set to true by Transform when resourceProvisioningOptions contains "Team"; Transform
        /// never sets it back to false.
        /// </summary>
        public virtual bool isTeamEnabled { get; set; }

        public virtual string resourceBehaviorOptions { get; set; }

        public virtual long resourceBehaviorOptionsFlag { get; set; }

        public virtual string membershipType { get; set; }
        
        public virtual int ownersCount { get; set; }

        public virtual int userAsMemberCount { get; set; }

        public virtual int groupAsMemberCount { get; set; }

        /// <summary>
        /// These five counters are the columns named in MemberTypeToCountColumn and are filled by
        /// UpdateMembershipTypeCounts.
        /// </summary>
        public virtual int contactAsMemberCount { get; set; }

        public virtual int deviceAsMemberCount { get; set; }

        public virtual int servicePrincipalAsMemberCount { get; set; }

        public virtual bool isExpirationPeriodApplied { get; set; }

        public virtual int activeOwners { get; set; }

        public virtual int activeMembers { get; set; }

        public virtual bool isGroupRenewed { get; set; }

        /// <summary>
        /// Data.GroupType value chosen by Transform from groupTypes, securityEnabled and
        /// mailEnabled.
        /// </summary>
        public virtual int groupType { get; set; }

        public virtual string uniqueName { get; set; }



        /// <summary>
        /// The three role bit arrays are serialised through BitArrayConverter when written to JSON.
        /// </summary>
        [JsonConverter(typeof(BitArrayConverter))]
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }

        [JsonConverter(typeof(BitArrayConverter))]
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }

        [JsonConverter(typeof(BitArrayConverter))]
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }

        public virtual int activeGuestUsers { get; set; }

        /// <summary>
        /// Alias over deletionTimestamp, so both names read and write the same stored value.
        /// </summary>
        public virtual DateTime deletedDateTime { get => deletionTimestamp; set => deletionTimestamp = value; }
        /// <summary>
        /// Alias over dirSyncEnabled.
        /// </summary>
        public virtual bool onPremisesSyncEnabled { get => dirSyncEnabled; set => dirSyncEnabled = value; }
        /// <summary>
        /// Alias over lastDirSyncTime.
        /// </summary>
        public virtual DateTime onPremisesLastSyncDateTime { get => lastDirSyncTime; set => lastDirSyncTime = value; }
        /// <summary>
        /// Derives codes and flags from the raw JSON properties. The flag fields are ORed into and
        /// never cleared, so calling this twice on one instance accumulates bits. A failed enum
        /// parse inside a loop is logged and skips only that entry. A JSON or license-lookup
        /// failure is not caught here and propagates to the caller.
        /// </summary>
        public override void Transform()
        {
            // Starts empty so the "Unified" check further down is safe when groupTypes is null.
            List<string> groupTypeDatas = new List<string>();
            // Default value. Only a "DynamicMembership" entry in groupTypes changes it.
            membershipType = "Assigned";

            if (groupTypes != null)
            {
                // For example, ["Unified","DynamicMembership"] yields membershipType "Dynamic",
                // and the groupType block then picks Office365.
                groupTypeDatas = JsonConvert.DeserializeObject<List<string>>(groupTypes.ToString()!) ?? new List<string>();
                
                if(groupTypeDatas != null)
                {
                    if (groupTypeDatas.Contains("DynamicMembership"))
                        membershipType = "Dynamic";
                }
                
                // groupTypeDatas falls back to an empty list when the deserializer returns null.
                // Each recognised name ORs its enum value into
                // groupTypesFlag. The flag is never reset first, so bits already set on this
                // instance are kept.
                foreach (var group in groupTypeDatas)
                {
                    // Enum.Parse is called without ignoreCase, so a name that differs only in
                    // letter case also lands in the catch and is skipped.
                    try
                    {
                        groupTypesFlag |= (long)Enum.Parse(typeof(Data.GroupTypes), group.ToString());
                    }
                    catch (Exception e)
                    {
                        Log.Info("Missing GroupTypes in GroupDetails : " + group.ToString());
                        Log.Warn($"Exception Cause :{e.GetBaseException()}");
                    }
                }
            }

            // Checked in order, so "Unified" wins over the security flags. For example,
            // securityEnabled true with mailEnabled true and no "Unified" gives
            // MailEnabledSecurity, and securityEnabled false without "Unified" gives Distribution.
            if (groupTypeDatas.Contains("Unified"))
                groupType = (int)Data.GroupType.Office365;
            else if(securityEnabled)
            {
                if (mailEnabled)
                    groupType = (int)Data.GroupType.MailEnabledSecurity;
                else
                    groupType = (int)Data.GroupType.Security;
            }
            else if(!securityEnabled)
                groupType = (int)Data.GroupType.Distribution;


            // Deserialised as dynamic, so each element is a JSON token. It is compared with "Team"
            // and then converted to a string for Enum.Parse.
            if (resourceProvisioningOptions != null)
            {
                var ResourceProvisioningOptions = JsonConvert.DeserializeObject<dynamic>(resourceProvisioningOptions.ToString());

                foreach (var options in ResourceProvisioningOptions)
                {
                    // isTeamEnabled is set before the parse, so it stays true even if "Team" later
                    // fails Enum.Parse.
                    if (options == "Team")
                    {
                        isTeamEnabled = true;
                    }
                    try
                    {
                        resourceProvisioningOptionsFlag |= (long)Enum.Parse(typeof(MicrosoftTeam.Data.ResourceProvisioningOptions), options.ToString());
                    }
                    catch (Exception e)
                    {
                        // This parse sits outside any try. It needs ResourceProvisioningOptions to
                        // have an Unknown member, otherwise the exception escapes Transform.
                        resourceProvisioningOptionsFlag |= (long)Enum.Parse(typeof(MicrosoftTeam.Data.ResourceProvisioningOptions), "Unknown");
                        Log.Info(string.Format("Missing ResourceProvisioningOptions in GroupsDetails : {0}", options));
                        Log.Warn($"Exception occurred in Resource Provisioning Options: {e.GetBaseException()}");
                    }
                }
            }

            // Passed through ToJsonString(false). The null-conditional operator keeps null as
            // null.
            onPremisesProvisioningErrors = onPremisesProvisioningErrors?.ToJsonString(false);
            
            if (creationOptions != null)
            {
                var CreationOptions = JsonConvert.DeserializeObject<dynamic>(creationOptions.ToString());

                foreach (var options in CreationOptions)
                {
                    try
                    {
                        // The regex removes every run of characters other than letters and digits
                        // before parsing. For example, "a-b_c" is parsed as "abc".
                        creationOptionsFlag |= (long)Enum.Parse(typeof(MicrosoftTeam.Data.CreationOptions), Regex.Replace(options.ToString(),"[^0-9a-zA-Z]+", ""));      
                    }
                    catch(Exception)
                    {
                        // Only the value is logged here; the exception is not.
                        Log.Info(string.Format("Missing CreationOptions in GroupDetails : {0}", options.ToString()));
                    }
            }
            }

            if (resourceBehaviorOptions != null)
            {
                var ResourceBehaviorOptions = JsonConvert.DeserializeObject<dynamic>(resourceBehaviorOptions.ToString());

                foreach (var options in ResourceBehaviorOptions)
                {
                    try
                    {
                        resourceBehaviorOptionsFlag |= (long)Enum.Parse(typeof(MicrosoftTeam.Data.ResourceBehaviorOptions), options.ToString());
                    }
                    catch (Exception e)
                    {
                        Log.Info(string.Format("Missing ResourceBehaviorOption in GroupDetails : {0}", options.ToString()));
                        Log.Warn($"Exception : {e.GetBaseException()}");
                    }
                }
            }

            try
            {
                // Given the groupType rules above, this branch is reached only by a "Unified"
                // group with securityEnabled false and null visibility, which gets code 2. Any
                // other value is parsed case-insensitively against TeamsVisibility.
                if (visibility == null && securityEnabled == false && groupType != (int)Data.GroupType.Distribution)
                    visibilityCode = 2;
                else
                    visibilityCode = (int) Enum.Parse(typeof(MicrosoftTeam.Data.TeamsVisibility), visibility, true);
            }
            catch (Exception e)
            {
                // Enum.Parse throws on a null visibility, so a security group with null visibility
                // ends here with code 1. A Distribution group with null visibility gets 0 and
                // nothing is logged.
                if (visibility == null && securityEnabled == true)
                    visibilityCode = 1;
               else
               {
                    if (visibility != null)
                    {
                        Log.Info("Missing TeamsVisibility in GroupsDetails :  " + visibility + " ");
                        Log.Warn($"Exception Cause : {e.GetBaseException()}");
                    }
                    visibilityCode = 0;
               }
            }

            // default(DateTime) stands for "no expiration". The flag is only ever set to true
            // here, never cleared.
            if (expirationDateTime != default(DateTime))
                isExpirationPeriodApplied = true;

            if (assignedLicenses != null)
            {
                var licensesInfo = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(assignedLicenses.ToString());

                List<string> licenseNames = new List<string>();

                // Each entry must have a skuId key that parses as a Guid. Its friendly name is
                // looked up per tenant in SubscriptionCache. For example, two entries give
                // "NameA,NameB", and an empty array gives null.
                foreach (var license in licensesInfo)
                {
                    System.Guid skuGuid = new System.Guid(license["skuId"].ToString());
                    var subscribedSKU = SubscriptionCache.GetSubscriptionFromSkuId(tenantId, skuGuid);
                    licenseNames.Add(subscribedSKU.SubscriptionFriendlyName);
                }
                groupAssignedLicenses = (licenseNames.Count > 0) ? string.Join(",", licenseNames) : null;
            }
            else if (assignedLicenses == null)
            {
                // With no license JSON, any earlier names are cleared.
                groupAssignedLicenses = null;
            }

            // If both dates are unset they are equal, so isGroupRenewed stays unchanged. Like the
            // other boolean flags here, it is only ever set to true.
            if (renewedDateTime != createdDateTime)
                isGroupRenewed = true; 
        }

        /// <summary>
        /// Brings isEmpty in line with members for one tenant. Each statement touches only the rows
        /// whose flag disagrees, so the logged counts are the number of rows flipped. Returns true
        /// only if both statements ran without an exception; any exception is logged and returns
        /// false.
        /// </summary>
        public static bool UpdateIsEmptyProperty(int tenantId)
        {
            try
            {
                // Each statement runs in its own session. Column names come from the property
                // names through StringUtil.CamelCaseToUnderscroreCase.
                using (var session = DBService.GetSession(false))
                {
                    // tenantId is an int and is written directly into the SQL text rather than
                    // bound as a parameter.
                    string query =
                        $"update {GetTableName(typeof(Group))} set {StringUtil.CamelCaseToUnderscroreCase("isEmpty")}=true where {StringUtil.CamelCaseToUnderscroreCase("members")}=0 and {StringUtil.CamelCaseToUnderscroreCase("isEmpty")}=false and {StringUtil.CamelCaseToUnderscroreCase("tenantId")}={tenantId}";
                    var sqlQuery = session.CreateSQLQuery(query);
                    int affectedRecords = sqlQuery.ExecuteUpdate();
                    Log.Info($"Updated Empty Groups : {affectedRecords}");
                }

                // Reverse direction: groups with a non-zero members value are marked not empty.
                using (var session = DBService.GetSession(false))
                {
                    string query =
                        $"update {GetTableName(typeof(Group))} set {StringUtil.CamelCaseToUnderscroreCase("isEmpty")}=false where {StringUtil.CamelCaseToUnderscroreCase("members")}!=0 and {StringUtil.CamelCaseToUnderscroreCase("isEmpty")}=true and {StringUtil.CamelCaseToUnderscroreCase("tenantId")}={tenantId}";
                    var sqlQuery = session.CreateSQLQuery(query);
                    int affectedRecords = sqlQuery.ExecuteUpdate();
                    Log.Info($"Updated NonEmpty Groups : {affectedRecords}");
                }


                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        // SQL for the guest-members-per-group count, shared by full-tenant and scoped updates.
        private static string BuildGuestMemberCountSql(bool scopeToChangedGroups)
        {
            // The scoped variant needs the caller to bind :changedGroups as a parameter list. The
            // unscoped variant limits links to the tenant's own group ids through a subquery. Both
            // need :tenantId.
            string groupScope = scopeToChangedGroups
                ? $"l.{StringUtil.CamelCaseToUnderscroreCase("sourceObjectId")} in (:changedGroups)"
                : $"l.{StringUtil.CamelCaseToUnderscroreCase("sourceObjectId")} in (select {StringUtil.CamelCaseToUnderscroreCase("objectId")} from {GetTableName(typeof(Group))} where {StringUtil.CamelCaseToUnderscroreCase("tenantId")} = :tenantId)";
            // Counts non-deleted member links from a group to user objects whose matching User row
            // has isGuestUser true, grouped per tenant and group. A group with no guest members
            // has no row in this result, which is why callers wrap the count in coalesce(..., 0).
            return $"select l.{StringUtil.CamelCaseToUnderscroreCase("tenantId")}, l.{StringUtil.CamelCaseToUnderscroreCase("sourceObjectId")} as group_id, count(*) as c\r\n                from {GetTableName(typeof(DirectoryLink))} l\r\n                where {groupScope}\r\n                  and l.{StringUtil.CamelCaseToUnderscroreCase("tenantId")} = :tenantId\r\n                  and l.{StringUtil.CamelCaseToUnderscroreCase("associationType")} = {(int)DirectoryLinkType.AssociationType.member}\r\n                  and l.{StringUtil.CamelCaseToUnderscroreCase("aad_isDeleted")} = false\r\n                  and l.{StringUtil.CamelCaseToUnderscroreCase("targetObjectType")} = {DirectoryObjectType.User.id}\r\n                  and exists (select 1 from {GetTableName(typeof(User))} u\r\n                      where u.{StringUtil.CamelCaseToUnderscroreCase("tenantId")} = l.{StringUtil.CamelCaseToUnderscroreCase("tenantId")}\r\n                        and u.{StringUtil.CamelCaseToUnderscroreCase("objectId")} = l.{StringUtil.CamelCaseToUnderscroreCase("targetObjectId")}\r\n                        and u.{StringUtil.CamelCaseToUnderscroreCase("isGuestUser")} = true)\r\n                group by l.{StringUtil.CamelCaseToUnderscroreCase("tenantId")}, l.{StringUtil.CamelCaseToUnderscroreCase("sourceObjectId")}";
        }

        /// <summary>
        /// Recomputes externalUserCount for every group of the tenant in one statement. Exceptions
        /// are logged, not rethrown.
        /// </summary>
        public static void UpdateExternalUserCount(int tenantId)
        {
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    string objId = StringUtil.CamelCaseToUnderscroreCase("objectId");
                    string tenantCol = StringUtil.CamelCaseToUnderscroreCase("tenantId");
                    string extCol = StringUtil.CamelCaseToUnderscroreCase("externalUserCount");

                    // g is the row being updated and base is the same table joined to the
                    // aggregate. The left join gives groups without guests a count of 0. "is
                    // distinct from" treats nulls as values and skips rows that already hold the
                    // right count, so the affected total counts only real changes.
                    string query =
                        $"update {GetTableName(typeof(Group))} g\r\n" +
                        $"                        set {extCol} = coalesce(cnt.c, 0)\r\n" +
                        $"                        from {GetTableName(typeof(Group))} base\r\n" +
                        $"                        left join (\r\n                            {BuildGuestMemberCountSql(false)}\r\n" +
                        $"                        ) cnt on cnt.group_id = base.{objId} and cnt.{tenantCol} = base.{tenantCol}\r\n" +
                        $"                        where g.{objId} = base.{objId}\r\n" +
                        $"                          and g.{tenantCol} = :tenantId\r\n" +
                        $"                          and base.{tenantCol} = :tenantId\r\n" +
                        $"                          and g.{extCol} is distinct from coalesce(cnt.c, 0)";

                    int affected = session.CreateSQLQuery(query).SetParameter("tenantId", tenantId).ExecuteUpdate();
                    Log.Info($"UpdateExternalUserCount: tenant {tenantId} - updated externalUserCount on {affected} group(s).");
                }
            }
            catch (Exception e)
            {
                Log.Error($"Exception in External User Count Updation. Tenant: {tenantId}");
                Log.Warn($"{e.GetBaseException()}");
            }
        }

        // Updates the CA policy count for a tenant using a single set-based UPDATE...FROM...(aggregated subquery) statement.
        public static void UpdateCAPolicyCount(int tenantId)
        {
            try
            {
                string tblGroup = GetTableName(typeof(Group));
                string colCount = StringUtil.CamelCaseToUnderscroreCase("caPolicyCount");
                string colTenant = StringUtil.CamelCaseToUnderscroreCase("tenantId");
                string colObjectId = StringUtil.CamelCaseToUnderscroreCase("objectId");
                string colDataGuid = StringUtil.CamelCaseToUnderscroreCase("dataGuid");
                string colPolicyId = StringUtil.CamelCaseToUnderscroreCase("policyId");
                string colConditionalEntity = StringUtil.CamelCaseToUnderscroreCase("conditionalEntity");

                // The inner GROUP BY collapses repeated (group, tenant, policy) rows, so each
                // policy counts once per group. For example, policy P listed twice for group G
                // plus policy Q once gives inner rows (G,P) and (G,Q), and an outer count of 2.
                // Only rows whose conditionalEntity equals the Groups value are read.
                string query =
                    $"select d.group_id, d.tenant_id, count(*) as c " +
                    $"from (select {colDataGuid} as group_id, {colTenant} as tenant_id, {colPolicyId} as policy_id " +
                    $"      from {ConditionalAccessPoliciesByCategoryMap.tableName} " +
                    $"      where {colTenant} = {tenantId} and {colConditionalEntity} = {(int)Zalmevan.Office365.Azure.Msol.Data.ConditionalSetEntity.Groups} " +
                    $"      group by {colDataGuid}, {colTenant}, {colPolicyId}) d " +
                    $"group by d.group_id, d.tenant_id";

                using (var session = DBService.GetSession(false))
                {
                    // Same g/base left-join pattern as the guest count. tenantId is written into
                    // the text here instead of bound, so this statement has no parameters.
                    string stmt =
                        $"update {tblGroup} g\r\n" +
                        $"                        set {colCount} = coalesce(cnt.c, 0)\r\n" +
                        $"                        from {tblGroup} base\r\n" +
                        $"                        left join ({query}) cnt on cnt.group_id = base.{colObjectId} and cnt.tenant_id = base.{colTenant}\r\n" +
                        $"                        where g.{colObjectId} = base.{colObjectId}\r\n" +
                        $"                          and g.{colTenant} = {tenantId}\r\n" +
                        $"                          and base.{colTenant} = {tenantId}\r\n" +
                        $"                          and g.{colCount} is distinct from coalesce(cnt.c, 0)";
                    int affected = session.CreateSQLQuery(stmt).ExecuteUpdate();
                    Log.Info($"Updated CA Policy Count (set-based) on {affected} group(s). Tenant: {tenantId}");
                }
            }
            catch (Exception e)
            {
                Log.Error($"Exception in CA Policy Count Updation. Tenant: {tenantId}");
                Log.Warn($"{e.GetBaseException()}");
            }
        }

        // Updates the application assignment count (DISTINCT resourceId count from ServicePrincipalAppRoleAssignedTo where
        // principalId is the group and principalType='Group') for a tenant using a single set-based UPDATE...FROM...(aggregated
        // subquery) statement.
        //
        // When a non-empty groupIds set is supplied, only counts for those groups are recomputed, in chunks of 1000.
        // Otherwise (null or empty) every group of the tenant is recomputed.
        public static void UpdateAppAssignmentCount(int tenantId, HashSet<Guid> groupIds = null)
        {
            try
            {
                // An empty set counts as unscoped, so passing an empty set recomputes the whole
                // tenant. UpdateExternalUserForChangedGroups, by contrast, returns early on an
                // empty set.
                bool scoped = groupIds != null && groupIds.Count > 0;
                string tblGroup = GetTableName(typeof(Group));
                string tblAssignment = GetTableName(typeof(ServicePrincipalAppRoleAssignedTo));
                string colCount = StringUtil.CamelCaseToUnderscroreCase("appAssignmentCount");
                string colTenant = StringUtil.CamelCaseToUnderscroreCase("tenantId");
                string colObjectId = StringUtil.CamelCaseToUnderscroreCase("objectId");
                string colPrincipalId = StringUtil.CamelCaseToUnderscroreCase("principalId");
                string colResourceId = StringUtil.CamelCaseToUnderscroreCase("resourceId");
                string colPrincipalType = StringUtil.CamelCaseToUnderscroreCase("principalType");

                // Per-group app assignment count subquery, shared by the scoped and unscoped UPDATE variants.
                Func<bool, string> buildCountSubquery = (bool scoped) =>
                    $"select {colPrincipalId} as group_id, {colTenant}, count(distinct {colResourceId}) as c " +
                    $"from {tblAssignment} " +
                    $"where {colTenant} = :tenantId and {colPrincipalType} = 'Group' " +
                    (scoped ? $"and {colPrincipalId} in (:changedGroups) " : "") +
                    $"group by {colPrincipalId}, {colTenant}";

                using (var session = DBService.GetSession(false))
                {
                    if (scoped)
                    {
                        // The scoped subquery also filters on :changedGroups, so each chunk
                        // aggregates only its own groups. One parameter list serves both the
                        // subquery and the outer WHERE.
                        string query = buildCountSubquery(true);
                        // Chunk comes from LINQ and splits the set into arrays of at most 1000.
                        // For example, 2500 ids give three UPDATEs of 1000, 1000 and 500, all in
                        // the same session.
                        foreach (var chunk in groupIds.Chunk(1000))
                        {
                            string stmt =
                                $"update {tblGroup} g\r\n" +
                                $"                                set {colCount} = coalesce(cnt.c, 0)\r\n" +
                                $"                                from {tblGroup} base\r\n" +
                                $"                                left join ({query}) cnt on cnt.group_id = base.{colObjectId} and cnt.{colTenant} = base.{colTenant}\r\n" +
                                $"                                where g.{colObjectId} = base.{colObjectId}\r\n" +
                                $"                                  and g.{colTenant} = :tenantId\r\n" +
                                $"                                  and base.{colTenant} = :tenantId\r\n" +
                                $"                                  and base.{colObjectId} in (:changedGroups)\r\n" +
                                $"                                  and g.{colCount} is distinct from coalesce(cnt.c, 0)";
                            int affected = session.CreateSQLQuery(stmt)
                                .SetParameter("tenantId", tenantId)
                                .SetParameterList("changedGroups", chunk)
                                .ExecuteUpdate();
                            Log.Info($"Updated App Assignment Count (scoped) on {affected} group(s). Tenant: {tenantId}");
                        }
                    }
                    else
                    {
                        string query = buildCountSubquery(false);
                        string stmt =
                            $"update {tblGroup} g\r\n" +
                            $"                            set {colCount} = coalesce(cnt.c, 0)\r\n" +
                            $"                            from {tblGroup} base\r\n" +
                            $"                            left join ({query}) cnt on cnt.group_id = base.{colObjectId} and cnt.{colTenant} = base.{colTenant}\r\n" +
                            $"                            where g.{colObjectId} = base.{colObjectId}\r\n" +
                            $"                              and g.{colTenant} = :tenantId\r\n" +
                            $"                              and base.{colTenant} = :tenantId\r\n" +
                            $"                              and g.{colCount} is distinct from coalesce(cnt.c, 0)";
                        // Counts distinct resourceId values, so a group with two roles on the same
                        // resource adds 1.
                        int affected = session.CreateSQLQuery(stmt).SetParameter("tenantId", tenantId).ExecuteUpdate();
                        Log.Info($"Updated App Assignment Count (full tenant) on {affected} group(s). Tenant: {tenantId}");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Exception in App Assignment Count Updation. Tenant: {tenantId}");
                Log.Warn($"{e.GetBaseException()}");
            }
        }

        /// <summary>
        /// Scoped form of UpdateExternalUserCount. A null or empty set returns before any session
        /// is opened. Exceptions are logged and end the remaining chunks.
        /// </summary>
        public static void UpdateExternalUserForChangedGroups(int tenantId, HashSet<Guid> groupIds)
        {
            if (groupIds == null || groupIds.Count == 0)
                return;
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    string objId = StringUtil.CamelCaseToUnderscroreCase("objectId");
                    string tenantCol = StringUtil.CamelCaseToUnderscroreCase("tenantId");
                    string extCol = StringUtil.CamelCaseToUnderscroreCase("externalUserCount");

                    foreach (var chunk in groupIds.Chunk(1000))
                    {
                        // Each chunk is copied into a List before being bound as the
                        // :changedGroups parameter list.
                        var groupIdList = new List<Guid>(chunk);
                        string query =
                            $"update {GetTableName(typeof(Group))} g\r\n" +
                            $"                            set {extCol} = coalesce(cnt.c, 0)\r\n" +
                            $"                            from {GetTableName(typeof(Group))} base\r\n" +
                            $"                            left join (\r\n                                {BuildGuestMemberCountSql(true)}\r\n" +
                            $"                            ) cnt on cnt.group_id = base.{objId} and cnt.{tenantCol} = base.{tenantCol}\r\n" +
                            $"                            where g.{objId} = base.{objId}\r\n" +
                            $"                              and g.{tenantCol} = :tenantId\r\n" +
                            $"                              and base.{tenantCol} = :tenantId\r\n" +
                            $"                              and base.{objId} in (:changedGroups)\r\n" +
                            $"                              and g.{extCol} is distinct from coalesce(cnt.c, 0)";

                        // The outer filter on base.objectId and the filter inside
                        // BuildGuestMemberCountSql(true) both use this same list.
                        int affected = session.CreateSQLQuery(query)
                            .SetParameter("tenantId", tenantId)
                            .SetParameterList("changedGroups", groupIdList)
                            .ExecuteUpdate();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Exception in External User Count Updation. Tenant: {tenantId}");
                Log.Warn($"{e.GetBaseException()}");
            }
        }

        /// <summary>
        /// Runs the base handling first, then owner and member deltas, deletion cascade, change
        /// tracking and the group-name cache. Any exception in these steps is logged and swallowed,
        /// so later steps are skipped.
        /// </summary>
        public override void HandleDirObjProperties(Dictionary<string, object> changes, DirectoryObject oldDirectoryObject, DirectoryObject newDirectoryObject,
            DirectoryObjectType objectType, bool isInitialSync, params object[] extraProps)
        {
            base.HandleDirObjProperties(changes, oldDirectoryObject, newDirectoryObject, objectType, isInitialSync, extraProps);
            try
            {
                // Each delta entry needs an id and an @odata.type key, and may have @removed. The
                // group side of each link is this instance's id and tenantId.
                // HandleGroupMembership catches its own exceptions, so one bad entry does not stop
                // the loop.
                if (changes.ContainsKey("owners@delta"))
                {
                    List<Dictionary<string, object>> owners = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(changes["owners@delta"].ToJsonString(false));
                    foreach (var owner in owners)
                    {
                        HandleGroupMembership(owner, id, tenantId, isInitialSync, (int)DirectoryLinkType.AssociationType.owner);
                    }
                }
                if (changes.ContainsKey("members@delta"))
                {
                    List<Dictionary<string, object>> members = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(changes["members@delta"].ToJsonString(false));
                    foreach (var member in members)
                    {
                        HandleGroupMembership(member, id, tenantId, isInitialSync, (int)DirectoryLinkType.AssociationType.member);
                    }
                }

                // The cascade applies only when a previous version exists and the new one is
                // marked deleted.
                if (oldDirectoryObject != null)
                {
                    if (newDirectoryObject.aad_isDeleted)
                    {
                        // Selects links within the tenant where this group is either the target or
                        // the source.
                        var restrictions = Restrictions.And(
                                        Restrictions.Eq("tenantId", tenantId),
                                        Restrictions.Or(
                                            Restrictions.Eq("targetObjectId", newDirectoryObject.objectId),
                                            Restrictions.Eq("sourceObjectId", newDirectoryObject.objectId)
                                        )
                                    );
                        // Links where the group is either the source or the target are marked
                        // deleted. All matching links are fetched, in pages of 1000.
                        var values = DBService.FetchDatabaseItems<DirectoryLink>(restrictions, null, 1000);
                        foreach (var item in values)
                        {
                            // Each link takes the new object's deleted state and
                            // isLinkedPropertyStale false, and is passed to HandleDirectoryLink
                            // with isInitialSync false.
                            item.aad_isDeleted = newDirectoryObject.aad_isDeleted;
                            item.isLinkedPropertyStale = false;
                            AzureSync.HandleDirectoryLink(item, false);
                        }
                        // Removes directory role membership rows whose memberId is the deleted
                        // group's id.
                        DBService.DeleteDatabaseItems<DirectoryRoleMember>(Restrictions.Eq("memberId", newDirectoryObject.id));

                        AdministrativeUnitMember.HandleMemberDeletion(tenantId, newDirectoryObject.objectId);
                    }
                }
                // These two ifs nest without braces. Outside initial sync, change tracking always
                // runs. During initial sync it runs only when UserIdCache.getUpn returns the
                // objectId's own string and the changes include displayName.
                if (!isInitialSync || UserIdCache.getUpn(newDirectoryObject.tenantId, newDirectoryObject.objectId) == newDirectoryObject.objectId.ToString())
                if (!isInitialSync || changes.ContainsKey("displayName"))
                {
                    ChangeTrackPuRule.TriggerChangeTrackForDeltaPersistent(changes, oldDirectoryObject, newDirectoryObject, typeof(Group), AuditDataModule.Group);
                }
                
                // A group seen for the first time and not deleted has its displayName mapped to
                // its objectId in UserIdCache.
                if (!newDirectoryObject.aad_isDeleted && oldDirectoryObject == null && changes.ContainsKey("displayName"))
                    UserIdCache.SetGroup(newDirectoryObject.tenantId, changes["displayName"].ToString(), newDirectoryObject.objectId);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        public static void HandleGroupMembership(Dictionary<string, object> groupMembershipInfo, Guid GroupId, int tenantId, bool isInitialSync, int associationType)
        {
            try
            {
                Guid id = new Guid(groupMembershipInfo["id"].ToString());
                string type = groupMembershipInfo["@odata.type"].ToString();
                // The "#microsoft.graph." prefix is removed so the remainder can be parsed as a
                // Data.TargetObjectType name.
                string objectType = type.TrimStart("#microsoft.graph.");
                bool isRemoved = false;
                bool isDisabledAccount = false;
                bool isUserStatusUpdated = false;
                // The link is marked deleted when the @removed key is present, whatever its value.
                if (groupMembershipInfo.ContainsKey("@removed")) isRemoved = true;
                // During initial sync, user members take their disabled state from UserIdCache and
                // get isUserStatusUpdated true. Any other member type is flagged isDisabledAccount
                // true.
                if (isInitialSync)
                {
                    if ((int)Enum.Parse(typeof(Data.TargetObjectType), objectType) == DirectoryObjectType.User.id)
                    {
                        isDisabledAccount = UserIdCache.IsDisabledUser(tenantId, id);
                        isUserStatusUpdated = true;
                    }
                    else
                        isDisabledAccount = true;
                }
                else
                {
                    // Outside initial sync, the User table is queried by objectId for every member
                    // type. A found enabled user sets isUserStatusUpdated, and a found disabled
                    // user sets isDisabledAccount.
                    var u = DBService.FetchDatabaseFirstItem<User>(Restrictions.And(
                                Restrictions.Eq("tenantId", tenantId),
                                Restrictions.Eq("objectId", id)
                            ));
                    if (u != null)
                    {
                        if (u.accountEnabled == false)
                            isDisabledAccount = true;
                        else
                            isUserStatusUpdated = true;
                    }
                    else if ((int)Enum.Parse(typeof(Data.TargetObjectType), objectType) != DirectoryObjectType.User.id)
                    {
                        // A member not found in User and whose type is not User is flagged
                        // disabled. A user-type member that is missing leaves both flags false.
                        isDisabledAccount = true;
                    }
                }

                DirectoryLink dirlink = new DirectoryLink()
                {
                    tenantId = tenantId,
                    associationType = associationType,
                    sourceObjectId = GroupId,
                    targetObjectId = id,
                    sourceObjectType = DirectoryObjectType.Group.id,
                    targetObjectType = (int)Enum.Parse(typeof(Data.TargetObjectType), objectType),
                    aad_isDeleted = isRemoved,
                    isDisabledUser = isDisabledAccount,
                    isUserStatusUpdated = isUserStatusUpdated
                };
                // isInitialSync is passed on so HandleDirectoryLink can choose its initial-sync
                // handling.
                AzureSync.HandleDirectoryLink(dirlink, isInitialSync);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Per-object hook for groups. Its only effect is to recompute CA policy counts for the
        /// tenant, and only during initial sync when changeCount is positive.
        /// </summary>
        [directoryObject("Group")]
        public static void HandleObjectBasedMethods(int tenantId, InitialSyncStatCalculator objectSyncInfo, bool isInitialSync, HashSet<Guid> groupId, int changeCount)
        {
            if (changeCount > 0)
            {
                if (isInitialSync)
                    UpdateCAPolicyCount(tenantId);
            }
        }

        // Member-count column per member type, keyed by DirectoryObjectType id. Used by UpdateMembershipTypeCounts.
        private static readonly Dictionary<int, string> MemberTypeToCountColumn = new Dictionary<int, string>()
        {
            [DirectoryObjectType.User.id] = "userAsMemberCount",
            [DirectoryObjectType.Group.id] = "groupAsMemberCount",
            [DirectoryObjectType.Contact.id] = "contactAsMemberCount",
            [DirectoryObjectType.AADDevices.id] = "deviceAsMemberCount",
            [DirectoryObjectType.ServicePrincipal.id] = "servicePrincipalAsMemberCount"
        };

        /// <summary>
        /// Recomputes the five member-type counters. A null set recomputes the whole tenant; an
        /// empty set returns at once. Exceptions are logged and abort the remaining statements.
        /// </summary>
        public static void UpdateMembershipTypeCounts(int tenantId, HashSet<Guid> changedGroupIds = null)
        {
            if (changedGroupIds != null && changedGroupIds.Count == 0)
                return;
            try
            {
                string tblGroup = GetTableName(typeof(Group));
                string tblLink = GetTableName(typeof(DirectoryLink));
                string colObjectId = StringUtil.CamelCaseToUnderscroreCase("objectId");
                string colTenant = StringUtil.CamelCaseToUnderscroreCase("tenantId");
                string colSourceObjectId = StringUtil.CamelCaseToUnderscroreCase("sourceObjectId");

                using (var session = DBService.GetSession(false))
                {
                    // A null set becomes a single null chunk, so the loop runs once without id
                    // filters.
                    IEnumerable<Guid[]> chunks = changedGroupIds == null ? new[] { (Guid[]?)null } : changedGroupIds.Chunk(1000);
                    foreach (var chunk in chunks)
                    {
                        // When a chunk is present, both the outer rows and the aggregated link
                        // rows are limited to that chunk.
                        string groupFilter = chunk != null ? $" and base.{colObjectId} in (:changedGroups)" : "";
                        string linkFilter = chunk != null ? $" and {colSourceObjectId} in (:changedGroups)" : "";

                        // One UPDATE per member type per chunk. For example, 1500 changed groups
                        // give 2 chunks × 5 types = 10 statements.
                        foreach (var kv in MemberTypeToCountColumn)
                        {
                            var targetType = kv.Key;
                            // The dictionary holds property names, which are converted to column
                            // names here.
                            var colCount = StringUtil.CamelCaseToUnderscroreCase(kv.Value);

                            string query =
                                $"update {tblGroup} g\r\n" +
                                $"                                set {colCount} = coalesce(cnt.c, 0)\r\n" +
                                $"                                from {tblGroup} base\r\n" +
                                $"                                left join (\r\n" +
                                $"                                    select {colTenant}, {colSourceObjectId} as group_id, count(*) as c\r\n" +
                                $"                                    from {tblLink}\r\n" +
                                $"                                    where {StringUtil.CamelCaseToUnderscroreCase("tenantId")} = :tenantId\r\n" +
                                $"                                      and {StringUtil.CamelCaseToUnderscroreCase("associationType")} = {(int)DirectoryLinkType.AssociationType.member}\r\n" +
                                $"                                      and {StringUtil.CamelCaseToUnderscroreCase("aad_isDeleted")} = false\r\n" +
                                $"                                      and {StringUtil.CamelCaseToUnderscroreCase("targetObjectType")} = {targetType}" +
                                linkFilter + "\r\n" +
                                $"                                    group by {colTenant}, {colSourceObjectId}\r\n" +
                                $"                                ) cnt on cnt.group_id = base.{colObjectId} and cnt.{colTenant} = base.{colTenant}\r\n" +
                                $"                                where g.{colObjectId} = base.{colObjectId}\r\n" +
                                $"                                  and g.{colTenant} = :tenantId\r\n" +
                                $"                                  and base.{colTenant} = :tenantId" + groupFilter + "\r\n" +
                                $"                                  and g.{colCount} is distinct from coalesce(cnt.c, 0)";

                            var q = session.CreateSQLQuery(query)
                                .SetParameter("tenantId", tenantId);
                            // :changedGroups appears in the SQL only when a chunk exists, so the
                            // list is bound only then.
                            if (chunk != null)
                                q.SetParameterList("changedGroups", chunk);
                            int affected = q.ExecuteUpdate();
                        }
                    }
                }
                Log.Info($"UpdateMembershipTypeCounts: tenant {tenantId} - completed.");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Passes obj to DBService.Update with true as the second argument.
        /// </summary>
        public static void update(object obj)
        {
            DBService.Update(obj, true);
        }

        /// <summary>
        /// Returns, for each group of the tenant, a two-item list: externalUserCount at index 0 and
        /// members at index 1. Exceptions propagate to the caller.
        /// </summary>
        public static Dictionary<Guid, List<object>> GetUserCount(int tenantId)
        {
            //ORM to SQL Query; SELECT objectId, externalUserCount, members from GroupDetails where tenantId=:tenantId;
            var projectionList = Projections.ProjectionList()
            .Add(Projections.Property("objectId"))
            .Add(Projections.Property("externalUserCount"))
            .Add(Projections.Property("members"));

            IList result;
            Dictionary<Guid, List<object>> groupMemberAndUserCountInLocal = new Dictionary<Guid, List<object>>();
            using (var session = DBService.GetSession(false))
            {
                result = session.CreateCriteria<Group>()
                .SetProjection(projectionList)
                .Add(Restrictions.Eq("tenantId", tenantId))
                .List();
                foreach (var item in result)
                {
                    // With a multi-column projection, each result row is an object[] in projection
                    // order: objectId, externalUserCount, members.
                    var newItem = (object[])item;
                    List<object> temp = new List<object>();
                    temp.AddMany(newItem[1], newItem[2]);
                    // objectId is parsed back into a Guid through its string form. Dictionary.Add
                    // throws if the same objectId occurs twice.
                    groupMemberAndUserCountInLocal.Add(new Guid(newItem[0].ToString()), temp);
                }
            }
            return groupMemberAndUserCountInLocal;
        }
    }
}
