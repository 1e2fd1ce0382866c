/*
 * Holds per-tenant aggregated email counts and maps them with NHibernate. Period, TenantId and
 * Date form the composite key in the mapping and are also what Equals and GetHashCode compare, so
 * two instances with the same three values count as the same row. The mapping sets no table name.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.EmailAnalytics
{
    public class AggregatedTenantEmailData
    {
        public virtual int Period { get; set; }
        public virtual int TenantId { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual DateTime DateInfo0 { get; set; }
        public virtual int DateInfo1 { get; set; }
        public virtual int DateInfo2 { get; set; }
        public virtual int IsSent { get; set; }
        public virtual int IsReceived { get; set; }
        public virtual int IsExternalSent { get; set; }
        public virtual int IsExternalReceived { get; set; }
        public virtual int IsInternalSent { get; set; }
        public virtual int IsInternalReceived { get; set; }
        public virtual int IsSelf { get; set; }
        public AggregatedTenantEmailData() { }

        public override bool Equals(object obj)
        {
            // The cast throws for an object of another type. For null, other?.Period is null, so
            // the first comparison is false, the rest is skipped, and Equals returns false.
            AggregatedTenantEmailData other = (AggregatedTenantEmailData)obj;
            if (other?.Period == Period && other.TenantId == TenantId && other.Date == Date)
                return true;
            return false;
        }
        public override int GetHashCode()
        {
            // Hashes the same three fields joined with "|", so equal objects always get equal hash
            // codes.
            return (this.Period.ToString() + "|" + this.TenantId.ToString() + "|" + this.Date.ToString()).GetHashCode();
        }
    }

    public class AggregatedTenantEmailDataMap : ClassMapping<AggregatedTenantEmailData>
    {
        public AggregatedTenantEmailDataMap()
        {
            this.ComposedId(map => { map.Property(x => x.Period); map.Property(x => x.TenantId); map.Property(x => x.Date); });
            this.Property(x => x.DateInfo0);
            this.Property(x => x.DateInfo1);
            this.Property(x => x.DateInfo2);
            this.Property(x => x.IsSent);
            this.Property(x => x.IsReceived);
            this.Property(x => x.IsExternalSent);
            this.Property(x => x.IsExternalReceived);
            this.Property(x => x.IsInternalSent);
            this.Property(x => x.IsInternalReceived);
            this.Property(x => x.IsSelf);
        }
    }
}
