/*
 * Maps the KerberosAuthenticationService audit record to its own table as an NHibernate joined
 * subclass, so each row holds only this type's columns and joins the shared audit table through a
 * five-column key. Raw event fields and their T_-prefixed transformed counterparts are stored as
 * separate columns side by side.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class KerberosAuthenticationServiceMap : JoinedSubclassMapping<KerberosAuthenticationService>
    {
        /// <summary>
        /// The table name is the fixed prefix ad_audit_ followed by a conversion of the entity's
        /// class name. It is computed once, when the class is first used, and the other audit maps
        /// build their names the same way.
        /// </summary>
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(KerberosAuthenticationService).Name);

        public KerberosAuthenticationServiceMap()
        {
            Table(tableName);
            Key(k =>
            {
                // The key repeats the five fields the entity's identity rests on, and the columns
                // keep these names and this order to line up with the parent table's key.
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                k.NotNullable(true);
                // Deleting the parent audit row removes this row at database level too, so the
                // subclass row does not outlive it.
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });
            Property(p => p.TargetSid);
            Property(p => p.T_TargetSid);
            Property(p => p.TargetUserName);
            Property(p => p.TargetDomainName);
            Property(p => p.ServiceName);
            Property(p => p.ServiceSid);
            Property(p => p.T_ServiceSid);
            Property(p => p.T_TicketOptions);
            Property(p => p.TicketOptionsValue);
            Property(p => p.T_Status);
            Property(p => p.StatusValue);
            Property(p => p.T_TicketEncryptionType);
            Property(p => p.TicketEncryptionTypeValue);
            Property(p => p.PreAuthType);
            Property(p => p.T_PreAuthType);
            Property(p => p.IpAddress);
            Property(p => p.IpPort);
            Property(p => p.CertIssuerName);
            Property(p => p.CertSerialNumber);
            Property(p => p.CertThumbprint);
            Property(p => p.PossibleCauses);
            Property(p => p.LogonGuid);
            Property(p => p.TransmittedServices);
            Property(p => p.ResponseTicket);
            Property(p => p.AccountSupportedEncryptionTypes);
            Property(p => p.ServiceSupportedEncryptionTypes);
            Property(p => p.ServiceAvailableKeys);
            Property(p => p.DCSupportedEncryptionTypes);
            Property(p => p.DCAvailableKeys);
            Property(p => p.ClientAdvertizedEncryptionTypes);
            Property(p => p.SessionKeyEncryptionType);
            Property(p => p.PreAuthEncryptionType);
            Property(p => p.AccountAvailableKeys);
            Property(p => p.RequestTicketHash);
            Property(p => p.ResponseTicketHash);
        }
    }
}
