/*
 * Holds a group-membership audit event. Its GroupMembership XML element is read into
 * GroupMembershipList, and the other raw target and subject fields are plain properties. Transform
 * runs after those fields are set. It converts SIDs and hexadecimal logon IDs, builds an "n of m"
 * sequence label and converts the membership list. It then flags system or service targets and
 * splits the target user and domain names. Equality and hashing use the five-part TenantId,
 * MachineId, Computer, EventID, EventRecordID key.
 */
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using static Zalmevan.ActiveDirectory.Operations.Activity.Helper.ActiveDirectoryAuditValueTransformer;
using System.Xml.Serialization;
using Zalmevan.Common.Utils;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class GroupMembership : ActiveDirectoryAuditRecord
    {
        [XmlIgnore] public virtual string? T_TargetUserName { get; set; }
        [XmlIgnore] public virtual string? T_TargetDomainName { get; set; }

        /// <summary>
        /// The XmlElement attribute maps the XML element "GroupMembership" onto this differently
        /// named property.
        /// </summary>
        [XmlElement(ElementName = "GroupMembership")]
        public virtual string? GroupMembershipList { get; set; }

        [XmlIgnore] 
        public virtual string? T_TargetUserSid { get; set; }

        [XmlIgnore] 
        public virtual long? T_TargetLogonId { get; set; }

        [XmlIgnore] 
        public virtual string? T_SubjectUserSid { get; set; }

        [XmlIgnore] 
        public virtual long? T_SubjectLogonId { get; set; }

        [XmlIgnore] public virtual string? EventInSequence { get; set; }

        [XmlIgnore] 
        public virtual string? T_GroupMembership { get; set; }

        public virtual string? TargetUserSid { get; set; }

        public virtual string? TargetUserName { get; set; }

        public virtual string? TargetDomainName { get; set; }

        public virtual string? TargetLogonId { get; set; }

        public virtual string? SubjectUserSid { get; set; }

        public virtual string? SubjectUserName { get; set; }

        public virtual string? SubjectDomainName { get; set; }

        public virtual string? SubjectLogonId { get; set; }

        public virtual int? LogonType { get; set; }

        public virtual int? EventIdx { get; set; }

        public virtual int? EventCountTotal { get; set; }

        public override void Transform()
        {
            // Base derivations run first, then the SID and logon ID conversions, which are
            // independent of each other.
            base.Transform();
            this.T_TargetUserSid = SecurityIdentifierTransformer(TargetUserSid);
            this.T_SubjectUserSid = SecurityIdentifierTransformer(SubjectUserSid);
            
            this.T_TargetLogonId = HexToLong(TargetLogonId);
            this.T_SubjectLogonId = HexToLong(SubjectLogonId);

            // For example, EventIdx 2 and EventCountTotal 5 give "2 of 5". If either one is null,
            // the label is null.
            this.EventInSequence = EventIdx == null || EventCountTotal == null ? null : $"{EventIdx} of {EventCountTotal}";
            // The membership list goes through the same SID transformer, with the "group"
            // argument.
            this.T_GroupMembership = SecurityIdentifierTransformer(GroupMembershipList, "group");

            // The flag is set when the upper-cased domain is one of the three listed names, when
            // the user name ends in '$', or when the SID matches "S-1-5-18" case-insensitively or
            // isADComputerObject accepts it. It is only ever set to true here, never reset.
            if ((TargetDomainName != null && new List<string>() { "NT AUTHORITY", "WINDOW MANAGER", "FONT DRIVER HOST" }.Contains(TargetDomainName.ToUpper())) || (TargetUserName != null && TargetUserName.EndsWith('$')) || (TargetUserSid != null && (TargetUserSid.ToUpper()=="S-1-5-18" || ActiveDirectoryAuditValueTransformer.isADComputerObject(TargetUserSid))))
            {
                (IsSystemOrServiceEvent) = (true);
            }

            // The flag has to be computed before this step, because UserNameTransformer receives
            // it. The transformer returns the user and domain parts as a tuple, and it runs only
            // when TargetUserName is not null.
            if(TargetUserName!=null)
            {
                (T_TargetUserName, T_TargetDomainName) = ActiveDirectoryAuditValueTransformer.UserNameTransformer(TargetUserName, TargetDomainName, IsSystemOrServiceEvent);
            }
        }
        /// <summary>
        /// Equality depends only on the five key fields; a null argument or another type returns
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not GroupMembership other)
                return false;
            if (other.TenantId == TenantId
                && other.MachineId == MachineId && other.Computer == Computer
                && other.EventID == EventID && other.EventRecordID == EventRecordID)
            {
                return true;
            }
            return false;
        }
        public override int GetHashCode()
        {
            // The hash is built from the same key fields joined with "|", so equal records hash
            // alike.
            return String.Join("|", new List<dynamic>() { TenantId, MachineId, Computer, EventID, EventRecordID }).GetHashCode();
        }
    }

}
