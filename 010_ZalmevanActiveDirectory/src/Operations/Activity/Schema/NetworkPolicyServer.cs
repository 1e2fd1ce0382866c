/*
 * Holds the Network Policy Server audit record and its NHibernate mapping. Raw event fields arrive
 * as strings, and Transform runs the base step before deriving T_SubjectUserSid from
 * SubjectUserSid through the shared value transformer. The map stores every raw field plus that
 * derived value in a table of its own, joined to the parent record's row by the five identity
 * columns. Equals and GetHashCode use the same five columns, so in-memory identity matches the row
 * key.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    /// <summary>
    /// All members are virtual so that NHibernate can build lazy-loading proxies of this type.
    /// </summary>
    public class NetworkPolicyServer : ActiveDirectoryAuditRecord
    {
        public virtual string SubjectUserSid { get; set; }

        public virtual string SubjectUserName { get; set; }

        public virtual string SubjectDomainName { get; set; }

        public virtual string FullyQualifiedSubjectUserName { get; set; }

        public virtual string SubjectMachineSID { get; set; }

        public virtual string SubjectMachineName { get; set; }

        public virtual string FullyQualifiedSubjectMachineName { get; set; }

        public virtual string MachineInventory { get; set; }

        public virtual string CalledStationID { get; set; }

        public virtual string CallingStationID { get; set; }

        public virtual string NASIPv4Address { get; set; }

        public virtual string NASIPv6Address { get; set; }

        public virtual string NASIdentifier { get; set; }

        public virtual string NASPortType { get; set; }

        public virtual string NASPort { get; set; }

        public virtual string ClientName { get; set; }

        public virtual string ClientIPAddress { get; set; }

        public virtual string ProxyPolicyName { get; set; }

        public virtual string NetworkPolicyName { get; set; }

        public virtual string AuthenticationProvider { get; set; }

        public virtual string AuthenticationServer { get; set; }

        public virtual string AuthenticationType { get; set; }

        public virtual string EAPType { get; set; }

        public virtual string AccountSessionIdentifier { get; set; }

        public virtual string QuarantineState { get; set; }

        public virtual string QuarantineSessionIdentifier { get; set; }

        public virtual string LoggingResult { get; set; }

        public virtual string ReasonCode { get; set; }

        public virtual string Reason { get; set; }

        public virtual string ExtendedQuarantineState { get; set; }

        public virtual string QuarantineSessionID { get; set; }

        public virtual string QuarantineHelpURL { get; set; }

        public virtual string QuarantineSystemHealthResult { get; set; }

        public virtual string QuarantineGraceTime { get; set; }

        /// <summary>
        /// Filled by Transform rather than read from input. XmlIgnore keeps it out of XML
        /// serialization, yet the map below still persists it as a column.
        /// </summary>
        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }

        /// <summary>
        /// Call only after the raw fields are set, because the derived SID is computed from
        /// SubjectUserSid at call time. The base step runs first, and calling again overwrites
        /// T_SubjectUserSid with a fresh value.
        /// </summary>
        public override void Transform()
        {
            base.Transform();
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid);
        }

        /// <summary>
        /// Identity is the five key columns only, the same set the map uses as the join key, so two
        /// records of one event compare equal whatever their other fields hold. An obj of another
        /// type, or null, is not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not NetworkPolicyServer other)
                return false;
            if ((other.TenantId == TenantId && other.MachineId == MachineId && other.Computer == Computer && other.EventID == EventID && other.EventRecordID == EventRecordID))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds one string from the five key values joined by '|' and hashes it, so records that
        /// Equals treats as equal get equal hashes. For example, values whose text is 1, 2, DC01,
        /// 6272 and 500 give "1|2|DC01|6272|500".
        /// </summary>
        public override int GetHashCode()
        {
            return String.Join("|", new List<object>() { TenantId, MachineId, Computer, EventID ,EventRecordID}).GetHashCode();
        }
    }

    public class NetworkPolicyServerMap : JoinedSubclassMapping<NetworkPolicyServer>
    {
        /// <summary>
        /// The table name is the 'ad_audit_' prefix plus the class name passed through
        /// StringUtil.CamelCaseToUnderscroreCase. It is computed once, when the type is
        /// initialized.
        /// </summary>
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(nameof(NetworkPolicyServer));
        public NetworkPolicyServerMap()
        {
            Table(tableName);
            base.Key(k =>
            {
                // Key columns must match the parent's identity columns in name and order, because
                // the joined row is found by this composite key. Cascade delete drops this row
                // when its parent row is deleted.
                k.Columns(c => c.Name("TenantId"), c => c.Name("MachineId"), c => c.Name("Computer"),c => c.Name("EventID"), c => c.Name("EventRecordID"));
                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            // Each raw property maps to a column of the same name with no column settings, in the
            // same order as the class declares them.
            base.Property(p => p.SubjectUserSid);

            base.Property(p => p.SubjectUserName);

            base.Property(p => p.SubjectDomainName);

            base.Property(p => p.FullyQualifiedSubjectUserName);

            base.Property(p => p.SubjectMachineSID);

            base.Property(p => p.SubjectMachineName);

            base.Property(p => p.FullyQualifiedSubjectMachineName);

            base.Property(p => p.MachineInventory);

            base.Property(p => p.CalledStationID);

            base.Property(p => p.CallingStationID);

            base.Property(p => p.NASIPv4Address);

            base.Property(p => p.NASIPv6Address);

            base.Property(p => p.NASIdentifier);

            base.Property(p => p.NASPortType);

            base.Property(p => p.NASPort);

            base.Property(p => p.ClientName);

            base.Property(p => p.ClientIPAddress);

            base.Property(p => p.ProxyPolicyName);

            base.Property(p => p.NetworkPolicyName);

            base.Property(p => p.AuthenticationProvider);

            base.Property(p => p.AuthenticationServer);

            base.Property(p => p.AuthenticationType);

            base.Property(p => p.EAPType);

            base.Property(p => p.AccountSessionIdentifier);

            base.Property(p => p.QuarantineState);

            base.Property(p => p.QuarantineSessionIdentifier);

            base.Property(p => p.LoggingResult);

            base.Property(p => p.ReasonCode);

            base.Property(p => p.Reason);

            base.Property(p => p.ExtendedQuarantineState);

            base.Property(p => p.QuarantineSessionID);

            base.Property(p => p.QuarantineHelpURL);

            base.Property(p => p.QuarantineSystemHealthResult);

            base.Property(p => p.QuarantineGraceTime);

            // The derived SID is persisted alongside the raw SubjectUserSid, so Transform must run
            // before the record is saved for this column to be filled.
            base.Property(p => p.T_SubjectUserSid);
        }
    }
}
