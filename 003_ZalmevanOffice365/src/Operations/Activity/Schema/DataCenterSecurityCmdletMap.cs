/*
 * Defines an audit record that carries elevation details and event data on top of AuditRecord,
 * together with its NHibernate joined-subclass mapping. Equality rests on the TenantId and Id
 * pair, which is also the key the mapping uses to join this table to the base table. The mapping
 * builds the table name from the class name and maps each property as a column, giving text
 * columns length 4001.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Linq.Expressions;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class DataCenterSecurityCmdlet : AuditRecord
    {
        //properties

        public virtual DateTime StartTime { get; set; }

        public virtual String EffectiveOrganization { get; set; }

        public virtual DateTime ElevationTime { get; set; }

        public virtual String ElevationApprover { get; set; }

        public virtual DateTime ElevationApprovedTime { get; set; }

        public virtual Guid ElevationRequestId { get; set; }

        public virtual String ElevationRole { get; set; }

        public virtual int ElevationDuration { get; set; }

        public virtual String GenericInfo { get; set; }

        public virtual int DataCenterSecurityEventType { get; set; }

        public override bool Equals(object obj)
        {
            // A safe cast: an argument of any other type becomes null and is treated like a null
            // argument.
            var p = obj as DataCenterSecurityCmdlet;
            // Uses the same identity rule as GetHashCode: only TenantId and Id take part, and
            // every elevation field is ignored.
            return (p?.TenantId == TenantId && p.Id == Id);
        }

        public override int GetHashCode()
        {
            // Builds a string such as "t1|42" from the pair and hashes it, so two records that
            // Equals accepts give the same hash.
            return String.Join("|",
                new System.Collections.Generic.List<object>
                {
                    TenantId, Id
                }).GetHashCode();
        }
    }

    public class DataCenterSecurityCmdletMap : JoinedSubclassMapping<DataCenterSecurityCmdlet>
    {
        public static string tableName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(DataCenterSecurityCmdlet).Name);

        public DataCenterSecurityCmdletMap()
        {
            Table(tableName);

            Key(k =>
            {
                // The subclass row shares its TenantId and Id key with the base audit row and is
                // joined to that row on it.
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
                k.NotNullable(true);
                // Deleting the base audit row also removes the row here through the cascading
                // foreign key.
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            Property<DateTime>(x => x.StartTime);
            Property<String>(x => x.EffectiveOrganization, mapping => mapping.Length(4001));
            Property<DateTime>(x => x.ElevationTime);
            Property<String>(x => x.ElevationApprover, mapping => mapping.Length(4001));
            Property<DateTime>(x => x.ElevationApprovedTime);
            Property<Guid>(x => x.ElevationRequestId);
            Property<String>(x => x.ElevationRole, mapping => mapping.Length(4001));
            // Integers and dates take NHibernate's default mapping for their type, with no length
            // set.
            Property<int>(x => x.ElevationDuration);
            Property<String>(x => x.GenericInfo, mapping => mapping.Length(4001));
            Property<int>(x => x.DataCenterSecurityEventType);
        }
    }
}
