/*
 * Defines audit record subclasses for Teams add-on, admin and settings activities. Each subclass
 * is paired with an NHibernate joined-subclass mapping that stores its extra columns in a table of
 * its own, keyed by TenantId and Id. Each record's Transform first runs the base AuditRecord
 * transform. It then turns its object- and list-valued members into JSON text in the matching T_
 * properties, which are the columns the maps persist. The admin record also reads PolicyName and
 * PolicyType out of its ObjectId text. Equality and hash codes use only TenantId and Id, and any
 * exception in Transform is logged and swallowed, leaving later fields unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System.Management.Automation;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Holds participant details with nullable flags, so a value absent from the source data stays
    /// null instead of reading as false.
    /// </summary>
    public class ParticipantInfo {
        public virtual bool? HasForeignTenantUsers { get; set; }
        public virtual bool? HasGuestUsers { get; set; }
        public virtual bool? HasOtherGuestUsers { get; set; }
        public virtual bool? HasUnauthenticatedUsers { get; set; }
        public virtual List<string> ParticipantingTenantIds { get; set; }
        public virtual List<string> ParticipatingDomains { get; set; }
        public virtual List<Dictionary<string, object>> ParticipatingSIPDomains { get; set; }
    }

    //https://learn.microsoft.com/en-us/microsoft-365/compliance/audit-log-activities?view=o365-worldwide#microsoft-teams
    public class MicrosoftTeamsAddOns : AuditRecord
    {
        public virtual string TeamName { get; set; }
        public virtual string TeamGuid { get; set; }
        public virtual string ChannelName { get; set; }
        public virtual string ChannelGuid { get; set; }
        public virtual int AddOnType { get; set; }
        public virtual string AddonName { get; set; }
        public virtual string AddOnGuid { get; set; }
        public virtual string TabType { get; set; }
        public virtual object ExtraProperties { get; set; }
        public virtual string T_ExtraProperties { get; set; }
        /// <summary>
        /// Two records are equal when TenantId and Id both match, which is the same pair that
        /// GetHashCode combines.
        /// </summary>
        public override bool Equals(object obj)
        {
            MicrosoftTeamsAddOns obj2 = obj as MicrosoftTeamsAddOns;
            if (obj2?.TenantId == TenantId && obj2?.Id == Id)
                return true;
            else
                return false;
        }
        public override int GetHashCode()
        {
            // Joins TenantId and Id with a bar before hashing. For example, tenant "t1" and id
            // "r9" hash as the string "t1|r9", keeping hash codes in line with Equals.
            return string.Join("|", new List<object>(){
                TenantId,
                Id
            }).GetHashCode();
        }
        /// <summary>
        /// Runs the base transform before filling T_ExtraProperties. If either step throws, the
        /// exception is only logged and T_ExtraProperties keeps whatever value it had.
        /// </summary>
        public override void Transform()
        {
            try
            {
                base.Transform();
                T_ExtraProperties = ExtraProperties.ToJsonString();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }

    /// <summary>
    /// Joined-subclass mapping: the add-on columns live in their own table, whose key is the
    /// TenantId and Id pair joined to the base record's table. OnDelete Cascade lets the database
    /// remove these rows when the base row is deleted.
    /// </summary>
    public class MicrosoftTeamsAddOnsMap : NHibernate.Mapping.ByCode.Conformist.JoinedSubclassMapping<MicrosoftTeamsAddOns>
    {
        /// <summary>
        /// The table name is the fixed prefix plus the class name passed through
        /// CamelCaseToUnderscroreCase, and each map in this file builds its name the same way.
        /// </summary>
        public static string tableName = "O365Audit_" + typeof(MicrosoftTeamsAddOns).Name.CamelCaseToUnderscroreCase();
        public MicrosoftTeamsAddOnsMap()
        {
            Table(tableName);
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
                k.NotNullable(true);
                k.OnDelete(NHibernate.Mapping.ByCode.OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            Property(x => x.TeamName, mapping => { mapping.Length(4001); });
            Property(x => x.TeamGuid, mapping => { mapping.Length(4001); });
            Property(x => x.ChannelName, mapping => { mapping.Length(4001); });
            Property(x => x.ChannelGuid, mapping => { mapping.Length(4001); });
            // Only scalar members are mapped. ExtraProperties is kept in memory and is stored
            // as its JSON text, T_ExtraProperties.
            Property(x => x.AddOnType);
            Property(x => x.AddonName, mapping => { mapping.Length(4001); });
            Property(x => x.AddOnGuid, mapping => { mapping.Length(4001); });
            Property(x => x.TabType, mapping => { mapping.Length(4001); });
            Property(x => x.T_ExtraProperties, mapping => { mapping.Length(4001); });

        }
    }

    /// <summary>
    /// Admin-action audit record. Besides serializing its two lists, its Transform reads PolicyName
    /// and PolicyType out of ObjectId.
    /// </summary>
    public class MicrosoftTeamsAdmin : AuditRecord
    {
        public virtual List<object> ExtraProperties { get; set; }
        public virtual string T_ExtraProperties { get; set; }
        public virtual List<object> ModifiedProperties { get; set; }
        public virtual string T_ModifiedProperties { get; set; }
        public virtual string AdminActionDetail { get; set; }
        public virtual string ClientApplication { get; set; }
        public virtual string UserClaims { get; set; }
        public virtual string PolicyName { get; set; }
        public virtual string PolicyType { get; set; }
        public virtual bool ExternalAccess { get; set; }
        public override bool Equals(object obj)
        {
            // Uses an is check, so null or any other type returns false before any member is
            // compared.
            if(obj is MicrosoftTeamsAdmin)
            {
                MicrosoftTeamsAdmin obj2 = (MicrosoftTeamsAdmin)obj;
                if (obj2?.TenantId == TenantId && obj2?.Id == Id)
                    return true;
            }
            return false;
        }
        public override int GetHashCode()
        {
            return string.Join("|", new List<object>(){
                TenantId,
                Id
            }).GetHashCode();
        }
        public override void Transform()
        {
            try
            {
                base.Transform();
                // The null-conditional means a record without ExtraProperties gets a null
                // T_ExtraProperties instead of serialized text.
                T_ExtraProperties = ExtraProperties?.ToJsonString();
                // In this verbatim pattern, \\r and \\n match a literal backslash followed by r or
                // n, which are the escape sequences inside the JSON text, not real line breaks.
                // The "\r\n " alternative comes first so its trailing space is removed along with
                // it. For example, JSON text "a\r\n b" becomes "ab".
                T_ModifiedProperties = ModifiedProperties == null?null:Regex.Replace(ModifiedProperties.ToJsonString(), @"\\r\\n |\\r\\n|\\r|\\n", "");
                // ObjectId is parsed as "Key: value" pairs read from the end. For example,
                // "PolicyType: X PolicyName: Y" yields PolicyName=Y on the first pass and
                // PolicyType=X on the second.
                var policyTypeCmdlet = ObjectId;
                Dictionary<string, object> policyInfo = new Dictionary<string, object>();
                if (!policyTypeCmdlet.IsNullOrEmpty() && (policyTypeCmdlet.Contains("PolicyType") || policyTypeCmdlet.Contains("PolicyName")))
                {

                    do
                    {
                        // Each pass takes the text after the last colon as a value and the word
                        // before that colon as its key. A missing colon or a colon at index 0
                        // stops parsing, and pairs already read are kept.
                        var splitByColon = policyTypeCmdlet.LastIndexOf(":");
                        if (splitByColon <= 0) break;
                        // The second +1 skips the one character after the colon, the space in
                        // "Key: value". A colon as the last character makes Substring throw, which
                        // the catch logs.
                        var value = policyTypeCmdlet.Substring(splitByColon + 1 + 1);
                        policyTypeCmdlet = policyTypeCmdlet.Remove(splitByColon);
                        var splitBySpace = policyTypeCmdlet.LastIndexOf(" ");
                        // With no space before the key, as for the first pair in the text, the key
                        // starts at index 0 and the whole remainder is consumed, ending the loop.
                        // So keys cannot contain spaces, while values can.
                        if (splitBySpace < 1 && policyTypeCmdlet.Length > 0)
                            splitBySpace = 0;
                        var key = policyTypeCmdlet.Substring(splitBySpace).Trim();
                        policyTypeCmdlet = policyTypeCmdlet.Remove(splitBySpace);
                        // Dictionary.Add throws on a repeated key, so an ObjectId naming the same
                        // key twice lands in the catch with PolicyName and PolicyType left unset.
                        policyInfo.Add(key, value);

                    } while (policyTypeCmdlet.Length > 0);
                }

                // Lookups are case-sensitive, and only these two keys are copied; any other parsed
                // pairs are discarded.
                if (policyInfo.ContainsKey("PolicyName"))
                    PolicyName = policyInfo["PolicyName"].ToString();
                if (policyInfo.ContainsKey("PolicyType"))
                    PolicyType = policyInfo["PolicyType"].ToString();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }

    /// <summary>
    /// Maps only the scalar and JSON-text members, so the two lists reach the database only through
    /// their T_ strings.
    /// </summary>
    public class MicrosoftTeamsAdminMap : NHibernate.Mapping.ByCode.Conformist.JoinedSubclassMapping<MicrosoftTeamsAdmin>
    {
        public static string tableName = "O365Audit_" + typeof(MicrosoftTeamsAdmin).Name.CamelCaseToUnderscroreCase();
        public MicrosoftTeamsAdminMap()
        {
            Table(tableName);
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
                k.NotNullable(true);
                k.OnDelete(NHibernate.Mapping.ByCode.OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });
            Property(x => x.PolicyName, mapping => { mapping.Length(4001); });
            Property(x => x.PolicyType, mapping => { mapping.Length(4001); });
            Property(x => x.T_ExtraProperties, mapping => { mapping.Length(4001); });
            Property(x => x.T_ModifiedProperties, mapping => { mapping.Length(4001); });
            Property(x => x.ClientApplication, mapping => { mapping.Length(4001); });
            Property(x => x.AdminActionDetail, mapping => { mapping.Length(4001); });
            Property(x => x.UserClaims, mapping => { mapping.Length(4001); });

            Property(x => x.ExternalAccess);

        }
    }

    //https://learn.microsoft.com/en-us/microsoft-365/compliance/audit-log-activities?view=o365-worldwide#microsoft-teams
    public class MicrosoftTeamsSettingsOperation : AuditRecord
    {
        public virtual string TeamName { get; set; }
        public virtual string TeamGuid { get; set; }
        public virtual string ChannelName { get; set; }
        public virtual string ChannelGuid { get; set; }
        public virtual object ModifiedProperty { get; set; }
        public virtual string T_ModifiedProperty { get; set; }
        public virtual List<object> ExtendedProperties { get; set; }
        public virtual string T_ExtendedProperties { get; set; }
        public virtual string Name { get; set; }
        public virtual string NewValue { get; set; }
        public virtual string OldValue { get; set; }
        public virtual object ExtraProperties { get; set; }
        public virtual string T_ExtraProperties { get; set; }
        public override bool Equals(object obj)
        {
            MicrosoftTeamsSettingsOperation obj2 = obj as MicrosoftTeamsSettingsOperation;
            if (obj2?.TenantId == TenantId && obj2?.Id == Id)
                return true;
            else
                return false;
        }
        public override int GetHashCode()
        {
            return string.Join("|", new List<object>(){
                TenantId,
                Id
            }).GetHashCode();
        }
        /// <summary>
        /// The three serializations run in order with no null checks of their own. An exception
        /// from one skips those after it and is only logged.
        /// </summary>
        public override void Transform()
        {
            try
            {
                base.Transform();
                T_ModifiedProperty = ModifiedProperty.ToJsonString();
                T_ExtendedProperties = ExtendedProperties.ToJsonString();
                T_ExtraProperties = ExtraProperties.ToJsonString();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }

    /// <summary>
    /// Maps every string member, including the three JSON-text columns, into this record's own
    /// joined table keyed by TenantId and Id.
    /// </summary>
    public class MicrosoftTeamsSettingsOperationMap : NHibernate.Mapping.ByCode.Conformist.JoinedSubclassMapping<MicrosoftTeamsSettingsOperation>
    {
        public static string tableName = "O365Audit_" + typeof(MicrosoftTeamsSettingsOperation).Name.CamelCaseToUnderscroreCase();
        public MicrosoftTeamsSettingsOperationMap()
        {
            Table(tableName);
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
                k.NotNullable(true);
                k.OnDelete(NHibernate.Mapping.ByCode.OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            Property(x => x.TeamName, mapping => { mapping.Length(4001); });
            Property(x => x.TeamGuid, mapping => { mapping.Length(4001); });
            Property(x => x.ChannelName, mapping => { mapping.Length(4001); });
            Property(x => x.ChannelGuid, mapping => { mapping.Length(4001); });
            Property(x => x.T_ModifiedProperty, mapping => { mapping.Length(4001); });
            Property(x => x.T_ExtendedProperties, mapping => { mapping.Length(4001); });
            Property(x => x.T_ExtraProperties, mapping => { mapping.Length(4001); });
            Property(x => x.Name, mapping => { mapping.Length(4001); });
            Property(x => x.NewValue, mapping => { mapping.Length(4001); });
            Property(x => x.OldValue, mapping => { mapping.Length(4001); });
        }
    }
}
