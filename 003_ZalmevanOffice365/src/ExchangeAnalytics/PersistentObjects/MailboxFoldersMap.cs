/*
 * Maps MailboxFolders to a table named "Email_" plus the converted type name, keyed on tenantId,
 * mailboxId and id, the same triple that Equals and GetHashCode use. Members not listed here are
 * not stored: the OData fields, removed, error, pageSize, retryCount, pageSizeStreak, the extended
 * properties and the computed cache ids. A reloaded folder therefore has them at their constructor
 * or default values.
 */
using System;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public class MailboxFoldersMap : ClassMapping<MailboxFolders>
    {

        public static string tableName = "Email_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MailboxFolders).Name);

        public MailboxFoldersMap()
        {
            Table(tableName);

            // NHibernate compares composite keys through the entity's own Equals and GetHashCode,
            // which cover exactly these three fields.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.mailboxId);
                map.Property(x => x.id);
            });

            this.Property(x => x.exchangeGuid);
            this.Property(x => x.Guid);
            this.Property(x => x.parentFolderId, mapping => mapping.Length(4001));
            this.Property(x => x.parentFolderName, mapping => mapping.Length(4001));
            this.Property(x => x.parentFolderWellKnownName, mapping => mapping.Length(4001));
            this.Property(x => x.foldertype);
            this.Property(x => x.folderVisibility);
            
            this.Property(x => x.displayName, mapping => mapping.Length(4001));
            this.Property(x => x.childFolderCount);

            this.Property(x => x.totalItemCount);
            this.Property(x => x.totalItemComputed);

            this.Property(x => x.unreadItemCount);
            this.Property(x => x.unreadItemComputed);

            this.Property(x => x.sizeInBytesComputed);
            this.Property(x => x.sizeInBytes);


            this.Property(x => x.wellKnownName, mapping => mapping.Length(4001));
            this.Property(x => x.isHidden);
            this.Property(x => x.isDefault);
            this.Property(x => x.isSupported);

            this.Property(x => x.deletedFolder);
            this.Property(x => x.folderDeletionStatus);
            this.Property(x => x.markMessageDeletionStatus);

            // The paging and delta links are saved with the row, so they survive between loads.
            this.Property(x => x.nextlink, mapping => mapping.Length(4001));
            this.Property(x => x.deltalink, mapping => mapping.Length(4001));

            this.Property(x => x.lastSyncTime);
            this.Property(x => x.lastSuccessfulSyncTime);
            this.Property(x => x.lastEmailSentTime);
            this.Property(x => x.lastEmailReceivedTime);
            this.Property(x => x.lastEmailModifiedTime);

            this.Property(x => x.inactiveDays);
            this.Property(x => x.needToQueryForLastSentTime);
            this.Property(x => x.needToQueryForLastReceviedTime);
            this.Property(x => x.needToQueryForLastModifiedTime);

            // entryId has no length set, so it gets the mapping's default string length.
            this.Property(x => x.entryId);
        }
    }
}
