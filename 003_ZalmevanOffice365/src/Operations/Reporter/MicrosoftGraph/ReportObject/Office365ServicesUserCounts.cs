/*
 * Holds one tenant's active and inactive user counts for each of six services and maps them for
 * NHibernate. The mapped composite key is tenantId and reportDate. PreTransform and Transform both
 * copy reportRefreshDate into reportDate, so after either call the key date equals the date that
 * Equals and GetHashCode compare. Transform also replaces each null count with zero.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using System.Collections.Generic;
using Zalmevan.Common;
using NHibernate.Dialect;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using Zalmevan.Common.Utils;
using FluentMigrator;
using System;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class Office365ServicesUserCounts : UsageReport
    {
        public virtual int? exchangeActive { get; set; }
        public virtual int? exchangeInactive { get; set; }
        public virtual int? oneDriveActive { get; set; }
        public virtual int? oneDriveInactive { get; set; }
        public virtual int? sharePointActive { get; set; }
        public virtual int? sharePointInactive { get; set; }
        public virtual int? skypeForBusinessActive { get; set; }
        public virtual int? skypeForBusinessInactive { get; set; }
        public virtual int? yammerActive { get; set; }
        public virtual int? yammerInactive { get; set; }
        public virtual int? teamsActive { get; set; }
        public virtual int? teamsInactive { get; set; }

        /// <summary>
        /// Office365ServicesUserCountsMap does not list this property, so it stays out of the
        /// table.
        /// </summary>
        public virtual string reportPeriod { get; set; }


        public override bool Equals(object obj)
        {
            try
            {
                var other = (Office365ServicesUserCounts)obj;
                // A cast to this type fails for any other type, and the catch then returns false.
                if (other?.tenantId == tenantId && other?.reportRefreshDate == reportRefreshDate)
                    return true;
            }
            catch (Exception) { }
            return false;
        }
        public override int GetHashCode()
        {
            return string.Join("|", new List<object>() { tenantId, reportRefreshDate }).GetHashCode();
        }
        /// <summary>
        /// The method is declared virtual, not override, so it does not override any UsageReport
        /// method of the same name.
        /// </summary>
        public virtual void PreTransform()
        {
            // Sets reportDate, one half of the mapped key, to the refresh date, so rows are keyed
            // by the date the report was refreshed.
            this.reportDate = this.reportRefreshDate;
        }
        public override void Transform()
        {
            this.exchangeActive = this.exchangeActive ?? 0;
            this.exchangeInactive = this.exchangeInactive ?? 0;
            this.oneDriveActive = this.oneDriveActive ?? 0;
            this.oneDriveInactive = this.oneDriveInactive ?? 0;
            this.sharePointActive = this.sharePointActive ?? 0;
            this.sharePointInactive = this.sharePointInactive ?? 0;
            this.skypeForBusinessActive = this.skypeForBusinessActive ?? 0;
            this.skypeForBusinessInactive = this.skypeForBusinessInactive ?? 0;
            this.yammerActive = this.yammerActive ?? 0;
            this.yammerInactive = this.yammerInactive ?? 0;
            this.teamsActive = this.teamsActive ?? 0;
            this.teamsInactive = this.teamsInactive ?? 0;
            // Repeats the PreTransform copy after the counts are defaulted, so reportDate holds
            // the refresh date even if PreTransform was never called.
            this.reportDate = this.reportRefreshDate;
        }
        
    }
    public class Office365ServicesUserCountsMap : ClassMapping<Office365ServicesUserCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(Office365ServicesUserCounts).Name);
        public Office365ServicesUserCountsMap()
        {
            Table(tableName);
            // After Transform or PreTransform, reportDate holds reportRefreshDate, so this key is
            // in effect the tenant plus the refresh date.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });

            Property(x => x.exchangeActive);
            Property(x => x.exchangeInactive);
            Property(x => x.oneDriveActive);
            Property(x => x.oneDriveInactive);
            Property(x => x.sharePointActive);
            Property(x => x.sharePointInactive);
            Property(x => x.skypeForBusinessActive);
            Property(x => x.skypeForBusinessInactive);
            Property(x => x.yammerActive);
            Property(x => x.yammerInactive);
            Property(x => x.teamsActive);
            Property(x => x.teamsInactive);
        }

    }
}
