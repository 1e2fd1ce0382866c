using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    /// <summary>
    /// Per-platform device counts for a tenant over the period from StartDate to EndDate.
    /// </summary>
    public class MobileDeviceDashboardSummary : BaseReportObject
    {
        public virtual string Platform { get; set; }
        public virtual int TotalDevicesCount { get; set; }
        public virtual int AllowedDevicesCount { get; set; }
        public virtual int BlockedDevicesCount { get; set; }
        public virtual int QuarantinedDevicesCount { get; set; }
        public virtual int UnknownDevicesCount { get; set; }
        public virtual DateTime LastUpdatedTime { get; set; }
        public virtual DateTime StartDate { get; set; }
        public virtual DateTime EndDate { get; set; }
        public virtual string DeviceType { get; set; }

        /// <summary>
        /// Equality looks at TenantId and Platform, so two summaries for different platforms in the
        /// same tenant differ. An argument of another type throws on the cast, and a null argument
        /// compares its TenantId and Platform as null.
        /// </summary>
        public override bool Equals(Object obj)
        {
            MobileDeviceDashboardSummary row = (MobileDeviceDashboardSummary)obj;

            if (row?.TenantId == this.TenantId && row?.Platform == this.Platform)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hashes the same fields that Equals uses, keeping equal rows in the same hash
        /// bucket.
        /// </summary>
        public override int GetHashCode()
        {
            var type = new List<Object> { this.TenantId, this.Platform };
            return string.Join("|", type).GetHashCode();
        }
    }

    public class MobileDeviceDashboardSummaryMap : ClassMapping<MobileDeviceDashboardSummary>
    {
        /// <summary>
        /// Kept public and static so other code can refer to the table without building the
        /// mapping.
        /// </summary>
        public static string tableName = BaseReportObject.tablePrefix + typeof(MobileDeviceDashboardSummary).Name.CamelCaseToUnderscroreCase();

        public MobileDeviceDashboardSummaryMap()
        {
            Table(tableName);

            Property(x => x.TenantId);
            Property(x => x.Platform);
            Property(x => x.TotalDevicesCount);
            Property(x => x.AllowedDevicesCount);
            Property(x => x.BlockedDevicesCount);
            Property(x => x.QuarantinedDevicesCount);
            Property(x => x.UnknownDevicesCount);
            Property(x => x.LastUpdatedTime);
            Property(x => x.StartDate);
            Property(x => x.EndDate);
            Property(x => x.DeviceType);
        }
    }
}
