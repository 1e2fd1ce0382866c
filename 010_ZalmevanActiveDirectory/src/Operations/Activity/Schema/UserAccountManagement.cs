/*
 * Holds the raw fields of Windows security audit events about user, computer and directory object
 * changes, and Transform fills the derived properties from them through
 * ActiveDirectoryAuditValueTransformer. Transform runs the base transform, converts the SIDs and
 * the hex logon id, and flags records whose subject is SYSTEM. It then branches on Task:
 * directory-service-change records get distinguished-name splitting, object-class naming and
 * attribute or security-descriptor translation, while all other records get account-attribute
 * translation and an ObjectType value. Equals and GetHashCode look only at tenant, machine,
 * computer, event id and record id, so records that match on those five compare equal whatever
 * their other fields hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using Zalmevan.Common.Extensions;
using Newtonsoft.Json;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class UserAccountManagement : ActiveDirectoryAuditRecord
    {
        /// <summary>
        /// Values count up from Removed = 0, so Added is 1, Modified 2 and NoChanges 3; the int
        /// AclOperation property below is filled from the SddlTransformer2 result, not from this
        /// enum, in the code shown here.
        /// </summary>
        public enum AclOperations
        {
            Removed = 0,
            Added,
            Modified,
            NoChanges
        }

        /// <summary>
        /// Task category numbers of the events (the Task field of the record) that Transform
        /// tells apart.
        /// </summary>
        public enum TaskCategory
        {
            ComputerAccountManagement = 13825,
            DirectoryServiceChanges = 14081
        }

        // Event Id 4781, 5137, 5141
        public virtual string TargetSid { get; set; }
        public virtual string TargetUserName { get; set; }
        public virtual string TargetDomainName { get; set; }

        // Event Id 4720, 4781. 4722, 4724, 4725, 5137, 5141, 4738, 13824-13828
        public virtual string SubjectUserSid { get; set; }
        public virtual string SubjectUserName { get; set; }
        public virtual string SubjectDomainName { get; set; }
        public virtual string SubjectLogonId { get; set; }

        // Event Id 5137, 5141
        public virtual string PrivilegeList { get; set; }

        // Event Id 4720, 4738
        public virtual string SamAccountName { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual string UserPrincipalName { get; set; }
        public virtual string HomeDirectory { get; set; }
        public virtual string HomePath { get; set; }
        public virtual string ScriptPath { get; set; }
        public virtual string ProfilePath { get; set; }
        public virtual string UserWorkstations { get; set; }
        public virtual string PasswordLastSet { get; set; }
        public virtual string AccountExpires { get; set; }
        public virtual string PrimaryGroupId { get; set; }
        public virtual string AllowedToDelegateTo { get; set; }
        public virtual string OldUacValue { get; set; }
        public virtual string NewUacValue { get; set; }
        public virtual string UserAccountControl { get; set; }
        public virtual string UserParameters { get; set; }
        public virtual string SidHistory { get; set; }
        public virtual string LogonHours { get; set; }

        // Event Id 4781
        public virtual string OldTargetUserName { get; set; }
        public virtual string NewTargetUserName { get; set; }

        // Event Id 4776, 4778, 4779
        public virtual string Workstation { get; set; }

        // Event Id 4776
        public virtual string Status { get; set; }

        // Event Id 4778, 4779
        public virtual string CallerProcessId { get; set; }
        public virtual string CallerProcessName { get; set; }
        public virtual string ClientProcessId { get; set; }

        // Event Id 4786
        public virtual string BackUpFileName { get; set; }

        // Event Id 4688
        public virtual string ProcessCreationTime { get; set; }

        // Event Id 4741, 4741
        public virtual string DnsHostName { get; set; }
        public virtual string ServicePrincipalNames { get; set; }

        // Event Id 4743
        public virtual string ComputerAccountChange { get; set; }

        // Event Id 5136, 5137, 5138, 5139, 5141
        public virtual Guid? OpCorrelationID { get; set; }
        public virtual string AppCorrelationID { get; set; }
        public virtual string DSName { get; set; }
        public virtual string DSType { get; set; }
        public virtual string ObjectDN { get; set; }
        public virtual string OldObjectDN { get; set; }
        public virtual string NewObjectDN { get; set; }
        public virtual Guid? ObjectGUID { get; set; }
        public virtual string ObjectClass { get; set; }
        //  Event 5136, 5138, 5139
        public virtual string AttributeLDAPDisplayName { get; set; }
        public virtual string AttributeSyntaxOID { get; set; }
        public virtual string AttributeValue { get; set; }
        public virtual string OperationType { get; set; }

        // Event 5141
        public virtual string TreeDelete { get; set; }

        /// <summary>
        /// XmlSerializer skips this and every later XmlIgnore property, so they are never read from
        /// or written to the record XML. NewValue and OldValue can be filled by Transform from
        /// AttributeValue when both are still null.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public virtual string NewValue { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string OldValue { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_OldValue { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_SubjectUserSid { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_DSType { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_AttributeSyntaxOID { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_OperationType { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_NewValue { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_TreeDelete { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string ObjectPath { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_ObjectDN { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string OldObjectName { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string OldObjectPath { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_OldObjectDN { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_ObjectClass { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_AttributeLDAPDisplayName { get; set; }

        // Event Id  5143, 5144
        [System.Xml.Serialization.XmlIgnore]
        public virtual bool IsSaclModified { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual bool IsDaclModified { get; set; }
        /// <summary>
        /// Taken from the "AclOperation" entry of the SddlTransformer2 result; it stays at the int
        /// default 0 when no result is produced.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public virtual int AclOperation { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string OldAcl { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public virtual string NewAcl { get; set; }

        /// <summary>
        /// Set to true by Transform when SubjectUserName is exactly "SYSTEM"; Transform never sets
        /// it back to false.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public virtual bool IsSystemGeneratedEvent { get; set; }

        // For transformer
        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_TargetSid { get; set; }

        /// <summary>
        /// Nullable numeric form of the hex SubjectLogonId, produced by HexToLong.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public virtual long? T_SubjectLogonId { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_DisplayName { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_HomeDirectory { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_HomePath { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_ScriptPath { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_ProfilePath { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_UserWorkstations { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_PasswordLastSet { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_AccountExpires { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_PrimaryGroupId { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_AllowedToDelegateTo { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_NewUacValue { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_UserAccountControl { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_UserParameters { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_SidHistory { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual string T_LogonHours { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual int? T_Status { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public virtual long? T_CallerProcessId { get; set; }

        /// <summary>
        /// Filled by Transform: 1 for a user and 2 for a computer. It is 0 for events 4722, 4724
        /// and 4725 whose SID gives no class and whose target name is blank. It is null for
        /// directory-service changes on any other class.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public virtual int? ObjectType { get; set; }


        /// <summary>
        /// Only reads the raw properties and writes derived ones, except that it may fill an empty
        /// NewValue or OldValue and rewrites Operation and TargetUserName. A second call therefore
        /// sees the Operation text from the first.
        /// </summary>
        public override void Transform()
        {
            // Runs the base transform before anything below reads inherited fields such as Task,
            // EventID and Operation.
            base.Transform();

            T_TargetSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(TargetSid);
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(SubjectUserSid);

            T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(SubjectLogonId);

            // string.Equals here is ordinal and case-sensitive, so "system" or "System" does not
            // set the flag.
            if (SubjectUserName != null && SubjectUserName.Equals("SYSTEM"))
            {
                IsSystemGeneratedEvent = true;
            }

            if (Task == (int)UserAccountManagement.TaskCategory.DirectoryServiceChanges)
            {

                // Only when neither value is set yet is the single AttributeValue routed. It goes
                // to NewValue when OperationType is the code "%%14674" and to OldValue for any
                // other OperationType, including null. The translation further down then has a
                // value on the correct side.
                if (OldValue == null && NewValue == null)
                {
                    if (OperationType == "%%14674")
                    {
                        NewValue = AttributeValue;
                    }
                    else
                    {
                        OldValue = AttributeValue;
                    }
                }

                T_DSType = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(DSType);
                T_AttributeSyntaxOID = ActiveDirectoryAuditValueTransformer.SyntaxOID(AttributeSyntaxOID);
                T_OperationType = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(OperationType);
                T_TreeDelete = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(TreeDelete);

                // Events 5136, 5137 and 5141 carry one ObjectDN. If SplitObjectDN yields name N at
                // [0] and path P at [1], TargetUserName becomes N, ObjectPath becomes P and
                // T_ObjectDN becomes "P/N". When it returns null, all three take the whole
                // ObjectDN.
                if (EventID is 5136 or 5137 or 5141)
                {
                    var objectDN = ActiveDirectoryAuditValueTransformer.SplitObjectDN(ObjectDN);
                    if (objectDN != null)
                    {
                        // For groupPolicyContainer objects the name part is parsed as a GUID, and
                        // GUIDTransformer is asked to resolve it using "cn" and "displayName". new
                        // Guid throws a FormatException when the name is not GUID text.
                        TargetUserName = ObjectClass == "groupPolicyContainer" ? ActiveDirectoryAuditValueTransformer.GUIDTransformer((new Guid(objectDN[0])), "cn", "displayName") : objectDN[0];
                        ObjectPath = objectDN[1];
                        T_ObjectDN = objectDN[1] + "/" + objectDN[0];
                    }
                    else
                    {
                        TargetUserName = ObjectDN;
                        ObjectPath = ObjectDN;
                        T_ObjectDN = ObjectDN;
                    }
                }

                // Events 5138 and 5139 carry both an old and a new DN. The old one fills the
                // OldObject* properties and T_OldObjectDN, and the new one fills TargetUserName,
                // ObjectPath and T_ObjectDN. Both use the same name/path split and GUID lookup as
                // above.
                if (EventID is 5138 or 5139)
                {
                    var oldObjectDN = ActiveDirectoryAuditValueTransformer.SplitObjectDN(OldObjectDN);
                    if (oldObjectDN != null)
                    {
                        OldObjectName = ObjectClass == "groupPolicyContainer" ? ActiveDirectoryAuditValueTransformer.GUIDTransformer((new Guid(oldObjectDN[0])), "cn", "displayName") : oldObjectDN[0];
                        OldObjectPath = oldObjectDN[1];
                        T_OldObjectDN = oldObjectDN[1] + "/" + oldObjectDN[0];
                    }
                    else
                    {
                        OldObjectName = OldObjectDN;
                        OldObjectPath = OldObjectDN;
                        T_OldObjectDN = OldObjectDN;
                    }

                    var objectDN = ActiveDirectoryAuditValueTransformer.SplitObjectDN(NewObjectDN);
                    if (objectDN != null)
                    {
                        TargetUserName = ObjectClass == "groupPolicyContainer" ? ActiveDirectoryAuditValueTransformer.GUIDTransformer((new Guid(objectDN[0])), "cn", "displayName") : objectDN[0];
                        ObjectPath = objectDN[1];
                        T_ObjectDN = objectDN[1] + "/" + objectDN[0];
                    }
                    else
                    {
                        TargetUserName = NewObjectDN;
                        ObjectPath = NewObjectDN;
                        T_ObjectDN = NewObjectDN;
                    }
                }

                // The common name of the class replaces every "Object" in the Operation text. For
                // example, if GetCommonName returns "User", then "Object Created" becomes "User
                // Created".
                T_ObjectClass = ActiveDirectoryAuditValueTransformer.GetCommonName(ObjectClass);
                Operation = Operation.Replace("Object", T_ObjectClass);

                // Only event 5136 gets the attribute's display name translated; for other events
                // T_AttributeLDAPDisplayName keeps its previous value.
                if (EventID == 5136)
                {
                    T_AttributeLDAPDisplayName = ActiveDirectoryAuditValueTransformer.GetCommonName(AttributeLDAPDisplayName);
                }

                // Ordinary attributes are translated one value at a time, and blank or "-" values
                // give null. The security descriptor attribute instead has its old and new values
                // compared as a pair by SddlTransformer2.
                if (AttributeLDAPDisplayName != "nTSecurityDescriptor")
                {
                    T_NewValue = (!string.IsNullOrWhiteSpace(NewValue) && NewValue != "-") ? ActiveDirectoryAuditValueTransformer.DSChangesAttributesTransformer(AttributeLDAPDisplayName, NewValue) : null;
                    T_OldValue = (!string.IsNullOrWhiteSpace(OldValue) && OldValue != "-") ? ActiveDirectoryAuditValueTransformer.DSChangesAttributesTransformer(AttributeLDAPDisplayName, OldValue) : null;
                }
                else
                {
                    // The comparison runs only when NewValue is non-blank and not "-". OldValue is
                    // passed as it is, even if blank.
                    var valueDictionary = (!string.IsNullOrWhiteSpace(NewValue) &&
                                           NewValue != "-") ? ActiveDirectoryAuditValueTransformer.SddlTransformer2(OldValue, NewValue) : null;
                    // With no comparison result, the ACL properties keep their defaults: false, 0
                    // and null.
                    if (valueDictionary != null)
                    {
                        IsSaclModified = valueDictionary["IsSaclModified"];
                        IsDaclModified = valueDictionary["IsDaclModified"];
                        AclOperation = valueDictionary["AclOperation"];
                        // The old and new ACL entry lists are stored as JSON strings through
                        // ToJsonString.
                        OldAcl = ((List<Dictionary<string, string>>)valueDictionary["OldAcl"]).ToJsonString();
                        NewAcl = ((List<Dictionary<string, string>>)valueDictionary["NewAcl"]).ToJsonString();
                    }
                }

                // Exact, case-sensitive match on the class string. For example, "User" or "group"
                // yields null.
                ObjectType = ObjectClass == "user" ? 1 : ObjectClass == "computer" ? (int?)2 : null;
            }
            else
            {
                // Every record not in the directory-service-changes category is treated as an
                // account-management event. Its attribute values pass through message-table
                // translation, and the two dates are handled by DateTimeOrMessageTable under their
                // field names.
                T_DisplayName = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(DisplayName);
                T_HomeDirectory = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(HomeDirectory);
                T_HomePath = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(HomePath);
                T_ScriptPath = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(ScriptPath);
                T_ProfilePath = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(ProfilePath);
                T_UserWorkstations = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(UserWorkstations);
                T_PasswordLastSet = ActiveDirectoryAuditValueTransformer.DateTimeOrMessageTable(PasswordLastSet, "PasswordLastSet");
                T_AccountExpires = ActiveDirectoryAuditValueTransformer.DateTimeOrMessageTable(AccountExpires, "AccountExpires");

                // Blank input gives null and "-" is kept. Text starting with "%%" is translated
                // through the message table, and any other text is copied unchanged.
                T_AllowedToDelegateTo = !string.IsNullOrWhiteSpace(AllowedToDelegateTo) ? (AllowedToDelegateTo == "-") ? "-" : AllowedToDelegateTo.Substring(0, 2) == "%%" ?
                                        ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(AllowedToDelegateTo) : AllowedToDelegateTo : null;

                // UacTransformer receives both the old and the new UAC value, so the result can
                // reflect the change between them rather than only the new flags.
                T_NewUacValue = ActiveDirectoryAuditValueTransformer.UacTransformer(OldUacValue, NewUacValue);
                T_UserAccountControl = ActiveDirectoryAuditValueTransformer.UserAccountControlTransformer(UserAccountControl);
                T_UserParameters = ActiveDirectoryAuditValueTransformer.MessageTable_Transformer(UserParameters);
                T_LogonHours = ActiveDirectoryAuditValueTransformer.LogonHoursTransformer(LogonHours);
                T_Status = ActiveDirectoryAuditValueTransformer.HexToInt(Status);

                T_CallerProcessId = ActiveDirectoryAuditValueTransformer.HexToLong(CallerProcessId);
                // For events 4722, 4724 and 4725 the object class is looked up from the target SID
                // first. When that gives null, the target name decides. A blank name gives 0, a
                // name ending in '$' such as "PC01$" gives 2, and any other name gives 1.
                if (EventID is 4722 or 4724 or 4725)
                {
                    string TargetObjectType = ActiveDirectoryAuditValueTransformer.GetObjectClassFromSid(TargetSid);

                    if (TargetObjectType == null)
                    {
                        ObjectType = string.IsNullOrWhiteSpace(TargetUserName) ? 0 : TargetUserName.EndsWith('$') ? 2 : 1;
                    }
                    else
                    {
                        // The class name returned for the SID is parsed by name into the
                        // ObjectType enum type and stored as its int value. Enum.Parse throws if
                        // the name is not a member.
                        ObjectType = (int)(Enum.Parse(typeof(ObjectType), ActiveDirectoryAuditValueTransformer.GetObjectClassFromSid(TargetSid)));
                    }

                    // Only event 4724 is renamed. Operation is kept when ObjectType is 0, becomes
                    // "Account Reset" when it is 2 and becomes "Password Reset" otherwise. For
                    // example, target "PC01$" with no SID class gives "Account Reset".
                    Operation = EventID == 4724 ? ObjectType == 0 ? Operation : ObjectType == 2 ? "Account Reset" : "Password Reset" : Operation;
                }
                else
                {
                    // All remaining account events are marked as computers (2) when Task is
                    // ComputerAccountManagement (13825), and as users (1) otherwise.
                    ObjectType = Task == (int)Zalmevan.ActiveDirectory.Operations.Activity.Schema.UserAccountManagement.TaskCategory.ComputerAccountManagement ? 2 : 1;
                }
            }
        }

        /// <summary>
        /// Identity rests on five key fields only, so two instances with different attribute values
        /// still compare equal when the keys match. Null or any other type returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not UserAccountManagement actual)
                return false;
            if ((actual.TenantId == TenantId) &&
                (actual.MachineId == MachineId) &&
                (actual.Computer == Computer) &&
                (actual.EventID == EventID) &&
                (actual.EventRecordID == EventRecordID))
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Joins the same five keys Equals compares with "|" and hashes the string, so equal
            // records get equal hashes. For example, keys t, m, c, 4720 and 9 hash "t|m|c|4720|9";
            // null keys join as empty text.
            return string.Join("|", new List<object> { TenantId, MachineId, Computer, EventID, EventRecordID }).GetHashCode();
        }
    }
}
