/*
 * Holds one authentication-policy audit record. Its raw properties take part in XML serialization,
 * while the derived ones, marked XmlIgnore, do not. Transform fills the T_ properties from their
 * raw counterparts and rewrites several raw policy values in place as readable text. It then packs
 * thirteen of them into JSON in ModifiedProperties and, for event IDs 4716, 4717 and 4718, derives
 * the domain name or the access fields. Equals and GetHashCode use the same five columns that
 * AuthenticationPolicyChangeMap declares as the key of the record's own NHibernate table.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class AuthenticationPolicyChange : ActiveDirectoryAuditRecord
    {
        /// <summary>
        /// Call this once per record: several raw properties are overwritten with their readable
        /// forms, so a second call would feed converted text back in, e.g. "5 invalid logon
        /// attempts" would become "5 invalid logon attempts invalid logon attempts".
        /// </summary>
        public override void Transform()
        {
            base.Transform();
            // Filled only after all the in-place rewrites below, so the JSON holds the readable
            // forms.
            Dictionary<string, string> mod_props = new Dictionary<string, string>();
            // Each T_ property gets the transformed form of its raw counterpart, which stays
            // unchanged; T_Flags alone is passed this record instead of null as its second
            // argument.
            T_TargetSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(TargetSid, null);
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid, null);
            T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(SubjectLogonId, null);
            T_SidFilteringEnabled= ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(SidFilteringEnabled);
            T_OperationId = ActiveDirectoryAuditValueTransformer.HexToLong(OperationId, null);
            T_EntryType = ActiveDirectoryAuditValueTransformer.TrustedForestEntryType(EntryType, null);
            T_Flags = ActiveDirectoryAuditValueTransformer.TrustedForestEntryFlags(Flags, this);

            // T_DomainSid prefers DomainName. The SID is transformed only when DomainName is null
            // or empty and DomainSid is not, and a whitespace or "-" SID then gives null. Any
            // other DomainName, "-" included, is copied as it is, so DomainName "-" yields
            // T_DomainSid "-".
            if (string.IsNullOrEmpty(DomainName) && !string.IsNullOrEmpty(DomainSid))
            {
                T_DomainSid = (!string.IsNullOrWhiteSpace(DomainSid) && DomainSid != "-" ? ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(DomainSid, null) : null);
            }
            else
            {
                T_DomainSid = DomainName;
            }

            // Unlike the T_ steps, these four durations replace the raw values, so their columns
            // store the transformed text.
            MinPasswordAge = ActiveDirectoryAuditValueTransformer.DurationTransformer(MinPasswordAge);
            MaxPasswordAge = ActiveDirectoryAuditValueTransformer.DurationTransformer(MaxPasswordAge);
            LockoutObservationWindow = ActiveDirectoryAuditValueTransformer.DurationTransformer(LockoutObservationWindow);
            LockoutDuration = ActiveDirectoryAuditValueTransformer.DurationTransformer(LockoutDuration);
            T_PasswordProperties = ActiveDirectoryAuditValueTransformer.PasswordProperties(PasswordProperties);
            T_DomainBehaviorVersion= ActiveDirectoryAuditValueTransformer.DomainBehaviorVersion(DomainBehaviorVersion);

            // Only the exact "-" is replaced, so a null or empty category stays as it is. The
            // result is "Domain Attributes" when MachineAccountQuota, MixedDomainMode or the raw
            // DomainBehaviorVersion holds something other than blank or "-", and "Others"
            // otherwise.
            if (DomainPolicyChanged == "-")
            {
                if ((!string.IsNullOrWhiteSpace(MachineAccountQuota) && MachineAccountQuota != "-") || (!string.IsNullOrWhiteSpace(MixedDomainMode) && MixedDomainMode != "-") || (!string.IsNullOrWhiteSpace(DomainBehaviorVersion) && DomainBehaviorVersion != "-"))
                {
                    DomainPolicyChanged = "Domain Attributes";
                }
                else
                {
                    DomainPolicyChanged = "Others";
                }
            }

            // The three count fields follow one rule: a blank or "-" value stays unchanged, "0"
            // becomes a fixed phrase, and any other text gets a unit appended, e.g. "5" becomes "5
            // invalid logon attempts". The comparison is on text, so "00" is not treated as zero.
            if (!string.IsNullOrWhiteSpace(LockoutThreshold) && LockoutThreshold != "-")
            {
                if (LockoutThreshold != "0")
                {
                    LockoutThreshold = LockoutThreshold + " invalid logon attempts";
                }
                else
                {
                    LockoutThreshold = "Account will not lock out";
                }
            }

            if (!string.IsNullOrWhiteSpace(MinPasswordLength) && MinPasswordLength != "-")
            {
                if (MinPasswordLength != "0")
                {
                    MinPasswordLength = MinPasswordLength + " characters";
                }
                else
                {
                    MinPasswordLength = "No password required";
                }
            }

            if (!string.IsNullOrWhiteSpace(PasswordHistoryLength) && PasswordHistoryLength != "-")
            {
                if (PasswordHistoryLength != "0")
                {
                    PasswordHistoryLength = PasswordHistoryLength + " passwords remembered";
                }
                else
                {
                    PasswordHistoryLength = "Do not keep password history";
                }
            }

            // Relies on the category set above. Inside this branch "0" and "-" give "Disabled",
            // and anything else, null included, gives "Enabled".
            if (!string.IsNullOrWhiteSpace(DomainPolicyChanged) && DomainPolicyChanged.Contains("Logoff Policy"))
            {
                if (ForceLogoff != "0" && ForceLogoff != "-")
                {
                    ForceLogoff = "Enabled";
                }
                else
                {
                    ForceLogoff = "Disabled";
                }
            }

            // The thirteen keys are distinct, so Add never throws here. PasswordProperties and
            // DomainBehaviorVersion go in as their T_ forms and the rest as the rewritten raw
            // values; null values are added as null.
            mod_props.Add("MinPasswordAge", MinPasswordAge);
            mod_props.Add("MaxPasswordAge", MaxPasswordAge);
            mod_props.Add("ForceLogoff", ForceLogoff);
            mod_props.Add("LockoutThreshold", LockoutThreshold);
            mod_props.Add("LockoutObservationWindow", LockoutObservationWindow);
            mod_props.Add("LockoutDuration", LockoutDuration);
            mod_props.Add("PasswordProperties", T_PasswordProperties);
            mod_props.Add("MinPasswordLength", MinPasswordLength);
            mod_props.Add("PasswordHistoryLength", PasswordHistoryLength);
            mod_props.Add("MixedDomainMode", MixedDomainMode);
            mod_props.Add("MachineAccountQuota", MachineAccountQuota);
            mod_props.Add("DomainBehaviorVersion", T_DomainBehaviorVersion);
            mod_props.Add("OemInformation", OemInformation);
            ModifiedProperties = mod_props.ToJsonString(false);

            // This runs after T_DomainSid and ModifiedProperties are set, so a DomainName filled
            // in here reaches neither of them.
            if (this.EventID == 4716 && DomainName == "-")
            {
                DomainName = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(DomainSid, "trustedDomain");
            }
            // Event 4717 reads AccessGranted and 4718 reads AccessRemoved. Other event IDs leave
            // AccessRight and AccessValue untouched.
            if (this.EventID == 4717)
            {
                AccessValue = ActiveDirectoryAuditValueTransformer.AccessRight(AccessGranted, null);
                AccessRight = AccessGranted;
            }
            else if (this.EventID == 4718)
            {
                AccessValue = ActiveDirectoryAuditValueTransformer.AccessRight(AccessRemoved, null);
                AccessRight = AccessRemoved;
            }

            // Keeps only the trimmed text after the first "(" up to the next ")", e.g. "A ( B ) C"
            // becomes "B". A value lacking either parenthesis is kept whole.
            if (AccessValue != null && AccessValue.Contains('(') && AccessValue.Contains(')'))
            {
                AccessValue = AccessValue.Split('(')[1].Split(')')[0].Trim();
            }
        }

        /// <summary>
        /// Identity uses the same five columns as the table key. An object of another type, or
        /// null, is not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not AuthenticationPolicyChange other)
                return false;
            return other.TenantId == TenantId && other.MachineId == MachineId && other.Computer == Computer && other.EventID == this.EventID && other.EventRecordID == EventRecordID;
        }

        /// <summary>
        /// Hashes the same five key values that Equals compares, joined with "|", so records that
        /// Equals matches get equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object> { TenantId, MachineId, Computer, this.EventID, EventRecordID }).GetHashCode();
        }

        /// <summary>
        /// The properties are virtual, which NHibernate needs in order to build proxies for the
        /// class.
        /// </summary>
        public virtual string SubjectUserSid { get; set; }

        public virtual string SubjectUserName { get; set; }

        public virtual string SubjectDomainName { get; set; }

        public virtual string SubjectLogonId { get; set; }

        public virtual string DomainName { get; set; }

        public virtual string DomainSid { get; set; }

        public virtual int? TdoType { get; set; }

        public virtual int? TdoDirection { get; set; }

        public virtual int? TdoAttributes { get; set; }

        public virtual string SidFilteringEnabled { get; set; }
        /// <summary>
        /// XmlSerializer skips XmlIgnore properties, so they are never read from the XML and get
        /// their values only in code or from the database.
        /// </summary>
        [XmlIgnore]
        public virtual string T_SidFilteringEnabled { get; set; }

        public virtual string TargetSid { get; set; }
        [XmlIgnore]
        public virtual string T_TargetSid { get; set; }

        public virtual string AccessGranted { get; set; }

        public virtual string AccessRemoved { get; set; }

        public virtual string ForestRoot { get; set; }

        public virtual string ForestRootSid { get; set; }

        public virtual string OperationId { get; set; }
        [XmlIgnore]
        public virtual long? T_OperationId { get; set; }

        public virtual int? EntryType { get; set; }
        [XmlIgnore]
        public virtual string T_EntryType { get; set; }

        public virtual int? Flags { get; set; }
        [XmlIgnore]
        public virtual string T_Flags { get; set; }

        public virtual string TopLevelName { get; set; }

        public virtual string DnsName { get; set; }

        public virtual string NetbiosName { get; set; }

        public virtual string DomainPolicyChanged { get; set; }
        
        public virtual string PrivilegeList { get; set; }
		
        public virtual string MachineAccountQuota { get; set; }

        public virtual string MinPasswordAge { get; set; }

        public virtual string MaxPasswordAge { get; set; }

        public virtual string ForceLogoff { get; set; }

        public virtual string LockoutThreshold { get; set; }

        public virtual string LockoutObservationWindow { get; set; }

        public virtual string LockoutDuration { get; set; }

        public virtual string PasswordProperties { get; set; }
        [XmlIgnore]
        public virtual string T_PasswordProperties { get; set; }

        public virtual string MinPasswordLength { get; set; }

        public virtual string PasswordHistoryLength { get; set; }

        public virtual string MixedDomainMode { get; set; }

        public virtual string DomainBehaviorVersion { get; set; }
        [XmlIgnore]
        public virtual string T_DomainBehaviorVersion { get; set; }

        public virtual string OemInformation { get; set; }

        [XmlIgnore]
        public virtual string ModifiedProperties { get; set; }

        public virtual string KerberosPolicyChange { get; set; }
        [XmlIgnore]
        public virtual string T_KerberosPolicyChange { get; set; }

        [XmlIgnore]
        public virtual string AccessRight { get; set; }
        [XmlIgnore]
        public virtual string AccessValue { get; set; }
		
        [XmlIgnore]
        public virtual string T_DomainSid { get; set; }
        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }
        [XmlIgnore]
        public virtual long? T_SubjectLogonId { get; set; }
    }
	
    /// <summary>
    /// Joined-subclass mapping: these columns live in a separate table whose key refers to the base
    /// record's row.
    /// </summary>
    public class AuthenticationPolicyChangeMap : JoinedSubclassMapping<Activity.Schema.AuthenticationPolicyChange>
    {
        /// <summary>
        /// Built once from the class name, passed through StringUtil.CamelCaseToUnderscroreCase and
        /// prefixed with "ad_audit_".
        /// </summary>
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(AuthenticationPolicyChange).Name);
        public AuthenticationPolicyChangeMap()
        {
            Table(tableName);
            // The key is the five identity fields that Equals uses. OnDelete Cascade puts ON
            // DELETE CASCADE on the foreign key, so removing the base row removes this row as
            // well.
            Key(
                k =>
                {
                    k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                    k.NotNullable(true);
                    k.OnDelete(OnDeleteAction.Cascade);
                    k.Unique(true);
                    k.Update(true);
                });
            // SubjectLogonId and OperationId are stored only in their T_ forms, while the other
            // raw and derived pairs keep both columns.
            Property(p => p.SubjectUserSid);
            Property(p => p.T_SubjectUserSid);
            Property(p => p.SubjectUserName);
            Property(p => p.SubjectDomainName);
            Property(p => p.T_SubjectLogonId);
            Property(p => p.DomainName);
            Property(p => p.DomainSid);
            Property(p => p.TdoType);
            Property(p => p.TdoDirection);
            Property(p => p.TdoAttributes);
            Property(p => p.SidFilteringEnabled);
            Property(p => p.T_SidFilteringEnabled);
            Property(p => p.TargetSid);
            Property(p => p.T_TargetSid);
            Property(p => p.AccessGranted);
            Property(p => p.AccessRemoved);
            Property(p => p.ForestRoot);
            Property(p => p.ForestRootSid);
            Property(p => p.T_OperationId);
            Property(p => p.EntryType);
            Property(p => p.Flags);
            Property(p => p.TopLevelName);
            Property(p => p.DnsName);
            Property(p => p.NetbiosName);
            Property(p => p.T_EntryType);
            Property(p => p.T_Flags);
            Property(p => p.DomainName);
            Property(p => p.DomainSid);
            Property(p => p.T_DomainSid);
            Property(p => p.DomainPolicyChanged);
            // PrivilegeList, ModifiedProperties and the two Kerberos fields are the only columns
            // given length 4001; the rest use the default length.
            Property(p => p.PrivilegeList, mapping => mapping.Length(4001));
            Property(p => p.MachineAccountQuota);
            Property(p => p.MinPasswordAge);
            Property(p => p.MaxPasswordAge);
            Property(p => p.ForceLogoff);
            Property(p => p.LockoutThreshold);
            Property(p => p.LockoutObservationWindow);
            Property(p => p.LockoutDuration);
            Property(p => p.PasswordProperties);
            Property(p => p.T_PasswordProperties);
            Property(p => p.MinPasswordLength);
            Property(p => p.PasswordHistoryLength);
            Property(p => p.MixedDomainMode);
            Property(p => p.DomainBehaviorVersion);
            Property(p => p.T_DomainBehaviorVersion);
            Property(p => p.OemInformation);
            Property(p => p.ModifiedProperties, mapping => mapping.Length(4001));
            Property(p => p.KerberosPolicyChange, mapping => mapping.Length(4001));
            Property(p => p.T_KerberosPolicyChange, mapping => mapping.Length(4001));
            Property(p => p.AccessRight);
            Property(p => p.AccessValue);
        }
    }
}
