/*
 * Describes one row of a users-by-subscription report: a user's directory columns and role flag
 * sets combined with the columns of one subscription SKU. A row is identified by tenant, user and
 * SKU, so a user holding several SKUs yields several distinct rows. UserBySubscriptionsViewMap
 * holds the view name, resolved once from the row type through DirectoryObject.GetTableName.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using Microsoft.Graph;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping;
using System;
using System.Collections.Generic;
using Table = NHibernate.Mapping.Table;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// Properties are virtual, as in the other view rows here, so NHibernate can proxy the type.
    /// </summary>
    public class UserBySubscriptionsView
    {
        public virtual int tenantId { get; set; }
        public virtual Guid userId { get; set; }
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
        /// <summary>
        /// userType is a string here, while the other user views in this namespace declare it as an
        /// int.
        /// </summary>
        public virtual string userType { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        /// <summary>
        /// skuId is the only subscription column in the key, and skuPartNumber, skuName,
        /// capabilityStatus and servicePlans are carried along uncompared.
        /// </summary>
        public virtual Guid skuId { get; set; }
        public virtual string skuPartNumber { get; set; }
        public virtual string capabilityStatus { get; set; }
        public virtual string servicePlans { get; set; }
        public virtual string skuName { get; set; }

        /// <summary>
        /// Two rows match when tenant, user and SKU agree. For one user with two SKUs the SKU Guids
        /// differ, so the rows compare unequal. A null argument gives false, and an argument of
        /// another type makes the cast throw.
        /// </summary>
        public override bool Equals(object obj)
        {
            var that = (UserBySubscriptionsView)obj;
            if (that?.tenantId == tenantId
                && that?.userId == userId
                && that?.skuId == skuId)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Uses the same three keys as Equals, so equal rows hash alike. Tenant 2, user U and SKU S
        /// hash the string "2|U|S", with each Guid in its default hyphenated form.
        /// </summary>
        public override int GetHashCode() =>
            string.Join("|",
                new List<object> { tenantId, userId, skuId }).GetHashCode();
    }

    public class UserBySubscriptionsViewMap
    {
        /// <summary>
        /// Static and set once when the map type is first touched.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof(UserBySubscriptionsView));

        public static void CreateView()
        {
            try
            {

            }
            catch (Exception ex)
            {
                Log.Exception(ex);                
            }
        }
    }
}
