/*
 * Maps the User entity onto a relational table with NHibernate's by-code ClassMapping, and creates
 * that table's indexes once. The static tableName is worked out when the class is first used. Both
 * the constructor, which NHibernate runs while building its mappings, and CreateIndexes read it,
 * so the mapped table and the indexed table are always the same. Most properties are plain
 * columns. Long text properties get length 4001, and the role and license flag properties are
 * stored as PostgreSQL varbit columns through BitArrayUserType. CreateIndexes relies on a
 * BatchExecutionTracker, so only index tasks still pending are attempted, and it reports whether
 * any are left.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Office365.Configurations;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// Each row is one directory user, keyed per tenant. Calling the mapping methods in the
    /// constructor is what registers the table, key and columns with NHibernate.
    /// </summary>
    public class UserMap : ClassMapping<User>
    {
        /// <summary>
        /// The name comes from DirectoryObject.GetTableName for the User type, not from a literal.
        /// The mapping and the index DDL below both read this one value, so changing how it is
        /// computed moves both together.
        /// </summary>
        public static string tableName = DirectoryObject.GetTableName(typeof(User));

        public UserMap()
        {
            // This must be set before NHibernate generates SQL or schema for User, which is why it
            // comes first in the constructor.
            Table(tableName);

            // The key is the pair of tenantId and objectId, not objectId alone. The same objectId
            // can therefore appear once per tenant, and lookups by key need both values.
            ComposedId(map => {
                map.Property(x => x.tenantId);
                map.Property(x => x.objectId);
            });

            // Properties with no mapping lambda take NHibernate's default type and length for
            // their CLR type. For strings that default length is 255, unless a convention outside
            // this class changes it.
            Property(x => x.accountEnabled);
            // Length(4001) sizes this column for long text, such as serialized collections,
            // instead of the default string length. The same setting is repeated for every
            // long-text property below.
            Property(x => x.assignedLicenses, mapping => mapping.Length(4001));
            Property(x => x.assignedPlans, mapping => mapping.Length(4001));
            Property(x => x.city);
            Property(x => x.companyName);
            Property(x => x.country);
            Property(x => x.deletionTimestamp);
            Property(x => x.department);
            Property(x => x.dirSyncEnabled);
            Property(x => x.displayName);
            Property(x => x.facsimileTelephoneNumber);
            Property(x => x.givenName);
            Property(x => x.immutableId);
            Property(x => x.jobTitle);
            Property(x => x.lastDirSyncTime);
            Property(x => x.mail);
            Property(x => x.mailNickname);
            Property(x => x.manager);
            Property(x => x.directReports);
            Property(x => x.memberOf);
            Property(x => x.members);
            Property(x => x.mobile);
            Property(x => x.objectType);
            Property(x => x.onPremisesSecurityIdentifier);
            Property(x => x.otherMails, mapping => mapping.Length(4001));
            Property(x => x.passwordPolicies);
            Property(x => x.passwordProfile, mapping => mapping.Length(4001));
            Property(x => x.forceChangePasswordNextSignIn);
            Property(x => x.forceChangePasswordNextSignInWithMfa);
            Property(x => x.physicalDeliveryOfficeName);
            Property(x => x.postalCode);
            Property(x => x.preferredLanguage);
            Property(x => x.provisionedPlans, mapping => mapping.Length(4001));
            Property(x => x.provisioningErrors, mapping => mapping.Length(4001));
            Property(x => x.proxyAddresses, mapping => mapping.Length(4001));
            Property(x => x.sipProxyAddress);
            Property(x => x.state);
            Property(x => x.streetAddress, mapping => mapping.Length(4001));
            Property(x => x.surname);
            Property(x => x.telephoneNumber);
            Property(x => x.usageLocation);
            Property(x => x.userPrincipalName);
            Property(x => x.userType);
            Property(x => x.aad_isDeleted);
            Property(x => x.aad_isSoftDeleted);
            // The type parameter "cl" hands BitArrayUserType the assembly-qualified name of
            // BitArrayDynamic<DirectoryRoleTemplatesInfo>. That tells the user type which closed
            // generic bit-array wrapper to use for this column's values.
            Property(x => x.roleFlags, mapping =>
            {
                mapping.Type<BitArrayUserType>(new { cl = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName });
                // The column is declared as PostgreSQL's variable-length bit string type, so the
                // stored bit count can vary from row to row.
                mapping.Column(col => col.SqlType("varbit"));
            });
            // licenseMask, disabledLicenseMask and suspendedLicenseMask all use
            // BitArrayDynamic<LicenseHoldingType>. Their bit positions therefore follow the same
            // LicenseHoldingType layout and can be compared or combined column to column.
            Property(x => x.licenseMask, mapping =>
            {
                mapping.Type<BitArrayUserType>(new { cl = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName });
                mapping.Column(col => col.SqlType("varbit"));
            });
            Property(x => x.disabledLicenseMask,mapping =>
            {
                mapping.Type<BitArrayUserType>(new { cl = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName });
                mapping.Column(col => col.SqlType("varbit"));
            });
            Property(x => x.suspendedLicenseMask,mapping =>
            {
                mapping.Type<BitArrayUserType>(new { cl = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName });
                mapping.Column(col => col.SqlType("varbit"));
            });
            Property(x => x.licenseCount);
            Property(x => x.noPasswordExpiry);
            Property(x => x.weakPassword);
            Property(x => x.aad_originalUserPrincipalName);

            // The management and non-management role flags use the same DirectoryRoleTemplatesInfo
            // wrapper as roleFlags, so all three share one bit layout.
            Property(x => x.managementRoleFlags, mapping =>
            {
                mapping.Type<BitArrayUserType>(new { cl = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName });
                mapping.Column(col => col.SqlType("varbit"));
            });
            Property(x => x.nonManagementRoleFlags, mapping =>
            {
                mapping.Type<BitArrayUserType>(new { cl = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName });
                mapping.Column(col => col.SqlType("varbit"));
            });
            // Apart from the key columns, this is the only property declared NOT NULL in this
            // mapping. Saving a User with no isLicensed value fails at the database instead of
            // storing a null.
            Property(x => x.isLicensed,nullable => nullable.NotNullable(true));
            Property(x => x.hasPhoto);
            // The photo columns also use length 4001, so they are sized for long text content, not
            // for the default 255.
            Property(x => x.photo48, mapping => mapping.Length(4001));
            Property(x => x.photo96, mapping => mapping.Length(4001));
            Property(x => x.thumbnailPhoto, mapping => mapping.Length(4001));
            Property(x => x.isExternalUser);
            Property(x => x.externalDomain);
            Property(x => x.isGuestUser);
            Property(x => x.ageGroup);
            Property(x => x.consentProvidedForMinor);
            Property(x => x.createdDateTime);
            Property(x => x.WhenCreated);
            Property(x => x.creationType);
            Property(x => x.employeeHireDate);
            Property(x => x.employeeId);
            Property(x => x.employeeOrgData);
            Property(x => x.employeeType);
            Property(x => x.externalUserState);
            Property(x => x.externalUserStateChangeDateTime);
            Property(x => x.identities, mapping => mapping.Length(4001));
            Property(x => x.isResourceAccount);
            Property(x => x.lastPasswordChangeDateTime);
            Property(x => x.LastPasswordChangeTimestamp);
            Property(x => x.legalAgeGroupClassification);
            Property(x => x.licenseAssignmentStates, mapping => mapping.Length(4001));
            Property(x => x.licenseDetails, mapping => mapping.Length(4001));
            Property(x => x.onPremisesDistinguishedName, mapping => mapping.Length(4001));
            Property(x => x.onPremisesDomainName);
            Property(x => x.onPremisesExtensionAttributes, mapping => mapping.Length(4001));
            Property(x => x.onPremisesProvisioningErrors, mapping => mapping.Length(4001));
            Property(x => x.DirSyncProvisioningErrors, mapping => mapping.Length(4001));
            Property(x => x.onPremisesSamAccountName);
            Property(x => x.onPremisesUserPrincipalName);
            Property(x => x.scopedRoleMemberOf, mapping => mapping.Length(4001));
            Property(x => x.showInAddressList);
            Property(x => x.signInSessionsValidFromDateTime);
            Property(x => x.transitiveMemberOf, mapping => mapping.Length(4001));
            Property(x => x.employeeLeaveDateTime);
            Property(x => x.securityIdentifier);
            Property(x => x.authorizationInfo, mapping => mapping.Length(4001));
            Property(x => x.ownerOf);
            Property(x => x.managerUpn);
            Property(x => x.managerId);
            Property(x => x.refreshTokensValidFromDateTime);
            Property(x => x.DomainName);
            Property(x => x.PasswordNeverChanged);
            Property(x => x.DaysSincePasswordLastChanged);
            Property(x => x.PasswordExpiryDate);
            Property(x => x.DaysToPasswordExpiry);
            Property(x => x.PasswordExpired);
            Property(x => x.RealPasswordNeverExpires);
            Property(x => x.PasswordNeverExpiresSource);
            Property(x => x.ErrorTypes);
            Property(x => x.Errors, mapping => mapping.Length(4001));
            Property(x => x.isGroupLicensing);
            Property(x => x.groupAssignmentDetails, mapping => mapping.Length(4001));
            Property(x => x.ProductSubscriptions, mapping => mapping.Length(4001));
            Property(x => x.NoOfSubscriptions);
            Property(x => x.ExpiredSubscriptions, mapping => mapping.Length(4001));
            Property(x => x.HasWarningSubscriptions);
            Property(x => x.SoonToExpireSubscription, mapping => mapping.Length(4001));
            Property(x => x.EarliestSubscriptionExpiry);
            Property(x => x.FreeSubscriptions, mapping => mapping.Length(4001));
            Property(x => x.HasFreeSubscriptions);
            Property(x => x.TrialSubscriptions, mapping => mapping.Length(4001));
            Property(x => x.EarliestTrialExpiry);
            Property(x => x.HasTrialSubscriptions);
            Property(x => x.HasExpiringSubscriptions);
            Property(x => x.SoonToExpireTrial);
            Property(x => x.isAdmin);
            Property(x => x.SuspendedSubscriptions, mapping => mapping.Length(4001));
            Property(x => x.SuspendedSubscriptionAction);
            Property(x => x.SoonToBeRemovedSubscriptionName);
            Property(x => x.HasSuspendedSubscriptions);
            Property(x => x.PurchasedSubscriptionDetails, mapping => mapping.Length(4001));
            Property(x => x.TrialSubscriptionsDetails, mapping => mapping.Length(4001));
            Property(x => x.FreeSubscriptionDetails, mapping => mapping.Length(4001));
            Property(x => x.ExpiredPurchasedSubscriptions, mapping => mapping.Length(4001));
            Property(x => x.ExpiredTrialSubscriptions, mapping => mapping.Length(4001));
            Property(x => x.EarlyExpiredSubscriptionAction);
            Property(x => x.EarlyExpiredSubscriptionActionInfo);
            Property(x => x.preferredDataLocation);
            Property(x => x.DirectLicense, mapping => mapping.Length(4001));
            Property(x => x.InheritedLicense, mapping => mapping.Length(4001));
            Property(x => x.InheritedLicenseClone, mapping => mapping.Length(4001));
            Property(x => x.division);
            Property(x => x.costCenter);
            Property(x => x.UserSource);
            Property(x => x.IndirectLicenseErrors, mapping => mapping.Length(4001));
            Property(x => x.DetailedProvisioningStatus, mapping => mapping.Length(4001));
            Property(x => x.certificateUserIds, mapping => mapping.Length(4001));
            Property(x => x.duplicateServices, mapping => mapping.Length(4001));
            Property(x => x.uniqueServices, mapping => mapping.Length(4001));
            Property(x => x.detailedUniqueServices, mapping => mapping.Length(4001));
            Property(x => x.detailedDuplicateServices, mapping => mapping.Length(4001));
            Property(x => x.hasConcurrentSubscription);
            Property(x => x.concurrentSubscription, mapping => mapping.Length(4001));
            Property(x => x.hasConcurrentServices);
            Property(x => x.concurrentServices);
            Property(x => x.userDomainPart);
            Property(x => x.EnabledServices, mapping => mapping.Length(4001));
            Property(x => x.DisabledServices, mapping => mapping.Length(4001));
            Property(x => x.SuspendedServices, mapping => mapping.Length(4001));
            Property(x => x.StrongPasswordRequired);
            Property(x => x.PrimarySmtpAddress);
            Property(x => x.sponsors);
            Property(x => x.registeredDeviceOf);
            Property(x => x.commonLicense);
            // extensionAttribute1 through extensionAttribute15 are mapped the same way, each as
            // its own long-text column rather than as a single combined value.
            Property(x => x.extensionAttribute1, mapping => mapping.Length(4001));
            Property(x => x.extensionAttribute2, mapping => mapping.Length(4001));
            Property(x => x.extensionAttribute3, mapping => mapping.Length(4001));
            Property(x => x.extensionAttribute4, mapping => mapping.Length(4001));
            Property(x => x.extensionAttribute5, mapping => mapping.Length(4001));
            Property(x => x.extensionAttribute6, mapping => mapping.Length(4001));
            Property(x => x.extensionAttribute7, mapping => mapping.Length(4001));
            Property(x => x.extensionAttribute8, mapping => mapping.Length(4001));
            Property(x => x.extensionAttribute9, mapping => mapping.Length(4001));
            Property(x => x.extensionAttribute10, mapping => mapping.Length(4001));
            Property(x => x.extensionAttribute11, mapping => mapping.Length(4001));
            Property(x => x.extensionAttribute12, mapping => mapping.Length(4001));
            Property(x => x.extensionAttribute13, mapping => mapping.Length(4001));
            Property(x => x.extensionAttribute14, mapping => mapping.Length(4001));
            Property(x => x.extensionAttribute15, mapping => mapping.Length(4001));
            Property(x => x.MFAStatus);
            Property(x => x.ReleaseTrack);
            Property(x => x.OverallProvisioningStatus);
            Property(x => x.AlternateMobilePhones, mapping => mapping.Length(4001));
            Property(x => x.AlternativeSecurityIds, mapping => mapping.Length(4001));
            Property(x => x.CloudExchangeRecipientDisplayType);
            Property(x => x.IsBlackberryUser);
            Property(x => x.LiveId);
            Property(x => x.MSExchRecipientTypeDetails);
            Property(x => x.MSRtcSipDeploymentLocator);
            Property(x => x.MSRtcSipPrimaryUserAddress);
            Property(x => x.ValidationStatus);
            // The strong authentication method and requirement lists are long-text columns, while
            // StrongAuthenticationProofupTime between them keeps the default mapping.
            Property(x => x.StrongAuthenticationMethods, mapping => mapping.Length(4001));
            Property(x => x.StrongAuthenticationProofupTime);
            Property(x => x.StrongAuthenticationRequirements, mapping => mapping.Length(4001));
        }

        /// <summary>
        /// Returns true once every index task tracked under "DBIndex_User" has completed, and false
        /// if any is still pending after this attempt. Calling it again later retries only what
        /// remains.
        /// </summary>
        public static bool CreateIndexes()
        {
            // The tracker name groups the four index tasks below, and HasAnyPendingTask and Done
            // work on that group.
            BatchExecutionTracker batchExecutionTracker = new BatchExecutionTracker("DBIndex_User");

            // When nothing is pending, all index tasks have already been finished, so no DDL is
            // sent and the method reports success at once.
            if (!batchExecutionTracker.HasAnyPendingTask())
                return true;

            // add new index assigments
            batchExecutionTracker.Execute(tableName + "_object_id", () =>
            {
                // The column name comes from the property name through CamelCaseToUnderscroreCase.
                // The same conversion is assumed throughout, for example "userPrincipalName"
                // against the "_user_principal_name" task key.
                return DBService.CreateIndex(tableName, new  List<string>() { "objectId".CamelCaseToUnderscroreCase() });
            });
            batchExecutionTracker.Execute(tableName + "_user_principal_name", () =>
            {
                // This index covers lookups by user principal name within the table.
                return DBService.CreateIndex(tableName, new List<string>() { "userPrincipalName".CamelCaseToUnderscroreCase() });
            });
            batchExecutionTracker.Execute(tableName + "_display_name", () =>
            {
                // This is an expression index on lower(display_name), with the fixed name
                // "indx_1_display_name_lower". PostgreSQL only uses it for queries that filter or
                // sort on the same lower(...) expression, so plain comparisons on display_name do
                // not benefit from it.
                return DBService.CreateIndex(tableName, new List<string>() { "lower(" + "displayName".CamelCaseToUnderscroreCase() + ")" },indexName:"indx_1_display_name_lower");
            });
            batchExecutionTracker.Execute(tableName + "_aad_is_deleted", () =>
            {
                // "aad_isDeleted" already contains an underscore before it goes through the case
                // conversion. The resulting column name must match the one NHibernate maps for
                // aad_isDeleted, or index creation targets a column that does not exist.
                return DBService.CreateIndex(tableName, new List<string>() { "aad_isDeleted".CamelCaseToUnderscroreCase() });
            });

            // Done is called only after all four Execute calls, so the tracker sees every attempt
            // in this run before it finishes the batch. The two false arguments are passed as they
            // stand.
            batchExecutionTracker.Done(false, false);

            // The status is read again after Done rather than taken from the individual
            // CreateIndex results. It is true only if the tracker now holds no pending task, so a
            // single failed index makes the whole method return false.
            bool status = !batchExecutionTracker.HasAnyPendingTask();

            // The logged value matches the return value, so the log shows whether another call is
            // still needed.
            Log.Info($"DBIndex Status: {status}");

            return status;
        }
    }
}
