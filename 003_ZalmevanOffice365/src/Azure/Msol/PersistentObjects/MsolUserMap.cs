/*
 * Maps the MsolUser entity to a database table through NHibernate's by-code ClassMapping, and
 * creates that table's indexes. The constructor sets the table name, a three-part composite key
 * and one column per mapped property, with a length of 4001 on the longer text fields.
 * CreateIndexes works on the same tableName field, so the indexes land on the table the mapping
 * describes. It runs the index creation as named tasks under a batch tracker and returns true once
 * the tracker reports no pending tasks.
 */
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Persistence = Zalmevan.ProductCore.Persistence;
using Tracking = Zalmevan.ProductCore.Essentials.Tracking;
using Utils = Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Azure.Msol.PersistentObjects
{
    using NHibernate.Mapping.ByCode.Conformist;

    public class MsolUserMap : ClassMapping<MsolUser>
    {
        /// <summary>
        /// Computed once, when the type is first used, from MsolDirectoryObject.GetTableName for
        /// the MsolUser type. The constructor's Table call and every index created in CreateIndexes
        /// read this one field, so the mapped table and the indexed table stay the same.
        /// </summary>
        public static string tableName = MsolDirectoryObject.GetTableName(typeof(MsolUser));

        public MsolUserMap()
        {
            // This must match tableName, because CreateIndexes builds its index targets from the
            // same field.
            Table(tableName);
            // Each row is identified by the combination of partitionId, TenantId and ObjectId. The
            // same ObjectId can therefore appear once per tenant and partition without a key
            // clash.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.TenantId);
                map.Property(x => x.ObjectId);
            });

            // Only properties given an explicit length get 4001 here. These are the ones that hold
            // longer text, such as extension data, address lists, license details and error lists.
            // Properties mapped without a length callback take NHibernate's default column length
            // and type for their property type.
            this.Property(x => x.ExtensionData, mapping => { mapping.Length(4001); });
            this.Property(x => x.AlternateEmailAddresses, mapping => { mapping.Length(4001); });
            this.Property(x => x.AlternateMobilePhones, mapping => { mapping.Length(4001); });
            this.Property(x => x.AlternativeSecurityIds, mapping => { mapping.Length(4001); });
            this.Property(x => x.BlockCredential);
            this.Property(x => x.City);
            this.Property(x => x.CloudExchangeRecipientDisplayType);
            this.Property(x => x.Country);
            this.Property(x => x.Department);
            this.Property(x => x.DirSyncProvisioningErrors, mapping => { mapping.Length(4001); });
            this.Property(x => x.DisplayName);
            this.Property(x => x.Errors, mapping => { mapping.Length(4001); });
            this.Property(x => x.Fax);
            this.Property(x => x.FirstName);
            this.Property(x => x.ImmutableId);
            this.Property(x => x.IndirectLicenseErrors, mapping => { mapping.Length(4001); });
            this.Property(x => x.IsBlackberryUser);
            this.Property(x => x.IsLicensed);
            this.Property(x => x.LastDirSyncTime);
            this.Property(x => x.LastName);
            this.Property(x => x.LastPasswordChangeTimestamp);
            this.Property(x => x.LicenseAssignmentDetails, mapping => { mapping.Length(4001); });
            this.Property(x => x.LicenseReconciliationNeeded);
            this.Property(x => x.Licenses, mapping => { mapping.Length(4001); });
            this.Property(x => x.LiveId);
            this.Property(x => x.MSExchRecipientTypeDetails);
            this.Property(x => x.MSRtcSipDeploymentLocator);
            this.Property(x => x.MSRtcSipPrimaryUserAddress);
            this.Property(x => x.MobilePhone);
            this.Property(x => x.ObjectId);
            this.Property(x => x.Office);
            this.Property(x => x.OverallProvisioningStatus);
            this.Property(x => x.PasswordNeverExpires);
            this.Property(x => x.PasswordResetNotRequiredDuringActivate);
            this.Property(x => x.PhoneNumber);
            this.Property(x => x.PortalSettings, mapping => { mapping.Length(4001); });
            this.Property(x => x.PostalCode);
            this.Property(x => x.PreferredDataLocation);
            this.Property(x => x.PreferredLanguage);
            this.Property(x => x.ProxyAddresses, mapping => { mapping.Length(4001); });
            this.Property(x => x.PrimarySmtpAddress);
            this.Property(x => x.ReleaseTrack);
            this.Property(x => x.ServiceInformation, mapping => { mapping.Length(4001); });
            this.Property(x => x.SignInName);
            this.Property(x => x.SoftDeletionTimestamp);
            this.Property(x => x.State);
            this.Property(x => x.StreetAddress, mapping => { mapping.Length(4001); });
            this.Property(x => x.StrongAuthenticationMethods, mapping => { mapping.Length(4001); });
            this.Property(x => x.StrongAuthenticationPhoneAppDetails, mapping => { mapping.Length(4001); });
            this.Property(x => x.StrongAuthenticationProofupTime);
            this.Property(x => x.StrongAuthenticationRequirements, mapping => { mapping.Length(4001); });
            this.Property(x => x.StrongAuthenticationUserDetails, mapping => { mapping.Length(4001); });
            this.Property(x => x.StrongPasswordRequired);
            this.Property(x => x.StsRefreshTokensValidFrom);
            this.Property(x => x.Title);
            this.Property(x => x.UsageLocation);
            this.Property(x => x.UserLandingPageIdentifierForO365Shell);
            this.Property(x => x.UserPrincipalName);
            this.Property(x => x.UserThemeIdentifierForO365Shell);
            this.Property(x => x.UserType);
            this.Property(x => x.ValidationStatus);
            this.Property(x => x.WhenCreated);
            // From this point the mapping adds the MFA, password, subscription, service and
            // security properties of the entity. The subscription and service list properties keep
            // the same 4001 length.
            this.Property(x => x.DefaultMFAMethod);
            this.Property(x => x.AllMFAMethods);
            this.Property(x => x.MFAActivated);
            this.Property(x => x.MFADeviceNames);
            this.Property(x => x.MFANoOfDevices);
            this.Property(x => x.MFADeviceAuthTypes);
            this.Property(x => x.MFAStatus);
            this.Property(x => x.AuthenticationPhoneNumbers);
            this.Property(x => x.AuthenticationEmails);
            this.Property(x => x.PasswordNeverChanged);
            this.Property(x => x.DaysSincePasswordLastChanged);
            this.Property(x => x.PasswordExpiryDate);
            this.Property(x => x.DaysToPasswordExpiry);
            this.Property(x => x.PasswordExpired);
            this.Property(x => x.RealPasswordNeverExpires);
            this.Property(x => x.PasswordNeverExpiresSource);
            this.Property(x => x.DomainName);
            this.Property(x => x.ProductSubscriptions, mapping => { mapping.Length(4001); });
            this.Property(x => x.NoOfSubscriptions);
            this.Property(x => x.ExpiredSubscriptions, mapping => { mapping.Length(4001); });
            this.Property(x => x.HasWarningSubscriptions);
            this.Property(x => x.SoonToExpireSubscription, mapping => { mapping.Length(4001); });
            this.Property(x => x.EarliestSubscriptionExpiry);
            this.Property(x => x.FreeSubscriptions, mapping => { mapping.Length(4001); });
            this.Property(x => x.HasFreeSubscriptions);
            this.Property(x => x.TrialSubscriptions, mapping => { mapping.Length(4001); });
            this.Property(x => x.EarliestTrialExpiry);
            this.Property(x => x.HasTrialSubscriptions);
            this.Property(x => x.HasExpiringSubscriptions);
            this.Property(x => x.SoonToExpireTrial);
            this.Property(x => x.isAdmin);
            this.Property(x => x.SuspendedSubscriptions, mapping => { mapping.Length(4001); });
            this.Property(x => x.SuspendedSubscriptionAction);
            this.Property(x => x.SoonToBeRemovedSubscriptionName);
            this.Property(x => x.HasSuspendedSubscriptions);
            this.Property(x => x.PurchasedSubscriptionDetails, mapping => { mapping.Length(4001); });
            this.Property(x => x.TrialSubscriptionsDetails, mapping => { mapping.Length(4001); });
            this.Property(x => x.FreeSubscriptionDetails, mapping => { mapping.Length(4001); });
            this.Property(x => x.EarlyExpiredSubscriptionAction);
            this.Property(x => x.EarlyExpiredSubscriptionActionInfo);
            this.Property(x => x.DetailedProvisioningStatus, mapping => { mapping.Length(4001); });
            this.Property(x => x.ErrorTypes);
            this.Property(x => x.UserSource);
            this.Property(x => x.ExpiredPurchasedSubscriptions, mapping => { mapping.Length(4001); });
            this.Property(x => x.ExpiredTrialSubscriptions, mapping => { mapping.Length(4001); });
            this.Property(x => x.groupAssignmentDetails);
            this.Property(x => x.isGroupLicensing);
            this.Property(x => x.ConcurrentServices);
            this.Property(x => x.HasConcurrentServices);
            this.Property(x => x.DuplicateServices, mapping => { mapping.Length(4001); });
            this.Property(x => x.UniqueServices, mapping => { mapping.Length(4001); });
            this.Property(x => x.DetailedUniqueServices, mapping => { mapping.Length(4001); });
            this.Property(x => x.DetailedDuplicateServices, mapping => { mapping.Length(4001); });
            this.Property(x => x.AuthenticationMethodsRecommendations);
            this.Property(x => x.SecurityLevel);
            this.Property(x => x.HasConcurrentSubscription);
            this.Property(x => x.ConcurrentSubscription, mapping => { mapping.Length(4001); });
        }

        /// <summary>
        /// Returns true straight away when the tracker named "DBIndex_MsolUser" has no pending
        /// task. Otherwise it runs both index tasks, calls Done, and reports whether any task is
        /// still pending afterwards. A false result means the tracker still holds pending work, so
        /// a later call goes past the early return and tries again.
        /// </summary>
        public static bool CreateIndexes()
        {
            // The tracker name ties the pending state to MsolUser indexes. The second constructor
            // argument is passed as false.
            Tracking.BatchExecutionTracker tracker = new ("DBIndex_MsolUser", false);
            if (!tracker.HasAnyPendingTask())
                return true;

            // The task name is tableName plus "_tenant_object_id". The index covers the TenantId
            // and ObjectId columns, in that order. Column names come from nameof on the entity
            // properties, passed through StringUtil.CamelCaseToUnderscroreCase, so renaming a
            // property also changes the column name that is indexed.
            tracker.Execute(tableName + "_tenant_object_id", () => ProductCore.Persistence.DBService.CreateIndex(tableName, new List<string>() { Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(MsolUser.TenantId)), Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(MsolUser.ObjectId)) }));
            // A second task of the same kind builds a single-column index on WhenCreated, named
            // with the "_when_created" suffix.
            tracker.Execute(tableName + "_when_created", () => ProductCore.Persistence.DBService.CreateIndex(tableName, new List<string>() { Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(MsolUser.WhenCreated)) }));

            // Done is called with both flags false, and only after both Execute calls have been
            // made.
            tracker.Done(false, false);
            // Pending state is read again after Done, so the result reflects the tasks just run
            // rather than the check made at entry.
            bool status = !tracker.HasAnyPendingTask();
            Log.Info($"DBIndex Status: {status}");
            return status;
        }
    }
}
