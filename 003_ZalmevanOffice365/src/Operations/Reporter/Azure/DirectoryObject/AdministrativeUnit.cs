/*
 * Models an administrative unit directory object, its NHibernate mapping and its membership rows.
 * Transform turns the membership type text into a numeric code. HandleDirObjProperties reads the
 * "members@delta" entries and upserts one AdministrativeUnitMember per entry, flagged as deleted
 * when the entry has an "@removed" key. It then recomputes the unit's member count with raw SQL
 * that counts only rows not flagged as deleted. AdministrativeUnitMember also restores a member
 * and flags a deleted object out of every unit at once. Each of these paths recomputes the stored
 * count so it stays in step with the flags.
 */
using Zalmevan.Office365.Operations.Statistics;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AdministrativeUnit : DirectoryObject
    {
        public virtual string displayName { get; set; }
        public virtual string description { get; set; }
        public virtual string visibility { get; set; }
        public virtual string membershipRule { get; set; }
        public virtual string membershipRuleProcessingState { get; set; }
        public virtual string membershipType { get; set; }
        /// <summary>
        /// Numeric form of membershipType, filled in by Transform.
        /// </summary>
        public virtual int membershipTypeCode { get; set; }
        public virtual bool? isMemberManagementRestricted { get; set; }
        /// <summary>
        /// Rewritten by the count queries in AdministrativeUnitMember as the number of rows for
        /// this unit that are not flagged deleted.
        /// </summary>
        public virtual int members { get; set; }
        public virtual DateTime deletedDateTime { get; set; }

        public override void Transform()
        {
            // Null maps to Unknown. Parsing ignores case and, like any Enum.TryParse, also accepts
            // numeric text. An unrecognised value keeps the code's current value and is only
            // logged.
            if (membershipType == null) membershipTypeCode = (int)Data.MembershipType.Unknown;
            else if (Enum.TryParse(membershipType, true, out Data.MembershipType parsedMembershipType))
                membershipTypeCode = (int)parsedMembershipType;
            else Log.Info($"T:{tenantId} Unknown {nameof(membershipType)} '{membershipType}' for administrative unit {objectId}");
        }

        public override void HandleDirObjProperties(Dictionary<string, object> changes,
            DirectoryObject oldDirectoryObject, DirectoryObject newDirectoryObject, 
            Constants.DirectoryObjectType objectType, bool isNew, params object[] extraProps)
        {
            // Base property handling runs before the membership and change-tracking steps.
            base.HandleDirObjProperties(changes, oldDirectoryObject, newDirectoryObject, objectType, isNew, extraProps);
            try
            {
                if (changes.ContainsKey("members@delta"))
                {
                    // The value is serialised back to JSON and read again as a list of
                    // dictionaries, which gives a uniform shape whatever object type it held.
                    var administrativeUnitMemberships = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(changes["members@delta"].ToJsonString(false));
                    foreach (var administrativeUnitMembershipInfo in administrativeUnitMemberships)
                    {
                        // Each entry has its own try/catch, so one malformed entry is skipped
                        // without stopping the rest.
                        HandleAdministrativeUnitMembership(administrativeUnitMembershipInfo, this.id, this.tenantId);
                    }
                    // Recounted once, after every entry in the batch has been written.
                    AdministrativeUnitMember.UpdateMemberCount(tenantId, id);
                }
                // Runs whether or not membership changed, but it is skipped if the membership step
                // throws, because both share this try block.
                ChangeTrackPuRule.TriggerChangeTrackForDeltaPersistent(changes, oldDirectoryObject, newDirectoryObject, 
                    typeof(AdministrativeUnit), AuditDataModule.AzureAD);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void HandleAdministrativeUnitMembership(Dictionary<string, object> administrativeUnitMembershipInfo, Guid AdministrativeUnitId, int tenantId)
        {
            try
            {
                // A missing "id" key or a non-GUID value throws, and the catch below skips that
                // entry.
                var odataMemberId = new Guid(administrativeUnitMembershipInfo["id"].ToString());
                var odataType = administrativeUnitMembershipInfo["@odata.type"].ToString();
                var type = odataType.TrimStart("#microsoft.graph.");
                // Only the presence of "@removed" matters; its value is never read. A removal
                // therefore produces a row flagged deleted rather than no row.
                AdministrativeUnitMember administrativeUnitMember = new AdministrativeUnitMember(tenantId, AdministrativeUnitId, odataMemberId,
                    AdministrativeUnitMember.ParseMemberType(type), administrativeUnitMembershipInfo.ContainsKey("@removed"));
                DBService.TryInsertOrUpdate(administrativeUnitMember);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

        }

        [directoryObjectAttribute("AdministrativeUnit")]
        public static void HandleObjectBasedMethods(int tenantId, InitialSyncStatCalculator objectSyncInfo, bool isInitialSync, HashSet<Guid> groupId, int changeCount)
        {
            if (changeCount > 0)
            {
            }
        }
    }


    /// <summary>
    /// Keys the table on tenantId plus objectId; the id property used elsewhere is not mapped.
    /// </summary>
    public class AdministrativeUnitMap : ClassMapping<AdministrativeUnit>
    {
        public AdministrativeUnitMap()
        {
            Table(DirectoryObject.GetTableName(typeof(AdministrativeUnit)));
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.objectId);
            });
            // Description and membershipRule get a length of 4001, while the other strings use the
            // default length.
            Property(x => x.description, mapping => { mapping.Length(4001); });
            Property(x => x.visibility);
            Property(x => x.displayName);
            Property(x => x.membershipRule, mapping => { mapping.Length(4001); });
            Property(x => x.membershipRuleProcessingState);
            Property(x => x.membershipType);
            Property(x => x.membershipTypeCode);
            Property(x => x.isMemberManagementRestricted);
            Property(x => x.members);
            Property(x => x.deletedDateTime);
            Property(x => x.objectType);
            Property(x => x.aad_isDeleted);
            Property(x => x.aad_isSoftDeleted);
        }

    }
    public class AdministrativeUnitMember
    {
        /// <summary>
        /// Column names are computed once from the property names and spliced into the raw SQL
        /// below, so they must match what the mapping produces.
        /// </summary>
        private static readonly string tenantIdColumn = StringUtil.CamelCaseToUnderscroreCase("tenantId");
        private static readonly string administrativeUnitIdColumn = StringUtil.CamelCaseToUnderscroreCase("administrativeUnitId");
        private static readonly string memberIdColumn = StringUtil.CamelCaseToUnderscroreCase("memberId");
        private static readonly string isDeletedColumn = StringUtil.CamelCaseToUnderscroreCase("isDeleted");
        private static readonly string administrativeUnitTable = DirectoryObject.GetTableName(typeof(AdministrativeUnit));
        private static readonly string membersColumn = StringUtil.CamelCaseToUnderscroreCase("members");
        private static readonly string objectIdColumn = StringUtil.CamelCaseToUnderscroreCase("objectId");
        public virtual int tenantId { get; set; }
        public virtual Guid administrativeUnitId { get; set; }
        public virtual Guid memberId { get; set; }
        public virtual int memberType { get; set; }
        public virtual bool isDeleted { get; set; }

        public AdministrativeUnitMember()
        {
        }

        public AdministrativeUnitMember(int tenantId, Guid administrativeUnitId, Guid memberId, int memberType, bool isDeleted)
        {
            this.tenantId = tenantId;
            this.administrativeUnitId = administrativeUnitId;
            this.memberId = memberId;
            this.memberType = memberType;
            this.isDeleted = isDeleted;
        }

        /// <summary>
        /// Matches case-insensitively against GroupMemberType. An unmatched name logs and yields
        /// Unknown instead of throwing.
        /// </summary>
        public static int ParseMemberType(string odataType)
        {
            if (Enum.TryParse(odataType, true, out Constants.GroupMemberType parsedMemberType)) return (int)parsedMemberType;
            Log.Info("Unknown administrative unit member type '" + odataType + "'");
            return (int)Constants.GroupMemberType.Unknown;
        }

        /// <summary>
        /// Only User, Group and AADDevices map to a member type; any other object type, or null,
        /// gives Unknown.
        /// </summary>
        public static int ToMemberType(Constants.DirectoryObjectType objectType)
        {
            if (objectType == Constants.DirectoryObjectType.User) return (int)Constants.GroupMemberType.User;
            if (objectType == Constants.DirectoryObjectType.Group) return (int)Constants.GroupMemberType.Group;
            if (objectType == Constants.DirectoryObjectType.AADDevices) return (int)Constants.GroupMemberType.Device;
            Log.Info("Unsupported administrative unit member type '" + objectType?.name + "'");
            return (int)Constants.GroupMemberType.Unknown;
        }

        /// <summary>
        /// Restoring upserts the row with isDeleted false and then recounts the unit, so the
        /// restored member is counted again.
        /// </summary>
        public static void RestoreMember(int tenantId, Guid administrativeUnitId, Guid memberId, Constants.DirectoryObjectType memberObjectType)
        {
            try
            {
                DBService.TryInsertOrUpdate(new AdministrativeUnitMember(tenantId, administrativeUnitId, memberId, ToMemberType(memberObjectType), false));
                UpdateMemberCount(tenantId, administrativeUnitId);
                Log.Info($"T:{tenantId} Restored object {memberId} as member of administrative unit {administrativeUnitId}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void UpdateMemberCount(int tenantId, Guid administrativeUnitId)
        {
            try
            {
                // Sets the unit's members column to its count of rows not flagged deleted; for
                // example, three rows with one flagged gives 2.
                string sql = $"update {administrativeUnitTable} set {membersColumn} =\r\n                        (select count(*) from {AdministrativeUnitMemberMap.tableName} m\r\n                          where m.{tenantIdColumn} = :tenantId and m.{administrativeUnitIdColumn} = :administrativeUnitId and m.{isDeletedColumn} = false)\r\n                    where {tenantIdColumn} = :tenantId and {objectIdColumn} = :administrativeUnitId";
                using (var dbSession = DBService.GetSession(false))
                {
                    dbSession.CreateSQLQuery(sql)
                    .SetParameter("tenantId", tenantId)
                    .SetParameter("administrativeUnitId", administrativeUnitId)
                    .ExecuteUpdate();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public static void HandleMemberDeletion(int tenantId, Guid memberId)
        {
            // The isDeleted = false filter means only live memberships are flagged, so resultCount
            // is the number newly removed and a repeated call returns 0.
            string sql = $"update {AdministrativeUnitMemberMap.tableName} set {isDeletedColumn} = true\r\n                    where {tenantIdColumn} = :tenantId and {memberIdColumn} = :memberId and {isDeletedColumn} = false";
            // Recounts every unit in the tenant that has any row for this member, including the
            // rows just flagged, so each affected unit drops by one.
            string updateMemberCount = $"update {administrativeUnitTable} au set {membersColumn} =\r\n                        (select count(*) from {AdministrativeUnitMemberMap.tableName} m\r\n                          where m.{tenantIdColumn} = au.{tenantIdColumn} and m.{administrativeUnitIdColumn} = au.{objectIdColumn} and m.{isDeletedColumn} = false)\r\n                    where au.{tenantIdColumn} = :tenantId and au.{objectIdColumn} in\r\n                        (select removed.{administrativeUnitIdColumn} from {AdministrativeUnitMemberMap.tableName} removed\r\n                          where removed.{tenantIdColumn} = :tenantId and removed.{memberIdColumn} = :memberId)";
            try
            {
                using (var dbSession = DBService.GetSession(false))
                {
                    using (var tx = dbSession.BeginTransaction())
                    {
                        int resultCount = dbSession.CreateSQLQuery(sql)
                            .SetParameter("tenantId", tenantId)
                            .SetParameter("memberId", memberId)
                            .ExecuteUpdate();
                        // Nothing was flagged, so the recount is skipped and the uncommitted
                        // transaction is discarded when disposed.
                        if (resultCount == 0) return;
                        dbSession.CreateSQLQuery(updateMemberCount)
                            .SetParameter("tenantId", tenantId)
                            .SetParameter("memberId", memberId)
                            .ExecuteUpdate();
                        // Flags and recounts commit together, so counts never reflect half of the
                        // change.
                        tx.Commit();
                        Log.Info($"T:{tenantId} Removed deleted object {memberId} from {resultCount} administrative unit(s)");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Equality uses tenant, unit and member only; memberType and isDeleted are ignored, and a
        /// null argument compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var o = (AdministrativeUnitMember)obj;
            return o?.tenantId == tenantId && o.administrativeUnitId == administrativeUnitId && o.memberId == memberId;
        }

        public override int GetHashCode()
        {
            // Hashes the same three fields joined as text, so equal objects get equal hashes.
            return String.Join("|", new List<object> { tenantId, administrativeUnitId, memberId }).GetHashCode();
        }

        public virtual string GetTableName()
        {
            return AdministrativeUnitMemberMap.tableName;
        }
    }
}
