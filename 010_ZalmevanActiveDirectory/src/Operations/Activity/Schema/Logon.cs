/*
 * Models one logon audit record: the untransformed properties mirror the event's fields as read
 * and serialized, and the XmlIgnore'd properties are derived from them by Transform. Transform
 * runs the base transform first, then converts SIDs and hex identifiers, and for event 4625 alone
 * decodes the status codes, failure reason and lockout reason. Every event then gets
 * failure-category flags from its sub-status code, a system or service classification, and a
 * normalized target user and domain. That classification has to be computed before the user-name
 * step because it is passed into the name transformer. Two records are treated as the same record
 * when their tenant, machine, computer, event ID and record ID match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class Logon : ActiveDirectoryAuditRecord
    {
        //------------------------LogonEvents DB mapping properties--------------------//

        public virtual string TargetUserSid { get; set; }
        public virtual string TargetUserName { get; set; }
        public virtual string TargetDomainName { get; set; }
        public virtual string TargetLogonId { get; set; }
        public virtual Guid? TargetLogonGuid { get; set; }
        public virtual string TargetServerName { get; set; }
        public virtual string TargetInfo { get; set; }
        public virtual string SubjectUserSid { get; set; }
        public virtual string SubjectUserName { get; set; }
        public virtual string SubjectDomainName { get; set; }
        public virtual string SubjectLogonId { get; set; }
        public virtual string Status { get; set; }
        public virtual string FailureReason { get; set; }
        public virtual string SubStatus { get; set; }
        public virtual int? LogonType { get; set; }
        public virtual string LogonProcessName { get; set; }
        public virtual string AuthenticationPackageName { get; set; }
        public virtual string WorkstationName { get; set; }
        public virtual Guid? LogonGuid { get; set; }
        public virtual string TransmittedServices { get; set; }
        public virtual string LmPackageName { get; set; }
        public virtual int? KeyLength { get; set; }
        public virtual string ProcessId { get; set; }
        public virtual string ProcessName { get; set; }
        public virtual string IpAddress { get; set; }
        public virtual string IpPort { get; set; }
        public virtual string ImpersonationLevel { get; set; }
        public virtual string RestrictedAdminMode { get; set; }
        public virtual string TargetOutboundUserName { get; set; }
        public virtual string TargetOutboundDomainName { get; set; }
        public virtual string VirtualAccount { get; set; }
        public virtual string TargetLinkedLogonId { get; set; }
        public virtual string ElevatedToken { get; set; }

        public virtual int? TdoType { get; set; }
        public virtual int? TdoDirection { get; set; }
        public virtual int? TdoAttributes { get; set; }
        public virtual string TdoSid { get; set; }
        public virtual string SidList { get; set; }

        public virtual string AuthenticationPackage { get; set; }
        public virtual string RequestType { get; set; }
        public virtual string AccountName { get; set; }
        public virtual string AccountDomain { get; set; }
        public virtual string LogonID { get; set; }
        public virtual string SessionName { get; set; }
        public virtual int? SessionId { get; set; }
        public virtual string ClientName { get; set; }
        public virtual string ClientAddress { get; set; }
        public virtual string Package { get; set; }
        public virtual string UserUPN { get; set; }

        public virtual string TargetServer { get; set; }
        public virtual string CredType { get; set; }


        //------------------------LogonEvents transformed properties--------------------//

        [XmlIgnore]
        public virtual string T_TargetUserName { get; set; }
        [XmlIgnore]
        public virtual string T_TargetDomainName { get; set; }
        [XmlIgnore]
        public virtual string T_TargetUserSid { get; set; }
        [XmlIgnore]
        public virtual long? T_TargetLogonId { get; set; }
        [XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }
        [XmlIgnore]
        public virtual long? T_SubjectLogonId { get; set; }
        [XmlIgnore]
        public virtual int? T_Status { get; set; }
        [XmlIgnore]
        public virtual string StatusValue { get; set; }//'Description for Status'
        [XmlIgnore]
        public virtual string T_FailureReason { get; set; }
        [XmlIgnore]
        public virtual int? T_SubStatus { get; set; }
        public virtual string SubStatusValue { get; set; }//'Description for Substatus'
        [XmlIgnore]
        public virtual long? T_ProcessId { get; set; }
        [XmlIgnore]
        public virtual string T_ImpersonationLevel { get; set; }
        [XmlIgnore]
        public virtual string T_RestrictedAdminMode { get; set; }
        [XmlIgnore]
        public virtual string T_VirtualAccount { get; set; }
        [XmlIgnore]
        public virtual long? T_TargetLinkedLogonId { get; set; }
        [XmlIgnore]
        public virtual string T_ElevatedToken { get; set; }

        [XmlIgnore]
        public virtual string T_TdoSid { get; set; }

        [XmlIgnore]
        public virtual string T_SidList { get; set; }



        [XmlIgnore]
        public virtual bool? IsUserInitiated { get; set; }

        [XmlIgnore]
        public virtual string T_CredType { get; set; }



        /// <summary>
        /// Failure-category flags hold 0 or 1. On a record whose flags start at zero, one Transform
        /// sets at most one of them, because the sub-status branches are exclusive and the lockout
        /// step moves the mark from Others to AccountLockout.
        /// </summary>
        [XmlIgnore] public virtual int NoLogonServerAvailable { get; set; }
        [XmlIgnore] public virtual int BadUsername { get; set; }
        [XmlIgnore] public virtual int BadPassword { get; set; }
        [XmlIgnore] public virtual int OutsideLogonHours { get; set; }
        [XmlIgnore] public virtual int UnauthorizedWorkstation { get; set; }
        [XmlIgnore] public virtual int AccountDisabled { get; set; }
        [XmlIgnore] public virtual int NoLogonRight { get; set; }
        [XmlIgnore] public virtual int AccountExpired { get; set; }
        [XmlIgnore] public virtual int Others { get; set; }
        [XmlIgnore] public virtual int AccountLockout { get; set; }
        [XmlIgnore] public virtual int PasswordExpired { get; set; }
        /// <summary>
        /// Set only for event 4625 when LogonType has a value, from the helper's mapping of that
        /// integer; it stays null otherwise.
        /// </summary>
        [XmlIgnore] public virtual string LockoutReason { get; set; }//Logon type
        /// <summary>
        /// The user part of T_TargetUserName with any "domain\" prefix dropped, filled in at the
        /// end of Transform.
        /// </summary>
        [XmlIgnore] public virtual string T_TargetUserNameOnly { get; set; }


        /// <summary>
        /// The base call must run first so that inherited state is in place before this override
        /// reads it. Later steps also depend on earlier ones here: IsSystemOrServiceEvent feeds
        /// UserNameTransformer, and T_TargetUserSid feeds the domain split.
        /// </summary>
        public override void Transform()
        {
            base.Transform();
            T_TargetUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(TargetUserSid, null);
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid, null);
            T_TargetLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(TargetLogonId, null);
            T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(SubjectLogonId, null);
            // The status, sub-status and failure-reason decoding, plus LockoutReason, happen only
            // for this event ID. For any other event these derived properties keep their previous
            // values, null on a fresh record.
            if (EventID == 4625)
            {
                T_Status = ActiveDirectoryAuditValueTransformer.HexToInt(Status, null);
                // The parsed integer is reformatted as a fixed-width, upper-case hex key, so the
                // lookup does not depend on how the raw string was cased or padded. If HexToInt
                // yields 109, Convert.ToString gives "6d", which becomes "0000006d" and then
                // "0x0000006D". A negative int prints as its eight-digit two's-complement hex, so
                // the padding has no effect there.
                StatusValue = T_Status.HasValue
                    ? ActiveDirectoryAuditValueTransformer.StatusTransformer("0x" +
                                                               Convert.ToString(T_Status.Value, 16).PadLeft(8, '0')
                                                                   .ToUpper())
                    : null;
                T_SubStatus = ActiveDirectoryAuditValueTransformer.HexToInt(SubStatus, null);
                // The sub-status string goes through the same normalization as Status before its
                // description lookup. A null T_SubStatus leaves SubStatusValue null.
                SubStatusValue = T_SubStatus.HasValue
                    ? ActiveDirectoryAuditValueTransformer.StatusTransformer("0x" +
                                                               Convert.ToString(T_SubStatus.Value, 16).PadLeft(8, '0')
                                                                   .ToUpper())
                    : null;
                T_FailureReason = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(FailureReason);
                if (LogonType.HasValue)
                {
                    LockoutReason = ActiveDirectoryAuditValueTransformer.LockoutReason(LogonType.Value);
                }

            }

            // These conversions run for every event ID. Each raw value goes through the matching
            // helper, and null is passed as the fallback where the helper takes one.
            T_ProcessId = ActiveDirectoryAuditValueTransformer.HexToLong(ProcessId, null);
            T_ImpersonationLevel = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(ImpersonationLevel);
            T_RestrictedAdminMode = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(RestrictedAdminMode);
            T_VirtualAccount = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(VirtualAccount);
            T_ElevatedToken = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(ElevatedToken);
            T_TargetLinkedLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(TargetLinkedLogonId, null);

            T_TdoSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(TdoSid, null);
            T_SidList = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SidList, null);

            T_CredType = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(CredType);

            // This classification runs for every event, not only 4625, but only when SubStatus is
            // present. Codes are compared case-insensitively and the first matching branch wins.
            // Several codes can share a flag: two set BadUsername and three set BadPassword. Any
            // non-matching code, such as "0x0", sets Others.
            if (SubStatus != null)
            {
                if (SubStatus.Equals("0xC000005E", StringComparison.OrdinalIgnoreCase))
                {
                    NoLogonServerAvailable = 1;
                }
                else if (SubStatus.Equals("0xC000006F", StringComparison.OrdinalIgnoreCase))
                {
                    OutsideLogonHours = 1;
                }
                else if (SubStatus.Equals("0xC0000070", StringComparison.OrdinalIgnoreCase))
                {
                    UnauthorizedWorkstation = 1;
                }
                else if (SubStatus.Equals("0xC0000072", StringComparison.OrdinalIgnoreCase))
                {
                    AccountDisabled = 1;
                }
                else if (SubStatus.Equals("0xC000015B", StringComparison.OrdinalIgnoreCase))
                {
                    NoLogonRight = 1;
                }
                else if (SubStatus.Equals("0xC0000193", StringComparison.OrdinalIgnoreCase))
                {
                    AccountExpired = 1;
                }
                else if (SubStatus.Equals("0xC0000071", StringComparison.OrdinalIgnoreCase))
                {
                    PasswordExpired = 1;
                }
                else if (SubStatus.Equals("0xC0000064", StringComparison.OrdinalIgnoreCase) || SubStatus.Equals("0xC000006D", StringComparison.OrdinalIgnoreCase))
                {
                    BadUsername = 1;
                }
                else if (SubStatus.Equals("0xC000006A", StringComparison.OrdinalIgnoreCase) || SubStatus.Equals("0xC000006B", StringComparison.OrdinalIgnoreCase) || SubStatus.Equals("0xC000006C", StringComparison.OrdinalIgnoreCase))
                {
                    BadPassword = 1;
                }
                else
                {
                    Others = 1;
                }
            }
            // A lockout is recognized only when no sub-status code matched (Others is 1) and
            // Status holds this code; the mark then moves from Others to AccountLockout. With
            // SubStatus "0x0" and Status "0xc0000234", the result is AccountLockout 1 and Others
            // 0. When SubStatus is null, Others stays 0, so this branch cannot fire.
            if (Status != null && Others == 1)
            {
                if (Status.Equals("0xC0000234", StringComparison.OrdinalIgnoreCase))
                {
                    AccountLockout = 1;
                    Others = 0;
                }
            }
            // Any one of these tests marks the record: the domain is one of the listed names after
            // upper-casing, the user name ends in '$', or the raw SID is "S-1-5-18" or passes
            // isADComputerObject. This block only ever sets the flag to true; when none of the
            // tests match, it leaves any earlier value alone.
            if ((TargetDomainName != null && new List<string> { "NT AUTHORITY", "WINDOW MANAGER", "FONT DRIVER HOST" }.Contains(TargetDomainName.ToUpper())) || (TargetUserName != null && TargetUserName.EndsWith('$')) || (TargetUserSid != null && (TargetUserSid.ToUpper() == "S-1-5-18" || ActiveDirectoryAuditValueTransformer.isADComputerObject(TargetUserSid))))
            {
                IsSystemOrServiceEvent = true;
            }
            // No normalized target user or domain is produced when the raw user name is null, even
            // if the SID was resolved above.
            if (TargetUserName != null)
            {

                if (EventID != 4625 && !string.IsNullOrEmpty(T_TargetUserSid))
                {
                    int index = T_TargetUserSid.IndexOf('\\');
                    // The backslash must not be the first or last character, so the domain and
                    // user parts are both non-empty. For "CORP\alice" the index is 4: the user
                    // name becomes "CORP\alice" and the domain becomes "CORP". For "CORP\" or
                    // "\alice" the code falls back to UserNameTransformer.
                    if (index > 0 && index != T_TargetUserSid.Length - 1)
                    {
                        T_TargetUserName = T_TargetUserSid;
                        T_TargetDomainName = T_TargetUserSid.Substring(0, index);
                    }
                    else
                    {
                        var t1 = ActiveDirectoryAuditValueTransformer.UserNameTransformer(TargetUserName, TargetDomainName, IsSystemOrServiceEvent);
                        T_TargetUserName = t1.Item1;
                        T_TargetDomainName = t1.Item2;
                    }
                    
                }
                else
                {
                    // Event 4625 records, and records with an empty transformed SID, always take
                    // their names from the raw user and domain fields. The system/service flag
                    // computed above is passed along with them.
                    var t1 = ActiveDirectoryAuditValueTransformer.UserNameTransformer(TargetUserName, TargetDomainName, IsSystemOrServiceEvent);
                    T_TargetUserName = t1.Item1;
                    T_TargetDomainName = t1.Item2;
                }
                if (!String.IsNullOrEmpty(T_TargetUserName))
                {
                    // Split yields at least two elements whenever Contains found a backslash, so
                    // index 1 exists. "CORP\alice" gives "alice". In "a\b\c", only "b" is kept.
                    T_TargetUserNameOnly = T_TargetUserName.Contains("\\")? T_TargetUserName.Split('\\')[1] : T_TargetUserName;
                }
            }
            
        }

        /// <summary>
        /// Equality is record identity only: tenant, machine, computer, event ID and event record
        /// ID. All logon and transformed properties are ignored, so two copies of the same event,
        /// transformed or not, compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            Logon other = obj as Logon;
            if (other != null && other.TenantId == TenantId && other.MachineId == MachineId && other.Computer == Computer && other.EventID == EventID && other.EventRecordID == EventRecordID)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // The hash is built from the same five values Equals compares, joined with "|", so
            // records that are equal produce equal hashes. string.Join writes null values as empty
            // segments.
            return string.Join("|", new List<object> { TenantId, MachineId, Computer, EventID, EventRecordID }).GetHashCode();
        }
    }
}
