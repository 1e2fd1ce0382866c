/*
 * Maps the Group entity onto a relational table with NHibernate's by-code mapping and provides a
 * separate routine that creates lookup indexes for that table. The constructor sets the table
 * name, a two-part key and every persisted column. Three role-flag columns are stored as
 * PostgreSQL varbit through a custom user type. createIndex is independent of the mapping: it asks
 * a batch tracker whether work is pending, attempts each index step only in that case, and returns
 * whether every attempted step succeeded.
 */
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using NHibernate.Mapping.ByCode;
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// NHibernate reads the configuration built in this constructor when the mapping class is added
    /// to its model.
    /// </summary>
    public class GroupMap : ClassMapping<Group>
    {
        public GroupMap()
        {
            // The table name comes from DirectoryObject.GetTableName, the same call createIndex
            // uses, so both refer to one table.
            Table(DirectoryObject.GetTableName(typeof(Group)));
            // A row is identified by tenant plus object id together, so the same object id can be
            // stored once for each tenant.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.objectId);
            });

            Property(x => x.deletionTimestamp);
            // Long free-text and serialized list columns get an explicit length of 4001 instead of
            // the default string length.
            Property(x => x.description, mapping => { mapping.Length(4001); });
            Property(x => x.dirSyncEnabled);
            Property(x => x.displayName);
            Property(x => x.lastDirSyncTime);
            Property(x => x.mail);
            Property(x => x.mailEnabled);
            Property(x => x.mailNickname);
            Property(x => x.objectType);
            Property(x => x.onPremisesSecurityIdentifier);
            Property(x => x.provisioningErrors, mapping => { mapping.Length(4001); });
            Property(x => x.proxyAddresses, mapping => { mapping.Length(4001); });
            Property(x => x.securityEnabled);
            Property(x => x.caPolicyCount);
            Property(x => x.appAssignmentCount);
            Property(x => x.aad_isDeleted);
            Property(x => x.aad_isSoftDeleted);
            Property(x => x.manager);
            Property(x => x.directReports);
            Property(x => x.memberOf);
            Property(x => x.members);
            // isEmpty is the only column in this mapping declared NOT NULL.
            Property(x => x.isEmpty, nullable => nullable.NotNullable(true));
            Property(x => x.externalUserCount);
            Property(x => x.assignedLabels, mapping => { mapping.Length(4001); });
            Property(x => x.assignedLicenses, mapping => { mapping.Length(4001); });
            Property(x => x.groupAssignedLicenses, mapping => { mapping.Length(4001); });
            Property(x => x.classification);
            Property(x => x.createdDateTime);
            Property(x => x.deletedDateTime);
            Property(x => x.expirationDateTime);
            Property(x => x.groupTypes);
            Property(x => x.groupTypesFlag);
            Property(x => x.creationOptions);
            Property(x => x.creationOptionsFlag);
            Property(x => x.resourceBehaviorOptionsFlag);
            Property(x => x.hasMembersWithLicenseErrors);
            Property(x => x.isAssignableToRole);
            Property(x => x.licenseProcessingState);
            Property(x => x.membershipRule, mapping => { mapping.Length(4001); });
            Property(x => x.membershipRuleProcessingState);
            Property(x => x.membersWithLicenseErrors);
            Property(x => x.resourceProvisioningOptionsFlag);
            Property(x => x.isTeamEnabled);
            Property(x => x.onPremisesDomainName);
            Property(x => x.onPremisesLastSyncDateTime);
            Property(x => x.onPremisesNetBiosName);
            Property(x => x.onPremisesProvisioningErrors);
            Property(x => x.onPremisesSamAccountName);
            Property(x => x.onPremisesSyncEnabled);
            Property(x => x.permissionGrants);
            Property(x => x.preferredDataLocation);
            Property(x => x.preferredLanguage);
            Property(x => x.renewedDateTime);
            Property(x => x.securityIdentifier);
            Property(x => x.settings);
            Property(x => x.theme);
            Property(x => x.transitiveMemberOf);
            Property(x => x.ownersCount);
            Property(x => x.visibility);
            Property(x => x.visibilityCode);
            Property(x => x.membershipType);
            Property(x => x.userAsMemberCount);
            Property(x => x.groupAsMemberCount);
            Property(x => x.contactAsMemberCount);
            Property(x => x.deviceAsMemberCount);
            Property(x => x.servicePrincipalAsMemberCount);
            Property(x => x.isExpirationPeriodApplied);
            Property(x => x.activeOwners);
            Property(x => x.activeMembers);
            Property(x => x.isGroupRenewed);
            Property(x => x.groupType);
            Property(x => x.uniqueName);
            Property(x => x.isRestored);
            // Each role-flag set is persisted through BitArrayUserType. TypeNameCustomizer tells
            // it which BitArrayDynamic type to build, and the column's SQL type is forced to
            // varbit, a variable-length bit string.
            Property(x => x.roleFlags, mapping => { mapping.Type<BitArrayUserType>(new TypeNameCustomizer(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName)); mapping.Column(col => col.SqlType("varbit")); });
            Property(x => x.managementRoleFlags, mapping => { mapping.Type<BitArrayUserType>(new TypeNameCustomizer(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName)); mapping.Column(col => col.SqlType("varbit")); });
            Property(x => x.nonManagementRoleFlags, mapping => { mapping.Type<BitArrayUserType>(new TypeNameCustomizer(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName)); mapping.Column(col => col.SqlType("varbit")); });
            Property(x => x.activeGuestUsers);

        }
        /// <summary>
        /// A failed index step does not throw here. It only turns the returned value false.
        /// </summary>
        public static bool createIndex()
        {
            var is_successful_so_far = true;

            // The name "DBIndex_Group" scopes the tracker's pending-task state to this table's
            // indexes.
            BatchExecutionTracker batchTask = new BatchExecutionTracker("DBIndex_Group", false);
            // When the tracker reports no pending work, the method returns true without creating
            // any index.
            if (!batchTask.HasAnyPendingTask())
            {
                return true;
            }
            // The non-short-circuit &= still runs every Execute call after an earlier failure. For
            // example, a false first step followed by a true second step leaves the result false.
            // This index covers lower() of the display-name column, which supports
            // case-insensitive lookups.
            is_successful_so_far &= (batchTask.Execute(DirectoryObject.GetTableName(typeof(Group)) + "_lower_display_name", () => DBService.CreateIndex(DirectoryObject.GetTableName(typeof(Group)), new List<string>() { "lower(" + StringUtil.CamelCaseToUnderscroreCase("displayName") + ")" }, DirectoryObject.GetTableName(typeof(Group)) + "_lower_display_name", false)));

            // A composite index on creation time, then lowered display name, both descending,
            // which suits listings sorted newest first.
            is_successful_so_far &= (batchTask.Execute(DirectoryObject.GetTableName(typeof(Group)) + "_creted_date_time_lower_display_name", () => DBService.CreateIndex(DirectoryObject.GetTableName(typeof(Group)), new List<string>() { StringUtil.CamelCaseToUnderscroreCase("createdDateTime") + " Desc", "lower(" + StringUtil.CamelCaseToUnderscroreCase("displayName") + ")  Desc" }, DirectoryObject.GetTableName(typeof(Group)) + "created_date_time_lower_display_name", false)));

            // Done is called whether or not the individual steps succeeded.
            batchTask.Done(false);
            return is_successful_so_far;
        }
    }
}
