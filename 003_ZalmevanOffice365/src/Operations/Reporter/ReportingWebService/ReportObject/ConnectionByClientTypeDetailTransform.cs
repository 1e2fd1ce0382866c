/*
 * Persists one row per user and day of connection counts by client type, using NHibernate by-code
 * mapping. The row is keyed by TenantId, Date and WindowsLiveID. Equals, GetHashCode and the
 * composed id in the map all use exactly these three fields, so NHibernate and hashed collections
 * agree on which rows are the same.
 */
using System;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ConnectionByClientTypeDetailTransform : BaseReportObject
    {
        public virtual DateTime Date { get; set; }
        public virtual string WindowsLiveID { get; set; }
        public virtual string UserName { get; set; }
        public virtual long MAPI { get; set; }
        public virtual long OWA { get; set; }
        public virtual long EAS { get; set; }
        public virtual long EWS { get; set; }
        public virtual long IMAP { get; set; }
        public virtual long POP3 { get; set; }

        public override bool Equals(object obj)
        {
            ConnectionByClientTypeDetailTransform rObj = ((ConnectionByClientTypeDetailTransform)obj);
            // Only the three key fields are compared, so two rows with the same key but different
            // counters count as equal.
            if (rObj?.TenantId == this.TenantId && rObj.Date == this.Date && rObj.WindowsLiveID == this.WindowsLiveID)
                return true;
            else
                return false;
        }
        public override int GetHashCode()
        {
            // Hashes the same three fields that Equals compares, joined with "|" into one string,
            // so objects that are equal always get the same hash.
            return (this.TenantId.ToString() + "|" + this.Date.ToString() + "|" + this.WindowsLiveID).GetHashCode();
        }
    }
    public class ConnectionByClientTypeDetailTransformMap : ClassMapping<ConnectionByClientTypeDetailTransform>
    {
        public ConnectionByClientTypeDetailTransformMap()
        {
            // The table name is tablePrefix, then "t_", then the ConnectionbyClientTypeDetail
            // type's name run through CamelCaseToUnderscroreCase, so renaming that type changes
            // the table this class maps to.
            Table(BaseReportObject.tablePrefix + "t_" + StringUtil.CamelCaseToUnderscroreCase(typeof(ConnectionbyClientTypeDetail).Name));
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.WindowsLiveID);
            });
            Property(x => x.UserName);
            Property(x => x.MAPI);
            Property(x => x.OWA);
            Property(x => x.EAS);
            Property(x => x.EWS);
            Property(x => x.IMAP);
            Property(x => x.POP3);
        }
    }
}
