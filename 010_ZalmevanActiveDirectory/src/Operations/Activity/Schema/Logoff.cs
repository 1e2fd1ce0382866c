/*
 * Holds a logoff audit event and, in Transform, derives normalized fields from the raw ones read
 * from XML. Transform runs the base step first, then converts the SID and the hex logon id, sets
 * IsUserInitiated from the event id, flags system or service accounts, and finally normalizes the
 * user and domain names using that flag.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class Logoff : ActiveDirectoryAuditRecord
    {
        public virtual string TargetUserSid { get; set; }
        public virtual string TargetLogonId { get; set; }
        public virtual string TargetUserName { get; set; }
        public virtual string TargetDomainName { get; set; }
        public virtual int LogonType { get; set; }

        // Transformed Property
        [XmlIgnore]
        public virtual string T_TargetUserName { get; set; }
        [XmlIgnore]
        public virtual string T_TargetDomainName { get; set; }
        [XmlIgnore]
        public virtual string T_TargetUserSid { get; set; }
        [XmlIgnore]
        public virtual long? T_TargetLogonId { get; set; }
        [XmlIgnore]
        public virtual bool? IsUserInitiated { get; set; }

        public override void Transform()
        {
            base.Transform();
            T_TargetUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(TargetUserSid, null);
            T_TargetLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(TargetLogonId, null);
            // Event 4647 gives true and 4634 gives false; any other event id leaves
            // IsUserInitiated as it was, which is null on a fresh object.
            if (EventID == 4647)
            {
                IsUserInitiated = true;
            }
            else if (EventID == 4634)
            {
                IsUserInitiated = false;
            }
            // The flag is only ever set to true here, never cleared. Any one of these sets it: a
            // user name ending in $, such as HOST01$; a listed domain in any letter case; the SID
            // S-1-5-18; or a SID that isADComputerObject accepts.
            if ((TargetDomainName != null && new List<string>() { "NT AUTHORITY", "WINDOW MANAGER", "FONT DRIVER HOST" }.Contains(TargetDomainName.ToUpper())) || (TargetUserName != null && TargetUserName.EndsWith('$')) || (TargetUserSid != null && (TargetUserSid.ToUpper() == "S-1-5-18" || ActiveDirectoryAuditValueTransformer.isADComputerObject(TargetUserSid))))
            {
                IsSystemOrServiceEvent = true;
            }
            // This runs after the flag is set because the name transformer receives it as input.
            // With no user name, both transformed names stay as they were.
            if (TargetUserName != null)
            {
                var t_user = ActiveDirectoryAuditValueTransformer.UserNameTransformer(TargetUserName, TargetDomainName, IsSystemOrServiceEvent);
                T_TargetUserName = t_user.Item1;
                T_TargetDomainName = t_user.Item2;
            }
        }

        public override bool Equals(object obj)
        {
            // A non-Logoff object, or null, is not equal.
            if (obj is not Logoff that)
                return false;
            if (that.TenantId == TenantId && that.MachineId == MachineId && that.Computer == Computer && that.EventID == this.EventID && that.EventRecordID == EventRecordID)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Uses the same |-joined hash of the five fields that Equals compares, which keeps the
            // two consistent.
            return string.Join("|", new List<object> { TenantId, MachineId, Computer, this.EventID, EventRecordID }).GetHashCode();
        }
    }
}
