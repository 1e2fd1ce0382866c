/*
 * Maps FolderActivities rows to a table named after the type, keyed on tenant, mailbox, folder,
 * comments and update time, with the remaining text columns given a length of 4001.
 */
using Zalmevan.Common.Utils;
using System;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;


namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public class FolderChangeTrackingMap : ClassMapping<FolderActivities>
    {
        /// <summary>
        /// Computed once when the type initialises: the prefix "Email_" followed by whatever
        /// CamelCaseToUnderscroreCase returns for "FolderActivities".
        /// </summary>
        public static string tableName = "Email_" + StringUtil.CamelCaseToUnderscroreCase(typeof(FolderActivities).Name);

        public FolderChangeTrackingMap()
        {
            Table(tableName);

            // Because comments and updatedTime are part of the key, one folder can hold many rows,
            // one for each distinct comment and time pair.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.mailboxId);
                map.Property(x => x.folderId);
                map.Property(x => x.comments);
                map.Property(x => x.updatedTime);
            });

            this.Property(x => x.Guid);
            this.Property(x => x.activityType);
            this.Property(x => x.folderName, mapping => mapping.Length(4001));
            this.Property(x => x.ParentFolderId_oldValue, mapping => mapping.Length(4001));
            this.Property(x => x.ParentFolderId_changedValue, mapping => mapping.Length(4001));
            this.Property(x => x.previousValue, mapping => mapping.Length(4001));
            this.Property(x => x.currentValue, mapping => mapping.Length(4001));
        }
    }
}
