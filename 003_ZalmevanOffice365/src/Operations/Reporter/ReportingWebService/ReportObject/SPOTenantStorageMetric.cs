/*
 * Holds a tenant's storage metrics for one day (used, allocated and total) and maps them with
 * NHibernate. It follows the same pattern as the other report objects here. TenantId and Date form
 * the composed id and drive Equals and GetHashCode, while every figure is an ordinary column.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class SPOTenantStorageMetric : BaseReportObject
    {
        public virtual long ID
        {
            get;
            set;
        }
        public virtual DateTime Date
        {
            get;
            set;
        }

        public virtual Guid TenantGuid
        {
            get;
            set;
        }

        public virtual string TenantName
        {
            get;
            set;
        }

        public virtual long Used
        {
            get;
            set;
        }

        public virtual long Allocated
        {
            get;
            set;
        }

        /// <summary>
        /// Total is mapped as its own column; nothing in this class computes it from Used or
        /// Allocated.
        /// </summary>
        public virtual long Total
        {
            get;
            set;
        }
        public override bool Equals(object obj)
        {
            // Matches on TenantId and Date only, in step with the composed id below.
            if (((SPOTenantStorageMetric)obj)?.TenantId == this.TenantId && ((SPOTenantStorageMetric)obj)?.Date == this.Date)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return String.Join("|", new List<object>() { TenantId, Date }).GetHashCode();
        }
    }

    public class SPOTenantStorageMetricMap : ClassMapping<SPOTenantStorageMetric>
    {
        public SPOTenantStorageMetricMap()
        {
            // Renaming the class renames the mapped table, because the name is built from
            // typeof(...).Name.
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SPOTenantStorageMetric).Name));
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);

                map.Property(x => x.Date);

            });
            Property(x => x.TenantGuid);
            Property(x => x.TenantName);
            Property(x => x.Used);
            Property(x => x.Allocated);
            Property(x => x.Total);
        }
    }

}
