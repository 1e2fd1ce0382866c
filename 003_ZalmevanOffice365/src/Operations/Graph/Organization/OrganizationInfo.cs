/*
 * Holds a tenant's Microsoft Graph organization properties as a partitioned record, and
 * OrganizationInfoMap is its NHibernate mapping. Each list or dictionary property is paired with a
 * t_ string property, and only the t_ strings are mapped. Transform must therefore serialize the
 * collections to JSON before a record is saved. Identity is TenantId, partitionId and id, and the
 * composed id in the mapping, Equals and GetHashCode all use these three, as NHibernate composite
 * keys need.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using                        System.Collections.Generic;
using System;
using Zalmevan.Common;

using Zalmevan.Common.Utils;
using NHibernate.Criterion;

using Zalmevan.ProductCore.Essentials.Reporting.Util;

using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;

using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.Operations.Graph.Organization
{
    public class OrganizationInfo : ReportsAPI, IPartitionRecord
    {
        /// <summary>
        /// Collection properties such as this one are not mapped, so their content reaches the
        /// database only through the matching t_ column.
        /// </summary>
        public virtual List<Dictionary<object, object>> assignedPlans { get; set; }
        public virtual string t_assignedPlans { get; set; }
        public virtual List<string> businessPhones { get; set; }
        public virtual string t_businessPhones { get; set; }
        public virtual string city { get; set; }
        public virtual string country { get; set; }
        public virtual string countryLetterCode { get; set; }
        public virtual DateTime createdDateTime { get; set; }
        public virtual string defaultUsageLocation { get; set; }
        public virtual DateTime deletedDateTime { get; set; }
        public virtual string displayName { get; set; }
        public virtual string id { get; set; }
        public virtual bool isMultipleDataLocationsForServicesEnabled { get; set; }
        public virtual List<string> marketingNotificationEmails { get; set; }
        public virtual string t_marketingNotificationEmails { get; set; }
        public virtual DateTime onPremisesLastSyncDateTime { get; set; }
        public virtual Boolean onPremisesSyncEnabled { get; set; }
        public virtual string partnerTenantType { get; set; }
        public virtual string postalCode { get; set; }
        public virtual string preferredLanguage { get; set; }
        public virtual List<Dictionary<object, object>> privacyProfile { get; set; }
        public virtual string t_privacyProfile { get; set; }
        public virtual List<Dictionary<object, object>> provisionedPlans { get; set; }
        public virtual string t_provisionedPlans { get; set; }
        public virtual List<string> securityComplianceNotificationMails { get; set; }
        public virtual string t_securityComplianceNotificationMails { get; set; }
        public virtual List<string> securityComplianceNotificationPhones { get; set; }
        public virtual string t_securityComplianceNotificationPhones { get; set; }
        public virtual string state { get; set; }
        public virtual string street { get; set; }
        public virtual List<string> technicalNotificationMails { get; set; }
        public virtual string t_technicalNotificationMails { get; set; }
        public virtual string tenantType { get; set; }
        public virtual List<Dictionary<object, object>> verifiedDomains { get; set; }
        public virtual string t_verifiedDomains { get; set; }



        /// <summary>
        /// Both parameters are ignored. Each t_ field is overwritten from its collection through
        /// ToJsonString, so calling this again after editing a list refreshes the stored text.
        /// Without a call, the t_ fields keep their previous values.
        /// </summary>
        public override void Transform(object obj1 = null, object obj2 = null)
        {
            t_assignedPlans = assignedPlans.ToJsonString();
            t_businessPhones = businessPhones.ToJsonString();
            t_marketingNotificationEmails = marketingNotificationEmails.ToJsonString();
            t_privacyProfile = privacyProfile.ToJsonString();
            t_provisionedPlans = provisionedPlans.ToJsonString();
            t_securityComplianceNotificationMails = securityComplianceNotificationMails.ToJsonString();
            t_securityComplianceNotificationPhones = securityComplianceNotificationPhones.ToJsonString();
            t_technicalNotificationMails = technicalNotificationMails.ToJsonString();
            t_verifiedDomains = verifiedDomains.ToJsonString();
        }

        public override bool Equals(Object obj)
        {
            // Requires the exact runtime type OrganizationInfo, so a subclass instance compares
            // unequal even when its keys match; null also returns false.
            if (obj == null || obj.GetType() != typeof(OrganizationInfo))
                return false;
            OrganizationInfo info = (OrganizationInfo)obj;
            // Only the three key fields count; all organization data fields are ignored.
            if (this.TenantId == info.TenantId && this.partitionId == info.partitionId && this.id == info.id)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Concatenates the key fields without a separator, so equal records always hash alike,
            // but distinct keys may share a string. partitionId 1 with TenantId 23 and partitionId
            // 12 with TenantId 3 both start with '123', and Equals still tells such records apart.
            var combinedHash = (partitionId.ToString() + TenantId.ToString() + id);
            return combinedHash.GetHashCode();
        }

        public virtual string GetTableName()
        {
            // Uses the static name computed once in OrganizationInfoMap, the same value that is
            // passed to Table.
            return OrganizationInfoMap.tableName;
        }
    }


    public class OrganizationInfoMap : ClassMapping<OrganizationInfo>
    {
        /// <summary>
        /// Built once from ReportsAPI.tablePrefix plus the type name run through
        /// StringUtil.CamelCaseToUnderscroreCase, so renaming the class renames the table.
        /// </summary>
        public static string tableName = ReportsAPI.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(OrganizationInfo).Name);
        public OrganizationInfoMap()
        {
            Table(tableName);

            // The composed id uses the same three fields as Equals and GetHashCode, and changing
            // one without the others breaks identity lookups.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.id);
            });
            // Every JSON column is mapped with length 4001, while scalar string columns keep the
            // mapping's default length.
            Property(x => x.t_assignedPlans, mapping => mapping.Length(4001));
            Property(x => x.t_businessPhones, mapping => mapping.Length(4001));
            Property(x => x.city);
            Property(x => x.country);
            Property(x => x.countryLetterCode);
            Property(x => x.createdDateTime);
            Property(x => x.defaultUsageLocation);
            Property(x => x.deletedDateTime);
            Property(x => x.displayName);
            Property(x => x.isMultipleDataLocationsForServicesEnabled);
            Property(x => x.t_marketingNotificationEmails, mapping => mapping.Length(4001));
            Property(x => x.onPremisesLastSyncDateTime);
            Property(x => x.onPremisesSyncEnabled);
            Property(x => x.partnerTenantType);
            Property(x => x.postalCode);
            Property(x => x.preferredLanguage);
            Property(x => x.t_privacyProfile, mapping => mapping.Length(4001));
            Property(x => x.t_provisionedPlans, mapping => mapping.Length(4001));
            Property(x => x.t_securityComplianceNotificationMails, mapping => mapping.Length(4001));
            Property(x => x.t_securityComplianceNotificationPhones, mapping => mapping.Length(4001));
            Property(x => x.state);
            Property(x => x.street);
            Property(x => x.t_technicalNotificationMails, mapping => mapping.Length(4001));
            Property(x => x.tenantType);
            Property(x => x.t_verifiedDomains, mapping => mapping.Length(4001));
        }
    }
}
