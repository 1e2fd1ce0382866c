/*
 * Holds one Kerberos authentication service audit event and turns its raw event text into
 * queryable values. Raw fields arrive through the plain string properties. Transform runs the base
 * conversion, then fills the XmlIgnore-marked properties from them using the statically imported
 * value transformers, and normalizes or overwrites a few raw fields in place. The derived
 * properties therefore stay empty until Transform has run. Equality and hashing use the five
 * database key values, so separate instances of the same event compare equal.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using static Zalmevan.ActiveDirectory.Operations.Activity.Helper.ActiveDirectoryAuditValueTransformer;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class KerberosAuthenticationService : ActiveDirectoryAuditRecord
    {
        public virtual string TargetSid { get; set; }
        public virtual string TargetUserName { get; set; }
        public virtual string TargetDomainName { get; set; }
        public virtual string ServiceName { get; set; }
        public virtual string ServiceSid { get; set; }
        public virtual string TicketOptions { get; set; }
        public virtual string Status { get; set; }
        public virtual string TicketEncryptionType { get; set; }
        public virtual string PreAuthType { get; set; }
        public virtual string IpAddress { get; set; }
        public virtual string IpPort { get; set; }
        public virtual string CertIssuerName { get; set; }
        public virtual string CertSerialNumber { get; set; }
        public virtual string CertThumbprint { get; set; }
        public virtual Guid? LogonGuid { get; set; }
        public virtual string ResponseTicket { get; set; }
        public virtual string AccountSupportedEncryptionTypes { get; set; }
        public virtual string AccountAvailableKeys { get; set; }
        public virtual string ServiceSupportedEncryptionTypes { get; set; }
        public virtual string ServiceAvailableKeys { get; set; }
        public virtual string DCSupportedEncryptionTypes { get; set; }
        public virtual string DCAvailableKeys { get; set; }
        public virtual string ClientAdvertizedEncryptionTypes { get; set; }
        public virtual string SessionKeyEncryptionType { get; set; }
        public virtual string PreAuthEncryptionType { get; set; }
        public virtual string TransmittedServices { get; set; }
        public virtual string RequestTicketHash { get; set; }
        public virtual string ResponseTicketHash { get; set; }

        /// <summary>
        /// Properties from here down are skipped by XmlSerializer, so they are never read from or
        /// written to the event XML and get their values only from Transform.
        /// </summary>
        [XmlIgnore]
        public virtual string T_TargetSid { get; set; }
        [XmlIgnore]
        public virtual int? T_TicketOptions { get; set; }
        [XmlIgnore]
        public virtual string TicketOptionsValue { get; set; }
        [XmlIgnore]
        public virtual int? T_Status { get; set; }
        [XmlIgnore]
        public virtual string PossibleCauses { get; set; }
        [XmlIgnore]
        public virtual string StatusValue { get; set; }
        [XmlIgnore]
        public virtual int? T_TicketEncryptionType { get; set; }
        [XmlIgnore]
        public virtual string TicketEncryptionTypeValue { get; set; }
        [XmlIgnore]
        public virtual string T_PreAuthType { get; set; }
        [XmlIgnore]
        public virtual string T_ServiceSid { get; set; }

        public override void Transform()
        {
            base.Transform();
            // Blank or whitespace-only names become null, so they are stored as missing rather
            // than as spaces.
            this.TargetUserName = string.IsNullOrWhiteSpace(this.TargetUserName) ? null : TargetUserName;
            this.TargetDomainName = string.IsNullOrWhiteSpace(this.TargetDomainName) ? null : TargetDomainName;
            this.ServiceName = string.IsNullOrWhiteSpace(this.ServiceName) ? null : ServiceName;
            // Transformed SIDs go to separate T_ properties, which leaves the raw SIDs unchanged.
            this.T_ServiceSid = Helper.ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(ServiceSid);
            this.T_TargetSid = Helper.ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(TargetSid);
            // Each hex code is kept twice: as its integer from HexToInt and as readable text from
            // the matching lookup.
            this.T_TicketOptions = HexToInt(TicketOptions);
            this.TicketOptionsValue = KerberosTicketOptions(TicketOptions);
            this.T_Status = HexToInt(Status);
            // When TGTResultCode returns null, both StatusValue and PossibleCauses stay null. A
            // returned dictionary must contain both the Status and Possible Causes keys, since a
            // missing key makes the indexer throw KeyNotFoundException.
            Dictionary<string, string> temp = TGTResultCode(Status);
            this.StatusValue = temp != null ? temp["Status"] : null;
            this.PossibleCauses = temp != null ? temp["Possible Causes"] : null;
            this.T_TicketEncryptionType = HexToInt(TicketEncryptionType);
            this.TicketEncryptionTypeValue = KerberosEncryptionTypes(TicketEncryptionType);
            this.T_PreAuthType = KerberosPreAuthenticationTypes(PreAuthType);
            // These three overwrite their own raw fields, so a second Transform call passes
            // already converted text back into the transformers instead of the event values.
            this.ClientAdvertizedEncryptionTypes = TransformClientAdvertizedEncryptionTypes(ClientAdvertizedEncryptionTypes);
            this.SessionKeyEncryptionType = KerberosSessionKeyEncryptionTypes(SessionKeyEncryptionType);
            this.PreAuthEncryptionType = KerberosSessionKeyEncryptionTypes(PreAuthEncryptionType);
            // Only null or empty becomes null here; other values are trimmed, so a value of three
            // spaces ends up as an empty string, not null.
            this.ResponseTicket = String.IsNullOrEmpty(this.ResponseTicket) ? null : this.ResponseTicket.Trim();
            this.RequestTicketHash = String.IsNullOrEmpty(this.RequestTicketHash) ? null : this.RequestTicketHash.Trim();
            this.ResponseTicketHash = String.IsNullOrEmpty(this.ResponseTicketHash) ? null : this.ResponseTicketHash.Trim();
        }

        /// <summary>
        /// Equality uses the five-field database key; null or a non-matching type compares
        /// as not equal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            KerberosAuthenticationService kerberos = obj as KerberosAuthenticationService;
            // The as cast yields null for an object of another type, and the first test rejects
            // that before any field is read.
            if (kerberos != null &&
                kerberos.TenantId == this.TenantId &&
                kerberos.MachineId == this.MachineId &&
                kerberos.Computer == this.Computer &&
                kerberos.EventID == this.EventID &&
                kerberos.EventRecordID == this.EventRecordID)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Uses the same scheme as Equals: the five key values are joined with "|" and the
            // string's hash is returned, which keeps equal records in the same hash bucket.
            return String.Join("|", new List<object>
            {
                    this.TenantId, this.MachineId, this.Computer, this.EventID, this.EventRecordID
            }
            ).GetHashCode();
        }
    }
}
