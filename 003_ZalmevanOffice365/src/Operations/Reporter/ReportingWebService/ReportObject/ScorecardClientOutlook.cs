/*
 * Defines a per-tenant, per-date scorecard row with a client name, release name, category, user
 * count and display order, together with its NHibernate mapping. The entity's Equals and
 * GetHashCode use TenantId and Date, the two columns the mapping makes the composite key, so
 * in-memory identity and the table key agree.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using System;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ScorecardClientOutlook : BaseReportObject
    {

        public virtual DateTime Date { get; set; }
        public virtual Guid TenantGuid { get; set; }
        public virtual string Name { get; set; }
        public virtual string ReleaseName { get; set; }
        public virtual string Category { get; set; }
        public virtual int UserCount { get; set; }
        public virtual int DisplayOrder { get; set; }
        public override bool Equals(object obj)
        {
            ScorecardClientOutlook assessment = (ScorecardClientOutlook)obj;
            if (assessment?.TenantId == TenantId && assessment.Date == this.Date)
                return true;
            return false;
        }
        public override int GetHashCode()
        {
            // Joins TenantId and Date with "|" before hashing, so objects equal under Equals share
            // a hash.
            return String.Join("|", new List<object>() { this.TenantId, this.Date }).GetHashCode();
        }
    }

    public class ScorecardClientOutlookMap : ClassMapping<ScorecardClientOutlook>
    {
        public ScorecardClientOutlookMap()
        {
            Table(BaseReportObject.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(ScorecardClientOutlook).Name));
            // Unlike ScorecardClientOSMap, Name is not part of the key, so a tenant holds one row
            // per date whatever its Name.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });
            Property(x => x.TenantGuid);
            Property(x => x.Name);
            Property(x => x.ReleaseName);
            Property(x => x.Category);
            Property(x => x.UserCount);
            Property(x => x.DisplayOrder);
        }
    }
}
