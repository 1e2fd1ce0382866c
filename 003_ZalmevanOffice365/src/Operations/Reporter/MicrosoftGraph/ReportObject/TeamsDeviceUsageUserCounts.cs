/*
 * Holds per-platform Teams user counts for one tenant and report date, and persists them through
 * an NHibernate by-code mapping keyed on those two values. Transform defaults every platform count
 * to zero and falls back to reportRefreshDate when reportDate is missing. Equality and hashing use
 * tenant and reportDate, the same pair the mapped key uses.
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
    public class TeamsDeviceUsageUserCounts : UsageReport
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

        /// <summary>
        /// Equality is by tenant and report date. A cast failure or null yields false.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                // The property pattern binds tenantId from the argument, so a null argument fails
                // there and never reaches the reportDate comparison.
                var that = (TeamsDeviceUsageUserCounts)obj;

                if ((that is { tenantId: var tenantId } && tenantId == this.tenantId)
                    && that.reportDate == this.reportDate)
                {
                    return true;
                }
            }
            catch (Exception) { }

            return false;
        }

        public override int GetHashCode()
        {
            // Hashing the same pair Equals compares keeps equal instances in the same hash bucket;
            // a null reportDate joins as an empty string, so a missing date hashes as the tenant
            // text followed by a bare separator.
            return string.Join("|", new List<object>
            {
                tenantId,
                reportDate
            }).GetHashCode();
        }

        public override void Transform()
        {
            //TeamsDeviceUsageUserCounts
            this.web = this.web ?? 0;
            this.windowsPhone = this.windowsPhone ?? 0;
            this.androidPhone = this.androidPhone ?? 0;
            this.ios = this.ios ?? 0;
            this.mac = this.mac ?? 0;
            this.windows = this.windows ?? 0;
            this.chromeOS = this.chromeOS ?? 0;
            this.linux = this.linux ?? 0;
            // This fills reportDate from the refresh date, if that is set, so the key's date part
            // gets a value. Equals and GetHashCode both read reportDate, so their results for a
            // row depend on whether this has run.
            if (this.reportDate == null)
                this.reportDate = this.reportRefreshDate;
        }

        #endregion
    }

    public class TeamsDeviceUsageUserCountsMap : ClassMapping<TeamsDeviceUsageUserCounts>
    {
        public static string tableName = UsageReport.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(TeamsDeviceUsageUserCounts));

        public TeamsDeviceUsageUserCountsMap()
        {
            Table(tableName);
            //Composite id type time
            ComposedId(map =>
            {
                // Tenant and report date form the key, the same values that Equals and GetHashCode
                // read.
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);

            });
            //TeamsDeviceUsageUserCounts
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
