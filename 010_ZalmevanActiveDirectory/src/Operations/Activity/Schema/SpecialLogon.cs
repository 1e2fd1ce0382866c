/*
 * Holds one special-logon audit event and, in Transform, derives normalized SIDs, numeric logon
 * IDs, a system-or-service flag and cleaned user and domain names from the raw strings. The
 * EventID decides whether the subject or the target fields drive the flag and the name cleanup.
 * Equality and hashing rest on the same five fields the other record types here use.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class SpecialLogon : ActiveDirectoryAuditRecord
    {
        public virtual string TargetUserSid { get; set; }
        public virtual string TargetUserName { get; set; }
        public virtual string TargetDomainName { get; set; }
        public virtual string TargetLogonId { get; set; }
        public virtual Guid? TargetLogonGuid { get; set; }
        public virtual string SubjectUserSid { get; set; }
        public virtual string SubjectUserName { get; set; }
        public virtual string SubjectDomainName { get; set; }
        public virtual string SubjectLogonId { get; set; }
        public virtual Guid? LogonGuid { get; set; }
        public virtual string SidList { get; set; }
        public virtual string PrivilegeList { get; set; }
        [XmlIgnore]
        public virtual string T_SubjectUserName { get; set; }
        [XmlIgnore]
        public virtual string T_TargetUserName { get; set; }
        [XmlIgnore]
        public virtual string T_TargetDomainName { get; set; }
        [XmlIgnore]
        public virtual string T_SubjectDomainName { get; set; }
        [XmlIgnore]
        public virtual string T_TargetUserSid { get; set; }
        [XmlIgnore]
        public virtual long? T_TargetLogonId { get; set; }
        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }
        [XmlIgnore]
        public virtual long? T_SubjectLogonId { get; set; }
        [XmlIgnore]
        public virtual string T_SidList { get; set; }
        [XmlIgnore]
        public virtual string T_PrivilegeList { get; set; }
        public override void Transform()
        {
            base.Transform();
            // SIDs and logon IDs are converted for both subject and target, whatever the EventID.
            this.T_TargetUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(this.TargetUserSid);
            this.T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(this.SubjectUserSid);
            this.T_TargetLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(this.TargetLogonId);
            this.T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(this.SubjectLogonId);
            // The whole SidList string goes through the same transformer used for single SIDs.
            this.T_SidList = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(this.SidList);
            (string, string) info;
            // For 4672 the subject side is examined and the target names are left unset; any other
            // EventID uses the target side and leaves the subject names and T_PrivilegeList unset.
            if (this.EventID == 4672)
            {
                // Blank lists and a lone dash leave T_PrivilegeList null.
                if (!string.IsNullOrWhiteSpace(this.PrivilegeList) && this.PrivilegeList != "-")
                {
                    this.T_PrivilegeList = ActiveDirectoryAuditValueTransformer.PrivilegesTransformer(this.PrivilegeList);
                }
                // Because && binds tighter than ||, this is three alternatives: a listed subject
                // domain (compared upper-cased, so "nt authority" matches), a target user name
                // ending in '$', or a subject SID of S-1-5-18 or one that isADComputerObject
                // accepts.
                if (this.SubjectDomainName != null && new List<string> { "NT AUTHORITY", "WINDOW MANAGER", "FONT DRIVER HOST" }.Contains(this.SubjectDomainName.ToUpper())
                   || this.TargetUserName != null && this.TargetUserName.EndsWith('$') || (this.SubjectUserSid != null && (this.SubjectUserSid.ToUpper() == "S-1-5-18" || ActiveDirectoryAuditValueTransformer.isADComputerObject(this.SubjectUserSid))))
                {
                    // The flag is only raised here, never cleared, so a value set earlier is kept.
                    this.IsSystemOrServiceEvent = true;
                }
                if (this.SubjectUserName != null)
                {
                    // Must come after the flag is settled, since UserNameTransformer receives it;
                    // the returned pair is split into name and domain.
                    info = ActiveDirectoryAuditValueTransformer.UserNameTransformer(this.SubjectUserName, this.SubjectDomainName, IsSystemOrServiceEvent);
                    this.T_SubjectUserName = info.Item1;
                    this.T_SubjectDomainName = info.Item2;
                }
            }
            else
            {
                // The same test against the target side, with a shorter domain list and no '$'
                // check.
                if ((this.TargetDomainName != null && new List<string> { "NT AUTHORITY", "WINDOW MANAGER" }.Contains(this.TargetDomainName.ToUpper())) || (this.TargetUserSid != null && (this.TargetUserSid.ToUpper() == "S-1-5-18" || ActiveDirectoryAuditValueTransformer.isADComputerObject(this.TargetUserSid))))
                {
                    this.IsSystemOrServiceEvent = true;
                }
                if (this.TargetUserName != null)
                {
                    info = ActiveDirectoryAuditValueTransformer.UserNameTransformer(this.TargetUserName, this.TargetDomainName, IsSystemOrServiceEvent);
                    this.T_TargetUserName = info.Item1;
                    this.T_TargetDomainName = info.Item2;
                }
            }
        }
        public override bool Equals(object? obj)
        {
            // Equal when the five key fields match. A non-SpecialLogon argument is not equal.
            var item = obj as SpecialLogon;
            // The as cast gives null for null or any other type, so those compare unequal.
            if (item == null)
                return false;
            if (item.TenantId == this.TenantId && item.MachineId == this.MachineId && item.Computer == this.Computer && item.EventID == this.EventID && item.EventRecordID == this.EventRecordID)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the bar-joined key values, so equal records share a hash.
            return string.Join("|", new List<object> { this.TenantId, this.MachineId, this.Computer, this.EventID, this.EventRecordID }).GetHashCode();
        }

    }
}
