/*
 * Holds one user's activity report row: license flags, last activity dates and license assignment
 * dates per service, plus the assigned product list. Transform fills userId from UserIdCache and
 * stores assignedProducts as JSON text. Equality and hashing key on tenantId, reportRefreshDate
 * and userPrincipalName.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Sync;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class Office365ActiveUserDetail : UsageReport
    {
        public virtual string userPrincipalName { get; set; }
        public virtual string displayName { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual DateTime? deletedDate { get; set; }
        public virtual bool hasExchangeLicense { get; set; }
        public virtual bool hasOneDriveLicense { get; set; }
        public virtual bool hasSharePointLicense { get; set; }
        public virtual bool hasSkypeForBusinessLicense { get; set; }
        public virtual bool hasYammerLicense { get; set; }
        public virtual bool hasTeamsLicense { get; set; }
        public virtual DateTime? exchangeLastActivityDate { get; set; }
        public virtual DateTime? oneDriveLastActivityDate { get; set; }
        public virtual DateTime? sharePointLastActivityDate { get; set; }
        public virtual DateTime? skypeForBusinessLastActivityDate { get; set; }
        public virtual DateTime? yammerLastActivityDate { get; set; }
        public virtual DateTime? teamsLastActivityDate { get; set; }
        public virtual DateTime? exchangeLicenseAssignDate { get; set; }
        public virtual DateTime? oneDriveLicenseAssignDate { get; set; }
        public virtual DateTime? sharePointLicenseAssignDate { get; set; }
        public virtual DateTime? skypeForBusinessLicenseAssignDate { get; set; }
        public virtual DateTime? yammerLicenseAssignDate { get; set; }
        public virtual DateTime? teamsLicenseAssignDate { get; set; }
        public virtual List<string> assignedProducts { get; set; }
        public virtual string T_assignedProducts { get; set; }
        public virtual Guid userId { get; set; }

        /// <summary>
        /// A direct cast is used rather than a type check, so a derived instance can compare equal.
        /// A null argument or any other type ends in false, since the failed cast or a later null
        /// access is caught.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                var user = (Office365ActiveUserDetail)obj;
                if (
                    user?.tenantId == this.tenantId &&
                    user.reportRefreshDate == this.reportRefreshDate &&
                    user.userPrincipalName == this.userPrincipalName
                ) return true;
            }
            catch (Exception e) { }

            return false;
        }

        public override int GetHashCode()
        {
            // Built from the same three fields as Equals, joined with "|", so equal objects share
            // a hash.
            return string.Join("|", new List<Object>() {
                this.tenantId,
                this.reportRefreshDate,
                this.userPrincipalName
            }).GetHashCode();
        }

        public override void Transform()
        {
            userId = UserIdCache.Get(tenantId, this.userPrincipalName);
            // The null-conditional call leaves T_assignedProducts null when no product list was
            // supplied, instead of throwing.
            this.T_assignedProducts = this.assignedProducts?.ToJsonString();
        }
    }
}
