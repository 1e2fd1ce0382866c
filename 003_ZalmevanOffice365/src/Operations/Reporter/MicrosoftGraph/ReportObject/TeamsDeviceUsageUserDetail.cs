/*
 * Holds one user's Teams device usage row of a usage report, with one flag per client platform.
 * Equality and hashing use tenant, refresh date and user principal name. Transform sets userId
 * from UserIdCache.Get for the tenant and principal name, so userId stays at its default until
 * Transform has run.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System.Linq.Expressions;
using Zalmevan.Office365.Operations.Sync;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class TeamsDeviceUsageUserDetail : UsageReport
    {
        public virtual string userPrincipalName { get; set; }
        public virtual DateTime? lastActivityDate { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual DateTime? deletedDate { get; set; }
        public virtual bool usedWeb { get; set; }
        public virtual bool usedWindowsPhone { get; set; }
        public virtual bool usediOS { get; set; }
        public virtual bool usedMac { get; set; }
        public virtual bool usedAndroidPhone { get; set; }
        public virtual bool usedWindows { get; set; }
        public virtual bool usedChromeOS { get; set; }
        public virtual bool usedLinux { get; set; }
        public virtual bool isLicensed { get; set; }
        public virtual string reportPeriod { get; set; }
        public virtual Guid userId { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                // A cast failure on a foreign type is caught below and yields false, and a null
                // argument also ends in false.
                var other = (TeamsDeviceUsageUserDetail)obj;

                return other?.tenantId == this.tenantId
                    && other.reportRefreshDate == this.reportRefreshDate
                    && other.userPrincipalName == this.userPrincipalName;
            }
            catch (Exception ex) { }

            return false;
        }

        public override int GetHashCode()
        {
            // Only the fields that Equals compares are hashed, so equal rows hash alike. userId is
            // left out, so a row's hash does not change when Transform fills it in.
            return String.Join("|", new List<object>
            {
                this.tenantId,
                this.reportRefreshDate,
                this.userPrincipalName,
            }).GetHashCode();
        }

        public override void Transform()
        {
            this.userId = UserIdCache.Get(tenantId, userPrincipalName);
        }
    }
}
