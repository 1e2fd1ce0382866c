/*
 * Maps ExchangeItemGroup to its own table as a joined subclass in NHibernate's by-code mapping, so
 * its columns sit in a separate table that joins back to the parent record by key. The table name
 * is built once in a static field, and the constructor registers the table, the composite key and
 * the per-property columns, which NHibernate reads when this mapping is added to its
 * configuration.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Microsoft.SharePoint.Client;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class ExchangeItemGroupRecordMap : JoinedSubclassMapping<ExchangeItemGroup>
    {
        /// <summary>
        /// Static, so the name is fixed before any map instance exists; the mailbox map reads its
        /// own equivalent field when it creates indexes.
        /// </summary>
        public static string tableName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(nameof(ExchangeItemGroup));
        public ExchangeItemGroupRecordMap()
        {
            Table(tableName);
            Key(k =>
            {
                // The key is the pair TenantId and Id, so a subclass row joins to its parent row
                // only when both values match.
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
                k.NotNullable(true);
                // Deleting the parent row removes this row through the database cascade, not
                // through a separate delete issued by NHibernate.
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            // String columns declare a length of 4001, while value-type properties such as
            // AffectedItemsCount use the default column settings.
            Property(x => x.FolderId, mapping => mapping.Length(4001));
            Property(x => x.FolderPath, mapping => mapping.Length(4001));
            Property(x => x.CrossMailboxOperations);
            Property(x => x.DestMailboxId);
            Property(x => x.DestMailboxOwnerUPN, mapping => mapping.Length(4001));
            Property(x => x.DestMailboxOwnerSid, mapping => mapping.Length(4001));
            Property(x => x.DestMailboxOwnerMasterAccountSid, mapping => mapping.Length(4001));
            Property(x => x.DestFolderId, mapping => mapping.Length(4001));
            Property(x => x.DestFolderPath, mapping => mapping.Length(4001));
            Property(x => x.T_Folders, mapping => mapping.Length(4001));
            Property(x => x.T_AffectedItems, mapping => mapping.Length(4001));
            Property(x => x.CrossMailboxOperation);
            Property(x => x.AppId);
            Property(x => x.SessionId);
            Property(x => x.InternetMessageId, mapping => mapping.Length(4001));
            Property(x => x.AffectedItemsCount);
            Property(x => x.T_appAccessContext, mapping => mapping.Length(4001));
            Property(x => x.ClientAppId);
            Property(x => x.TokenObjectId);
            Property(x => x.TokenTenantId);
        }
    }
}
