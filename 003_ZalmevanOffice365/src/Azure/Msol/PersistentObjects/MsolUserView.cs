/*
 * Defines the reporting view of a directory user as a persistent object. Its columns come from the
 * user table plus extra MSOnline fields from the MsolUser table. GetMsolUserView reads one row by
 * tenant and user principal name, and MsolUserViewMap builds the database view behind this type.
 * CreateView drops any existing view and recreates it with a left join. The join is limited to one
 * MsolUser partition, so every user row stays and the MsolUser columns come back null when no
 * matching row exists in that partition.
 */
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;

namespace Zalmevan.Office365.Azure.Msol.PersistentObjects
{
    #region MsolUserView

    /// <summary>
    /// PersistentObject class representing the 'MsolUserView'.
    /// </summary>
    public class MsolUserView : DirectoryObject
    {
        #region Properties

        ///<summary>
        ///Gets or sets the 'AccountEnabled' property.
        /// </summary>
        public virtual Boolean accountEnabled { get; set; }

        ///<summary>
        ///Gets or sets the 'AssignedLicenses' property.
        /// </summary>
        public virtual String assignedLicenses { get; set; }

        ///<summary>
        ///Gets or sets the 'AssignedPlans' property.
        /// </summary>
        public virtual String assignedPlans { get; set; }

        ///<summary>
        ///Gets or sets the 'City' property.
        /// </summary>
        public virtual String city { get; set; }

        ///<summary>
        ///Gets or sets the 'CompanyName' property.
        /// </summary>
        public virtual String companyName { get; set; }

        ///<summary>
        ///Gets or sets the 'Country' property.
        /// </summary>
        public virtual String country { get; set; }

        ///<summary>
        ///Gets or sets the 'DeletionTimestamp' property.
        /// </summary>
        public virtual DateTime deletionTimestamp { get; set; }

        ///<summary>
        ///Gets or sets the 'Department' property.
        /// </summary>
        public virtual String department { get; set; }

        ///<summary>
        ///Gets or sets the 'DirSyncEnabled' property.
        /// </summary>
        public virtual Boolean dirSyncEnabled { get; set; }

        ///<summary>
        ///Gets or sets the 'DisplayName' property.
        /// </summary>
        public virtual String displayName { get; set; }

        ///<summary>
        ///Gets or sets the 'FacsimileTelephoneNumber' property.
        /// </summary>
        public virtual String facsimileTelephoneNumber { get; set; }

        ///<summary>
        ///Gets or sets the 'GivenName' property.
        /// </summary>
        public virtual String givenName { get; set; }

        ///<summary>
        ///Gets or sets the 'ImmutableId' property.
        /// </summary>
        public virtual String immutableId { get; set; }

        ///<summary>
        ///Gets or sets the 'JobTitle' property.
        /// </summary>
        public virtual String jobTitle { get; set; }

        ///<summary>
        ///Gets or sets the 'LastDirSyncTime' property.
        /// </summary>
        public virtual DateTime lastDirSyncTime { get; set; }

        ///<summary>
        ///Gets or sets the 'Mail' property.
        /// </summary>
        public virtual String mail { get; set; }

        ///<summary>
        ///Gets or sets the 'MailNickname' property.
        /// </summary>
        public virtual String mailNickname { get; set; }

        ///<summary>
        ///Gets or sets the 'Mobile' property.
        /// </summary>
        public virtual String mobile { get; set; }

        ///<summary>
        ///Gets or sets the 'OnPremisesSecurityIdentifier' property.
        /// </summary>
        public virtual String onPremisesSecurityIdentifier { get; set; }

        ///<summary>
        ///Gets or sets the 'OtherMails' property.
        /// </summary>
        public virtual String otherMails { get; set; }

        ///<summary>
        ///Gets or sets the 'PasswordPolicies' property.
        /// </summary>
        public virtual String passwordPolicies { get; set; }

        ///<summary>
        ///Gets or sets the 'PasswordProfile' property.
        /// </summary>
        public virtual String passwordProfile { get; set; }

        ///<summary>
        ///Gets or sets the 'ForceChangePasswordNextSignIn' property.
        /// </summary>
        public virtual Boolean forceChangePasswordNextSignIn { get; set; }

        ///<summary>
        ///Gets or sets the 'ForceChangePasswordNextSignInWithMfa' property.
        /// </summary>
        public virtual Boolean forceChangePasswordNextSignInWithMfa { get; set; }

        ///<summary>
        ///Gets or sets the 'PhysicalDeliveryOfficeName' property.
        /// </summary>
        public virtual String physicalDeliveryOfficeName { get; set; }

        ///<summary>
        ///Gets or sets the 'PostalCode' property.
        /// </summary>
        public virtual String postalCode { get; set; }

        ///<summary>
        ///Gets or sets the 'PreferredLanguage' property.
        /// </summary>
        public virtual String preferredLanguage { get; set; }

        ///<summary>
        ///Gets or sets the 'ProvisionedPlans' property.
        /// </summary>
        public virtual String provisionedPlans { get; set; }

        ///<summary>
        ///Gets or sets the 'ProvisioningErrors' property.
        /// </summary>
        public virtual String provisioningErrors { get; set; }

        ///<summary>
        ///Gets or sets the 'ProxyAddresses' property.
        /// </summary>
        public virtual String proxyAddresses { get; set; }

        ///<summary>
        ///Gets or sets the 'SipProxyAddress' property.
        /// </summary>
        public virtual String sipProxyAddress { get; set; }

        ///<summary>
        ///Gets or sets the 'State' property.
        /// </summary>
        public virtual String state { get; set; }

        ///<summary>
        ///Gets or sets the 'StreetAddress' property.
        /// </summary>
        public virtual String streetAddress { get; set; }

        ///<summary>
        ///Gets or sets the 'Surname' property.
        /// </summary>
        public virtual String surname { get; set; }

        ///<summary>
        ///Gets or sets the 'TelephoneNumber' property.
        /// </summary>
        public virtual String telephoneNumber { get; set; }

        ///<summary>
        ///Gets or sets the 'UsageLocation' property.
        /// </summary>
        public virtual String usageLocation { get; set; }

        ///<summary>
        ///Gets or sets the 'UserPrincipalName' property.
        /// </summary>
        public virtual String userPrincipalName { get; set; }

        ///<summary>
        ///Gets or sets the 'UserType' property.
        /// </summary>
        public virtual String userType { get; set; }

        /// <summary>
        /// These four relation-named members are plain Int32 values, not object references or
        /// lists.
        /// </summary>
        public virtual Int32 manager { get; set; }
        public virtual Int32 directReports { get; set; }
        public virtual Int32 members { get; set; }
        public virtual Int32 memberOf { get; set; }

        /// <summary>
        /// The license masks share one generic bit-array type over LicenseHoldingType. Nothing in
        /// this class keeps them consistent with each other or with licenseCount.
        /// </summary>
        public virtual Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers.BitArrayDynamic<
            Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT.LicenseHoldingType> licenseMask
        {
            get;
            set;
        }

        public virtual Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers.BitArrayDynamic<
            Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT.LicenseHoldingType>
            disabledLicenseMask { get; set; }

        public virtual Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers.BitArrayDynamic<
            Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT.LicenseHoldingType> suspendedLicenseMask
        {
            get;
            set;
        }


        /// <summary>
        /// Stored separately from licenseMask, not computed from it.
        /// </summary>
        public virtual Int32 licenseCount { get; set; }

        /// <summary>
        /// Stored flags; nothing in this class derives them from passwordPolicies or
        /// passwordProfile.
        /// </summary>
        public virtual Boolean noPasswordExpiry { get; set; }
        public virtual Boolean weakPassword { get; set; }

        /// <summary>
        /// Stored as its own column; nothing here ties it to userPrincipalName.
        /// </summary>
        public virtual String aad_originalUserPrincipalName { get; set; }

        /// <summary>
        /// Management and non-management role flags use the same DirectoryRoleTemplatesInfo
        /// bit-array type as roleFlags below. This class does not combine or split them.
        /// </summary>
        public virtual
            Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers.BitArrayDynamic<
                Office365.Configurations.DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }

        public virtual
            Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers.BitArrayDynamic<
                Office365.Configurations.DirectoryRoleTemplatesInfo>
            nonManagementRoleFlags { get; set; }

        /// <summary>
        /// Stored independently of licenseCount and the license masks.
        /// </summary>
        public virtual Boolean isLicensed { get; set; }
        
        /// <summary>
        /// hasPhoto is a separate stored flag and is not computed from whether the photo strings
        /// below are empty.
        /// </summary>
        public virtual bool hasPhoto { get; set; }

        public virtual string photo48 { get; set; }
        public virtual string photo96 { get; set; }
        public virtual string thumbnailPhoto { get; set; }

        /// <summary>
        /// External and guest status are separate stored flags; externalDomain is a plain string
        /// with no link to them in this class.
        /// </summary>
        public virtual Boolean isExternalUser { get; set; }
        public virtual String externalDomain { get; set; }

        public virtual Boolean isGuestUser { get; set; }

        /// <summary>
        /// A third role bit array of the same type as managementRoleFlags and
        /// nonManagementRoleFlags, kept as its own property.
        /// </summary>
        public virtual Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers.BitArrayDynamic<
            Zalmevan.Office365.Configurations.DirectoryRoleTemplatesInfo> roleFlags
        {
            get;
            set;
        }

        #region Extra Properties

        /// <summary>
        /// Most dates in this region are DateTime? and can be null. lastPasswordChangeDateTime is
        /// not nullable, so an unset value reads as DateTime.MinValue.
        /// </summary>
        public virtual string ageGroup { get; set; }
        public virtual string consentProvidedForMinor { get; set; }
        public virtual DateTime? createdDateTime { get; set; }
        public virtual string creationType { get; set; }
        public virtual DateTime? employeeHireDate { get; set; }
        public virtual string employeeId { get; set; }
        public virtual string employeeOrgData { get; set; }
        public virtual string employeeType { get; set; }
        public virtual string externalUserState { get; set; }
        public virtual DateTime? externalUserStateChangeDateTime { get; set; }
        public virtual string identities { get; set; }
        /// <summary>
        /// Typed as string, not bool, so it holds whatever text the column stores.
        /// </summary>
        public virtual string isResourceAccount { get; set; }
        public virtual DateTime lastPasswordChangeDateTime { get; set; }
        public virtual string legalAgeGroupClassification { get; set; }
        public virtual string licenseAssignmentStates { get; set; }
        public virtual string licenseDetails { get; set; }
        public virtual string onPremisesDistinguishedName { get; set; }
        public virtual string onPremisesDomainName { get; set; }
        public virtual string onPremisesExtensionAttributes { get; set; }
        public virtual string onPremisesProvisioningErrors { get; set; }
        public virtual string onPremisesSamAccountName { get; set; }
        public virtual string onPremisesUserPrincipalName { get; set; }
        public virtual string scopedRoleMemberOf { get; set; }
        public virtual bool showInAddressList { get; set; }
        public virtual DateTime? signInSessionsValidFromDateTime { get; set; }
        public virtual string transitiveMemberOf { get; set; }
        public virtual string securityIdentifier { get; set; }
        public virtual DateTime? employeeLeaveDateTime { get; set; }
        /// <summary>
        /// A non-nullable Guid, so a user with no manager reads as Guid.Empty instead of null;
        /// managerUpn is a separate string.
        /// </summary>
        public virtual Guid managerId { get; set; }
        public virtual string managerUpn { get; set; }
        public virtual string ownerOf { get; set; }
        public virtual DateTime? refreshTokensValidFromDateTime { get; set; }
        public virtual string division { get; set; }
        public virtual string costCenter { get; set; }

        //MsolUser Extended properties:
        public virtual String AlternateMobilePhones { get; set; }
        /// <summary>
        /// The view selects only the MsolUser-table columns listed in CreateView's query. Adding a
        /// property here also needs a matching column in that view, or loading the row fails.
        /// </summary>
        public virtual String AlternativeSecurityIds { get; set; }
        public virtual Int32 CloudExchangeRecipientDisplayType { get; set; }
        public virtual string indirectLicenseErrors { get; set; }
        /// <summary>
        /// Nullable so a missing value stays distinct from zero.
        /// </summary>
        public virtual int? IsBlackberryUser { get; set; }
        public virtual String LiveId { get; set; }
        /// <summary>
        /// Int64 rather than Int32, so values above Int32.MaxValue fit.
        /// </summary>
        public virtual Int64 MSExchRecipientTypeDetails { get; set; }
        public virtual String MSRtcSipDeploymentLocator { get; set; }
        public virtual String MSRtcSipPrimaryUserAddress { get; set; }
        public virtual Int32 OverallProvisioningStatus { get; set; }
        public virtual string preferredDataLocation { get; set; }
        public virtual int? ValidationStatus { get; set; }
        public virtual string StrongAuthenticationMethods { get; set; }
        public virtual string StrongAuthenticationPhoneAppDetails { get; set; }
        /// <summary>
        /// A long, unlike the other StrongAuthentication members, which are strings.
        /// </summary>
        public virtual long StrongAuthenticationProofupTime { get; set; }
        public virtual string StrongAuthenticationRequirements { get; set; }
        public virtual string StrongAuthenticationUserDetails { get; set; }
        public virtual int StrongPasswordRequired { get; set; }
        public virtual int DefaultMFAMethod { get; set; }
        public virtual int AllMFAMethods { get; set; }
        /// <summary>
        /// The MFA summary fields are plain stored values; this class does not compute them from
        /// the StrongAuthentication strings above.
        /// </summary>
        public virtual bool MFAActivated { get; set; }
        public virtual string MFADeviceNames { get; set; }
        public virtual int MFANoOfDevices { get; set; }
        public virtual int MFADeviceAuthTypes { get; set; }
        public virtual int MFAStatus { get; set; }
        public virtual string AuthenticationPhoneNumbers { get; set; }
        public virtual string AuthenticationEmails { get; set; }
        /// <summary>
        /// Password age and expiry values are stored, not computed here. The day counts and expiry
        /// date are nullable, while passwordExpired is an int rather than a bool.
        /// </summary>
        public virtual bool passwordNeverChanged { get; set; }
        public virtual int? daysSincePasswordLastChanged { get; set; }
        public virtual DateTime? passwordExpiryDate { get; set; }
        public virtual int? daysToPasswordExpiry { get; set; }
        public virtual int passwordExpired { get; set; }
        public virtual bool realPasswordNeverExpires { get; set; }
        public virtual int passwordNeverExpiresSource { get; set; }

        /// <summary>
        /// Subscription summaries are stored as strings with separate bool and date companions;
        /// none of the flags is derived from its string in this class.
        /// </summary>
        public virtual string domainName { get; set; }
        public virtual string productSubscriptions { get; set; }
        public virtual int noOfSubscriptions { get; set; }
        public virtual string expiredSubscriptions { get; set; }
        public virtual bool hasWarningSubscriptions { get; set; }
        public virtual string soonToExpireSubscription { get; set; }
        public virtual DateTime? earliestSubscriptionExpiry { get; set; }
        public virtual string freeSubscriptions { get; set; }
        public virtual bool hasFreeSubscriptions { get; set; }
        public virtual string trialSubscriptions { get; set; }
        public virtual DateTime? earliestTrialExpiry { get; set; }
        public virtual bool hasTrialSubscriptions { get; set; }
        public virtual bool hasExpiringSubscriptions { get; set; }
        public virtual string soonToExpireTrial { get; set; }
        public virtual bool isAdmin { get; set; }
        public virtual string suspendedSubscriptions { get; set; }
        public virtual DateTime? suspendedSubscriptionAction { get; set; }
        public virtual string soonToBeRemovedSubscriptionName { get; set; }
        public virtual bool hasSuspendedSubscriptions { get; set; }
        public virtual string purchasedSubscriptionDetails { get; set; }
        public virtual string trialSubscriptionsDetails { get; set; }
        public virtual string freeSubscriptionDetails { get; set; }
        public virtual DateTime? earlyExpiredSubscriptionAction { get; set; }
        public virtual string earlyExpiredSubscriptionActionInfo { get; set; }

        /// <summary>
        /// Nullable, so an unset track reads as null and not 0.
        /// </summary>
        public virtual int? ReleaseTrack { get; set; }

        public virtual string DetailedProvisioningStatus { get; set; }

        /// <summary>
        /// Stored as plain ints.
        /// </summary>
        public virtual int errorTypes { get; set; }
        public virtual int userSource { get; set; }

        public virtual string expiredPurchasedSubscriptions { get; set; }
        public virtual string expiredTrialSubscriptions { get; set; }

        public virtual string groupAssignmentDetails { get; set; }
        /// <summary>
        /// An int, not a bool, so it can hold more than two values.
        /// </summary>
        public virtual int isGroupLicensing { get; set; }

        /// <summary>
        /// Plain string columns; this class does not parse them.
        /// </summary>
        public virtual string duplicateServices { get; set; }
        public virtual string uniqueServices { get; set; }
        public virtual string detailedUniqueServices { get; set; }
        public virtual string detailedDuplicateServices { get; set; }

        /// <summary>
        /// Computed from concurrentSubscription: true when it is not null, so even an empty string
        /// counts. The setter ignores the value it is given, so assigning or loading this property
        /// never changes the result.
        /// </summary>
        public virtual bool hasConcurrentSubscription
        {
            get { return concurrentSubscription != null;}

            set { return;}
        }
        public virtual string concurrentSubscription { get; set; }

        /// <summary>
        /// Same pattern as hasConcurrentSubscription, here computed from whether concurrentServices
        /// is null.
        /// </summary>
        public virtual bool hasConcurrentServices
        {
            get { return concurrentServices != null;}

            set { return; }
        }
        public virtual string concurrentServices { get; set; }

        /// <summary>
        /// Stored as an int; its values are not defined in this class.
        /// </summary>
        public virtual int licenseAssigningType { get; set; }

        public virtual string serviceProvisioningErrors { get; set; }
        public virtual string directLicense { get; set; }
        public virtual string inheritedLicense { get; set; }

        #endregion Extra Properties

        #endregion Properties

        /// <summary>
        /// Finds the first row where tenantId and userPrincipalName both equal the arguments; the
        /// &amp; operator joins the two restrictions with AND. Any exception is logged and turned
        /// into null, so callers must handle null.
        /// </summary>
        public static MsolUserView GetMsolUserView(int tenantId, string userPrincipalName)
        {
            try
            {
                return ProductCore.Persistence.DBService
                    .FetchDatabaseFirstItem<MsolUserView>(NHibernate.Criterion
                                                              .Restrictions.Eq("tenantId", tenantId)
                                                          & NHibernate.Criterion.Restrictions.Eq("userPrincipalName",
                                                              userPrincipalName));
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

    }
    #endregion MsolUsersView

    #region MsolUserViewMap

    /// <summary>
    /// Mapping class for the 'MsolUserViewMap'.
    /// </summary>
    public class MsolUserViewMap
    {
        /// <summary>
        /// Computed once, when the class is first used, from the table name registered for
        /// MsolUserView; CreateView uses it both to drop and to create the view.
        /// </summary>
        public static string viewName = MsolDirectoryObject.GetTableName(typeof(MsolUserView));

        /// <summary>
        /// Creates the database view specified in the mapping, if not exists.
        /// </summary>
        public static bool CreateView(long partitionId = -1)
        {
            // Returns true only after the view is created. Any exception from the drop, the query
            // formatting or the create is logged and gives false.
            try
            {
                try
                {
                    // -1 is a sentinel meaning "use the latest MsolUser partition". If that lookup
                    // throws, the error is logged and partitionId stays -1, so the join below
                    // matches only MsolUser rows stored under -1.
                    if (partitionId == -1)
                    {
                        partitionId = ProductCore.Essentials.Reporting.Util.PartitionRecordManager
                            .GetUpdatedPartitionId<MsolUser>();
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error occurred when retrieving partition id for MsolUser.");
                }

                // We drop and recreate because we don't know if the current view has the latest fields.
                if (ProductCore.Persistence.DBService.CheckTableExists(viewName))
                    ProductCore.Persistence.DBService.DropTable(viewName);

                Log.Info("Creating View '" + viewName + "'...");
                // {0} is the view name, {1} the user table, {2} the MsolUser table and {3} the
                // partition id. The partition test sits in the ON clause of the LEFT JOIN, so
                // users without a matching MsolUser row in that partition are kept with null extra
                // columns instead of being dropped. For example, partitionId 7 joins only MsolUser
                // rows whose partition_id is 7.
                var sqlQuery = @"CREATE OR REPLACE VIEW {0} AS SELECT {1}.*, 
                            {2}.alternate_mobile_phones, {2}.alternative_security_ids, 
                            {2}.cloud_exchange_recipient_display_type, 
                            {2}.is_blackberry_user, {2}.live_id,
                            {2}.ms_exch_recipient_type_details, {2}.ms_rtc_sip_deployment_locator, 
                            {2}.ms_rtc_sip_primary_user_address,
                            {2}.validation_status,
                            {2}.strong_authentication_methods, {2}.strong_authentication_phone_app_details,
                            {2}.strong_authentication_proofup_time, {2}.strong_authentication_requirements,
                            {2}.strong_authentication_user_details, {2}.strong_password_required, 
                            {2}.mfa_device_names, {2}.mfa_no_of_devices, 
                            {2}.mfa_device_auth_types, {2}.authentication_phone_numbers, 
                            {2}.authentication_emails,
                            {2}.partition_id
                            from {1} left join {2} on {1}.tenant_id = {2}.tenant_id and {1}.object_id = {2}.object_id and {2}.partition_id={3}";

                // The partition id is inserted into the SQL as literal text, not passed as a bound
                // parameter.
                sqlQuery = sqlQuery.FormatWith(viewName, Office365.Operations.Reporter.Azure.DirectoryObject.UserMap.tableName
                    , MsolUserMap.tableName, partitionId);
                
                // The view is registered for MsolUserView, whose properties must line up with the
                // columns this query returns.
                ProductCore.Persistence.DBService.CreateView(typeof(MsolUserView), sqlQuery);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
    }
    #endregion MsolUserViewMap
}
