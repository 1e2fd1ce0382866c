/*
 * Tells NHibernate's mapping-by-code how an Azure Active Directory STS logon entity is stored as a
 * joined subclass. Its own columns live in a separate table, and each row shares a composite
 * TenantId/Id key with the parent table's row. The constructor sets the table, then the key, then
 * each extra column.
 */
using Zalmevan.Office365.Configurations;
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Dialect;
using NHibernate.Type;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalmevan.Office365.Operations.Activity.Schema
{  
    public class AzureActiveDirectoryStsLogonMap : JoinedSubclassMapping<AzureActiveDirectoryStsLogon>
    {
        /// <summary>
        /// Built once from the entity type's name with the "O365Audit_" prefix, so renaming the
        /// class renames the table.
        /// </summary>
        public static string tableName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(AzureActiveDirectoryStsLogon).Name);

        public AzureActiveDirectoryStsLogonMap()
        {
            Table(tableName);
            // The two key columns both identify this row and reference the parent row. With
            // OnDelete Cascade, the generated foreign key deletes the logon row when the database
            // deletes its parent audit row.
            Key(k => { 
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
                k.Unique(true);
                k.NotNullable(true);
                k.Update(true); 
                k.OnDelete(OnDeleteAction.Cascade);  
            });

            Property(x => x.AzureActiveDirectoryEventType);
            // Text columns get length 4001, one past the 4000-character limit of a bounded
            // nvarchar, so dialects such as SQL Server's generate an unbounded text column. The
            // event type, IsBasicAuth and ErrorNumber keep their default type mapping.
            Property(x => x.T_ExtendedProperties, mapping => { mapping.Length(4001); });
            Property(x => x.T_ModifiedProperties, mapping => { mapping.Length(4001); });
            Property(x => x.T_DeviceProperties, mapping => { mapping.Length(4001); });
            Property(x => x.T_Actor, mapping => { mapping.Length(4001); });
            Property(x => x.ActorContextId, mapping => { mapping.Length(4001); });
            Property(x => x.ActorIpAddress, mapping => { mapping.Length(4001); });
            Property(x => x.InterSystemsId, mapping => { mapping.Length(4001); });
            Property(x => x.IntraSystemId, mapping => { mapping.Length(4001); });
            Property(x => x.SupportTicketId, mapping => { mapping.Length(4001); });
            Property(x => x.T_Target, mapping => { mapping.Length(4001); });
            Property(x => x.TargetContextId, mapping => { mapping.Length(4001); });
            Property(x => x.ApplicationId, mapping => { mapping.Length(4001); });
            Property(x => x.Client, mapping => { mapping.Length(4001); });
            Property(x => x.LogonError, mapping => { mapping.Length(4001); });
            Property(x => x.LoginStatus, mapping => { mapping.Length(4001); });
            Property(x => x.UserDomain, mapping => { mapping.Length(4001); });
            Property(x => x.Application, mapping => { mapping.Length(4001); });
            Property(x => x.IsBasicAuth);
            Property(x => x.ErrorNumber);
            Property(x => x.Device, mapping => { mapping.Length(4001); });
            Property(x => x.OS, mapping => { mapping.Length(4001); });
            Property(x => x.DevicePlatform, mapping => { mapping.Length(4001); });
            Property(x => x.T_associatedAdminUnits, mapping => { mapping.Length(4001); });
        }
    }
}
