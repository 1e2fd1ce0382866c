/*
 * Holds a per-tenant, per-date count for each client type. Equality and hashing use only tenant,
 * date and client type, which matches the composite key in ConnectionbyClientTypeMap.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ConnectionbyClientType : SummaryReportObject
    {
        public virtual string ClientType { get; set; }
        public virtual long Count { get; set; }

        public override bool Equals(object obj)
        {
            ConnectionbyClientType input = (ConnectionbyClientType)obj;

            if (input?.TenantId == this.TenantId
                && input.Date == this.Date
                && input.ClientType == this.ClientType)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // A null ClientType concatenates as an empty string, so the hash is still computed.
            return (this.TenantId.ToString() + "|"
            + this.Date.ToString() + "|"
            + this.ClientType).GetHashCode();
        }
    }
}
