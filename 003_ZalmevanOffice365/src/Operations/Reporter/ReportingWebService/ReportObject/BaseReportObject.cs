/*
 * Holds report row types. The base type carries the tenant id and two overridable hooks, Transform
 * and CleanUpData, that do nothing here. The client software detail row treats two rows as equal
 * when tenant, date, UPN, name and version match; the browser variant inherits all of this
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class BaseReportObject
    {
        public static string tablePrefix = "office365_rws_";
        public virtual int TenantId { get; set; }

        public virtual void Transform(params object[] parameters)
        {
        }
        public virtual void CleanUpData(int tenantId, DateTime deleteFrom)
        {
        }
    }
    public class ClientSoftwareDetail : BaseReportObject
    {
        public virtual DateTime Date { get; set; }

        public virtual String Name { get; set; }

        public virtual String Version { get; set; }

        public virtual Int64 Count { get; set; }

        public virtual DateTime LastAccessTime { get; set; }

        public virtual Guid ObjectId { get; set; }

        public virtual String UPN { get; set; }

        public virtual String DisplayName { get; set; }

        /// <summary>
        /// A null argument gives false, because the null-conditional comparisons yield null, which
        /// never equals a value. An object that is not a ClientSoftwareDetail makes the cast throw
        /// InvalidCastException. A browser row and a plain row with the same five keys compare
        /// equal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            ClientSoftwareDetail clientSoftwareDetail = (ClientSoftwareDetail)obj;
            if (clientSoftwareDetail?.TenantId == this.TenantId &&
                clientSoftwareDetail?.Date == this.Date &&
                clientSoftwareDetail?.UPN == this.UPN &&
                clientSoftwareDetail?.Name == this.Name &&
                clientSoftwareDetail?.Version == this.Version)
                return true;
            return false;
        }

        /// <summary>
        /// Hashes the same five keys joined with "|", so rows that Equals matches always hash
        /// alike, for example "7|&lt;date&gt;|a@b|Outlook|16.0".
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object>
            {
                this.TenantId,this.Date,this.UPN,this.Name,this.Version
            }).GetHashCode();
        }
    }
    public class ClientSoftwareBrowserDetail : ClientSoftwareDetail
    {

    }
}
