/*
 * Describes one user and sponsor pairing: the user's own directory attributes and role flag sets,
 * plus sponsor_ prefixed columns that describe the sponsor, all as virtual get/set properties.
 * Identity is the triple tenantId, userId and sponsorId, so one user with two sponsors gives two
 * distinct rows. Equals and GetHashCode must change together if the key changes.
 */
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.Office365.Configurations;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class UserSponsorRelationshipView
    {
        /// <summary>
        /// Together with userId and sponsorId, this forms the three-part key. Unlike the MFA view,
        /// this class has no objectId and names the user by userId.
        /// </summary>
        public virtual int tenantId { get; set; }
        public virtual Guid userId { get; set; }
        public virtual Guid sponsorId { get; set; }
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
        /// Sponsor details are flattened into the same row rather than held as a separate object,
        /// so a sponsor linked to several users carries these values in each of those rows.
        /// </summary>
        public virtual string sponsor_city { get; set; }
        public virtual string sponsor_companyName { get; set; }
        public virtual string sponsor_country { get; set; }
        public virtual string sponsor_department { get; set; }
        public virtual string sponsor_displayName { get; set; }
        public virtual string sponsor_jobTitle { get; set; }
        public virtual string sponsor_userPrincipalName { get; set; }
        public virtual int sponsor_type { get; set; }
        public virtual int directReports { get; set; }
        #region constructor

        /// <summary>
        /// As in the MFA view, an object of another type throws InvalidCastException at the cast,
        /// and null yields false through view?.tenantId. All three key values must match for the
        /// result to be true.
        /// </summary>
        public override bool Equals(object obj)
        {
            UserSponsorRelationshipView view = (UserSponsorRelationshipView)obj;
            if (view?.tenantId == tenantId && view.userId == userId && view.sponsorId == sponsorId)
                return true;
            return false;
        }

        /// <summary>
        /// Hashes the text "tenantId|userId|sponsorId". This stays consistent with Equals because
        /// equal triples format to equal strings.
        /// </summary>
        public override int GetHashCode()
        {
            return String.Join("|",
                               new List<object>() { tenantId, userId, sponsorId }).GetHashCode();
        }
        /// <summary>
        /// Parameterless constructor. Properties start at their type defaults until assigned.
        /// </summary>
        public UserSponsorRelationshipView()
        {
        }
        #endregion

    }
}
