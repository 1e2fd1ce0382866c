/*
 * Defines a per-day client device usage row (name, version, category, user count and display
 * order) and maps it with TenantId and Date as the composite key. Equals and GetHashCode use only
 * those two key fields, so rows for different devices on the same tenant and day compare equal.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ScorecardClientDevice : BaseReportObject
    {
        public virtual DateTime Date { get; set; }
        public virtual Guid TenantGuid { get; set; }
        public virtual string Name { get; set; }
        public virtual string MajorVersion { get; set; }
        public virtual string MinorVersion { get; set; }
        public virtual string Category { get; set; }
        public virtual int UserCount { get; set; }
        public virtual int DisplayOrder { get; set; }

        public override bool Equals(Object obj)
        {
            // A non-matching type throws on the cast, and a null argument yields false because the
            // nullable Date comparison fails.
            ScorecardClientDevice row = (ScorecardClientDevice)obj;

            if (row?.TenantId == this.TenantId && row?.Date == this.Date)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            var type = new List<Object> { this.TenantId, this.Date };
            return string.Join("|", type).GetHashCode();
        }
    }

    public class ScorecardClientDeviceMap : ClassMapping<ScorecardClientDevice>
    {
        public ScorecardClientDeviceMap()
        {
            Table(BaseReportObject.tablePrefix + typeof(ScorecardClientDevice).Name.CamelCaseToUnderscroreCase());

            // This key must list the same fields that Equals and GetHashCode use, or NHibernate's
            // identity checks and hashed lookups would disagree.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });

            Property(x => x.TenantGuid);
            Property(x => x.Name);
            Property(x => x.MajorVersion);
            Property(x => x.MinorVersion);
            Property(x => x.Category);
            Property(x => x.UserCount);
            Property(x => x.DisplayOrder);
        }
    }
}
