/*
 * Holds a SharePoint field audit record and maps it with NHibernate as a joined subclass of
 * AuditRecord in its own table. Equality and hashing both rest on TenantId and Id, the same pair
 * the map joins on, so hashed collections treat two instances with that pair as one record.
 * Transform defers to the base record and only adds failure handling.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SharePointFieldOperation : AuditRecord
    {
        public virtual string EventSource { get; set; }

        public virtual string UserAgent { get; set; }

        public virtual Guid WebId { get; set; }

        public virtual Guid CorrelationId { get; set; }

        public virtual Guid ApplicationId { get; set; }

        public virtual string ApplicationDisplayName { get; set; }

        public virtual string ItemType { get; set; }

        public virtual string ListBaseTemplateType { get; set; }

        public virtual string ListBaseType { get; set; }

        public virtual Guid ListId { get; set; }

        public virtual Guid ListTitle { get; set; }

        public virtual Guid Site { get; set; }

        public override bool Equals(object obj)
        {
            // The as-cast yields null when obj is null or another type, so the comparison below
            // returns false.
            var b = obj as SharePointFieldOperation;
            return (int?)b?.TenantId == TenantId && b.Id == Id;
        }

        public override int GetHashCode()
        {
            // Hashes the two key values joined by a bar, so a TenantId of 7 and an Id of 42 hash
            // the string "7|42", and instances that compare equal produce the same hash.
            return string.Join("|", new List<object> { TenantId, Id }).GetHashCode();
        }

        public override void Transform()
        {
            try
            {
                // Any exception from the base conversion is logged and swallowed, leaving the
                // record with whatever fields were set before the failure.
                base.Transform();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }

    public class SharePointFieldOperationMap : JoinedSubclassMapping<SharePointFieldOperation>
    {
        public SharePointFieldOperationMap()
            : base()
        {
            Table(tableName);
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
                k.NotNullable(true);
                k.OnDelete(NHibernate.Mapping.ByCode.OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });
            // Length 4001 is set on the free-text columns; NHibernate treats string lengths above
            // 4000 as large text rather than as a sized column.
            Property(x => x.EventSource, mapping => { mapping.Length(4001); });
            Property(x => x.UserAgent, mapping => { mapping.Length(4001); });
            Property(x => x.WebId);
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

        public static string tableName = $"O365Audit_{StringUtil.CamelCaseToUnderscroreCase(nameof(SharePointFieldOperation))}";
    }
}
