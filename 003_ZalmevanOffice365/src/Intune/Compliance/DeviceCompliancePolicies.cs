/*
 * Holds one device compliance policy as a persisted report record, together with its NHibernate
 * mapping. Transform copies each list or dictionary property into a t_ string as JSON, because
 * only those strings, not the structured properties, are mapped to columns. It also derives
 * platform and platformCode from the @odata.type value, so an instance saved without calling
 * Transform keeps all of these unset. Identity is the triple TenantId, partitionId and id, and
 * Equals, GetHashCode and the mapping's composite key all use it. The table name is computed once
 * from the class name.
 */
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using NHibernate.Dialect.Schema;
using Zalmevan.Office365.Intune.Data;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zalmevan.Common.Extensions;
using Newtonsoft.Json;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Intune.Compliance
{

    public class DeviceCompliancePolicies : ReportsAPI, IPartitionRecord
    {
        
        /// <summary>
        /// Pulls the platform name out of the OData type. For
        /// "#microsoft.graph.androidWorkProfileCompliancePolicy" the platform group is
        /// "androidWorkProfile", because \w+ backtracks and leaves the CompliancePolicy suffix
        /// outside the group.
        /// </summary>
        private string odataTypePattern = "#microsoft\\.graph\\.(?<platform>\\w+)CompliancePolicy";

        public virtual List<string> roleScopeTagIds { get; set; } 
        public virtual string t_roleScopeTagIds { get; set; } 


        //Basic
        public virtual Guid id { get; set; }
        [Newtonsoft.Json.JsonProperty("@odata.type")]
        public virtual string odataType { get; set; }
        /// <summary>
        /// Filled by Transform from odataType, not from the incoming JSON. platformCode holds the
        /// integer value of a CompliancePolicyPlatform member.
        /// </summary>
        public virtual string platform { get; set; }
        public virtual int platformCode { get; set; }
        public virtual DateTime createdDateTime { get; set; }
        public virtual string description { get; set; }
        public virtual DateTime lastModifiedDateTime { get; set; }
        public virtual string displayName { get; set; }
        public virtual int version { get; set; }


        //Password
        public virtual bool passwordRequired { get; set; }
        public virtual bool passwordBlockSimple { get; set; }
        public virtual bool passwordRequiredToUnlockFromIdle { get; set; }
        /// <summary>
        /// These int? settings can hold null, so a policy whose JSON leaves one out keeps null
        /// rather than 0.
        /// </summary>
        public virtual int? passwordMinutesOfInactivityBeforeLock { get; set; }
        public virtual int? passwordExpirationDays { get; set; }
        public virtual int? passwordMinimumLength { get; set; }
        public virtual string passwordMinimumCharacterSetCount { get; set; }
        public virtual string passwordRequiredType { get; set; }
        public virtual int? passwordPreviousPasswordBlockCount { get; set; }


        //Device Health
        public virtual bool requireHealthyDeviceReport { get; set; }


        //Device Properties
        public virtual string osMinimumVersion { get; set; }
        public virtual string osMaximumVersion { get; set; }
        public virtual string mobileOsMinimumVersion { get; set; }
        public virtual string mobileOsMaximumVersion { get; set; }


        //System Security
        public virtual bool earlyLaunchAntiMalwareDriverEnabled { get; set; }
        public virtual bool bitLockerEnabled { get; set; }
        public virtual bool secureBootEnabled { get; set; }
        public virtual bool codeIntegrityEnabled { get; set; }
        public virtual bool storageRequireEncryption { get; set; }
        public virtual bool activeFirewallRequired { get; set; }
        public virtual bool defenderEnabled { get; set; }
        public virtual string defenderVersion { get; set; }
        public virtual bool signatureOutOfDate { get; set; }
        public virtual bool rtpEnabled { get; set; }
        public virtual bool antivirusRequired { get; set; }
        public virtual bool antiSpywareRequired { get; set; }
        public virtual bool deviceThreatProtectionEnabled { get; set; }
        public virtual string deviceThreatProtectionRequiredSecurityLevel { get; set; }
        public virtual bool configurationManagerComplianceRequired { get; set; }
        public virtual bool tpmRequired { get; set; }
        public virtual string deviceCompliancePolicyScript { get; set; }


        //Microsoft Defender for Endpoint
        public virtual List<Object> validOperatingSystemBuildRanges { get; set; }
        public virtual string t_validOperatingSystemBuildRanges { get; set; }


        //Assignment

        public virtual Dictionary<Object, Object> deviceStatusOverview { get; set; }
        public virtual string t_deviceStatusOverview { get; set; }
        public virtual List<Dictionary<Object, Object>> assignments { get; set; }

        public virtual string t_assignments { get; set; }
        public virtual List<Dictionary<Object, Object>> scheduledActionsForRule { get; set; }
        public virtual string t_scheduledActionsForRule { get; set; }
        public virtual Dictionary<Object, Object> userStatusOverview { get; set; }
        public virtual string t_userStatusOverview { get; set; }

        public override void Transform(object obj1 = null, object obj2 = null)
        {
            // The JSON copies are assigned before the platform parsing below, so they are already
            // set even if that parsing throws.
            this.t_assignments = this.assignments.ToJsonString();
            this.t_deviceStatusOverview = this.deviceStatusOverview.ToJsonString();
            this.t_roleScopeTagIds = this.roleScopeTagIds.ToJsonString();
            this.t_scheduledActionsForRule = this.scheduledActionsForRule.ToJsonString();
            this.t_userStatusOverview = this.userStatusOverview.ToJsonString();
            this.t_validOperatingSystemBuildRanges = this.validOperatingSystemBuildRanges.ToJsonString();

            // If odataType does not match, the platform group is an empty string and the final
            // Enum.Parse throws on it. A null odataType throws in Regex.Match itself.
            Match match = Regex.Match(this.odataType, this.odataTypePattern);
            this.platform = match.Groups["platform"].Value;
            // Names that differ from the enum members are mapped by hand before falling back to
            // Enum.Parse. aospDeviceOwner becomes androidAOSP, androidWorkProfile and
            // androidDeviceOwner both become androidEnterprise, and plain android becomes
            // androidDeviceAdministrator. The checks compare lower-cased text, so casing in the
            // type string makes no difference.
            if (this.platform.ToLower() == "aospdeviceowner")
                this.platformCode = (int)CompliancePolicyPlatform.androidAOSP;
            else if (this.platform.ToLower() == "androidworkprofile" || this.platform.ToLower() == "androiddeviceowner")
                this.platformCode = (int)CompliancePolicyPlatform.androidEnterprise;
            else if (this.platform.ToLower() == "android")
                this.platformCode = (int)CompliancePolicyPlatform.androidDeviceAdministrator;
            else this.platformCode = (int)Enum.Parse(typeof(CompliancePolicyPlatform), this.platform, true);
        }
        

        /// <summary>
        /// Equality looks only at the three key fields, so two instances built for the same row
        /// compare equal whatever their other values. Because of the exact GetType check, instances
        /// of derived types never compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != typeof(DeviceCompliancePolicies))
                return false;
            DeviceCompliancePolicies o = (DeviceCompliancePolicies)obj;
            if (this.TenantId == o.TenantId && this.partitionId == o.partitionId && this.id == o.id)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // The ToString results of partitionId, TenantId and id are joined in that order and
            // the text is hashed. Equal instances therefore produce identical text and the same
            // hash.
            return (partitionId.ToString() + this.TenantId.ToString() + this.id.ToString()).GetHashCode();
        }

        /// <summary>
        /// Returns the name computed by the mapping class, so the record and its mapping share one
        /// source for the table name.
        /// </summary>
        public virtual string GetTableName()
        {
            return DeviceCompliancePoliciesMap.tableName;
        }
    }

    public class DeviceCompliancePoliciesMap : ClassMapping<DeviceCompliancePolicies>
    {
        /// <summary>
        /// This is a static field, so the name is computed once, when the map type is initialized.
        /// It is the shared tablePrefix followed by the class name converted from camel case to
        /// underscore case.
        /// </summary>
        public static string tableName = ReportsAPI.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(DeviceCompliancePolicies).Name);
        public DeviceCompliancePoliciesMap()
        {
            this.Table(tableName);

            // TenantId and partitionId are inherited rather than declared here, and id is mapped
            // only as part of this key.
            this.ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.id);
            });


            // The roleScopeTagIds list itself has no mapping, so this JSON text is what gets
            // stored. It uses length 4001, like every other t_ column below.
            this.Property(x => x.t_roleScopeTagIds, mapping => {
                mapping.Length(4001);
            });
            // odataType is stored as received, alongside the platform and platformCode that
            // Transform derives from it.
            this.Property(x => x.odataType);
            this.Property(x => x.platform);
            this.Property(x => x.platformCode);
            this.Property(x => x.createdDateTime);
            this.Property(x => x.description);
            this.Property(x => x.lastModifiedDateTime);
            this.Property(x => x.displayName);
            this.Property(x => x.version);


            //Password
            this.Property(x => x.passwordRequired);
            this.Property(x => x.passwordBlockSimple);
            this.Property(x => x.passwordRequiredToUnlockFromIdle);
            this.Property(x => x.passwordMinutesOfInactivityBeforeLock);
            this.Property(x => x.passwordExpirationDays);
            this.Property(x => x.passwordMinimumLength);
            this.Property(x => x.passwordMinimumCharacterSetCount);
            this.Property(x => x.passwordRequiredType);
            this.Property(x => x.passwordPreviousPasswordBlockCount);


            //Device Health
            this.Property(x => x.requireHealthyDeviceReport);


            //Device Properties
            this.Property(x => x.osMinimumVersion);
            this.Property(x => x.osMaximumVersion);
            this.Property(x => x.mobileOsMinimumVersion);
            this.Property(x => x.mobileOsMaximumVersion);


            //System Security
            this.Property(x => x.earlyLaunchAntiMalwareDriverEnabled);
            this.Property(x => x.bitLockerEnabled);
            this.Property(x => x.secureBootEnabled);
            this.Property(x => x.codeIntegrityEnabled);
            this.Property(x => x.storageRequireEncryption);
            this.Property(x => x.activeFirewallRequired);
            this.Property(x => x.defenderEnabled);
            this.Property(x => x.defenderVersion);
            this.Property(x => x.signatureOutOfDate);
            this.Property(x => x.rtpEnabled);
            this.Property(x => x.antivirusRequired);
            this.Property(x => x.antiSpywareRequired);
            this.Property(x => x.deviceThreatProtectionEnabled);
            this.Property(x => x.deviceThreatProtectionRequiredSecurityLevel);
            this.Property(x => x.configurationManagerComplianceRequired);
            this.Property(x => x.tpmRequired);
            this.Property(x => x.deviceCompliancePolicyScript);


            //Microsoft Defender for Endpoint
            this.Property(x => x.t_validOperatingSystemBuildRanges, mapping =>
            {
                mapping.Length(4001);
            });


            //Assignment
            this.Property(x => x.t_assignments, mapping =>
            {
                mapping.Length(4001);
            });

            //Device status
            this.Property(x => x.t_deviceStatusOverview, mapping =>
            {
                mapping.Length(4001);
            });
            //Scheduled Actions
            this.Property(x => x.t_scheduledActionsForRule, mapping =>
            {
                mapping.Length(4001);
            });
            //User Status
            this.Property(x => x.t_userStatusOverview, mapping =>
            {
                mapping.Length(4001);
            });
        }
    }

}
