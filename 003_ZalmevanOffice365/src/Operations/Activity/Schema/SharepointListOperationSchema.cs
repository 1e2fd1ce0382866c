/*
 * Defines the SharePoint list audit record and its NHibernate joined-subclass mapping. The entity
 * adds list and web identifiers to AuditRecord and equates records by TenantId and Id. Its
 * Transform only runs the base transform and logs any failure rather than rethrowing it.
 * SharepointListOperationMap stores the added properties in their own table, joined to the base
 * record's table on the (TenantId, Id) key.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SharepointListOperation : AuditRecord
    {
        public virtual string EventSource { get; set; }
        public virtual string UserAgent { get; set; }
        public virtual Guid WebId { get; set; }
        public virtual Guid CorrelationId { get; set; }
        public virtual Guid ApplicationId { get; set; }
        public virtual string ApplicationDisplayName { get; set; }
        public virtual string ItemType { get; set; }
        public virtual Guid ListId { get; set; }
        public virtual Guid ListTitle { get; set; }
        public virtual Guid Site { get; set; }
        public virtual string ListBaseTemplateType { get; set; }
        public virtual string ListBaseType { get; set; }

        public override bool Equals(object obj)
        {
            // A null or other-typed obj makes t null, so t?.TenantId is null and the result is
            // false before t.Id is read.
            SharepointListOperation t = obj as SharepointListOperation;

            if (t?.TenantId == TenantId &&
            t.Id == Id)
            {
                return true;
            }
            return false;
        }
        public override int GetHashCode()
        {
            return String.Join<Object>("|", new List<Object> { TenantId, Id }).GetHashCode();
        }
        public override void Transform()
        {
            try
            {
                base.Transform();
            }
            catch (Exception ex) 
            {
                Log.Exception(ex);
            }
        }
    }

    public class SharepointListOperationMap : JoinedSubclassMapping<SharepointListOperation>
    {
        /// <summary>
        /// Computed once from the entity's type name with the "O365Audit_" prefix, so renaming the
        /// class renames the table.
        /// </summary>
        public static string tableName = $"O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(SharepointListOperation).Name);

        public SharepointListOperationMap()
        {
            Table(tableName);
            // This row shares its key with the base record's row: both columns are required and
            // unique. OnDeleteAction.Cascade makes the database delete this row when the matching
            // base row is deleted.
            Key(k =>
            {
                k.Columns(
                    c1 => c1.Name("TenantId"),
                    c2 => c2.Name("Id"));
                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            Property(x => x.EventSource, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.UserAgent, mapping =>
            {
                mapping.Length(4001);
            });
            // Guid properties are mapped without options, so NHibernate chooses the column type
            // from the property type.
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
    }
}
