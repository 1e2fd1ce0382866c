/*
 * Holds a per-user connection count for each client type. Identity is tenant, date, WindowsLiveID
 * and client type, matching ConnectionbyClientTypeDetailMap; UserName and Count are data only.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ConnectionbyClientTypeDetail : SummaryReportObject
    {
        public virtual string ClientType { get; set; }
        public virtual long Count { get; set; }
        public virtual string UserName { get; set; }
        public virtual string WindowsLiveID { get; set; }

        public override bool Equals(object obj)
        {
            ConnectionbyClientTypeDetail input = (ConnectionbyClientTypeDetail)obj;

            // UserName is not compared, so two records for the same WindowsLiveID with different
            // user names are equal.
            if (input?.TenantId == this.TenantId
                && input.Date == this.Date
                && input.WindowsLiveID == this.WindowsLiveID
                && input.ClientType == this.ClientType)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Builds "tenant|date|WindowsLiveID|ClientType" and hashes it; fields that are null
            // add nothing but their separators remain.
            return (this.TenantId.ToString() + "|"
            + this.Date.ToString() + "|"
            + this.WindowsLiveID + "|"
            + this.ClientType).GetHashCode();
        }
    }
}
