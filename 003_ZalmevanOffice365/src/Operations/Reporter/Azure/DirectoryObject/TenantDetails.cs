/*
 * Stores a tenant's organization profile as TenantDetail rows through NHibernate. The constructor
 * copies fields out of a dictionary of organization properties. It keeps scalars as strings or
 * typed values and turns list-like values into JSON text. TenantDetailsMap maps those fields to
 * columns and gives the JSON-text ones a length of 4001. Rows are keyed by partition, tenant and
 * object id, and Equals and GetHashCode compare that same triple. GetVerifiedDomains later reads
 * one stored row back and parses its verifiedDomains JSON into a list of domain names.
 */
using System;
using System.Collections.Generic;
using NHibernate.Criterion;

using System.Linq;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Newtonsoft.Json;
using Npgsql;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.ProductCore.Essentials.Reporting.Util;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class TenantDetailsMap : ClassMapping<TenantDetail>
    {
        /// <summary>
        /// Computed once from the entity type and reused by TenantDetail.GetTableName, so both read
        /// the same name.
        /// </summary>
        public static string tableName = Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject.GetTableName(typeof(TenantDetail));
       
        public TenantDetailsMap()
        {

            Table(tableName);

            // This key matches the fields compared in TenantDetail.Equals and GetHashCode, which
            // NHibernate relies on for composite ids.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.tenantId);
                map.Property(x => x.objectId);
            });

            // Fields holding serialized JSON collections get length 4001 rather than the default,
            // so long arrays fit.
            Property(x => x.assignedPlans, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.city);
            Property(x => x.companyLastDirSyncTime);
            Property(x => x.country);
            Property(x => x.countryLetterCode);
            Property(x => x.dirSyncEnabled);
            Property(x => x.displayName);
            Property(x => x.marketingNotificationEmails, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.postalCode);
            Property(x => x.preferredLanguage);
            Property(x => x.provisionedPlans, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.provisioningErrors, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.securityComplianceNotificationMails, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.securityComplianceNotificationPhones, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.state);
            Property(x => x.street);
            Property(x => x.technicalNotificationMails, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.telephoneNumber);
            Property(x => x.verifiedDomains, mapping =>
            {
                mapping.Length(4001);
            });

            Property(x => x.createdDateTime);
            Property(x => x.defaultUsageLocation);
            Property(x => x.isMultipleDataLocationsForServicesEnabled);
            Property(x => x.partnerTenantType);
            Property(x => x.tenantType);
            Property(x => x.privacyProfile, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.partnerTenantType, mapping =>
            {
                mapping.Length(4001);
            });

            Property(x => x.directorySizeQuota, mapping =>
            {
                mapping.Length(4001);
            });
        }
    }

    /// <summary>
    /// Members are virtual so NHibernate can build lazy-loading proxies of the entity.
    /// </summary>
    public class TenantDetail : DirectoryObject, IPartitionRecord
    {
        /// <summary>
        /// Part of the composite key; the constructor never sets it, so it stays 0 until the caller
        /// assigns it.
        /// </summary>
        public virtual long partitionId { get; set; }
        public virtual string assignedPlans { get; set; }
        public virtual string city { get; set; }
        public virtual DateTime companyLastDirSyncTime { get; set; }
        public virtual string country { get; set; }
        public virtual string countryLetterCode { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        public virtual string displayName { get; set; }
        public virtual string marketingNotificationEmails { get; set; }
        public virtual string postalCode { get; set; }
        public virtual string preferredLanguage { get; set; }
        public virtual string provisionedPlans { get; set; }
        public virtual string provisioningErrors { get; set; }
        public virtual string securityComplianceNotificationMails { get; set; }
        public virtual string securityComplianceNotificationPhones { get; set; }
        public virtual string state { get; set; }
        public virtual string street { get; set; }
        public virtual string technicalNotificationMails { get; set; }
        public virtual string telephoneNumber { get; set; }
        public virtual string verifiedDomains { get; set; }

        public virtual DateTime createdDateTime { get; set; }
        public virtual string defaultUsageLocation { get; set; }
        public virtual bool isMultipleDataLocationsForServicesEnabled { get; set; }
        public virtual string partnerTenantType { get; set; }
        public virtual string tenantType { get; set; }
        public virtual string privacyProfile { get; set; }
        public virtual string directorySizeQuota { get; set; }

        public TenantDetail()
        {

        }

        /// <summary>
        /// Each key is read with the dictionary indexer, so a key missing from orgObject throws
        /// KeyNotFoundException. The catch logs it, and the object keeps the fields set before the
        /// failing line, with the rest left at their defaults.
        /// </summary>
        public TenantDetail(int tenantId, Dictionary<string, object> orgObject)
        {
            try
            {
                this.tenantId = tenantId;
                // new Guid throws FormatException when the id text is not a GUID, which also ends
                // in the catch.
                this.id = new Guid(orgObject["id"].ToString());
                this.displayName = orgObject["displayName"]?.ToString();

                // Nested values such as plan arrays are kept as JSON text via ToJsonString; a null
                // value leaves the field null.
                this.assignedPlans =(orgObject["assignedPlans"])?.ToJsonString();
                this.city =orgObject["city"]?.ToString();
                this.country=orgObject["country"]?.ToString();
                // The as cast only succeeds for a boxed DateTime. Any other value, such as a date
                // still in string form, yields null, and the field keeps default(DateTime).
                this.companyLastDirSyncTime = (orgObject["onPremisesLastSyncDateTime"] as DateTime?) ?? this.companyLastDirSyncTime;
                // The same pattern applies to bools: anything but a boxed bool leaves the field
                // false.
                this.dirSyncEnabled = (orgObject["onPremisesSyncEnabled"] as bool?) ?? this.dirSyncEnabled;
                this.countryLetterCode =  orgObject["countryLetterCode"]?.ToString();
                this.marketingNotificationEmails=(orgObject["marketingNotificationEmails"])?.ToJsonString();
                this.postalCode = orgObject["postalCode"]?.ToString();
                this.preferredLanguage = orgObject["preferredLanguage"]?.ToString();
                this.provisionedPlans = (orgObject["provisionedPlans"])?.ToJsonString();
                this.securityComplianceNotificationMails=(orgObject["securityComplianceNotificationMails"])?.ToJsonString();
                this.securityComplianceNotificationPhones = (orgObject["securityComplianceNotificationPhones"])?.ToJsonString();
                this.state = orgObject["state"]?.ToString();
                this.street = orgObject["street"]?.ToString();
                this.technicalNotificationMails = (orgObject["technicalNotificationMails"])?.ToJsonString();
                // businessPhones is serialized as JSON, so telephoneNumber holds JSON text rather
                // than a plain string value.
                this.telephoneNumber =(orgObject["businessPhones"])?.ToJsonString();
                this.verifiedDomains =(orgObject["verifiedDomains"])?.ToJsonString();

                this.createdDateTime =(orgObject["createdDateTime"] as DateTime?)??this.createdDateTime;

                this.defaultUsageLocation = orgObject["defaultUsageLocation"]?.ToString();
                this.isMultipleDataLocationsForServicesEnabled = (orgObject["isMultipleDataLocationsForServicesEnabled"] as bool?) ?? this.isMultipleDataLocationsForServicesEnabled;
                this.partnerTenantType = orgObject["partnerTenantType"]?.ToString();
                this.tenantType = orgObject["tenantType"]?.ToString();
                this.privacyProfile = (orgObject["privacyProfile"])?.ToJsonString();
                this.directorySizeQuota = orgObject["directorySizeQuota"]?.ToJsonString();

            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so callers always get an instance and
                // cannot tell a partly filled one from a complete one.
                Log.Exception(ex);
            }
        }

        public override bool Equals(object obj)
        {
            // A null obj makes item null, so each item?. comparison is false and the method
            // returns false.
            TenantDetail item = (TenantDetail)obj;
            if (item?.partitionId == this.partitionId && item?.tenantId == this.tenantId && item?.objectId == this.objectId)
                return true;

            return false;
        }

        /// <summary>
        ///  This hashcode is used for list comparision.
        /// </summary>
        public override int GetHashCode()
        {
            // Joins the key as text, for example partitionId 7 and tenantId 3 give
            // "7|3|<objectId>", so instances that are equal under Equals hash alike.
            return string.Join("|", new List<Object>() { this.partitionId, this.tenantId, this.objectId }).GetHashCode();
        }

        public virtual string GetTableName()
        {
            return TenantDetailsMap.tableName;
        }
        /// <summary>
        /// Get verified domains
        /// </summary>
        public static List<String> GetVerifiedDomains(int tenantId)
        {
            List<String> verifiedDomains = new List<string>();
            // Takes whichever matching row comes first; First throws InvalidOperationException
            // when the tenant has no row.
            var tenantDetails=DBService.FetchDatabaseItems<TenantDetail>(Restrictions.Eq("tenantId", tenantId)).First();
            // verifiedDomains holds the JSON text written by the constructor, read back as a list
            // of objects that are each expected to carry a name key. A null value makes
            // DeserializeObject throw.
            var jsonData = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(tenantDetails.verifiedDomains);
            foreach (var verifiedDomain in jsonData)
            {

                // A domain entry without a name key throws KeyNotFoundException here, since this
                // method catches nothing.
                verifiedDomains.Add(verifiedDomain["name"].ToString());

            }
            return verifiedDomains;
        }
    }

}
