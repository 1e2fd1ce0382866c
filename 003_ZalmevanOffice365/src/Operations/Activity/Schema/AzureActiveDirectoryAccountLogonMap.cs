/*
 * Maps the AzureActiveDirectoryAccountLogon entity with NHibernate's by-code API as a joined
 * subclass, so its own columns sit in a separate table joined to the parent record's table through
 * a shared key. The table name is fixed once in a static field, the key is the TenantId and Id
 * column pair, and each mapped property becomes a column, most with an explicit length of 4001.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Linq.Expressions;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class AzureActiveDirectoryAccountLogonMap : JoinedSubclassMapping<AzureActiveDirectoryAccountLogon>
    {
        /// <summary>
        /// Built from the entity's type name passed through CamelCaseToUnderscroreCase, with
        /// O365Audit_ in front; being public and static, other code can read the same name without
        /// creating a map.
        /// </summary>
        public static string tableName = $"O365Audit_{typeof(AzureActiveDirectoryAccountLogon).Name.CamelCaseToUnderscroreCase()}";
        public AzureActiveDirectoryAccountLogonMap()
        {
            Table($"{tableName}");

            // The joined-subclass key repeats the parent's composite identity, so each row here
            // pairs with the parent row that has the same TenantId and Id.
            Key(k =>
            {                                                                        
                k.Columns(
                                  c1 => c1.Name("TenantId"),
                                  c2 => c2.Name("Id"));
                k.NotNullable(true);
                // Deleting the parent row removes the matching row in this table through the
                // foreign key's on-delete cascade.
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);            
                k.Update(true);
            });

            // No mapping action is given here or for LoginStatus, so these two columns take
            // NHibernate's default type and length for their property types.
            Property(x => x.AzureActiveDirectoryEventType);
            Property(x => x.T_ExtendedProperties, mapping =>
            {
                
                    // Every text property below that has a mapping action gets this same length of
                    // 4001.
                    mapping.Length(4001);
                
            });
            Property(x => x.T_ModifiedProperties, mapping =>
            {
                
                    mapping.Length(4001);
                
            });
            Property(x => x.T_Actor, mapping =>
            {
                
                    mapping.Length(4001);
                
            });
            Property(x => x.ActorContextId, mapping =>
            {
                
                    mapping.Length(4001);
                
            }); 
            Property(x => x.ActorIpAddress, mapping =>
            {
                
                    mapping.Length(4001);
                
            });
            Property(x => x.InterSystemsId, mapping =>
            {
                
                    mapping.Length(4001);
                
            }); 
            Property(x => x.IntraSystemId, mapping =>
            {
                
                    mapping.Length(4001);
                
            }); 
            Property(x => x.SupportTicketId, mapping =>
            {
                
                    mapping.Length(4001);
                
            }); 
            Property(x => x.T_Target, mapping =>
            {
                
                    mapping.Length(4001);
                
            }); 
            Property(x => x.TargetContextId, mapping =>
            {
                
                    mapping.Length(4001);
                
            });
            Property(x => x.Application,mapping =>
            {
                
                    mapping.Length(4001);
                
            });
            Property(x => x.Client,mapping =>
            {
                
                    mapping.Length(4001);
                
            });
            Property(x => x.LoginStatus);
            Property(x => x.UserDomain,mapping =>
            {
                
                    mapping.Length(4001);
                
                });
            Property(x => x.Device,mapping =>
            {
                
                    mapping.Length(4001);
                
            });
            Property(x => x.OS,mapping =>
            {
                
                    mapping.Length(4001);
                
            });
            Property(x => x.DevicePlatform,mapping =>
            {
                
                    mapping.Length(4001);
                
            });

        }
    }
}
