/*
 * Maps MicrosoftStream to its own table as an NHibernate joined subclass, so the base record's
 * columns live in the parent table and these extra columns live here. Rows join to the parent on
 * the composite key TenantId and Id, the same pair used by the record's Equals. Every string
 * property mapped here is given the same explicit column length.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Activity.Schema;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class MicrosoftStreamMap : JoinedSubclassMapping<MicrosoftStream>
    {
        /// <summary>
        /// The table name is derived from the class name through StringUtil, so renaming the class
        /// changes the table this mapping targets.
        /// </summary>
        public static string tableName = $"O365Audit_{StringUtil.CamelCaseToUnderscroreCase(typeof(MicrosoftStream).Name)}";
        public MicrosoftStreamMap()
        {
            Table(tableName);
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
                k.NotNullable(true);
                // Asks the database to delete a row here when its matching parent row is deleted.
                k.OnDelete(NHibernate.Mapping.ByCode.OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            Property(x => x.ClientApplicationId);
            Property(x => x.EntityPath, mapping => { mapping.Length(4001); });
            Property(x => x.OperationDetails, mapping => { mapping.Length(4001); });
            Property(x => x.ResourceTitle, mapping => { mapping.Length(4001); });
            Property(x => x.ResourceUrl, mapping => { mapping.Length(4001); });
            Property(x => x.EmailAddresses, mapping => { mapping.Length(4001); });
            Property(x => x.Added, mapping => { mapping.Length(4001); });
            Property(x => x.Role, mapping => { mapping.Length(4001); });
            Property(x => x.AllowEveryoneInOrganization);
            Property(x => x.ResourceType, mapping => { mapping.Length(4001); });
            Property(x => x.General, mapping => { mapping.Length(4001); });
            Property(x => x.Notifications, mapping => { mapping.Length(4001); });
            Property(x => x.Before, mapping => { mapping.Length(4001); });
            Property(x => x.After, mapping => { mapping.Length(4001); });
            Property(x => x.Description, mapping => { mapping.Length(4001); });
            Property(x => x.RoleAssignments, mapping => { mapping.Length(4001); });
            Property(x => x.GroupLinks, mapping => { mapping.Length(4001); });
            Property(x => x.PrivacyMode, mapping => { mapping.Length(4001); });
            Property(x => x.MemberType, mapping => { mapping.Length(4001); });
            Property(x => x.ClientApplication, mapping => { mapping.Length(4001); });
            // The role lists are stored only as these serialized JSON strings. The List<object>
            // properties themselves are not mapped.
            Property(x => x.T_viewerRole, mapping => { mapping.Length(4001); });
            Property(x => x.T_ownerRole, mapping => { mapping.Length(4001); });
            Property(x => x.ExtraGuid);
            Property(x => x.ExtraDetails, mapping => { mapping.Length(4001); });
        }
    }
}
