/*
 * Holds one row of a OneDrive per-user activity report. Transform resolves the user's principal
 * name to an id through UserIdCache and serializes the assigned products list into a JSON string
 * field that can be stored in a single column.
 */
using System;
using System.Linq.Expressions;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class OneDriveActivityUserDetail : UsageReport
    {
        public virtual string userPrincipalName { get; set; }

        public virtual bool isDeleted { get; set; }

        public virtual DateTime? deletedDate { get; set; }

        public virtual DateTime? lastActivityDate { get; set; }

        public virtual int? viewedOrEditedFileCount { get; set; }

        public virtual int? syncedFileCount { get; set; }

        public virtual int? sharedInternallyFileCount { get; set; }

        public virtual int? sharedExternallyFileCount { get; set; }

        /// <summary>
        /// The list is not mapped to a column. Only its JSON form in T_assignedProducts reaches the
        /// table, and it is filled by Transform.
        /// </summary>
        public virtual List<string> assignedProducts { get; set; }

        public virtual string T_assignedProducts { get; set; }

        public virtual string reportPeriod { get; set; }

        public virtual Guid userId { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                var AUD = (OneDriveActivityUserDetail)obj;
                // Only tenant, refresh date and principal name are compared. The userId that
                // Transform fills in is not part of the comparison.
                if (AUD?.tenantId == tenantId && AUD.reportRefreshDate == reportRefreshDate && AUD.userPrincipalName == userPrincipalName)
                {
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        public override int GetHashCode()
        {
            return string.Join('|', new List<dynamic> { tenantId, reportRefreshDate, userPrincipalName }).GetHashCode();
        }

        public override void Transform()
        {
            userId = UserIdCache.Get(tenantId, userPrincipalName);

            // If the list is null, the stored text stays null rather than becoming an empty JSON
            // array.
            T_assignedProducts = assignedProducts?.ToJsonString();
        }
    }
}
