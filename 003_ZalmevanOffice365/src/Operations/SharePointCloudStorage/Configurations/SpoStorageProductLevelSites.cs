/*
 * Identifies a site configured as product-level storage by its site URL and tenant. Its list name
 * is the title SpoStorageSetupInfo searches for when it looks for an old configuration site.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations
{
    public class SpoStorageProductLevelSites
    {
        [Required]
        public string Siteurl { get; set; } = string.Empty;

        [Required]
        public Guid TenantGuid { get; set; } = Guid.Empty;

        public DateTime ConfiguredTime { get; set; } = DateTime.MinValue;

        public static string GetListName()
        {
            return SpoStorageHelper.GetListName(typeof(SpoStorageProductLevelSites));
        }        

        public SpoStorageProductLevelSites()
        {
        }

        /// <summary>
        /// Stamps ConfiguredTime with the current UTC time; the parameterless constructor keeps the
        /// empty defaults.
        /// </summary>
        public SpoStorageProductLevelSites(string siteurl, Guid tenantGuid)
        {
            this.Siteurl = siteurl;
            this.TenantGuid = tenantGuid;
            this.ConfiguredTime = DateTime.UtcNow;
        }

        public override bool Equals(object obj)
        {
            // The exact type check makes subclasses unequal. ConfiguredTime is ignored, so two
            // entries made at different times for the same site and tenant are equal.
            if (obj != null && obj.GetType() == typeof(SpoStorageProductLevelSites))
            {
                SpoStorageProductLevelSites spoStorageProductLevelSites = (SpoStorageProductLevelSites)obj;
                if (spoStorageProductLevelSites?.Siteurl == this.Siteurl && spoStorageProductLevelSites?.TenantGuid == this.TenantGuid)
                    return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return string.Join("|", new List<object>() { this.Siteurl, this.TenantGuid }).GetHashCode();
        }
    }
}
