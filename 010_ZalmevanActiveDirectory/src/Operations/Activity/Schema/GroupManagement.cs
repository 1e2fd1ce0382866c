/*
 * Holds a group-management audit event. The raw fields read from the event are kept as mapped
 * columns, and Transform derives the XmlIgnore fields from them. Transform has to run after the
 * raw fields are populated, because it reads the SIDs, logon and process IDs, MemberName,
 * GroupTypeChange and EventID. It calls the base Transform first. Equality and hashing use the
 * same five-part key as the joined-subclass mapping. GroupManagementMap stores raw and derived
 * values side by side and widens several name columns to length 4001.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using static Zalmevan.ActiveDirectory.Operations.Activity.Helper.ActiveDirectoryAuditValueTransformer;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class GroupManagement : ActiveDirectoryAuditRecord
    {
        /// <summary>
        /// The XmlIgnore properties are derived values. Deserialization never sets them; Transform
        /// does.
        /// </summary>
        [XmlIgnore] public virtual string? T_TargetSid { get; set; }

        [XmlIgnore] public virtual string? T_SubjectUserSid { get; set; }

        [XmlIgnore] public virtual long? T_SubjectLogonId { get; set; }
        
        [XmlIgnore] public virtual string? T_SidHistory { get; set; }
        [XmlIgnore] public virtual string? GroupTypeChangedFrom { get; set; }

        [XmlIgnore] public virtual string? GroupTypeChangedTo { get; set; }

        [XmlIgnore] public virtual string? GroupType { get; set; }

        [XmlIgnore] public virtual string? GroupScope { get; set; }

        [XmlIgnore] public virtual long? T_CallerProcessId { get; set; }

        [XmlIgnore] public virtual string? T_MemberSid { get; set; }

        [XmlIgnore] public virtual string? T_MemberName { get; set; }

        [XmlIgnore] public virtual string? MemberPath { get; set; }

        [XmlIgnore] public virtual string? MemberDN { get; set; }

        /// <summary>
        /// These properties carry no XmlIgnore, so XmlSerializer can fill them from the event XML;
        /// they are the inputs Transform reads.
        /// </summary>
        public virtual string? TargetSid { get; set; }

        public virtual string? TargetUserName { get; set; }

        public virtual string? TargetDomainName { get; set; }

        public virtual string? SubjectUserSid { get; set; }

        public virtual string? SubjectUserName { get; set; }

        public virtual string? SubjectDomainName { get; set; }

        public virtual string? SubjectLogonId { get; set; }

        public virtual string? PrivilegeList { get; set; }

        public virtual string? SamAccountName { get; set; }

        public virtual string? SidHistory { get; set; }

        public virtual string? MemberName { get; set; }

        public virtual string? MemberSid { get; set; }

        public virtual string? GroupTypeChange { get; set; }

        public virtual string? CallerProcessId { get; set; }

        public override void Transform()
        {
            // Base-class derivations run before this class adds its own fields.
            base.Transform();
            // SecurityIdentifierTransformer converts the SID strings, and HexToLong parses the
            // logon ID as a hexadecimal string into a nullable long.
            T_TargetSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(TargetSid: TargetSid);
            T_SubjectUserSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(TargetSid: SubjectUserSid);
            T_SubjectLogonId = ActiveDirectoryAuditValueTransformer.HexToLong(SubjectLogonId);
            
            // When MemberName is present, T_MemberSid gets the text after "CN=" up to the first
            // comma. For example, "CN=Alice,OU=Staff" gives "Alice". A MemberName without that
            // prefix gives an empty string.
            if(  !string.IsNullOrEmpty(MemberName))
            {
                //Remove CN with , split and get first value: CN=name, DC=.... name
                T_MemberSid = MemberName.StartsWith("CN=") ? MemberName.Substring(3).Split(",")[0] : string.Empty;
            }
            else if(string.IsNullOrEmpty(T_MemberSid))
            {
                // This line is reached only when MemberName is empty and T_MemberSid is still
                // empty, so a value already held survives a repeated Transform.
                T_MemberSid = ActiveDirectoryAuditValueTransformer.SecurityIdentifierTransformer(TargetSid: MemberSid);
            }

            // Like the logon ID, the caller process ID arrives as a hexadecimal string and is
            // stored as a long.
            T_CallerProcessId = ActiveDirectoryAuditValueTransformer.HexToLong(CallerProcessId);

            // Group_Type maps the EventID to a list. When the list is not empty, index 0 is read
            // as the group type and index 1 as the scope. When it is empty, both fields keep their
            // previous values.
            List<string> result = ActiveDirectoryAuditValueTransformer.Group_Type(this.EventID);
            if (result.Count > 0)
            {
                GroupType = result[0];
                GroupScope = result[1];
            }


            // "-" is treated as an absent value. Of the split result, the first element is trimmed
            // and used as the from side, and the second is used as the to side.
            if (!string.IsNullOrWhiteSpace(GroupTypeChange) && GroupTypeChange != "-")
            {
                List<string> splitResult = ActiveDirectoryAuditValueTransformer.SplitGroupTypeChange(GroupTypeChange);
                GroupTypeChangedFrom = splitResult[0].Trim();
                GroupTypeChangedTo = splitResult![1]; 
            }

            // SplitObjectDN separates a DN into a name at index 0 and a path at index 1. For
            // example, {"N", "P"} gives MemberDN "P/N". A null result makes all three fields fall
            // back to the whole MemberName.
            if (!string.IsNullOrWhiteSpace(MemberName) && MemberName != "-")
            {
                string[] obj = ActiveDirectoryAuditValueTransformer.SplitObjectDN(memberOrGroupDN: MemberName);
                if (obj != null)
                {
                    T_MemberName = obj[0]; MemberPath = obj[1];
                    MemberDN = $"{obj[1]}/{obj[0]}";
                }
                else
                {
                    T_MemberName = MemberName; MemberPath = MemberName;
                    MemberDN = MemberName;
                }
            }

        }


        /// <summary>
        /// Two records are equal when their five key columns match, whatever their other fields
        /// hold; a non-GroupManagement or null argument returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not GroupManagement other)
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
            // Hashes the "|"-joined key string, so it agrees with Equals.
            return String.Join("|", new List<dynamic>() { TenantId, MachineId, Computer, EventID, EventRecordID }).GetHashCode();
        }
    }

    public class GroupManagementMap : JoinedSubclassMapping<GroupManagement>
    {
        public static string tableName = "ad_audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(GroupManagement).Name);
        public GroupManagementMap()
        {
            Table(tableName);
            // The composite key joins to the base table on the same five columns that Equals uses;
            // a delete of the base row cascades here.
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                k.Update(true);
                k.Unique(true);
                k.NotNullable(true);
                k.OnDelete(OnDeleteAction.Cascade);
            });

            Property(p => p.TargetSid);
            Property(p => p.T_TargetSid);
            // Name, privilege and path columns are mapped with length 4001; the other columns use
            // the mapping's default length.
            Property(p => p.TargetUserName, mapping => { 
                mapping.Length(4001); 
            });
            Property(p => p.TargetDomainName);
            Property(p => p.SubjectUserSid);
            Property(p => p.T_SubjectUserSid);
            Property(p => p.SubjectUserName, mapping => { 
                mapping.Length(4001); 
            });
            Property(p => p.SubjectDomainName);
            Property(p => p.T_SubjectLogonId);
            Property(p => p.PrivilegeList,mapping => mapping.Length(4001));
            Property(p => p.SamAccountName, mapping => { 
                mapping.Length(4001);
            });
            Property(p => p.SidHistory);
            Property(p => p.T_SidHistory);
            Property(p => p.MemberName, mapping => { 
                mapping.Length(4001);
            });
            Property(p => p.MemberSid);
            Property(p => p.T_MemberSid);
            Property(p => p.GroupTypeChange);
            Property(p => p.GroupTypeChangedFrom);
            Property(p => p.GroupTypeChangedTo);
            Property(p => p.GroupType);
            Property(p => p.GroupScope);
            Property(p => p.T_CallerProcessId);
            Property(p => p.T_MemberName, mapping => { 
                mapping.Length(4001);
            });
            Property(p => p.MemberPath, mapping =>
            {
                mapping.Length(4001);
            });
            Property(p => p.MemberDN);
        }
    }
}
