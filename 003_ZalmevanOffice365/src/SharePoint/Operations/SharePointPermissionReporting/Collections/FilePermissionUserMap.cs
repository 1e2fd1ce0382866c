/*
 * Maps the FilePermissionUser entity to its NHibernate table and builds the lookup indexes that
 * table needs. The constructor declares the table name, an eight-column composite key and the
 * remaining columns. CreateIndexes is a static method that needs no mapping instance; it runs
 * index creation through a BatchExecutionTracker, so its result shows whether any index task is
 * still pending. Both use the static tableName, so the indexes are created on the mapped table.
 */
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;


namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    public class FilePermissionUserMap : ClassMapping<FilePermissionUser>
    {
        /// <summary>
        /// Built once from a fixed prefix plus the entity's type name, passed through the
        /// camel-to-underscore converter; CreateIndexes reuses it as the table name and as the
        /// prefix of every task key and index name.
        /// </summary>
        public static string tableName = StringUtil.CamelCaseToUnderscroreCase("spod_analytics" + typeof(FilePermissionUser).Name);


        public FilePermissionUserMap()
        {
            Table(tableName);
            
            // A row is identified by tenant, site type, site, drive, parent, file, permission and
            // email together, so a user holding a given permission on a given file is stored once;
            // the string key parts get a length of 4001.
            ComposedId(c =>
            {
                c.Property(x => x.tenantIdPk);
                c.Property(x => x.siteType);
                c.Property(x => x.siteIdPk);
                c.Property(x => x.driveIdPk);
                c.Property(x => x.parentIdPk, mapping => { mapping.Length(4001); });
                c.Property(x => x.fileIdPk, mapping => { mapping.Length(4001); });
                c.Property(x => x.permissionIdPk, mapping => { mapping.Length(4001); });
                c.Property(x => x.email, mapping => { mapping.Length(4001); });
            });
            Property(x => x.displayname);
            Property(x => x.sharepointIdsSiteId);
            Property(x => x.sharepointIdsWebId);
            Property(x => x.sharepointIdsListId);
            Property(x => x.sharepointIdsListItemUniqueId);
            Property(x => x.permissionType);
            Property(x => x.loginName, mapping => { mapping.Length(4001); });
            Property(x => x.email, mapping => { mapping.Length(4001); });
            Property(x => x.memberType);
            Property(x => x.guidId);
            Property(x => x.siteUserorGroupId);
            Property(x => x.isInherited);
            Property(x => x.domain, mapping => { mapping.Length(4001); });
            Property(x => x.insertedTime);
            Property(x => x.isDeleted);
            Property(x => x.isExternalUser);
            Property(x => x.sharedSource, mapping => { mapping.Length(4001); });
            Property(x => x.isInvited);
            Property(x => x.addUserToFileStat);
            Property(x => x.isFirstSeen);
            Property(x => x.linkType);
            Property(x => x.role);
            Property(x => x.isInheritedFromRoot);
            Property(x => x.linkRole);
            Property(x => x.isLink);
        }
        /// <summary>
        /// Returns true at once when the tracker has no pending task; otherwise it submits both
        /// index tasks, calls Done, and reports true only if nothing is then left pending.
        /// </summary>
        public static bool CreateIndexes()
        {
                var tracker = new BatchExecutionTracker("DBIndex_FilePermissionUser");
                if (!tracker.HasAnyPendingTask())
                    return true;
                
                // Tracked under the key tableName + "_parentid_id" but created as index tableName
                // + "_toLower"; each column is wrapped in lower() so case-insensitive lookups on
                // parent, file, permission and display name can use the index.
                tracker.Execute(tableName + "_parentid_id", () => DBService.CreateIndex(tableName, new List<string>() { "lower(" + StringUtil.CamelCaseToUnderscroreCase(nameof(FilePermissionUser.parentIdPk)) + ")", "lower(" + StringUtil.CamelCaseToUnderscroreCase(nameof(FilePermissionUser.fileIdPk)) + ")", "lower(" + StringUtil.CamelCaseToUnderscroreCase(nameof(FilePermissionUser.permissionIdPk)) + ")", "lower(" + StringUtil.CamelCaseToUnderscroreCase(nameof(FilePermissionUser.displayname)) + ")" }, tableName + "_toLower"));
                // Single-column index on lower(email), tracked and named with the same
                // "_loweremail" suffix.
                tracker.Execute(tableName + "_loweremail", () => DBService.CreateIndex(tableName, new List<string>() { "lower(" + StringUtil.CamelCaseToUnderscroreCase(nameof(FilePermissionUser.email)) + ")" }, tableName + "_loweremail"));

                tracker.Done(false, false);

                // Checked again after Done, so any task the tracker still counts as pending yields
                // false, which is both logged and returned.
                var status = !tracker.HasAnyPendingTask();
                Log.Info($"DBIndex Status: {status}");
                return status;

        }
    }
}
