/*
 * Holds one IPsec main-mode audit event as a subclass of ActiveDirectoryAuditRecord, with one
 * property per event field and nullable numbers so absent values stay null. Transform adds no
 * conversion of its own and only runs the base step. Equals and GetHashCode both use the five
 * values that form the database key, so two instances loaded separately for the same event compare
 * equal and land in the same hash bucket.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class IpsecMainMode : ActiveDirectoryAuditRecord
    {
        public virtual string notification { get; set; }
        public virtual string LocalMMPrincipalName { get; set; }
        public virtual string RemoteMMPrincipalName { get; set; }
        public virtual string LocalAddress { get; set; }
        public virtual int? LocalKeyModPort { get; set; }
        public virtual string RemoteAddress { get; set; }
        public virtual int? RemoteKeyModPort { get; set; }
        public virtual string KeyModName { get; set; }
        public virtual string MMAuthMethod { get; set; }
        public virtual string MMCipherAlg { get; set; }
        public virtual string MMIntegrityAlg { get; set; }
        public virtual string DHGroup { get; set; }
        public virtual int? MMLifetime { get; set; }
        public virtual int? QMLimit { get; set; }
        public virtual string Role { get; set; }
        public virtual string MMImpersonationState { get; set; }
        public virtual long? MMFilterID { get; set; }
        public virtual long? MMSAID { get; set; }
        public virtual string LocalMMCertHash { get; set; }
        public virtual string LocalMMIssuingCA { get; set; }
        public virtual string LocalMMRootCA { get; set; }
        public virtual string RemoteMMCertHash { get; set; }
        public virtual string RemoteMMIssuingCA { get; set; }
        public virtual string RemoteMMRootCA { get; set; }
        public virtual string FailurePoint { get; set; }
        public virtual string FailureReason { get; set; }
        public virtual string State { get; set; }
        public virtual string InitiatorCookie { get; set; }
        public virtual string ResponderCookie { get; set; }
        public virtual string ProfileChanged { get; set; }
        public virtual string IpSecSecurityAssociationId { get; set; }
        public virtual string IpSecSecurityAssociationName { get; set; }

        /// <summary>
        /// Only the base conversion runs; none of this class's own fields are changed.
        /// </summary>
        public override void Transform()
        {
            base.Transform();
        }

        public override bool Equals(Object obj)
        {
            // An argument that is not an IpsecMainMode, including null, compares unequal.
            IpsecMainMode ipsecMainMode = obj as IpsecMainMode;
            if (ReferenceEquals(ipsecMainMode, null))
                return false;
            // Only the key fields are compared, so two records for the same event with different
            // payload fields still count as equal.
            if (ipsecMainMode.TenantId == this.TenantId &&
                ipsecMainMode.MachineId == this.MachineId &&
                ipsecMainMode.Computer == this.Computer &&
                ipsecMainMode.EventID == this.EventID &&
                ipsecMainMode.EventRecordID == this.EventRecordID)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Joins the key values with "|" and hashes the resulting string, so records that are
            // equal under Equals always hash alike. For key values printing as 1, 2, DC01, 4650
            // and 7, the string is 1|2|DC01|4650|7, and a null value joins as an empty string.
            return String.Join("|", new List<object>
            {
                    this.TenantId, this.MachineId, this.Computer, this.EventID, this.EventRecordID
            }
            ).GetHashCode();
        }
    }
}
