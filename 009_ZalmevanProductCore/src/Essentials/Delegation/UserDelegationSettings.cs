/*
 * Holds one user's delegation settings, keyed by service, user profile, container, profile type
 * and profile id, and persisted through UserDelegationSettingsMap. LoadLinkedProfiles fills
 * managementProfile at runtime from the configured management profile plus any public details
 * passed in. Each detail is parsed against the user's account source object first. Equality and
 * hashing use the same five key fields as the composite id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Zalmevan.Common.Utils;
using ZalmeVan.Essentials.Core.TableConfigurations;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using System.ComponentModel;
using Zalmevan.Common.Extensions;
using NHibernate;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.Delegation
{
    public class UserDelegationSettings : ITenant
    {
        public virtual int serviceId { get; set; }

        public virtual long userProfileId
        {
            get; set;
        }

        public virtual Guid containerId
        {
            get; set;
        }

        public  virtual int profileType
        {
            get; set;
        }

        public virtual int profileId
        {
            get; set;
        }

        public virtual int ruleType
        {
            get; set;
        }




        public virtual int delegationType
        {
            get; set;
        }



        /// <summary>
        /// Not mapped to a column; stays null until LoadLinkedProfiles fills it.
        /// </summary>
        public virtual List<ManagementProfileDetail> managementProfile
        {
            get; set;
        }

        public UserDelegationSettings()
        {

        }

        /// <summary>
        /// The enum arguments are stored as their int values, matching the int properties that are
        /// persisted.
        /// </summary>
        public UserDelegationSettings(int serviceId, long userProfileId, Guid containerId, ConfigurationProfileType profileType, int profileId, RuleType ruleType, DelegationType delegationType)
        {
            this.serviceId = serviceId;
            this.userProfileId = userProfileId;
            this.containerId = containerId;
            this.profileType = (int)profileType;
            this.profileId = profileId;
            this.ruleType = (int)ruleType;
            this.delegationType = (int)delegationType;
        }



        public virtual void LoadLinkedProfiles(List<ManagementProfileDetail> publicMgmtprofileDetails = null)
        {
            try
            {
                // Loading happens only on the first call, while the list is still null; later
                // calls keep the first result, even if different public details are passed.
                if (managementProfile == null)
                {
                    managementProfile = new List<ManagementProfileDetail>();
                    Order order = Order.Asc(Projections.Property("itemId"));

                    // load user specific rules for account rule
                    object userSourceObj = null;
                    PropertyDescriptorCollection userSourceProps = null;
                    // The account source object and its properties are fetched inside the
                    // DelegationContext.App scope, which is disposed before the details are
                    // parsed.
                    using (DelegationContext.App)
                    {
                        var source = AccountManager.GetAccountSourceObject(userProfileId);
                        userSourceProps = AccountManager.GetAccountSourceProps(userProfileId);
                        userSourceObj = source;
                    }

                    // A profile that is missing or has no details gives an empty list instead of
                    // null.
                    List<ManagementProfileDetail> mgmtprofileDetails = ConfigurationProfileInfo.Get<ManagementProfileInfo>(profileId, false, 0)?.managementProfiles ?? new List<ManagementProfileDetail>();

                    // Public details are appended after the profile's own details, so they come
                    // later in managementProfile.
                    if (publicMgmtprofileDetails != null)
                        mgmtprofileDetails.AddRange(publicMgmtprofileDetails);


                    foreach (ManagementProfileDetail item in mgmtprofileDetails)
                    {
                        // Parses each detail against the user's account properties and source
                        // object before it is added.
                        item.Parse(userSourceProps, userSourceObj);
                        managementProfile.Add(item);
                    }


                }
            }
            catch (Exception e)
            {
                // The list was assigned before loading began, so after a failure it stays non-null
                // and possibly partly filled, and later calls do not retry.
                Log.Exception(e, "Error while loading: " + userProfileId + " " + ruleType);
            }
        }

        /// <summary>
        /// Compares only the five composite-key fields; ruleType, delegationType and
        /// managementProfile are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (!(obj is UserDelegationSettings))
                return false;

            UserDelegationSettings objToValidate = (UserDelegationSettings)obj;

            if (objToValidate.serviceId == serviceId &&
                objToValidate.userProfileId == userProfileId &&
                objToValidate.containerId == containerId &&
                objToValidate.profileType == profileType &&
                objToValidate.profileId == profileId)
                return true;

            return false;
        }

        /// <summary>
        /// Hashes a "|"-joined string of the same five fields, so objects that are equal get equal
        /// hashes; for example, serviceId 3, userProfileId 42, profileType 1 and profileId 7 give
        /// "3|42|&lt;containerId&gt;|1|7".
        /// </summary>
        public override int GetHashCode()
        {
            return (String.Join("|",
                new List<object> { serviceId, userProfileId, containerId, profileType, profileId })).GetHashCode();
        }
    }
}
