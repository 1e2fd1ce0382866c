/*
 * Describes a storage folder made in a SharePoint site for a product module object, stored through
 * NHibernate under a key of folder URL, site id and site tenant id. Static helpers load saved rows
 * by module object name and module, or by creation time. Both helpers return null instead of
 * throwing when the query fails. Equals and GetHashCode use the same three fields as the database
 * key, so in-memory sets agree with row identity.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Operations;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations
{
    [RequiredProperties("FolderUrl", "SiteId", "SiteTenantGuid")]
    public class SpoFolderInfo
    {
        public virtual string FolderName { get; set; }

        public virtual string FolderUrl { get; set; }

        [IgnoreColumn]
        public virtual int SiteTenantId { get; set; }

        public virtual Guid SiteTenantGuid { get; set; }

        public virtual string SiteTenantName { get; set; }

        public virtual Guid SiteId { get; set; }

        public virtual string SiteUrl { get; set; }

        public virtual string ModuleObjectName { get; set; }

        public virtual SubModulesEnum Module { get; set; }
        

        public virtual DateTime CreatedDateTime { get; set; }

        public static string GetListName() => SpoStorageHelper.GetListName(typeof(SpoFolderInfo));

        public static IEnumerable<SpoFolderInfo> GetSpoFolderInfoByName(string moduleObjectName, SubModulesEnum module)
        {
            try
            {
                // The criteria name properties as strings, so renaming ModuleObjectName or Module
                // means changing these literals; the & operator joins the two restrictions with
                // AND.
                var paternsCriteria = Restrictions.Eq("ModuleObjectName", moduleObjectName);
                var critera = paternsCriteria & Restrictions.Eq("Module", module);
                return DBService.FetchDatabaseItems<SpoFolderInfo>(critera);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        public static IEnumerable<SpoFolderInfo> GetSpoFolderInfoByDate(DateTime dateTime)
        {
            try
            {
                // Le matches folders created at or before dateTime, inclusive.
                return DBService.FetchDatabaseItems<SpoFolderInfo>(Restrictions.Le("CreatedDateTime", dateTime));
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        public override bool Equals(object obj)
        {
            // The unchecked cast requires obj to be a SpoFolderInfo or null. For null, comparing
            // the null tenant id with an int gives false, so the method returns false before it
            // reads any other member.
            SpoFolderInfo spoFolderInfo = (SpoFolderInfo)obj;
            var tenantId = spoFolderInfo?.SiteTenantId;
            if (tenantId == this.SiteTenantId && spoFolderInfo.SiteId == this.SiteId &&
                spoFolderInfo.FolderUrl == this.FolderUrl)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Joins the three key values with '|' and hashes that string, matching the fields
            // Equals compares.
            return string.Join("|", new List<object>() { SiteTenantId, SiteId, FolderUrl }).GetHashCode();
        }
    }

    public class SpoFolderInfoMap : ClassMapping<SpoFolderInfo>
    {
        public static string TableName = $"o365_cloudstorage_{StringUtil.CamelCaseToUnderscroreCase(nameof(SpoFolderInfo))}";

       
        public SpoFolderInfoMap()
        {
            Table(TableName);
            // Composite key: two rows may share a folder URL if they differ in site or tenant.
            ComposedId(map =>
            {
                map.Property(x => x.FolderUrl);
                map.Property(x => x.SiteId);
                map.Property(x => x.SiteTenantId);
            });

            Property(x => x.SiteTenantGuid);
            Property(x => x.SiteTenantName);
            Property(x => x.FolderName);
            Property(x => x.SiteUrl);
            Property(x => x.ModuleObjectName);
            Property(x => x.Module);
            Property(x => x.CreatedDateTime);
        }
    }
}
