/*
 * Holds one row of SharePoint site counts per tenant, report date and site type, and maps it to a
 * table through NHibernate's by-code mapping. Transform fills missing numbers with zero and, when
 * a total is present, derives the inactive count and both percentages from total and active.
 * Equals and GetHashCode compare tenant, refresh date and site type, while the mapped composite
 * key uses tenant, report date and site type.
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
    public class SharePointSiteUsageSiteCounts : UsageReport
    {
        #region Fields
        public virtual string siteType { get; set; }

        public virtual int? total { get; set; }

        public virtual int? active { get; set; }

        public virtual int? inactive { get; set; }

        public virtual double? activePercent { get; set; }

        public virtual double? inactivePercent { get; set; }

        public virtual string reportPeriod { get; set; }


        #endregion

        #region Overridden Methods

        /// <summary>
        /// Casting an object of another type throws and is caught, giving false; a null argument
        /// casts to null and fails the property pattern, also giving false.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                var that = (SharePointSiteUsageSiteCounts)obj;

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
            // Joining with "|" hashes the same three values Equals compares, so equal rows hash
            // alike; string.Join writes a null part as an empty string.
            return string.Join("|", new List<object>
            {
                tenantId,
                reportRefreshDate,
                siteType
            }).GetHashCode();
        }

        public override void Transform()
        {
            //SharePointSiteUsageSiteCounts
            this.siteType = this.siteType ?? "";
            this.total = this.total ?? 0;
            this.active = this.active ?? 0;
            this.inactive = this.inactive ?? 0;
            this.activePercent = this.activePercent ?? 0;
            this.inactivePercent = this.inactivePercent ?? 0;
            // The derivation runs only for a positive total, which also keeps the divisions below
            // from dividing by zero; with total 0 the coalesced values stand. Example: total 8 and
            // active 3 give inactive 5, activePercent 37.5 and inactivePercent 62.5.
            if (this.total is { } total && total > 0)
            {
                double active = this.active ?? 0;
                this.inactive = this.total - (int)active;
                this.activePercent = Math.Round(active / total * 100, 2);
                this.inactivePercent = Math.Round((double)this.inactive.Value / total * 100, 2);
            }
        }

        #endregion
    }

    public class SharePointSiteUsageSiteCountsMap : ClassMapping<SharePointSiteUsageSiteCounts>
    {
        public static string tableName = UsageReport.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(SharePointSiteUsageSiteCounts));

        public SharePointSiteUsageSiteCountsMap()
        {
            Table(tableName);
            //Composite id type time
            ComposedId(map =>
            {
                // These three properties form the composite key, so rows with the same tenant,
                // report date and site type are one entity.
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);

                map.Property(x => x.siteType);
            });
            //SharePointSiteUsageSiteCounts
            Property(x => x.total);
            Property(x => x.active);
            Property(x => x.inactive);
            Property(x => x.activePercent);
            Property(x => x.inactivePercent);
        }
    }
}
