/*
 * Maps ScorecardMetrics to a prefixed, underscore-cased table with TenantId and Date as a
 * composite key; the remaining columns are plain properties.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ScorecardMetricsMap : ClassMapping<ScorecardMetrics>
    {
        public ScorecardMetricsMap()
        {
            Table(BaseReportObject.tablePrefix + Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(ScorecardMetrics).Name));
            // MetricName is not in the key, so a tenant can store only one metric row per date.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });
            Property(x => x.TenantGuid);
            Property(x => x.Service);
            Property(x => x.Type);
            Property(x => x.MetricName);
            Property(x => x.Threshold);       
            Property(x => x.MetricValue);
        }
    }
}
