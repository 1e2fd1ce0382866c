/*
 * Holds one directory group record together with its per-group counts, and prepares it for storage
 * in a tenant-keyed table. Transform must run before the record is saved, because it fills the
 * mapped fields. It folds each string list into a long bit-flag column with Enum.Parse, and it
 * turns proxyAddresses and onPremisesProvisioningErrors into JSON text. GroupsDetailsMap persists
 * only the properties it lists, so fields such as description, the raw lists and the active counts
 * stay in memory only. Equals and GetHashCode identify a group by TenantId plus id, which matches
 * the composed key.
 */
#nullable enable
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Data;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class GroupsDetails : ReportsAPIV1
    {
        public virtual System.Guid id { get; set; }
        public virtual Nullable<DateTime> deletedDateTime { get; set; }
        public virtual string? classification { get; set; }
        public virtual Nullable<DateTime> createdDateTime { get; set; }
        public virtual List<string>? creationOptions { get; set; } /*Enum*/
        public virtual string? description { get; set; }
        public virtual string? displayName { get; set; }
        public virtual Nullable<DateTime> expirationDateTime { get; set; }
        public virtual List<string>? groupTypes { get; set; } /*Enum*/
        public virtual Nullable<bool> isAssignableToRole { get; set; }
        public virtual string? mail { get; set; }
        public virtual bool mailEnabled { get; set; }
        public virtual string? mailNickname { get; set; }
        public virtual string? membershipRule { get; set; }
        public virtual string? membershipRuleProcessingState { get; set; }
        public virtual string? onPremisesDomainName { get; set; }
        public virtual Nullable<DateTime> onPremisesLastSyncDateTime { get; set; }
        public virtual string? onPremisesNetBiosName { get; set; }
        public virtual string? onPremisesSamAccountName { get; set; }
        public virtual string? onPremisesSecurityIdentifier { get; set; }
        public virtual Nullable<bool> onPremisesSyncEnabled { get; set; }
        public virtual string? preferredDataLocation { get; set; }
        public virtual string? preferredLanguage { get; set; }
        public virtual List<string>? proxyAddresses { get; set; }
        public virtual Nullable<DateTime> renewedDateTime { get; set; }
        public virtual List<string>? resourceBehaviorOptions { get; set; } /*Enum*/
        public virtual List<string>? resourceProvisioningOptions { get; set; } /*Enum*/
        public virtual bool securityEnabled { get; set; }
        public virtual string? securityIdentifier { get; set; }
        public virtual string? theme { get; set; }
        public virtual string? uniqueName { get; set; }
        public virtual string? visibility { get; set; }

        /// <summary>
        /// Kept as raw objects; Transform turns this list into T_onPremisesProvisioningErrors, the
        /// column the mapping stores.
        /// </summary>
        public virtual List<object>? onPremisesProvisioningErrors { get; set; }

        public virtual List<object>? serviceProvisioningErrors { get; set; }

        /// <summary>
        /// Each bit set here comes from one element of the matching string list. Transform ORs bits
        /// in and never clears them, so running it again on unchanged lists gives the same value.
        /// </summary>
        public virtual long resourceBehaviorOptionsFlag { get; set; }
        public virtual long resourceProvisioningOptionsFlag { get; set; }
        public virtual long groupTypesFlag { get; set; }

        public virtual long creationOptionsFlag { get; set; }

        /// <summary>
        /// JSON forms of proxyAddresses and onPremisesProvisioningErrors. They stay null when the
        /// source list is null.
        /// </summary>
        public virtual string? T_proxyAddresses { get; set; }
        public virtual string? T_onPremisesProvisioningErrors { get; set; }

        public virtual int activeGuestUsers { get; set; }

        public virtual int activeMembers { get; set; }

        public virtual int activeOwners { get; set; }

        public override bool Equals(Object? obj)
        {
            // The type must match exactly, so an instance of a derived type never compares equal.
            if (obj == null || obj.GetType() != typeof(GroupsDetails))
                return false;
            else
            {
                GroupsDetails another = (GroupsDetails)obj;
                if (this.TenantId == another.TenantId && this.id == another.id)
                    return true;
                else
                    return false;
            }
        }
        public override int GetHashCode()
        {
            // Built from the same two key parts Equals uses, so equal records hash alike. For
            // example, TenantId 12 and a given id hash the string "12" followed by the Guid text.
            return (this.TenantId.ToString() + this.id.ToString()).GetHashCode();
        }

        public virtual string GetTableName()
        {
            return GroupsDetailsMap.tableName;
        }

        /// <summary>
        /// Each element is parsed on its own, so one unknown value is logged and skipped while the
        /// rest still set their bits. Any exception that escapes reaches the outer catch, which
        /// logs it and leaves the remaining steps undone. Enum.Parse is case-sensitive here, and it
        /// also accepts a numeric string as the raw value.
        /// </summary>
        public override void Transform(object? obj, object? subobj)
        {
            try
            {
                if (resourceBehaviorOptions != null)
                {
                    foreach (string resourceBehaviour in this.resourceBehaviorOptions)
                    {
                        try
                        {
                            this.resourceBehaviorOptionsFlag |= (long)Enum.Parse(typeof(ResourceBehaviorOptions), resourceBehaviour.ToString());
                        }
                        catch (Exception e)
                        {
                            Log.Info("Missing ResourceBehaviorOption in GroupDetails : " + resourceBehaviour.ToString());
                            Log.Warn($"Exception : {e.GetBaseException()}");
                        }
                    }
                }

                if (resourceProvisioningOptions!=null)
                {
                    foreach (string resourceProvision in this.resourceProvisioningOptions)
                    {
                        try
                        {
                            this.resourceProvisioningOptionsFlag |= (long)Enum.Parse(typeof(ResourceProvisioningOptions), resourceProvision.ToString());
                        }
                        catch (Exception e)
                        {
                            // Unlike the other lists, an unrecognised provisioning option still
                            // marks the record by setting the Unknown bit instead of adding
                            // nothing.
                            resourceProvisioningOptionsFlag |= (long)Enum.Parse(typeof(ResourceProvisioningOptions), "Unknown");
                            Log.Info("Missing ResourceProvisioningOptions in GroupsDetails : " + resourceProvision);
                            Log.Warn($"Exception occurred in Resource Provisioning Options: {e.GetBaseException()}");
                        }
                    }
                }

                if (groupTypes!=null)
                {
                    foreach (string gt in this.groupTypes)
                    {
                        try
                        {
                            this.groupTypesFlag |= (long)Enum.Parse(typeof(GroupTypes), gt.ToString());
                        }
                        catch (Exception e)
                        {
                            Log.Info("Missing GroupTypes in GroupDetails : " + gt.ToString());
                            Log.Warn($"Exception Cause :{e.GetBaseException()}");
                        }
                    }
                }
                if (creationOptions!=null)
                {
                    foreach (string opt in this.creationOptions)
                    {
                        try
                        {
                            // Runs of non-alphanumeric characters are removed before parsing, so a
                            // value like "Some-Option.1" is looked up as "SomeOption1".
                            this.creationOptionsFlag |= (long)Enum.Parse(typeof(CreationOptions), Regex.Replace(opt.ToString(), "[^0-9a-zA-Z]+", ""));
                        }
                        catch (Exception)
                        {
                            Log.Info("Missing CreationOptions in GroupDetails : " + opt.ToString());
                        }
                    }
                }
                // Runs after the flag loops. A null list gives a null column instead of JSON text.
                this.T_proxyAddresses = this.proxyAddresses?.ToJsonString();
                this.T_onPremisesProvisioningErrors = this.onPremisesProvisioningErrors?.ToJsonString();
            }
            catch (Exception ex)
            {
                Log.Error($"{ex.ToJsonString()}");
            }
        }
    }

    public class GroupsDetailsMap : ClassMapping<GroupsDetails>
    {
        /// <summary>
        /// Computed once per process from the type name, converted from camel case to underscores
        /// and prefixed with ReportsAPI.tablePrefix.
        /// </summary>
        public static string tableName = $"{ReportsAPI.tablePrefix}{typeof(GroupsDetails)?.Name?.CamelCaseToUnderscroreCase()}";
        public GroupsDetailsMap()
        {
            this.Table(tableName);
            // The key is the pair TenantId plus id, so the same group id can appear once under
            // each tenant.
            this.ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.id);
            });
            this.Property(x => x.displayName);
            this.Property(x => x.deletedDateTime);
            this.Property(x => x.isAssignableToRole);
            this.Property(x => x.createdDateTime);
            this.Property(x => x.creationOptionsFlag);
            this.Property(x => x.securityIdentifier);
            this.Property(x => x.groupTypesFlag);
            this.Property(x => x.mail);
            this.Property(x => x.mailEnabled);
            this.Property(x => x.mailNickname);
            this.Property(x => x.onPremisesLastSyncDateTime);
            this.Property(x => x.onPremisesSecurityIdentifier);
            this.Property(x => x.onPremisesSyncEnabled);
            this.Property(x => x.preferredDataLocation);
            // The two JSON text columns are the only properties given an explicit length, 4001.
            this.Property(x => x.T_proxyAddresses, mapping => { mapping.Length(4001); });
            this.Property(x => x.renewedDateTime);
            this.Property(x => x.resourceBehaviorOptionsFlag);
            this.Property(x => x.resourceProvisioningOptionsFlag);
            this.Property(x => x.securityEnabled);
            this.Property(x => x.visibility);
            this.Property(x => x.T_onPremisesProvisioningErrors,mapping=>{ mapping.Length(4001);});
            this.Property(x => x.onPremisesDomainName);
            this.Property(x => x.onPremisesNetBiosName);
            this.Property(x => x.onPremisesSamAccountName);
		}
    }
}
