/*
 * Maps SecurityComplianceCenterEOPCmdlet audit records to their own table as an NHibernate joined
 * subclass, so each row links to its base record row through a two-column key. The constructor
 * sets the table name, the key's behaviour and the column mappings, giving most string columns a
 * length of 4001.
 */
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class EOPCmdletMap : JoinedSubclassMapping<SecurityComplianceCenterEOPCmdlet>
    {
        /// <summary>
        /// Built once, when the class is first used, from the entity's type name, so renaming the
        /// class renames the table.
        /// </summary>
        public static string tableName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(SecurityComplianceCenterEOPCmdlet).Name);

        public EOPCmdletMap()
        {
            Table(tableName);
            Key(k =>
            {
                // The key is TenantId plus Id together, so both columns are needed to join a row
                // to its base record.
                k.Columns(c1 => c1.Name("TenantId"),
                         c2 => c2.Name("Id"));
                k.NotNullable(true);
                // Deleting the base record row also deletes the matching row in this table.
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });
            Property(x => x.StartTime);
            Property(x => x.ClientRequestId, mapping => { mapping.Length(4001); });
            Property(x => x.CmdletVersion, mapping => { mapping.Length(4001); });
            Property(x => x.EffectiveOrganization, mapping => { mapping.Length(4001); });
            Property(x => x.UserServicePlan, mapping => { mapping.Length(4001); });
            Property(x => x.ClientApplication, mapping => { mapping.Length(4001); });
            Property(x => x.Parameters, mapping => { mapping.Length(4001); });
            Property(x => x.NonPiiParameters, mapping => { mapping.Length(4001); });
            // StartTime and this property keep NHibernate's default column mapping, with no length
            // set.
            Property(x => x.SecurityComplianceCenterEventType);
            Property(x => x.ExtractDetailsString, mapping => { mapping.Length(4001); });
            Property(x => x.Members, mapping => { mapping.Length(4001); });
            Property(x => x.FilterName, mapping => { mapping.Length(4001); });
            Property(x => x.CaseType, mapping => { mapping.Length(4001); });
            Property(x => x.NotifyUser, mapping => { mapping.Length(4001); });
            Property(x => x.RetentionDuration, mapping => { mapping.Length(4001); });
            Property(x => x.LocationsUsed, mapping => { mapping.Length(4001); });
            Property(x => x.Activity, mapping => { mapping.Length(4001); });
        }

    }
}
