/*
 * Persists one row per tenant and day of connection totals by client type, with a composite key of
 * TenantId and Date. Equals, hashing and the composed id all rest on that same pair. The six
 * counters are plain columns.
 */
using System;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ConnectionByClientTypeTransform : BaseReportObject
    {    
        public virtual DateTime Date { get; set; }
        public virtual long MAPI { get; set; }
        public virtual long OWA { get; set; }
        public virtual long EAS { get; set; }
        public virtual long EWS { get; set; }
        public virtual long IMAP { get; set; }
        public virtual long POP3 { get; set; }

        public override bool Equals(object obj)
        {
            ConnectionByClientTypeTransform rObj = ((ConnectionByClientTypeTransform)obj);
            // Two rows for the same tenant and day are equal whatever their counts.
            if (rObj?.TenantId == this.TenantId && rObj.Date == this.Date)
                return true;
            else
                return false;
        }
        public override int GetHashCode()
        {
            return (this.TenantId.ToString() + "|" + this.Date.ToString()).GetHashCode();
        }
    }
    public class ConnectionByClientTypeTransformMap : ClassMapping<ConnectionByClientTypeTransform>
    {
        public ConnectionByClientTypeTransformMap()
        {
            // The table name comes from the ConnectionbyClientType type's name, with "t_" after
            // the prefix, not from this class's own name.
            Table(BaseReportObject.tablePrefix + "t_" + StringUtil.CamelCaseToUnderscroreCase(typeof(ConnectionbyClientType).Name));
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });
            Property(x => x.MAPI);
            Property(x => x.OWA);
            Property(x => x.EAS);
            Property(x => x.EWS);
            Property(x => x.IMAP);
            Property(x => x.POP3);
        }
    }
}
