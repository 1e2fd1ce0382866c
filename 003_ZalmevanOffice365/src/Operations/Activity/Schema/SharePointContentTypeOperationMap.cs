/*
 * Maps SharePointContentTypeOperation to its own table as an NHibernate joined subclass, so the
 * columns listed here live in a row joined by key to the parent table's row. The constructor sets
 * the table, the join key and the column options. It reads a static table name, which is
 * initialized before any instance constructor runs.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Text.Json.Serialization;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SharePointContentTypeOperationMap : JoinedSubclassMapping<SharePointContentTypeOperation>
    {
        public SharePointContentTypeOperationMap()
            : base()
        {
            Table(tableName);
            // The join key is the composite TenantId plus Id, and cascade on delete lets the
            // database remove this row when the matching parent row is deleted.
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
                k.NotNullable(true);
                k.OnDelete(NHibernate.Mapping.ByCode.OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });
            Property(x => x.EventSource, mapping => { mapping.Length(4001); });
            Property(x => x.UserAgent, mapping => { mapping.Length(4001); });
            Property(x => x.WebId);
            Property(x => x.ListTitle);
            Property(x => x.CorrelationId);
            Property(x => x.ApplicationId);
            Property(x => x.ApplicationDisplayName, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.ItemType, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.ListBaseTemplateType, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.ListBaseType, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.ListId);
            Property(x => x.ListTitle);
            Property(x => x.Site);
        }

        public static string tableName = $"O365Audit_{StringUtil.CamelCaseToUnderscroreCase(nameof(SharePointContentTypeOperation))}";
    }
}
