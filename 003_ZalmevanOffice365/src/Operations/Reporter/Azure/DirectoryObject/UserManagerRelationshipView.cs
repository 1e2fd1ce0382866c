/*
 * Describes one row of a user-to-manager report. Each row holds the user's directory columns and
 * role flag sets, the manager's identifier, a few of the manager's own columns under a manager_
 * prefix, and a directReports count. Rows are identified by tenant, user and manager, so a user
 * listed against two different managers gives two distinct rows.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class UserManagerRelationshipView
    {
        public virtual int tenantId { get; set; }
        public virtual Guid userId { get; set; }
        /// <summary>
        /// managerId is part of the row key, while the manager_ columns below are carried but never
        /// compared.
        /// </summary>
        public virtual Guid managerId { get; set; }
        public virtual bool accountEnabled { get; set; }
        public virtual string assignedPlans { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        public virtual DateTime deletionTimestamp { get; set; }
        public virtual string department { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        public virtual string displayName { get; set; }
        public virtual string facsimileTelephoneNumber { get; set; }
        public virtual string givenName { get; set; }
        public virtual string immutableId { get; set; }
        public virtual string jobTitle { get; set; }
        public virtual DateTime lastDirSyncTime { get; set; }
        public virtual string mail { get; set; }
        public virtual string mailNickname { get; set; }
        public virtual string mobile { get; set; }
        public virtual string onPremisesSecurityIdentifier { get; set; }
        public virtual string otherMails { get; set; }
        public virtual string physicalDeliveryOfficeName { get; set; }
        public virtual string postalCode { get; set; }
        public virtual string state { get; set; }
        public virtual string surname { get; set; }
        public virtual string telephoneNumber { get; set; }
        public virtual string usageLocation { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual int userType { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        /// <summary>
        /// Only these seven manager columns are carried, so any other manager attribute has to come
        /// from that manager's own row.
        /// </summary>
        public virtual string manager_city { get; set; }
        public virtual string manager_companyName { get; set; }
        public virtual string manager_country { get; set; }
        public virtual string manager_department { get; set; }
        public virtual string manager_displayName { get; set; }
        public virtual string manager_jobTitle { get; set; }
        public virtual string manager_userPrincipalName { get; set; }
        /// <summary>
        /// A count held as an int rather than a list of reports, and it takes no part in equality.
        /// </summary>
        public virtual int directReports { get; set; }

        /// <summary>
        /// Rows match when tenant, user and manager agree, so changed names or flags do not make
        /// two rows unequal. Null gives false through the null-conditional comparisons, and another
        /// type makes the cast throw.
        /// </summary>
        public override bool Equals(object obj)
        {
            var that = (UserManagerRelationshipView)obj;
            if (that?.tenantId == tenantId
                && that?.userId == userId
                && that?.managerId == managerId)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hashes the same three keys joined by bars, for example "4|U|M" for tenant 4, user U and
        /// manager M, which keeps it consistent with Equals.
        /// </summary>
        public override int GetHashCode() =>
            string.Join("|",
                new List<object> { tenantId, userId, managerId }).GetHashCode();
    }
}
