/*
 * Maps the FilePermissionCollection entity onto a relational table through NHibernate's by-code
 * ClassMapping and creates that table's extra database indexes. The constructor sets the table
 * name, a six-part composite key, plain columns, embedded components whose columns carry a prefix,
 * and several string and integer sets stored as JSON columns. CreateIndexes runs separately from
 * the mapping and reports whether the index tasks recorded under one BatchExecutionTracker name
 * are all finished. Both parts share the static tableName.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Zalmevan.ProductCore.AutomatedDataCollection;
using JsonCustomNhibernateType = Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;
using NHibernate.Mapping.ByCode.Conformist;
using Npgsql;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    public class FilePermissionMap : ClassMapping<FilePermissionCollection>
    {
        public FilePermissionMap()
        {
            // Each component's column prefix is this string plus the member name with its first
            // letter raised by FirstCharToUpper, so the link component gets the prefix
            // componentLink. Distinct prefixes keep the columns of the four embedded types from
            // clashing.
            var componentStr = "component";
            Table(tableName);
            // A row is identified only by all six values together: tenant, site type, site, drive,
            // file and permission id. Any lookup or update by key must supply every one of them.
            ComposedId(map =>
            {
                map.Property(x => x.tenantIdPk);
                map.Property(x => x.siteType);
                map.Property(x => x.siteIdPk);
                map.Property(x => x.driveIdPk);
                map.Property(x => x.fileIdPk);
                map.Property(x => x.id);
            });
            Property(x => x.sharepointIdsSiteId);
            Property(x => x.sharepointIdsWebId);
            Property(x => x.sharepointIdsListId);
            Property(x => x.sharepointIdsListItemUniqueId);
            Property(x => x.parentIdPk);
            Component(x => x.link, SharingLink.GetComponentMapAction(componentStr + nameof(FilePermissionCollection.link).FirstCharToUpper()));
            Component(x => x.invitation, SharingInvitation.GetComponentMapAction(componentStr + nameof(FilePermissionCollection.invitation).FirstCharToUpper()));
            Component(x => x.inheritedFrom, ItemReference.GetComponentMapAction(componentStr + nameof(FilePermissionCollection.inheritedFrom).FirstCharToUpper()));
            Component(x => x.grantedTo, IdentitySet.GetComponentMapAction(componentStr + nameof(FilePermissionCollection.grantedTo).FirstCharToUpper()));
            Property(x => x.role);
            Property(x => x.isInherited);
            Property(x => x.isInheritedFromRoot);
            Property(x => x.expirationDateTime);
            // Free-text and URL columns get an explicit length of 4001, which the mapping sets for
            // shareId, linkWebUrl, SharedSource, displayName and filePath.
            Property(x => x.shareId, mapping => { mapping.Length(4001); });
            Property(x => x.linkWebUrl, mapping => { mapping.Length(4001); });
            Property(x => x.externalDomainsCount);
            Property(x => x.externalUsersCount);
            Property(x => x.UsersCount);
            Property(x => x.GroupsCount);
            Property(x => x.internalUsersCount);
            Property(x => x.isDeleted);
            Property(x => x.SharedSource, mapping => { mapping.Length(4001); });
            Property(x => x.SharedScope);
            Property(x => x.linkType);
            Property(x => x.displayName, mapping => { mapping.Length(4001); });
            Property(x => x.filePath, mapping => { mapping.Length(4001); });
            Property(x => x.permissionType);
            // Each Hash* set is persisted as a single JSON column through the project's JsonType,
            // so the whole set is written and read as one value rather than as a child table.
            Property(x => x.HashId, map =>
            {

                map.Type<JsonCustomNhibernateType.JsonType<HashSet<int>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.HashGroupLoginName, map =>
            {

                map.Type<JsonCustomNhibernateType.JsonType<HashSet<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.HashGroups, map =>
            {

                map.Type<JsonCustomNhibernateType.JsonType<HashSet<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.HashUserLoginName, map =>
            {

                map.Type<JsonCustomNhibernateType.JsonType<HashSet<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.HashUsers, map =>
            {

                map.Type<JsonCustomNhibernateType.JsonType<HashSet<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.HashExternalDomains, map =>
            {

                map.Type<JsonCustomNhibernateType.JsonType<HashSet<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.HashExternalUsers, map =>
            {

                map.Type<JsonCustomNhibernateType.JsonType<HashSet<string>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.hasPassword);
            Property(x => x.link_PreventsDownload);
            Property(x => x.updatedDateTime);
            Property(x => x.linkRole);
            Property(x => x.usersAreInvites);
            Property(x => x.isExternal); 

        }

        /// <summary>
        /// The table name is built from a fixed prefix plus the entity's class name, passed through
        /// CamelCaseToUnderscroreCase. The column names in CreateIndexes use the same conversion,
        /// so the mapping and the index statements refer to the same names.
        /// </summary>
        public static string tableName = $"spod_analytics{nameof(FilePermissionCollection)}".CamelCaseToUnderscroreCase();

        /// <summary>
        /// Returns true once the tracker reports no pending tasks, and logs that status before
        /// returning. The tracker name is shared across runs of this method, so its pending state
        /// decides whether any index work is attempted.
        /// </summary>
        public static bool CreateIndexes()
        {
            var tableIndex = new BatchExecutionTracker("DBIndex_FilePermissionCollection", false);           
            // Nothing is pending, so the indexes count as already handled and no index statements
            // are issued.
            if (!tableIndex.HasAnyPendingTask())
                return true; 
            // This composite index is built on the lowercased parent id, file id and permission
            // id. The task key ends in _parentid_id, while the index itself is named with the
            // _toLower suffix.
            tableIndex.Execute(tableName + "_parentid_id",
                () => DBService.CreateIndex(tableName, new List<string> { $"lower({nameof(FilePermissionCollection.parentIdPk).CamelCaseToUnderscroreCase()})",
                                                                          $"lower({nameof(FilePermissionCollection.fileIdPk).CamelCaseToUnderscroreCase()})",$"lower({nameof(FilePermissionCollection.id).CamelCaseToUnderscroreCase()})"   }, tableName + "_toLower"));
            // This index is built on the expiration column alone, with the task key and the index
            // name both ending in _expiration_data_time.
            tableIndex.Execute(tableName + "_expiration_data_time",
                () => DBService.CreateIndex(tableName, new List<string> { $"{nameof(FilePermissionCollection.expirationDateTime).CamelCaseToUnderscroreCase()}"}, tableName + "_expiration_data_time"));

            tableIndex.Done();
            // The status is computed only after Done, so it reflects the tracker's state once both
            // Execute calls have run.
            var status = !tableIndex.HasAnyPendingTask();
            Log.Info($"DBIndex Status: {status}");
            return status;
        } 
    }
}
