/*
 * Describes one row of a per-user authentication-method report and exposes that report's view
 * name. Each UserAuthenticationMethodDetailView joins the columns of a single authentication
 * method, such as phone number, model or temporary access pass, with the owning user's directory
 * columns and role flag sets. One user therefore appears once per method. Rows are keyed by
 * partition, tenant, user, method id and method kind. UserAuthenticationMethodDetailViewMap
 * resolves the view name once from the row type through DirectoryObject.GetTableName.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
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
    public class UserAuthenticationMethodDetailView
    {
        /// <summary>
        /// partitionId comes first in the row key, so equal tenant and user values in different
        /// partitions still give distinct rows.
        /// </summary>
        public virtual long partitionId { get; set; }
        /// <summary>
        /// tenantId is marked with SubPartitionId and follows partitionId in the key used by Equals
        /// and GetHashCode.
        /// </summary>
        [SubPartitionId]
        public virtual int tenantId { get; set; }
        /// <summary>
        /// objectId and id below both enter the key, and the user columns further down are not
        /// compared.
        /// </summary>
        public virtual Guid objectId { get; set; }
        /// <summary>
        /// Held as a long value rather than a name. Because it sits in the key with id, rows
        /// sharing an id under different method kinds stay distinct.
        /// </summary>
        public virtual long authenticationMethod { get; set; }
        public virtual string id { get; set; }
        /// <summary>
        /// Nullable, unlike creationDateTime and startDateTime further down, which cannot hold
        /// null.
        /// </summary>
        public virtual DateTime? createdDateTime { get; set; }
        public virtual string displayName { get; set; }
        public virtual string emailAddress { get; set; }
        public virtual string aaGuid { get; set; }
        public virtual string attestationCertificates { get; set; }
        public virtual string attestationLevel { get; set; }
        public virtual string model { get; set; }
        public virtual string deviceTag { get; set; }
        public virtual string phoneAppVersion { get; set; }
        public virtual string clientAppName { get; set; }
        public virtual string password { get; set; }
        public virtual string phoneNumber { get; set; }
        public virtual string phoneType { get; set; }
        public virtual string smsSignInState { get; set; }
        public virtual string secretKey { get; set; }
        public virtual bool isUsable { get; set; }
        public virtual string methodUsabilityReason { get; set; }
        public virtual string temporaryAccessPass { get; set; }
        public virtual DateTime startDateTime { get; set; }
        public virtual long lifetimeInMinutes { get; set; }
        public virtual bool isUsableOnce { get; set; }
        public virtual DateTime creationDateTime { get; set; }
        public virtual string keyStrength { get; set; }
        public virtual string platform { get; set; }
        public virtual bool accountEnabled { get; set; }
        public virtual string assignedPlans { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        public virtual DateTime deletionTimestamp { get; set; }
        public virtual string department { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        /// <summary>
        /// Kept apart from displayName above, so the method's name and the user's name can both be
        /// carried in one row.
        /// </summary>
        public virtual string userDisplayName { get; set; }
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
        /// <summary>
        /// Three role flag sets over DirectoryRoleTemplatesInfo. None of them takes part in
        /// equality or hashing.
        /// </summary>
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        /// <summary>
        /// Stored as plain columns; nothing in this type derives them from the role flags or
        /// assignedPlans.
        /// </summary>
        public virtual bool isAdmin { get; set; }
        public virtual bool isLicensed { get; set; }

        /// <summary>
        /// Equality uses partitionId, tenantId, objectId, id and authenticationMethod. Two rows for
        /// different methods of the same user therefore compare unequal. The cast throws for a non-matching type.
        /// </summary>
        public override bool Equals(object obj)
        {
            var that = (UserAuthenticationMethodDetailView)obj;
            if (that?.partitionId == partitionId
                && that?.tenantId == tenantId
                && that?.objectId == objectId
                && that?.id == id
                && that?.authenticationMethod == authenticationMethod)
                return true;
            else
                return false;
        }

        /// <summary>
        /// The hash covers the same fields as Equals, so two rows that are equal hash alike. Two
        /// methods of one user differ, and hash-based collections keep both as separate entries.
        /// </summary>
        public override int GetHashCode() =>
            string.Join("|",
                new List<object> { partitionId, tenantId, objectId, id, authenticationMethod }).GetHashCode();
    }

    public class UserAuthenticationMethodDetailViewMap
    {
        /// <summary>
        /// Resolved once when the map type is initialized, from the row type through
        /// DirectoryObject.GetTableName.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof(UserAuthenticationMethodDetailView));

        public static bool CreateView(long partitionId = -1)
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }        

    }
}
