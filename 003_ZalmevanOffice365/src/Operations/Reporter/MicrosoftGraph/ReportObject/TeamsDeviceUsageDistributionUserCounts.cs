/*
 * Holds per-platform Teams user counts for one tenant and date, and maps them to a table through
 * NHibernate. Transform turns each missing platform count into zero and, when reportDate is unset,
 * copies reportRefreshDate into it, so the reportDate part of the composite key gets a value.
 * Equals and GetHashCode use only tenant and refresh date.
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
    public class TeamsDeviceUsageDistributionUserCounts : UsageReport
    {
        #region Fields
        public virtual int? web { get; set; }

        public virtual int? windowsPhone { get; set; }

        public virtual int? androidPhone { get; set; }

        public virtual int? ios { get; set; }

        public virtual int? mac { get; set; }

        public virtual int? windows { get; set; }

        public virtual int? chromeOS { get; set; }

        public virtual int? linux { get; set; }

        public virtual string reportPeriod { get; set; }


        #endregion

        #region Overridden Methods

        public override bool Equals(object obj)
        {
            try
            {
                // Casting a different type throws and lands in the empty catch; a null argument
                // yields false through the pattern.
                var that = (TeamsDeviceUsageDistributionUserCounts)obj;

                if ((that is { tenantId: var tenantId } && tenantId == this.tenantId)
                    && that.reportRefreshDate == this.reportRefreshDate)
                {
                    return true;
                }
            }
            catch (Exception) { }

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same two values Equals compares, joined as tenant|refreshDate, with null
            // parts written as empty strings.
            return string.Join("|", new List<object>
            {
                tenantId,
                reportRefreshDate
            }).GetHashCode();
        }

        public override void Transform()
        {
            //TeamsDeviceUsageDistributionUserCounts
            this.web = this.web ?? 0;
            this.windowsPhone = this.windowsPhone ?? 0;
            this.androidPhone = this.androidPhone ?? 0;
            this.ios = this.ios ?? 0;
            this.mac = this.mac ?? 0;
            this.windows = this.windows ?? 0;
            this.chromeOS = this.chromeOS ?? 0;
            this.linux = this.linux ?? 0;
            // This runs after the counts are coalesced. An existing reportDate is kept, so only
            // rows that arrive without one take the refresh date.
            if (this.reportDate == null)
                this.reportDate = this.reportRefreshDate;
        }

        #endregion
    }

    public class TeamsDeviceUsageDistributionUserCountsMap : ClassMapping<TeamsDeviceUsageDistributionUserCounts>
    {
        public static string tableName = UsageReport.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(TeamsDeviceUsageDistributionUserCounts));

        public TeamsDeviceUsageDistributionUserCountsMap()
        {
            Table(tableName);
            //Composite id type time
            ComposedId(map =>
            {
                // The key is tenant plus report date only, giving one row per tenant per date;
                // each platform count is a plain column.
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);

            });
            //TeamsDeviceUsageDistributionUserCounts
            Property(x => x.web);
            Property(x => x.windowsPhone);
            Property(x => x.androidPhone);
            Property(x => x.ios);
            Property(x => x.mac);
            Property(x => x.windows);
            Property(x => x.chromeOS);
            Property(x => x.linux);
        }
    }
}
