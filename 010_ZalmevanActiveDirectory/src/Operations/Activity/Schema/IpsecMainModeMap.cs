/*
 * Maps IpsecMainMode to its own table as a joined subclass of the audit record mapping, linked to
 * the base row by the same five key columns that IpsecMainMode uses for equality. The table name
 * is derived once from the type name. The constructor then declares the key and one column per
 * property, with four text columns given an explicit length of 4001 and the rest left at the
 * mapper's default length.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class IpsecMainModeMap : JoinedSubclassMapping<IpsecMainMode>
    {
        /// <summary>
        /// Built from ad_audit_ plus the converted type name when the class is first used.
        /// </summary>
        public static string tableName = $"ad_audit_{StringUtil.CamelCaseToUnderscroreCase(typeof(IpsecMainMode).Name)}";
        public IpsecMainModeMap()
        {
            base.Table(tableName);
            // Deleting the base audit row cascades in the database to this row, and because the
            // key is non-null and unique, each base record has at most one main-mode row.
            base.Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));         
                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            Property(p => p.notification, mapping => mapping.Length(4001));
            Property(p => p.LocalMMPrincipalName, mapping => mapping.Length(4001));
            Property(p => p.RemoteMMPrincipalName);
            Property(p => p.LocalAddress);
            Property(p => p.LocalKeyModPort);
            Property(p => p.RemoteAddress, mapping => mapping.Length(4001));
            Property(p => p.RemoteKeyModPort);
            Property(p => p.KeyModName);
            Property(p => p.MMAuthMethod);
            Property(p => p.MMCipherAlg);
            Property(p => p.MMIntegrityAlg);
            Property(p => p.DHGroup);
            Property(p => p.MMLifetime);
            Property(p => p.QMLimit);
            Property(p => p.Role, mapping => mapping.Length(4001));
            Property(p => p.MMImpersonationState);
            Property(p => p.MMFilterID);
            Property(p => p.MMSAID);
            Property(p => p.LocalMMCertHash);
            Property(p => p.LocalMMIssuingCA);
            Property(p => p.LocalMMRootCA);
            Property(p => p.RemoteMMCertHash);
            Property(p => p.RemoteMMIssuingCA);
            Property(p => p.RemoteMMRootCA);
            Property(p => p.FailurePoint);
            Property(p => p.FailureReason);
            Property(p => p.State);
            Property(p => p.InitiatorCookie);
            Property(p => p.ResponderCookie);
            Property(p => p.ProfileChanged);
            Property(p => p.IpSecSecurityAssociationId);
            Property(p => p.IpSecSecurityAssociationName);
        }
    }
}
