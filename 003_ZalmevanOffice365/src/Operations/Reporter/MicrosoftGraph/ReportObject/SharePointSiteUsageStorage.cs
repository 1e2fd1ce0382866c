/*
 * Holds the storage used by SharePoint sites of one site type for a tenant on a report date, and
 * maps it to a table through NHibernate by-code mapping. Transform replaces a null site type with
 * an empty string and a null storage figure with zero. Equality and hashing use tenant, refresh
 * date and site type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using System.Net.Http;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class SharePointSiteUsageStorage : UsageReport
    {
        #region Fields
        public virtual string siteType { get; set; }

        public virtual long? storageUsedInBytes { get; set; }

        public virtual string reportPeriod { get; set; }


        #endregion

        #region Overridden Methods

        /// <summary>
        /// A wrong type throws on the cast and is caught, and a null fails the pattern; both return
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                var that = (SharePointSiteUsageStorage)obj;

                if ((that is { tenantId: var tenantId } && tenantId == this.tenantId)
                    && that.reportRefreshDate == this.reportRefreshDate
                    && that.siteType == this.siteType)
                {
                    return true;
                }
            }
            catch (Exception) { }

            return false;
        }

        public override int GetHashCode()
        {
            return string.Join("|", new List<object>
            {
                tenantId,
                reportRefreshDate,
                siteType
            }).GetHashCode();
        }

        public override void Transform()
        {
            //SharePointSiteUsageStorage
            this.siteType = this.siteType ?? "";
            this.storageUsedInBytes = this.storageUsedInBytes ?? 0;
        }

        #endregion
    }

    public class SharePointSiteUsageStorageMap : ClassMapping<SharePointSiteUsageStorage>
    {
        /// <summary>
        /// The table name is UsageReport.tablePrefix followed by the class name run through
        /// StringUtil.CamelCaseToUnderscroreCase, computed once when the type initializes.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(SharePointSiteUsageStorage));

        public SharePointSiteUsageStorageMap()
        {
            Table(tableName);
            //Composite id type time
            ComposedId(map =>
            {
                // Composite key: tenant, report date and site type together identify one row.
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);

                map.Property(x => x.siteType);
            });
            //SharePointSiteUsageStorage
            Property(x => x.storageUsedInBytes);
        }
    }
}
