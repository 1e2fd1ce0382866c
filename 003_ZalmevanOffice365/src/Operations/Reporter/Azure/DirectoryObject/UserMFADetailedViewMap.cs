/*
 * Maps the UserMFADetailedView entity onto a database view and builds that view in SQL. The
 * constructor registers an NHibernate mapping whose table is the view, with a composite key of
 * tenant and object id and one property per view column. CreateView makes the view by joining the
 * user table with the MFA registration detail, authentication detail and sign-in info tables. Both
 * parts read the static viewName, so the mapping and the view always refer to the same name.
 * Because the mapping turns off schema actions, NHibernate never creates this object itself, so
 * CreateView must have run before sessions read the entity.
 */
using System;
using System.Runtime.InteropServices;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Npgsql;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.AutomatedDataCollection;


namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class UserMFADetailedViewMap : ClassMapping<UserMFADetailedView>
    {
        /// <summary>
        /// Registers every column the view exposes. The view's SQL selects snake_case columns (for
        /// example is_sspr_registered), so each property here must resolve to a column the view
        /// actually produces; adding a property means adding the matching column to the select in
        /// CreateView, or to the user table that reaches the view through {1}.*.
        /// </summary>
        public UserMFADetailedViewMap()
        {
            // viewName is a static field declared at the bottom of the class; static
            // initialization finishes before this constructor runs, so the name is already set
            // here.
            this.Table(viewName);
            // Schema export and update skip this mapping, so they never try to create or alter a
            // table over the view; CreateView is the only place the object is built.
            this.SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            // NHibernate identifies each view row by the pair of tenant id and object id, the same
            // two columns the view uses to join the user table to the other tables.
            this.ComposedId(map =>
            {
                    map.Property(x => x.tenantId);
                    map.Property(x => x.objectId);
            });
                    // Properties not named in CreateView's explicit select list can reach the view
                    // only through {1}.*, so they must be columns of the user table.
                    this.Property(x => x.accountEnabled);
                    // Length(4001) is repeated on every long text column in this map; give new
                    // long text properties the same setting so they are handled like the existing
                    // ones.
                    this.Property(x => x.assignedLicenses, mapping => mapping.Length(4001));
                    this.Property(x => x.assignedPlans, mapping => mapping.Length(4001));
                    this.Property(x => x.city);
                    this.Property(x => x.companyName);
                    this.Property(x => x.country);
                    this.Property(x => x.deletionTimestamp);
                    this.Property(x => x.department);
                    this.Property(x => x.dirSyncEnabled);
                    this.Property(x => x.displayName);
                    this.Property(x => x.facsimileTelephoneNumber);
                    this.Property(x => x.givenName);
                    this.Property(x => x.immutableId);
                    this.Property(x => x.jobTitle);
                    this.Property(x => x.lastDirSyncTime);
                    this.Property(x => x.mail);
                    this.Property(x => x.mailNickname);
                    this.Property(x => x.manager);
                    this.Property(x => x.directReports);
                    this.Property(x => x.memberOf);
                    this.Property(x => x.members);
                    this.Property(x => x.mobile);
                    this.Property(x => x.objectType);
                    this.Property(x => x.onPremisesSecurityIdentifier);
                    this.Property(x => x.otherMails, mapping => mapping.Length(4001));
                    this.Property(x => x.passwordPolicies);
                    this.Property(x => x.passwordProfile, mapping => mapping.Length(4001));
                    this.Property(x => x.forceChangePasswordNextSignIn);
                    this.Property(x => x.forceChangePasswordNextSignInWithMfa);
                    this.Property(x => x.physicalDeliveryOfficeName);
                    this.Property(x => x.postalCode);
                    this.Property(x => x.preferredLanguage);
                    this.Property(x => x.provisionedPlans, mapping => mapping.Length(4001));
                    this.Property(x => x.provisioningErrors, mapping => mapping.Length(4001));
                    this.Property(x => x.proxyAddresses, mapping => mapping.Length(4001));
                    this.Property(x => x.sipProxyAddress);
                    this.Property(x => x.state);
                    this.Property(x => x.streetAddress, mapping => mapping.Length(4001));
                    this.Property(x => x.surname);
                    this.Property(x => x.telephoneNumber);
                    this.Property(x => x.usageLocation);
                    this.Property(x => x.userPrincipalName);
                    this.Property(x => x.userType);
                    this.Property(x => x.aad_isDeleted);
                    this.Property(x => x.aad_isSoftDeleted);
                    // The anonymous object's Value property becomes a parameter of the
                    // BitArrayUserType, carrying the assembly-qualified name of
                    // BitArrayDynamic<LicenseHoldingType>. The user type reads it to know which
                    // concrete bit array type to produce. The three license masks share this
                    // setting.
                    this.Property(x => x.licenseMask, mapping => mapping.Type<BitArrayUserType>(new {Value = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName}));
                    this.Property(x => x.disabledLicenseMask, mapping => mapping.Type<BitArrayUserType>(new {Value = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName}));
                    this.Property(x => x.suspendedLicenseMask, mapping => mapping.Type<BitArrayUserType>(new {Value = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName}));
                    this.Property(x => x.licenseCount);
                    this.Property(x => x.noPasswordExpiry);
                    this.Property(x => x.weakPassword);
                    this.Property(x => x.aad_originalUserPrincipalName);
                    // The role flag columns use the same user type, but its parameter names
                    // BitArrayDynamic over DirectoryRoleTemplatesInfo rather than
                    // LicenseHoldingType. These three properties therefore decode as a different
                    // BitArrayDynamic type from the license masks.
                    this.Property(x => x.roleFlags, mapping => mapping.Type<BitArrayUserType>(new {Value = typeof(BitArrayDynamic<Zalmevan.Office365.Configurations.DirectoryRoleTemplatesInfo>).AssemblyQualifiedName}));
                    this.Property(x => x.managementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new {Value = typeof(BitArrayDynamic<Zalmevan.Office365.Configurations.DirectoryRoleTemplatesInfo>).AssemblyQualifiedName}));
                    this.Property(x => x.nonManagementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new {Value = typeof(BitArrayDynamic<Zalmevan.Office365.Configurations.DirectoryRoleTemplatesInfo>).AssemblyQualifiedName}));
                    // isLicensed is the only property in this map declared not-nullable.
                    this.Property(x => x.isLicensed, nullable => nullable.NotNullable(true));
                    this.Property(x => x.hasPhoto);
                    this.Property(x => x.photo48, mapping => mapping.Length(4001));
                    this.Property(x => x.photo96, mapping => mapping.Length(4001));
                    this.Property(x => x.thumbnailPhoto, mapping => mapping.Length(4001));
                    this.Property(x => x.isExternalUser);
                    this.Property(x => x.externalDomain);
                    this.Property(x => x.isGuestUser);
                    this.Property(x => x.ageGroup);
                    this.Property(x => x.consentProvidedForMinor);
                    this.Property(x => x.WhenCreated);
                    this.Property(x => x.creationType);
                    this.Property(x => x.employeeHireDate);
                    this.Property(x => x.employeeId);
                    this.Property(x => x.employeeOrgData);
                    this.Property(x => x.employeeType);
                    this.Property(x => x.externalUserState);
                    this.Property(x => x.externalUserStateChangeDateTime);
                    this.Property(x => x.identities, mapping => mapping.Length(4001));
                    this.Property(x => x.isResourceAccount);
                    this.Property(x => x.LastPasswordChangeTimestamp);
                    this.Property(x => x.legalAgeGroupClassification);
                    this.Property(x => x.licenseAssignmentStates, mapping => mapping.Length(4001));
                    this.Property(x => x.licenseDetails, mapping => mapping.Length(4001));
                    this.Property(x => x.onPremisesDistinguishedName, mapping => mapping.Length(4001));
                    this.Property(x => x.onPremisesDomainName);
                    this.Property(x => x.onPremisesExtensionAttributes, mapping => mapping.Length(4001));
                    this.Property(x => x.DirSyncProvisioningErrors, mapping => mapping.Length(4001));
                    this.Property(x => x.onPremisesSamAccountName);
                    this.Property(x => x.onPremisesUserPrincipalName);
                    this.Property(x => x.scopedRoleMemberOf, mapping => mapping.Length(4001));
                    this.Property(x => x.showInAddressList);
                    this.Property(x => x.signInSessionsValidFromDateTime);
                    this.Property(x => x.transitiveMemberOf, mapping => mapping.Length(4001));
                    this.Property(x => x.employeeLeaveDateTime);
                    this.Property(x => x.securityIdentifier);
                    this.Property(x => x.authorizationInfo, mapping => mapping.Length(4001));
                    this.Property(x => x.ownerOf);
                    this.Property(x => x.managerUpn);
                    this.Property(x => x.managerId);
                    this.Property(x => x.refreshTokensValidFromDateTime);
                    this.Property(x => x.DomainName);
                    this.Property(x => x.PasswordNeverChanged);
                    this.Property(x => x.DaysSincePasswordLastChanged);
                    this.Property(x => x.PasswordExpiryDate);
                    this.Property(x => x.DaysToPasswordExpiry);
                    this.Property(x => x.PasswordExpired);
                    this.Property(x => x.RealPasswordNeverExpires);
                    this.Property(x => x.PasswordNeverExpiresSource);
                    this.Property(x => x.ErrorTypes);
                    this.Property(x => x.Errors, mapping => mapping.Length(4001));
                    this.Property(x => x.isGroupLicensing);
                    this.Property(x => x.groupAssignmentDetails, mapping => mapping.Length(4001));
                    this.Property(x => x.ProductSubscriptions, mapping => mapping.Length(4001));
                    this.Property(x => x.NoOfSubscriptions);
                    this.Property(x => x.ExpiredSubscriptions, mapping => mapping.Length(4001));
                    this.Property(x => x.HasWarningSubscriptions);
                    this.Property(x => x.SoonToExpireSubscription, mapping => mapping.Length(4001));
                    this.Property(x => x.EarliestSubscriptionExpiry);
                    this.Property(x => x.FreeSubscriptions, mapping => mapping.Length(4001));
                    this.Property(x => x.HasFreeSubscriptions);
                    this.Property(x => x.TrialSubscriptions, mapping => mapping.Length(4001));
                    this.Property(x => x.EarliestTrialExpiry);
                    this.Property(x => x.HasTrialSubscriptions);
                    this.Property(x => x.HasExpiringSubscriptions);
                    this.Property(x => x.SoonToExpireTrial);
                    this.Property(x => x.isAdmin);
                    this.Property(x => x.SuspendedSubscriptions, mapping => mapping.Length(4001));
                    this.Property(x => x.SuspendedSubscriptionAction);
                    this.Property(x => x.SoonToBeRemovedSubscriptionName);
                    this.Property(x => x.HasSuspendedSubscriptions);
                    this.Property(x => x.PurchasedSubscriptionDetails, mapping => mapping.Length(4001));
                    this.Property(x => x.TrialSubscriptionsDetails, mapping => mapping.Length(4001));
                    this.Property(x => x.FreeSubscriptionDetails, mapping => mapping.Length(4001));
                    this.Property(x => x.ExpiredPurchasedSubscriptions, mapping => mapping.Length(4001));
                    this.Property(x => x.ExpiredTrialSubscriptions, mapping => mapping.Length(4001));
                    this.Property(x => x.EarlyExpiredSubscriptionAction);
                    this.Property(x => x.EarlyExpiredSubscriptionActionInfo);
                    this.Property(x => x.preferredDataLocation);
                    this.Property(x => x.DirectLicense, mapping => mapping.Length(4001));
                    this.Property(x => x.InheritedLicense, mapping => mapping.Length(4001));
                    this.Property(x => x.division);
                    this.Property(x => x.costCenter);
                    this.Property(x => x.UserSource);
                    this.Property(x => x.IndirectLicenseErrors, mapping => mapping.Length(4001));
                    this.Property(x => x.DetailedProvisioningStatus, mapping => mapping.Length(4001));
                    this.Property(x => x.certificateUserIds, mapping => mapping.Length(4001));
                    this.Property(x => x.duplicateServices, mapping => mapping.Length(4001));
                    this.Property(x => x.uniqueServices, mapping => mapping.Length(4001));
                    this.Property(x => x.detailedUniqueServices, mapping => mapping.Length(4001));
                    this.Property(x => x.detailedDuplicateServices, mapping => mapping.Length(4001));
                    this.Property(x => x.hasConcurrentSubscription);
                    this.Property(x => x.concurrentSubscription, mapping => mapping.Length(4001));
                    this.Property(x => x.hasConcurrentServices);
                    this.Property(x => x.concurrentServices);
                    this.Property(x => x.sponsors);
                    this.Property(x => x.StrongPasswordRequired);
                    this.Property(x => x.registeredDeviceOf);
                    this.Property(x => x.InheritedLicenseClone);
                    // These four sign-in times come from the sign-in info table {4}. That table is
                    // left-joined on user id and tenant without any partition filter, so they are
                    // null for users with no sign-in row.
                    this.Property(x => x.lastSuccessfulSigninDateTime);
                    this.Property(x => x.lastFailureSigninDateTime);
                    this.Property(x => x.lastInteractiveSigninDateTime);
                    this.Property(x => x.lastNonInteractiveSigninDateTime);
                    this.Property(x => x.commonLicense);
                    this.Property(x => x.userDomainPart);
                    this.Property(x => x.extensionAttribute1, mapping => mapping.Length(4001));
                    this.Property(x => x.extensionAttribute2, mapping => mapping.Length(4001));
                    this.Property(x => x.extensionAttribute3, mapping => mapping.Length(4001));
                    this.Property(x => x.extensionAttribute4, mapping => mapping.Length(4001));
                    this.Property(x => x.extensionAttribute5, mapping => mapping.Length(4001));
                    this.Property(x => x.extensionAttribute6, mapping => mapping.Length(4001));
                    this.Property(x => x.extensionAttribute7, mapping => mapping.Length(4001));
                    this.Property(x => x.extensionAttribute8, mapping => mapping.Length(4001));
                    this.Property(x => x.extensionAttribute9, mapping => mapping.Length(4001));
                    this.Property(x => x.extensionAttribute10, mapping => mapping.Length(4001));
                    this.Property(x => x.extensionAttribute11, mapping => mapping.Length(4001));
                    this.Property(x => x.extensionAttribute12, mapping => mapping.Length(4001));
                    this.Property(x => x.extensionAttribute13, mapping => mapping.Length(4001));
                    this.Property(x => x.extensionAttribute14, mapping => mapping.Length(4001));
                    this.Property(x => x.extensionAttribute15, mapping => mapping.Length(4001));
                    // None of these names appear in CreateView's explicit select, so they come
                    // from the user table through {1}.*.
                    this.Property(x => x.MFAStatus);
                    this.Property(x => x.ReleaseTrack);
                    this.Property(x => x.OverallProvisioningStatus);
                    this.Property(x => x.AlternateMobilePhones, mapping => mapping.Length(4001));
                    this.Property(x => x.AlternativeSecurityIds, mapping => mapping.Length(4001));
                    this.Property(x => x.CloudExchangeRecipientDisplayType);
                    this.Property(x => x.IsBlackberryUser);
                    this.Property(x => x.LiveId);
                    this.Property(x => x.MSExchRecipientTypeDetails);
                    this.Property(x => x.MSRtcSipDeploymentLocator);
                    this.Property(x => x.MSRtcSipPrimaryUserAddress);
                    this.Property(x => x.ValidationStatus);
                    this.Property(x => x.StrongAuthenticationMethods, mapping => mapping.Length(4001));
                    this.Property(x => x.StrongAuthenticationProofupTime);
                    this.Property(x => x.StrongAuthenticationRequirements, mapping => mapping.Length(4001));
                    // From here through securityLevel, the values come from the MFA registration
                    // detail table {2}. That table is filtered to partitionId1, so they are null
                    // when the user has no row in that partition.
                    this.Property(x => x.isSsprRegistered);
                    // The view selects is_sspr_Enabled with a capital E. PostgreSQL folds unquoted
                    // identifiers to lower case, so the column still appears as is_sspr_enabled.
                    this.Property(x => x.isSsprEnabled);
                    this.Property(x => x.isSsprCapable);
                    this.Property(x => x.isMfaRegistered);
                    this.Property(x => x.isMfaCapable);
                    this.Property(x => x.isPasswordlessCapable);
                    this.Property(x => x.AllMFAMethods);
                    this.Property(x => x.DefaultMFAMethod);
                    this.Property(x => x.isSystemPreferredAuthenticationMethodEnabled);
                    this.Property(x => x.T_systemPreferredAuthenticationMethods);
                    this.Property(x => x.userPreferredMethodForSecondaryAuthentication);
                    this.Property(x => x.lastUpdatedDateTime);
                    this.Property(x => x.MFAActivated);
                    this.Property(x => x.authenticationMethodsRecommendations);
                    this.Property(x => x.securityLevel);
                    // The view wraps this column in COALESCE(..., 2). It therefore holds 2, not
                    // null, when no authentication detail row matches the user in partitionId2, or
                    // when that row's value is null.
                    this.Property(x => x.authenticationMethods);
                    // The device, key, e-mail, phone and QR values from here on come from the
                    // authentication detail table {3}, filtered to partitionId2.
                    this.Property(x => x.deviceNameViaMicrosoftAuthenticator, mapping => mapping.Length(4001));
                    this.Property(x => x.deviceNameViaPasswordless, mapping => mapping.Length(4001));
                    this.Property(x => x.deviceNameViaWindowsHelloForBussiness, mapping => mapping.Length(4001));
                    this.Property(x => x.deviceNameViaPlatformCredential, mapping => mapping.Length(4001));
                    this.Property(x => x.keyNameViaFido2);
                    this.Property(x => x.hasThirdPartyAuthenticatorAppConfigured);
                    this.Property(x => x.deviceCountOfThirdPartyAuthenticatorApp);
                    this.Property(x => x.AuthenticationEmails, mapping => mapping.Length(4001));
                    this.Property(x => x.currentlyTemporaryAccessPassEnabled);
                    this.Property(x => x.MFADeviceAuthTypes);
                    this.Property(x => x.MFANoOfDevices);
                    this.Property(x => x.MFADeviceNames, mapping => mapping.Length(4001));
                    this.Property(x => x.AuthenticationPhoneNumbers, mapping => mapping.Length(4001));
                    this.Property(x => x.StrongAuthenticationUserDetails, mapping => mapping.Length(4001));
                    this.Property(x => x.StrongAuthenticationPhoneAppDetails, mapping => mapping.Length(4001));
                    this.Property(x => x.IsQRPinCodeEnabled);
                    this.Property(x => x.AuthQRType);
                    this.Property(x => x.OnedriveTitle, mapping => mapping.Length(4001));
                    // These last four columns also come from the authentication detail table {3},
                    // even though they follow OnedriveTitle in the select list.
                    this.Property(x => x.deviceNameViaHardwareOath, mapping => mapping.Length(4001));
                    this.Property(x => x.hardwareDeviceDetails, mapping => mapping.Length(4001));
                    this.Property(x => x.hasExternalAuthMethod);
                    this.Property(x => x.externalAuthName, mapping => mapping.Length(4001));
        }
        
        /// <summary>
        /// Rebuilds the view and reports the outcome as a bool instead of throwing. An argument of
        /// -1, the default, means the partition id is looked up from PartitionRecordManager. Any
        /// other value is written into the view's SQL unchanged.
        /// </summary>
        public static bool CreateView(long partitionId1 = -1, long partitionId2 = -1)
        {
            // Every failure, from the partition lookup, the drop or the CREATE statement, ends in
            // the catch below and yields false.
            try
            {
                // partitionId1 filters the MFA registration detail table ({2}, placeholder {5}).
                // The id becomes literal text in the view, so the view keeps reading that
                // partition until CreateView runs again.
                if (partitionId1 == -1)
                    partitionId1 = PartitionRecordManager.GetUpdatedPartitionId<UserMfaRegistrationDetail>(-1);
                // partitionId2 filters the authentication detail table ({3}, placeholder {6}) in
                // the same way. It is resolved separately, so the two tables can be pinned to
                // different partitions.
                if (partitionId2 == -1)
                    partitionId2 = PartitionRecordManager.GetUpdatedPartitionId<UserAuthenticationDetail>(-1);
                // Removes any existing object named viewName before creating it. In PostgreSQL,
                // CREATE OR REPLACE VIEW alone cannot drop, rename or reorder columns of an
                // existing view, so a changed column list needs the old view gone first.
                if (DBService.CheckTableExists(viewName))
                {
                    DBService.DropTable(viewName);
                }
                
                Log.Info("Creating View '" + viewName + "'...");

                // The session is opened only for this one DDL statement and is disposed when the
                // block ends, whether or not the statement succeeds.
                using (ISession session = DBService.GetSession())
                {
                    // Placeholder arguments by position: {0} the view name, {1} the user table,
                    // {2} the MFA registration detail table, {3} the authentication detail table,
                    // {4} the sign-in info table named with the dynamic model prefix, and {5} and
                    // {6} the two partition ids. Left joins keep every user row, and unmatched
                    // joined columns become null. {2} matches on its id column, {3} on object_id
                    // and {4} on user_id, each together with tenant_id. Only {2} and {3} are
                    // limited to a partition.
                    string queryString = ("CREATE OR REPLACE VIEW {0} AS\r\n" +
                    @"                    (select 
                    {1}.*,
                    {2}.is_sspr_registered,
                    {2}.is_sspr_Enabled,
                    {2}.is_sspr_capable,
                    {2}.is_mfa_registered,
                    {2}.is_mfa_capable,
                    {2}.is_passwordless_capable,
                    {2}.all_mfa_methods,
                    {2}.default_mfa_method,
                    {2}.is_system_preferred_authentication_method_enabled,
                    {2}.t_system_preferred_authentication_methods,
                    {2}.user_preferred_method_for_secondary_authentication,
                    {2}.last_updated_date_time,
                    {2}.mfa_activated,
                    {2}.authentication_methods_recommendations,
                    {2}.security_level,
                    COALESCE({3}.authentication_methods, 2) AS authentication_methods,
                    {3}.device_name_via_microsoft_authenticator,
                    {3}.device_name_via_passwordless,
                    {3}.device_name_via_windows_hello_for_bussiness,
                    {3}.device_name_via_platform_credential,
                    {3}.key_name_via_fido2,
                    {3}.has_third_party_authenticator_app_configured,
                    {3}.device_count_of_third_party_authenticator_app,
                    {3}.authentication_emails,
                    {3}.currently_temporary_access_pass_enabled,
                    {3}.mfa_device_auth_types,
                    {3}.mfa_no_of_devices,
                    {3}.mfa_device_names,
                    {3}.authentication_phone_numbers,
                    {3}.strong_authentication_user_details,
                    {3}.strong_authentication_phone_app_details,
                    {3}.is_qr_pin_code_enabled,
                    {3}.auth_qr_type,                    
                    {4}.last_successful_signin_date_time,
                    {4}.last_failure_signin_date_time,
                    {4}.last_interactive_signin_date_time,
                    {4}.last_non_interactive_signin_date_time,
                    LOWER(REPLACE(REPLACE(REPLACE({1}.user_principal_name , '@', '_'), '.', '_'), '#', '_')) AS onedrive_title,
                    {3}.device_name_via_hardware_oath,
                    {3}.hardware_device_details,
                    {3}.has_external_auth_method,
                    {3}.external_auth_name

                    from {1}
                        left join {2} on {1}.object_id = {2}.id and {1}.tenant_id = {2}.tenant_id and {2}.partition_id = {5}
	                    left join {3} on {1}.object_id= {3}.object_id and {1}.tenant_id = {3}.tenant_id and {3}.partition_id = {6}
	                    left join {4} on {1}.object_id= {4}.user_id and {1}.tenant_id = {4}.tenant_id)
                ").FormatWith(viewName,DirectoryObject.GetTableName(typeof(User)),DirectoryObject.GetTableName(typeof(UserMfaRegistrationDetail)),DirectoryObject.GetTableName(typeof (UserAuthenticationDetail)),DynamicPersistentModelManager.DPM_TABLE_NAME_PREFIX+"usersigninsinfo",partitionId1,partitionId2);
                    // Runs the CREATE statement directly as native SQL. Nothing from the mapping
                    // is involved, so the column names here must match the mapped properties by
                    // hand.
                    session.CreateSQLQuery(queryString).ExecuteUpdate();
                }
                // Reached only when both the drop and the create went through without an
                // exception.
                return true;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so callers learn of the failure only
                // through the false return value.
                Log.Exception(ex);
                return false;
            }
        }
        /// <summary>
        /// Both the constructor's Table call and CreateView read this name, so the mapping and the
        /// created view point at the same object. It is derived from the entity type through
        /// DirectoryObject.GetTableName.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof (UserMFADetailedView));
    }
}
