/*
 * Holds one directory user record and turns its raw values, many of them JSON text, into
 * calculated report columns. Transform walks the raw fields in a fixed order: MFA methods,
 * phone-app devices, MFA requirement state, authentication contacts, password expiry from a cached
 * password policy, licenses matched against cached subscriptions, error lists reformatted as text,
 * user source, admin role and primary SMTP address. It reads TenantId and ObjectId for cache
 * lookups, so these, UserPrincipalName and Licenses must be set before it runs. Static helpers
 * load a stored user by tenant and name or id, or run a Get-MsolUser command for one ObjectId and
 * store the result.
 */
using System;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Configurations.Entities;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalmevan.Office365.Azure.Msol.PersistentObjects
{
    /// <summary>
    /// Properties above the calculated block keep the values as received, several of them as JSON
    /// strings, and the calculated ones are written by Transform. Some calculated values
    /// (ErrorTypes, isGroupLicensing, AuthenticationMethodsRecommendations,
    /// HasWarningSubscriptions, HasSuspendedSubscriptions, HasExpiringSubscriptions,
    /// ExpiredSubscriptions and the earliest-date fields) are combined with whatever the object
    /// already holds instead of being reset first. Every member is virtual, which NHibernate, used
    /// by GetUser, needs to build proxies.
    /// </summary>
    public class MsolUser : MsolDirectoryObject, IPartitionRecord, ITransformRecord, IChangeTrack
    {
        /// <summary>
        /// Same value as default(DateTime) and DateTime.MinValue, so a SoftDeletionTimestamp that
        /// was never assigned compares equal to it.
        /// </summary>
        public static readonly DateTime EmptySoftDeletionTimeStampValue = new DateTime(1, 1, 1, 0, 0, 0);

        ///--Properties Starts--///
        public virtual string ExtensionData { get; set; }
        public virtual string AlternateEmailAddresses { get; set; }
        public virtual string AlternateMobilePhones { get; set; }
        /// <summary>
        /// JSON array read only for users whose UserPrincipalName contains "#EXT#"; the Key of the
        /// first element feeds the user-source choice, and the literal "[]" is skipped without
        /// parsing.
        /// </summary>
        public virtual string AlternativeSecurityIds { get; set; }
        public virtual int BlockCredential { get; set; }
        public virtual string City { get; set; }
        public virtual int CloudExchangeRecipientDisplayType { get; set; }
        public virtual string Country { get; set; }
        public virtual string Department { get; set; }
        /// <summary>
        /// Arrives as a JSON array; Transform replaces it with readable text, or "-" for an empty
        /// array, so it holds JSON only before Transform runs.
        /// </summary>
        public virtual string DirSyncProvisioningErrors { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual string Errors { get; set; }
        public virtual string Fax { get; set; }
        public virtual string FirstName { get; set; }
        public virtual string ImmutableId { get; set; }
        public virtual string IndirectLicenseErrors { get; set; }
        public virtual int IsBlackberryUser { get; set; }
        public virtual int IsLicensed { get; set; }
        /// <summary>
        /// Compared with DateRangeUtil.defaultDBDateTimeVal during the guest check; any other value
        /// counts as a directory sync having happened.
        /// </summary>
        public virtual DateTime LastDirSyncTime { get; set; }
        public virtual string LastName { get; set; }
        /// <summary>
        /// Base for PasswordNeverChanged, DaysSincePasswordLastChanged and PasswordExpiryDate.
        /// </summary>
        public virtual DateTime LastPasswordChangeTimestamp { get; set; }
        public virtual string LicenseAssignmentDetails { get; set; }
        public virtual int LicenseReconciliationNeeded { get; set; }
        /// <summary>
        /// JSON array of license entries, each with AccountSku.SkuPartNumber,
        /// GroupsAssigningLicense and ServiceStatus; Transform parses it outside any try block, so
        /// a null or non-array value throws out of Transform.
        /// </summary>
        public virtual string Licenses { get; set; }
        public virtual string LiveId { get; set; }
        public virtual long MSExchRecipientTypeDetails { get; set; }
        public virtual string MSRtcSipDeploymentLocator { get; set; }
        public virtual string MSRtcSipPrimaryUserAddress { get; set; }
        public virtual string MobilePhone { get; set; }
        public virtual string Office { get; set; }
        public virtual int OverallProvisioningStatus { get; set; }
        /// <summary>
        /// Value 1 means the password never expires; Transform also writes 1 here when the password
        /// policy period is at least int.MaxValue days.
        /// </summary>
        public virtual int PasswordNeverExpires { get; set; }
        public virtual int PasswordResetNotRequiredDuringActivate { get; set; }
        public virtual string PhoneNumber { get; set; }
        public virtual string PortalSettings { get; set; }
        public virtual string PostalCode { get; set; }
        public virtual string PreferredDataLocation { get; set; }
        public virtual string PreferredLanguage { get; set; }
        /// <summary>
        /// JSON list of "prefix:address" strings; the first entry with prefix exactly "SMTP" sets
        /// PrimarySmtpAddress.
        /// </summary>
        public virtual string ProxyAddresses { get; set; }
        public virtual string PrimarySmtpAddress { get; set; }
        public virtual int ReleaseTrack { get; set; }
        public virtual string ServiceInformation { get; set; }
        /// <summary>
        /// Read only when UserPrincipalName contains "#EXT#"; a "#EXT#" here as well marks the user
        /// as Guest.
        /// </summary>
        public virtual string SignInName { get; set; }
        public virtual DateTime SoftDeletionTimestamp { get; set; }
        public virtual string State { get; set; }
        public virtual string StreetAddress { get; set; }
        /// <summary>
        /// JSON array of objects with IsDefault and MethodType, combined by Transform into
        /// AllMFAMethods and DefaultMFAMethod.
        /// </summary>
        public virtual string StrongAuthenticationMethods { get; set; }
        /// <summary>
        /// JSON array of device objects with DeviceName and AuthenticationType, feeding
        /// MFADeviceNames, MFANoOfDevices and MFADeviceAuthTypes.
        /// </summary>
        public virtual string StrongAuthenticationPhoneAppDetails { get; set; }
        public virtual long StrongAuthenticationProofupTime { get; set; }
        /// <summary>
        /// JSON array whose first element's State decides MFAStatus; later elements are not read.
        /// </summary>
        public virtual string StrongAuthenticationRequirements { get; set; }
        /// <summary>
        /// JSON object with Email, PhoneNumber and AlternativePhoneNumber, copied into
        /// AuthenticationEmails and AuthenticationPhoneNumbers.
        /// </summary>
        public virtual string StrongAuthenticationUserDetails { get; set; }
        public virtual int StrongPasswordRequired { get; set; }
        public virtual DateTime StsRefreshTokensValidFrom { get; set; }
        public virtual string Title { get; set; }
        public virtual string UsageLocation { get; set; }
        public virtual string UserLandingPageIdentifierForO365Shell { get; set; }
        /// <summary>
        /// Must not be null when Transform runs: DomainName is cut from it and it is searched for
        /// "#EXT#".
        /// </summary>
        public virtual string UserPrincipalName { get; set; }
        public virtual string UserThemeIdentifierForO365Shell { get; set; }
        public virtual int UserType { get; set; }
        public virtual int ValidationStatus { get; set; }
        /// <summary>
        /// Compared with LastPasswordChangeTimestamp; a creation time at or after the last change
        /// sets PasswordNeverChanged.
        /// </summary>
        public virtual DateTime WhenCreated { get; set; }

        //Calculated Properties
        public virtual int DefaultMFAMethod { get; set; }
        /// <summary>
        /// Bitwise OR of every MsolMFAMethodTypes value found in StrongAuthenticationMethods; 0
        /// means none were found.
        /// </summary>
        public virtual int AllMFAMethods { get; set; }
        public virtual bool MFAActivated { get; set; }
        public virtual string MFADeviceNames { get; set; }
        public virtual int MFANoOfDevices { get; set; }
        /// <summary>
        /// Bitwise OR of the StrongAuthenticationPhoneAppAuthType values of all registered devices.
        /// </summary>
        public virtual int MFADeviceAuthTypes { get; set; }
        /// <summary>
        /// Holds an MsolMFAStatusValues value; UNKNOWN for an empty requirements array,
        /// UNKNOWN_FUTURE_VALUE for a State name the enum lacks, unchanged when the requirements
        /// are null.
        /// </summary>
        public virtual int MFAStatus { get; set; }
        public virtual string AuthenticationPhoneNumbers { get; set; }
        public virtual string AuthenticationEmails { get; set; }
        public virtual bool PasswordNeverChanged { get; set; }
        public virtual int? DaysSincePasswordLastChanged { get; set; }
        public virtual DateTime? PasswordExpiryDate { get; set; }
        public virtual int? DaysToPasswordExpiry { get; set; }
        /// <summary>
        /// -1 when no expiry is computed, 0 when not yet expired (expiry day included), 1 when past
        /// expiry.
        /// </summary>
        public virtual int PasswordExpired { get; set; }
        public virtual bool RealPasswordNeverExpires { get; set; }
        /// <summary>
        /// Flags from MsolPasswordNeverExpiresSource: UserProfile when the user flag is set,
        /// PasswordPolicy when the policy period is unbounded; both can be set together.
        /// </summary>
        public virtual int PasswordNeverExpiresSource { get; set; }
        /// <summary>
        /// Text after the first '@' of UserPrincipalName, used as the password policy cache key in
        /// lower case.
        /// </summary>
        public virtual string DomainName { get; set; }
        public virtual string ProductSubscriptions { get; set; }
        public virtual int NoOfSubscriptions { get; set; }
        public virtual string ExpiredSubscriptions { get; set; }
        public virtual bool HasWarningSubscriptions { get; set; }
        public virtual string SoonToExpireSubscription { get; set; }
        public virtual DateTime? EarliestSubscriptionExpiry { get; set; } //useful for sorting purpose
        public virtual string FreeSubscriptions { get; set; }
        public virtual bool HasFreeSubscriptions { get; set; }
        public virtual string TrialSubscriptions { get; set; }
        public virtual DateTime? EarliestTrialExpiry { get; set; } //useful for sorting purpose
        public virtual bool HasTrialSubscriptions { get; set; }
        public virtual bool HasExpiringSubscriptions { get; set; }
        public virtual string SoonToExpireTrial { get; set; }
        /// <summary>
        /// Set from the role cache lookup on TenantId and ObjectId.
        /// </summary>
        public virtual bool isAdmin { get; set; }
        public virtual string SuspendedSubscriptions { get; set; }
        public virtual DateTime? SuspendedSubscriptionAction { get; set; } //useful for sorting purpose
        public virtual string SoonToBeRemovedSubscriptionName { get; set; }
        public virtual bool HasSuspendedSubscriptions { get; set; }
        public virtual string PurchasedSubscriptionDetails { get; set; }
        public virtual string TrialSubscriptionsDetails { get; set; }
        public virtual string ExpiredPurchasedSubscriptions { get; set; } 
        public virtual string ExpiredTrialSubscriptions { get; set; }
        public virtual string FreeSubscriptionDetails { get; set; }
        public virtual DateTime? EarlyExpiredSubscriptionAction { get; set; } //useful for sorting purpose
        public virtual string EarlyExpiredSubscriptionActionInfo { get; set; }
        /// <summary>
        /// JSON object keyed by subscription friendly name, then by provisioning status, listing
        /// service display names.
        /// </summary>
        public virtual string DetailedProvisioningStatus { get; set; }
        /// <summary>
        /// Sum of Data.UserError values, one per error list that is non-empty; Transform adds with
        /// +=, so the result depends on the value before the call.
        /// </summary>
        public virtual int ErrorTypes { get; set; }
        /// <summary>
        /// One Data.UserRecord.Source value: Cloud unless UserPrincipalName contains "#EXT#".
        /// </summary>
        public virtual int UserSource { get; set; }
        /// <summary>
        /// JSON list of group ids from the last license entry processed, since each entry
        /// overwrites it.
        /// </summary>
        public virtual string groupAssignmentDetails { get; set; }
        /// <summary>
        /// ORed with LicenseAssignedGroupType flags across all license entries and never cleared by
        /// Transform.
        /// </summary>
        public virtual int isGroupLicensing { get; set; }
        public virtual string ConcurrentServices { get; set; }
        /// <summary>
        /// True when more than one Exchange service entry (archive and foundation plans left out)
        /// is enabled across two or more licenses.
        /// </summary>
        public virtual bool HasConcurrentServices { get; set; }
        public virtual string DuplicateServices { get; set; }
        public virtual string UniqueServices { get; set; }
        public virtual string DetailedUniqueServices { get; set; }
        public virtual string DetailedDuplicateServices { get; set; }
        /// <summary>
        /// Flags from StrongAuthenticationMethodsRecommendations, added with |= and never cleared
        /// by Transform.
        /// </summary>
        public virtual int AuthenticationMethodsRecommendations { get; set; }
        /// <summary>
        /// 1 when PhoneAppOTP is registered, 2 for other methods only, 3 when no method is
        /// registered; left unchanged if StrongAuthenticationMethods is null.
        /// </summary>
        public virtual int SecurityLevel { get; set; }
        /// <summary>
        /// Derived from ConcurrentSubscription on every read; the empty setter lets a mapper write
        /// the column without effect.
        /// </summary>
        public virtual bool HasConcurrentSubscription { get { return ConcurrentSubscription != null; } set { } }
        /// <summary>
        /// JSON list of subscription names, set only when the multi-license duplicate check finds
        /// at least one.
        /// </summary>
        public virtual string ConcurrentSubscription { get; set; }
        ///--Properties Ends--///

        public MsolUser() { }

        /// <summary>
        /// Copies values one property at a time from source, which must not be null; a property
        /// left out of this list keeps its default in the copy, so a new property must be added
        /// here to carry over.
        /// </summary>
        public MsolUser(MsolUser source)
        {
            //--Properties Starts--///
            ExtensionData = source.ExtensionData;
            AlternateEmailAddresses = source.AlternateEmailAddresses;
            AlternateMobilePhones = source.AlternateMobilePhones;
            AlternativeSecurityIds = source.AlternativeSecurityIds;
            BlockCredential = source.BlockCredential;
            City = source.City;
            CloudExchangeRecipientDisplayType = source.CloudExchangeRecipientDisplayType;
            Country = source.Country;
            Department = source.Department;
            DirSyncProvisioningErrors = source.DirSyncProvisioningErrors;
            DisplayName = source.DisplayName;
            Errors = source.Errors;
            Fax = source.Fax;
            FirstName = source.FirstName;
            ImmutableId = source.ImmutableId;
            IndirectLicenseErrors = source.IndirectLicenseErrors;
            IsBlackberryUser = source.IsBlackberryUser;
            IsLicensed = source.IsLicensed;
            LastDirSyncTime = source.LastDirSyncTime;
            LastName = source.LastName;
            LastPasswordChangeTimestamp = source.LastPasswordChangeTimestamp;
            LicenseAssignmentDetails = source.LicenseAssignmentDetails;
            LicenseReconciliationNeeded = source.LicenseReconciliationNeeded;
            Licenses = source.Licenses;
            LiveId = source.LiveId;
            MSExchRecipientTypeDetails = source.MSExchRecipientTypeDetails;
            MSRtcSipDeploymentLocator = source.MSRtcSipDeploymentLocator;
            MSRtcSipPrimaryUserAddress = source.MSRtcSipPrimaryUserAddress;
            MobilePhone = source.MobilePhone;
            ObjectId = source.ObjectId;
            Office = source.Office;
            OverallProvisioningStatus = source.OverallProvisioningStatus;
            PasswordNeverExpires = source.PasswordNeverExpires;
            PasswordResetNotRequiredDuringActivate = source.PasswordResetNotRequiredDuringActivate;
            PhoneNumber = source.PhoneNumber;
            PortalSettings = source.PortalSettings;
            PostalCode = source.PostalCode;
            PreferredDataLocation = source.PreferredDataLocation;
            PreferredLanguage = source.PreferredLanguage;
            ProxyAddresses = source.ProxyAddresses;
            ReleaseTrack = source.ReleaseTrack;
            ServiceInformation = source.ServiceInformation;
            SignInName = source.SignInName;
            SoftDeletionTimestamp = source.SoftDeletionTimestamp;
            State = source.State;
            StreetAddress = source.StreetAddress;
            StrongAuthenticationMethods = source.StrongAuthenticationMethods;
            StrongAuthenticationPhoneAppDetails = source.StrongAuthenticationPhoneAppDetails;
            StrongAuthenticationProofupTime = source.StrongAuthenticationProofupTime;
            StrongAuthenticationRequirements = source.StrongAuthenticationRequirements;
            StrongAuthenticationUserDetails = source.StrongAuthenticationUserDetails;
            StrongPasswordRequired = source.StrongPasswordRequired;
            StsRefreshTokensValidFrom = source.StsRefreshTokensValidFrom;
            Title = source.Title;
            UsageLocation = source.UsageLocation;
            UserLandingPageIdentifierForO365Shell = source.UserLandingPageIdentifierForO365Shell;
            UserPrincipalName = source.UserPrincipalName;
            UserThemeIdentifierForO365Shell = source.UserThemeIdentifierForO365Shell;
            UserType = source.UserType;
            ValidationStatus = source.ValidationStatus;
            WhenCreated = source.WhenCreated;
            //--Properties Ends--///

            DefaultMFAMethod = source.DefaultMFAMethod;
            AllMFAMethods = source.AllMFAMethods;
            MFAActivated = source.MFAActivated;
            MFADeviceNames = source.MFADeviceNames;
            MFADeviceAuthTypes = source.MFADeviceAuthTypes;
            MFAStatus = source.MFAStatus;
            AuthenticationPhoneNumbers = source.AuthenticationPhoneNumbers;
            AuthenticationEmails = source.AuthenticationEmails;
            PasswordNeverChanged = source.PasswordNeverChanged;
            DaysSincePasswordLastChanged = source.DaysSincePasswordLastChanged;
            PasswordExpiryDate = source.PasswordExpiryDate;
            DaysToPasswordExpiry = source.DaysToPasswordExpiry;
            PasswordExpired = source.PasswordExpired;
            RealPasswordNeverExpires = source.RealPasswordNeverExpires;
            PasswordNeverExpiresSource = source.PasswordNeverExpiresSource;
            DomainName = source.DomainName;
            ProductSubscriptions = source.ProductSubscriptions;
            NoOfSubscriptions = source.NoOfSubscriptions;
            ExpiredSubscriptions = source.ExpiredSubscriptions;
            HasWarningSubscriptions = source.HasWarningSubscriptions;
            SoonToExpireSubscription = source.SoonToExpireSubscription;
            EarliestSubscriptionExpiry = source.EarliestSubscriptionExpiry;
            FreeSubscriptions = source.FreeSubscriptions;
            HasFreeSubscriptions = source.HasFreeSubscriptions;
            TrialSubscriptions = source.TrialSubscriptions;
            EarliestTrialExpiry = source.EarliestTrialExpiry;
            HasTrialSubscriptions = source.HasTrialSubscriptions;
            HasExpiringSubscriptions = source.HasExpiringSubscriptions;
            SoonToExpireTrial = source.SoonToExpireTrial;
            isAdmin = source.isAdmin;
            SuspendedSubscriptions = source.SuspendedSubscriptions;
            SuspendedSubscriptionAction = source.SuspendedSubscriptionAction;
            SoonToBeRemovedSubscriptionName = source.SoonToBeRemovedSubscriptionName;
            HasSuspendedSubscriptions = source.HasSuspendedSubscriptions;
            PurchasedSubscriptionDetails = source.PurchasedSubscriptionDetails;
            TrialSubscriptionsDetails = source.TrialSubscriptionsDetails;
            FreeSubscriptionDetails = source.FreeSubscriptionDetails;
            EarlyExpiredSubscriptionAction = source.EarlyExpiredSubscriptionAction;
            EarlyExpiredSubscriptionActionInfo = source.EarlyExpiredSubscriptionActionInfo;
            DetailedProvisioningStatus = source.DetailedProvisioningStatus;
            ErrorTypes = source.ErrorTypes;
            UserSource = source.UserSource;
        }

        /// <summary>
        /// Takes the table name from MsolUserMap so the name is stated in one place.
        /// </summary>
        public virtual string GetTableName()
        {
            return MsolUserMap.tableName;
        }

        /// <summary>
        /// Fills the calculated properties from the raw ones in a fixed order; most sections sit
        /// inside ExceptionUtil.Try or a try block of their own, so one malformed JSON field does
        /// not stop the others, except the Licenses parse and the three error-list parses, which
        /// sit outside. Cache lookups use TenantId, so it must be set first.
        /// </summary>
        public virtual void Transform()
        {
            DomainName = UserPrincipalName.Substring(UserPrincipalName.IndexOf('@') + 1);

            //MFA Transform
            DefaultMFAMethod = 0;
            // Reset before parsing so that a null or unreadable method list ends with no methods
            // and MFAActivated false.
            AllMFAMethods = 0;
            MFAActivated = false; //true if "All MFAMethod > 0" otherwise false

            // A null list skips the whole method block, leaving SecurityLevel and
            // AuthenticationMethodsRecommendations as they were.
            if (StrongAuthenticationMethods != null)
            {
                ExceptionUtil.Try(() =>
                {
                    Newtonsoft.Json.Linq.JArray mfaMethods = Newtonsoft.Json.Linq.JArray.Parse(
                        StrongAuthenticationMethods);

                    foreach (Newtonsoft.Json.Linq.JToken mfaMethod in mfaMethods.Children())
                    {
                        // The cast needs IsDefault to be present and convertible to bool;
                        // otherwise it throws and the rest of the block is skipped.
                        bool defaultMethod = (bool)mfaMethod.SelectToken("IsDefault");
                        string methodType = (string)mfaMethod.SelectToken("MethodType");
                        if (methodType != null)
                        {
                            int mfaMethodType = 0;
                            // Enum.TryParse matches member names and also accepts numeric strings;
                            // a name the enum lacks is logged and counted as UnknownFutureValue.
                            if (Enum.TryParse(methodType, out Data.MsolMFAMethodTypes currentMFAMethodType))
                            {
                                mfaMethodType = (int)currentMFAMethodType;
                            }
                            else
                            {
                                Log.Info("UnknownMFAEnum MsolMFAMethodTypes:" + methodType);
                                mfaMethodType = (int)Data.MsolMFAMethodTypes.UnknownFutureValue;
                            }
                            // OR merges methods into one bitmask, so a method type listed twice
                            // sets its bit once.
                            AllMFAMethods |= mfaMethodType;

                            // If several entries are marked default, the last one read wins.
                            if (defaultMethod)
                                DefaultMFAMethod = mfaMethodType;
                        }
                    }
                    MFAActivated = AllMFAMethods > 0;
                    // The cast lets HasFlag test combinations of bits in the merged mask.
                    Data.MsolMFAMethodTypes currentMFAMethodTypes = (Data.MsolMFAMethodTypes)AllMFAMethods;
                    // Zero means no entry had a MethodType, including an empty array.
                    if (AllMFAMethods == 0)
                    {
                        AuthenticationMethodsRecommendations = AuthenticationMethodsRecommendations | (int)Data.StrongAuthenticationMethodsRecommendations.NoAuthenticationActivated; // not registered
                        SecurityLevel = 3;
                    }
                    else
                    {
                        // HasFlag on an OR of two flags is true only when both bits are set, so
                        // together the two tests hold exactly when PhoneAppOTP is set;
                        // PhoneAppNotification alone leads to level 2.
                        if (currentMFAMethodTypes.HasFlag(Data.MsolMFAMethodTypes.PhoneAppOTP | Data.MsolMFAMethodTypes.PhoneAppNotification) || currentMFAMethodTypes.HasFlag(Data.MsolMFAMethodTypes.PhoneAppOTP))  // OLD MFAMethod as of just before Nov 2022 Update -: PhoneAppOTP = 16
                        {
                            SecurityLevel = 1; //Strong
                            AuthenticationMethodsRecommendations = AuthenticationMethodsRecommendations | (int)Data.StrongAuthenticationMethodsRecommendations.AllAuthenticationActivated; // no need to contact
                        }
                        else
                        {
                            SecurityLevel = 2; //Weak                 
                        }
                    }

                    // Within level 2 PhoneAppOTP is never set, so the negated tests below always
                    // pass and the result depends on the first test of each condition.
                    if (SecurityLevel == 2)
                    {
                        // Needs both OneWaySMS and TwoWayVoiceMobile, because HasFlag on their OR
                        // requires both bits.
                        if (currentMFAMethodTypes.HasFlag(Data.MsolMFAMethodTypes.OneWaySMS | Data.MsolMFAMethodTypes.TwoWayVoiceMobile) &&
                            !currentMFAMethodTypes.HasFlag(Data.MsolMFAMethodTypes.PhoneAppOTP | Data.MsolMFAMethodTypes.PhoneAppNotification) && !currentMFAMethodTypes.HasFlag(Data.MsolMFAMethodTypes.PhoneAppOTP)) // OLD MFAMethod as of just before Nov 2022 Update -: PhoneAppOTP = 16
                            AuthenticationMethodsRecommendations = AuthenticationMethodsRecommendations | (int)Data.StrongAuthenticationMethodsRecommendations.ActivateMobileAppAuthentication;// Add MFA App

                        // TwoWayVoiceOffice alone is enough here; both conditions add the same
                        // recommendation, and OR keeps it a single bit.
                        if (currentMFAMethodTypes.HasFlag(Data.MsolMFAMethodTypes.TwoWayVoiceOffice) &&
                            !currentMFAMethodTypes.HasFlag(Data.MsolMFAMethodTypes.PhoneAppOTP | Data.MsolMFAMethodTypes.PhoneAppNotification) && !currentMFAMethodTypes.HasFlag(Data.MsolMFAMethodTypes.PhoneAppOTP)) // OLD MFAMethod as of just before Nov 2022 Update -: PhoneAppOTP = 16
                            AuthenticationMethodsRecommendations = AuthenticationMethodsRecommendations | (int)Data.StrongAuthenticationMethodsRecommendations.ActivateMobileAppAuthentication;// Add MFA App
                    }

                    // Flags a user who has PhoneAppNotification registered but a different method
                    // as default; DefaultMFAMethod holds one method value, so plain equality is
                    // used.
                    if (DefaultMFAMethod > 0 && currentMFAMethodTypes.HasFlag(Data.MsolMFAMethodTypes.PhoneAppNotification) && DefaultMFAMethod != (int)Data.MsolMFAMethodTypes.PhoneAppNotification)
                        AuthenticationMethodsRecommendations = AuthenticationMethodsRecommendations | (int)Data.StrongAuthenticationMethodsRecommendations.DefaultMethod;//change default method to app
                });
            }
            else
            {
                Log.Enabled($"ObjectID: {ObjectId} - " + DisplayName + $" - {nameof(StrongAuthenticationMethods)} is null");
            }

            //MFADevice Info
            MFANoOfDevices = 0;
            // Reset before parsing so that a null device list ends with zero devices.
            MFADeviceAuthTypes = 0;
            // Declared outside the lambda so the names gathered inside can be written to
            // MFADeviceNames after the block.
            Newtonsoft.Json.Linq.JArray  mfaDeviceNames = new Newtonsoft.Json.Linq.JArray();
            if (StrongAuthenticationPhoneAppDetails != null)
            {
                ExceptionUtil.Try(() =>
                {
                    Newtonsoft.Json.Linq.JArray mfaDevices = Newtonsoft.Json.Linq.JArray.Parse(StrongAuthenticationPhoneAppDetails);
                    int tempMFAAuthType = 0;
                    foreach (Newtonsoft.Json.Linq.JToken mfaDevice in mfaDevices.Children())
                    {
                        // SelectToken returns null for a missing DeviceName, and ToString on it
                        // throws, ending the loop at that device.
                        mfaDeviceNames.Add(mfaDevice.SelectToken("DeviceName").ToString());
                        if (Enum.TryParse(mfaDevice.SelectToken("AuthenticationType").ToString(), out Data.StrongAuthenticationPhoneAppAuthType currentMFADevice))
                        {
                            // tempMFAAuthType keeps growing across devices, so ORing it in each
                            // pass leaves MFADeviceAuthTypes as the OR of all device types.
                            tempMFAAuthType |= (int)currentMFADevice;
                        }
                        else
                        {
                            ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent("UnknownMFAEnum", $"StrongAuthenticationPhoneAppAuthType:" + mfaDevice.SelectToken("AuthenticationType").ToString());
                            tempMFAAuthType |= (int)Data.StrongAuthenticationPhoneAppAuthType.UnknownFutureValue;
                        }
                        MFADeviceAuthTypes |= tempMFAAuthType;
                        // Counts every device entry, including those with an unknown
                        // authentication type.
                        MFANoOfDevices++;
                    }
                });
            }
            else
            {
                Log.Enabled($"ObjectID: {ObjectId} - " + DisplayName + $" - {nameof(StrongAuthenticationPhoneAppDetails)} is null");
            }
            // JArray.ToString writes indented JSON text; no devices gives null instead of "[]".
            MFADeviceNames = mfaDeviceNames.Count > 0 ? mfaDeviceNames.ToString() : null;

            // A null value leaves MFAStatus as it was on the object.
            if (StrongAuthenticationRequirements != null)
            {
                ExceptionUtil.Try(() => 
                {
                    // Set first so that an empty array, or a failure inside the block, leaves
                    // UNKNOWN.
                    MFAStatus = (int)Data.MsolMFAStatusValues.UNKNOWN;
                    Newtonsoft.Json.Linq.JArray mfaStatus = Newtonsoft.Json.Linq.JArray.Parse(StrongAuthenticationRequirements);
                    if (mfaStatus.Count > 0)
                    {
                        // Only the first element's State is read; a State that does not parse
                        // becomes UNKNOWN_FUTURE_VALUE, and the raw text is logged and tracked.
                        if (Enum.TryParse(mfaStatus[0].SelectToken("State").ToString(), out Data.MsolMFAStatusValues currentMFAStatus))
                        {
                            MFAStatus = (int)currentMFAStatus;
                        }
                        else
                        {
                            MFAStatus = (int)Data.MsolMFAStatusValues.UNKNOWN_FUTURE_VALUE;
                            string key = mfaStatus[0].SelectToken("State").ToString();
                            Log.Enabled($"ObjectID: {ObjectId} - {DisplayName} - {nameof(Data.MsolMFAStatusValues)} has unknown value - " + key);
                            ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent("UnknownMFAEnum", $"MsolMFAStatusValues:" + key);
                        }
                    }
                });
            }
            else
            {
                Log.Enabled($"ObjectID: {ObjectId} - " + DisplayName + $" - {nameof(StrongAuthenticationRequirements)} is null");
            }

            ExceptionUtil.Try(() =>
            {
                // Cleared up front, so a null details object ends with both values null.
                AuthenticationPhoneNumbers = null;
                AuthenticationEmails = null;
                if (StrongAuthenticationUserDetails != null)
                {
                    Newtonsoft.Json.Linq.JToken strongAuthenticationUserDetails = Newtonsoft.Json.Linq.JToken.Parse(StrongAuthenticationUserDetails);

                    // Interpolating a missing token gives "", so absent fields are skipped by the
                    // IsNullOrEmpty checks below.
                    string email = $"{strongAuthenticationUserDetails.SelectToken("Email")}";
                    string phoneNumber = $"{strongAuthenticationUserDetails.SelectToken("PhoneNumber")}";
                    string alternativePhoneNumber = $"{strongAuthenticationUserDetails.SelectToken("AlternativePhoneNumber")}";

                    if (!string.IsNullOrEmpty(email))
                        AuthenticationEmails = email;
                    if (!string.IsNullOrEmpty(phoneNumber))
                        AuthenticationPhoneNumbers = phoneNumber;
                    // The alternative number is appended after a comma: PhoneNumber "A" and
                    // AlternativePhoneNumber "B" give "A, B", and only "B" gives "B".
                    if (!string.IsNullOrEmpty(alternativePhoneNumber))
                        AuthenticationPhoneNumbers = string.IsNullOrEmpty(AuthenticationPhoneNumbers) ? alternativePhoneNumber : AuthenticationPhoneNumbers + ", " + alternativePhoneNumber;
                }
                else
                {
                    Log.Enabled($"ObjectID: {ObjectId} - " + DisplayName + $" - {nameof(StrongAuthenticationUserDetails)} is null");
                }
            });

            //Password Transform
            ExceptionUtil.Try(() =>
            {
                // True when the last change is not after creation, i.e. the password was never
                // changed after the account was made.
                PasswordNeverChanged = WhenCreated >= LastPasswordChangeTimestamp;
            });
            // Whole calendar days between today (UTC) and the change date, with times dropped; a
            // change ten days ago gives 10.
            DaysSincePasswordLastChanged = Convert.ToInt32((DateTime.UtcNow.Date - LastPasswordChangeTimestamp.Date).Days);
            // Starts from No so the flags below are ORed onto a known base.
            PasswordNeverExpiresSource = (int)Data.MsolPasswordNeverExpiresSource.No;
            // Looked up by tenant and lower-cased domain; a miss falls back to the tenant's
            // default domain policy.
            MsolPasswordPolicy policy = Operations.LocalCache.MsolPasswordPolicyCache.GetPasswordPolicy(TenantId, DomainName.ToLower());
            policy = policy ?? MsolPasswordPolicy.GetDefaultDomainPasswordPolicy(TenantId);

            // A policy without a validity period is treated as 90 days; the result is never null.
            long? validityPeriod = policy.ValidityPeriod.GetValueOrDefault(90);
            // Stays -1 when the user flag or an unbounded policy stops an expiry date being
            // computed.
            PasswordExpired = -1;
            if (PasswordNeverExpires != 1)
            {
                if (validityPeriod < int.MaxValue)
                {
                    // Expiry is the last change plus the period: a change 100 days ago with 90
                    // days gives an expiry 10 days ago, DaysToPasswordExpiry -10 and
                    // PasswordExpired 1; on the expiry day itself the difference is 0, which
                    // counts as not expired.
                    PasswordExpiryDate = LastPasswordChangeTimestamp.AddDays((double)validityPeriod);
                    // Both sides are reduced to their date part, so the subtraction counts
                    // calendar days rather than partial ones.
                    var currentDate = Convert.ToDateTime(PasswordExpiryDate.Value.Date);
                    var date2 = Convert.ToDateTime(DateTime.UtcNow.Date);
                    DaysToPasswordExpiry = currentDate.Subtract(date2).Days;
                    PasswordExpired = DaysToPasswordExpiry >= 0 ? 0 : 1;
                }
            }
            else
            {
                // DefaultDate marks that no expiry applies.
                PasswordExpiryDate = ProductCore.Essentials.ValueTransformer.ValueTransformer.DefaultDate;
                PasswordNeverExpiresSource |= (int)Data.MsolPasswordNeverExpiresSource.UserProfile;
            }
            // An unbounded policy overrides the user flag: it writes 1 back into
            // PasswordNeverExpires, adds the PasswordPolicy source and clears the expiry date,
            // even if one was computed above.
            if (validityPeriod >= int.MaxValue)
            {
                PasswordNeverExpires = 1;
                PasswordNeverExpiresSource |= (int)Data.MsolPasswordNeverExpiresSource.PasswordPolicy;
                PasswordExpiryDate = ProductCore.Essentials.ValueTransformer.ValueTransformer.DefaultDate;
            }
            // Covers both the user flag and an unbounded policy, since PasswordNeverExpires may
            // have just been set above.
            RealPasswordNeverExpires = (PasswordNeverExpires == 1);

            //Subscription
            JArray licenseDetailsArray = JArray.Parse(Licenses);

            // Starts empty, not null, so the ", " joins below work and a user with no suspended
            // subscription ends with "".
            SuspendedSubscriptions = "";

            // Covers the whole license walk and the final assignments; an exception is logged and
            // every subscription column not yet assigned keeps its earlier value.
            try
            {
                JArray purchasedSubscriptionDetails = new JArray();
                JArray trialSubscriptionDetails = new JArray();
                JArray freeSubscriptionDetails = new JArray();
                // The lists below collect friendly names during the loop and are joined or
                // serialized after it.
                List<string> hasFreeSubscriptions = new List<string>();
                List<string> soonToExpireSubscription = new List<string>();
                List<string> soonToExpireTrial = new List<string>();
                List<string> hasTrialSubscriptions = new List<string>();
                List<string> expiredTrialSubscriptions = new List<string>();
                List<string> expiredPurchasedSubscriptions = new List<string>();
                List<string> soonToBeRemovedSubscriptionName = new List<string>();
                List<string> productSubscriptions = new List<string>();
                // Replaced for each license entry, not merged.
                List<Guid> userGroupIDs = new List<Guid>();
                // Enabled service plan names from every license, with repeats kept, filled only
                // when there is more than one license.
                List<string> servicePlanNames = new List<string>();
                // Friendly subscription name to its enabled service plan names, filled only when
                // there is more than one license.
                Dictionary<string, List<string>> subscriptionVsServices = new Dictionary<string, List<string>>();
                // Friendly subscription name, then provisioning status, then service display
                // names; serialized into DetailedProvisioningStatus.
                Dictionary<string, Dictionary<string, List<string>>> detailedProvisioningStatus = new Dictionary<string, Dictionary<string, List<string>>>();

                // With zero licenses the previous DetailedProvisioningStatus is kept.
                if (licenseDetailsArray.Count > 0)
                    DetailedProvisioningStatus = "";

                // The detailed unique and duplicate texts are only rebuilt, and so only cleared,
                // when two or more licenses exist.
                if (licenseDetailsArray.Count > 1)
                {
                    DetailedUniqueServices = "";
                    DetailedDuplicateServices = "";
                }

                foreach (JToken licenseDetail in licenseDetailsArray)
                {
                    JToken accountSku = licenseDetail["AccountSku"];
                    string currentskuPartNumber = accountSku["SkuPartNumber"].ToString();
                    // The cache maps tenant and SKU part number to a subscription; a null result
                    // makes the next uses throw into the catch below.
                    MsolSubscription currentSubscription = Operations.LocalCache.MsolSubscriptionCache.GetSubscriptionFromSkuPart(TenantId, currentskuPartNumber);
                    // Entries other than the user's own ObjectId add HasGroupMembership; the
                    // user's own id ORs in None.
                    userGroupIDs = licenseDetail["GroupsAssigningLicense"].ToString().DeserializeFromJson<List<Guid>>(true);
                    groupAssignmentDetails = userGroupIDs.ToJsonString();
                    foreach (var groupID in userGroupIDs)
                    {
                        if (groupID != ObjectId)
                        {
                            isGroupLicensing |= (int)Data.LicenseAssignedGroupType.HasGroupMembership;
                        }
                        else
                            isGroupLicensing |= (int)Data.LicenseAssignedGroupType.None;
                    }
                    // ServiceStatus is re-read from its text form as a JArray of entries with
                    // ServicePlan.ServiceName and ProvisioningStatus.
                    JArray serviceStatus = JsonConvert.DeserializeObject<JArray>(licenseDetail["ServiceStatus"].ToString());

                    // Per license: provisioning status to display names, and status to raw service
                    // plan names.
                    Dictionary<string, List<string>> currentSubscriptionFeatures = new Dictionary<string, List<string>>();
                    Dictionary<string, List<string>> ServicePlanVsProvision = new Dictionary<string, List<string>>();

                    // Keyed by friendly name, so two licenses with the same name share one entry
                    // and later statuses replace earlier ones.
                    if (!detailedProvisioningStatus.ContainsKey(currentSubscription.SubscriptionFriendlyName))
                        detailedProvisioningStatus[currentSubscription.SubscriptionFriendlyName] = new Dictionary<string, List<string>>();

                    foreach (JToken service in serviceStatus)
                    {
                        string currentService = service["ServicePlan"]["ServiceName"].ToString();
                        // The status string is compared with "Disabled" below, so that text marks
                        // services left out of the duplicate checks.
                        string currentProvisioningStatus = ProductCore.Essentials.ValueTransformer.ValueTransformer.EnumTransformer_Simple(typeof(Data.ProvisioningStatus), service["ProvisioningStatus"].ToString(), null);

                        if (!currentSubscriptionFeatures.ContainsKey(currentProvisioningStatus))
                        {
                            currentSubscriptionFeatures[currentProvisioningStatus] = new List<string>();
                            ServicePlanVsProvision[currentProvisioningStatus] = new List<string>();
                        }
                        // Single-license users skip this, since duplicates need two licenses.
                        if (licenseDetailsArray.Count > 1)
                        {
                            if(!subscriptionVsServices.ContainsKey(currentSubscription.SubscriptionFriendlyName))
                                subscriptionVsServices[currentSubscription.SubscriptionFriendlyName] = new List<string>();
                            if(currentProvisioningStatus != "Disabled")
                                subscriptionVsServices[currentSubscription.SubscriptionFriendlyName].Add(currentService);
                        }
                        // Display name for the service from Office365ServiceType, used only in the
                        // detailed status text.
                        string nameProvisionedService = Constants.Office365ServiceType.GetPSLicenseDisplayName(currentService);
                        currentSubscriptionFeatures[currentProvisioningStatus].Add(nameProvisionedService);
                        ServicePlanVsProvision[currentProvisioningStatus].Add(currentService);
                    }
                    // Each status list for this license replaces any list already held under the
                    // same status and friendly name.
                    foreach (var (provisioningStatus, services) in currentSubscriptionFeatures)
                    {
                        detailedProvisioningStatus[currentSubscription.SubscriptionFriendlyName][provisioningStatus] = new List<string>();
                        foreach (var service in services)
                            detailedProvisioningStatus[currentSubscription.SubscriptionFriendlyName][provisioningStatus].Add(service);
                    }
                    // Serialized after every license, so the final value holds all licenses
                    // processed.
                    DetailedProvisioningStatus = detailedProvisioningStatus.ToJsonString();

                    //for finding concurrent services acccross different service plans
                    ServicePlanVsProvision.
                        Where(provisionVsService => licenseDetailsArray.Count > 1 && provisionVsService.Key != "Disabled").
                        SelectMany(provisionVsService => provisionVsService.Value).
                        ToList().
                        ForEach(servicePlanNames.Add);

                    // Friendly names are added even when repeated, and their count becomes
                    // NoOfSubscriptions.
                    productSubscriptions.Add(currentSubscription.SubscriptionFriendlyName);

                    // Expired subscriptions are appended to ExpiredSubscriptions after any earlier
                    // text, and sorted into warning or suspended by their status.
                    if (currentSubscription.HasExpired)
                    {
                        ExpiredSubscriptions = ExpiredSubscriptions ?? "";
                        ExpiredSubscriptions = ExpiredSubscriptions + (ExpiredSubscriptions.Length > 0 ? ", " : "") + currentSubscription.SubscriptionFriendlyName;
                        if (currentSubscription.SubscriptionStatus == (int)Data.MSODCommon.MsoDServiceStatus.warning)
                            HasWarningSubscriptions = true;
                        else
                            HasSuspendedSubscriptions = true;

                        int lifecycleDateDiff = -1;
                        // Keeps the earliest next lifecycle date among expired subscriptions; >=
                        // lets a later license with the same date replace the info text.
                        // NextLifecycleDate must have a value here.
                        if (EarlyExpiredSubscriptionAction == null || ((lifecycleDateDiff = DateTime.Compare(EarlyExpiredSubscriptionAction.Value, currentSubscription.NextLifecycleDate.Value)) >= 0))
                        {
                            EarlyExpiredSubscriptionActionInfo = currentSubscription.GetExpiringInfoAsString();
                            EarlyExpiredSubscriptionAction = currentSubscription.NextLifecycleDate;
                        }
                        // Only normal and trial types are listed as expired purchases or trials;
                        // other types only reach ExpiredSubscriptions.
                        if (currentSubscription.SubscriptionType == (int)Data.MSODCommon.MSODSubscriptionType.normal)//paid category
                        {
                            expiredPurchasedSubscriptions.Add(currentSubscription.SubscriptionFriendlyName);
                        }
                        else if (currentSubscription.SubscriptionType == (int)Data.MSODCommon.MSODSubscriptionType.trial)
                        {
                            expiredTrialSubscriptions.Add(currentSubscription.SubscriptionFriendlyName);
                        }
                    }


                    // Normal and trial subscriptions add a details object and, if not expired,
                    // take part in the earliest-expiry search; free ones only add their name;
                    // other types add nothing here.
                    switch (currentSubscription.SubscriptionType)
                    {
                        case (int)Data.MSODCommon.MSODSubscriptionType.normal://paid category
                            purchasedSubscriptionDetails.Add(GetSubscriptionWithNextStatus(currentSubscription));
                            if (!currentSubscription.HasExpired)
                            {
                                int compareLifecycleDate = -1;
                                HasExpiringSubscriptions = true;
                                // Strict > keeps ties: expiries of A on day 10, B on day 5, C on
                                // day 5 give [A], then [B] after the clear, then [B, C].
                                if (EarliestSubscriptionExpiry == null || (compareLifecycleDate = DateTime.Compare(EarliestSubscriptionExpiry.Value, currentSubscription.NextLifecycleDate.Value)) > 0)
                                {
                                    soonToExpireSubscription.Clear();
                                    soonToExpireSubscription.Add(currentSubscription.SubscriptionFriendlyName);
                                    EarliestSubscriptionExpiry = currentSubscription.NextLifecycleDate;
                                }
                                else if (compareLifecycleDate == 0)
                                    soonToExpireSubscription.Add(currentSubscription.SubscriptionFriendlyName);
                            }
                            break;
                        case (int)Data.MSODCommon.MSODSubscriptionType.trial:
                            hasTrialSubscriptions.Add(currentSubscription.SubscriptionFriendlyName);
                            trialSubscriptionDetails.Add(GetSubscriptionWithNextStatus(currentSubscription));
                            if (!currentSubscription.HasExpired)
                            {
                                HasExpiringSubscriptions = true;
                                int compareLifecycleDate = -1;
                                // Same earliest-date search as for paid subscriptions, with ties
                                // kept, over trial subscriptions.
                                if (EarliestTrialExpiry == null || (compareLifecycleDate = DateTime.Compare(EarliestTrialExpiry.Value, currentSubscription.NextLifecycleDate.Value)) > 0)
                                {
                                    soonToExpireTrial.Clear();
                                    soonToExpireTrial.Add(currentSubscription.SubscriptionFriendlyName);
                                    EarliestTrialExpiry = currentSubscription.NextLifecycleDate;
                                }
                                else if (compareLifecycleDate == 0)
                                    soonToExpireTrial.Add(currentSubscription.SubscriptionFriendlyName);
                            }
                            break;
                        // Free subscriptions go into both a name list and a JSON array of names.
                        case (int)Data.MSODCommon.MSODSubscriptionType.free:
                            hasFreeSubscriptions.Add(currentSubscription.SubscriptionFriendlyName);
                            freeSubscriptionDetails.Add(currentSubscription.SubscriptionFriendlyName);
                            break;
                    }

                    // Suspended names are joined with ", " and the earliest lifecycle date picks
                    // the names due for removal, ties kept.
                    if (currentSubscription.SubscriptionStatus == (int)Data.MSODCommon.MsoDServiceStatus.suspended)
                    {
                        SuspendedSubscriptions = SuspendedSubscriptions + (SuspendedSubscriptions.Length > 0 ? ", " : "") + currentSubscription.SubscriptionFriendlyName;
                        int compareLifecycleDate = -1;
                        if (SuspendedSubscriptionAction == null || (compareLifecycleDate = DateTime.Compare(SuspendedSubscriptionAction.Value, currentSubscription.NextLifecycleDate.Value)) > 0)
                        {
                            soonToBeRemovedSubscriptionName.Clear();
                            soonToBeRemovedSubscriptionName.Add(currentSubscription.SubscriptionFriendlyName);
                            SuspendedSubscriptionAction = currentSubscription.NextLifecycleDate;
                        }
                        else if (compareLifecycleDate == 0)
                            soonToBeRemovedSubscriptionName.Add(currentSubscription.SubscriptionFriendlyName);
                    }
                }
                // Names that occur more than once across licenses; plans [X, Y, X, Z] give
                // duplicates [X]. The query is lazy and is evaluated again at each use.
                var duplicateServices = servicePlanNames.GroupBy(x => x).Where(g => g.Count() > 1).Select(x => x.Key);
                // Except is a set difference and drops repeats, so [X, Y, X, Z] gives [Y, Z].
                var uniqueService = servicePlanNames.Except(duplicateServices);

                // Without duplicates, DuplicateServices and UniqueServices keep their previous
                // values.
                if (duplicateServices.Any())
                {
                    DuplicateServices = duplicateServices.Select(service => Configurations.ServicePlansInfo.GetFriendlyName(service)).ToJsonString();
                    UniqueServices = uniqueService.Select(service => Configurations.ServicePlansInfo.GetFriendlyName(service)).ToJsonString();
                }

                if (licenseDetailsArray.Count > 1)
                {
                    //BEGIN-Extended Services

                    if (duplicateServices.Any())
                    {
                        // Subscription name to a text of its unique services.
                        Dictionary<string, string> uniqueServicesMap = new Dictionary<string, string>();
                        foreach (var subscription in subscriptionVsServices)
                        {
                            // Unique services enabled in this subscription, as friendly names.
                            IEnumerable<string> uniqueServicesBySubscription = uniqueService.
                                Where(service => subscription.Value.Contains(service)).
                                Select(service => Configurations.ServicePlansInfo.GetFriendlyName(service));
                            if (uniqueServicesBySubscription.Count() > 0)
                            {
                                // One service is written as its name; several are written as "2
                                // Services (A, B)".
                                if (!uniqueServicesMap.ContainsKey(subscription.Key))
                                    uniqueServicesMap.Add(subscription.Key, uniqueServicesBySubscription.Count() == 1 ? uniqueServicesBySubscription.FirstOrDefault() + "" :
                                        $"{uniqueServicesBySubscription.Count()} Services ({String.Join(", ", uniqueServicesBySubscription)})");
                            }
                        }
                        // "-" marks that no subscription holds a unique service.
                        DetailedUniqueServices = uniqueServicesMap.Count > 0 ? uniqueServicesMap.ToJsonString() : "-";

                        // Text naming the subscriptions that share a service, mapped to the
                        // comma-joined services they share.
                        Dictionary<string, string> duplicateServiceMap = new Dictionary<string, string>();
                        foreach (var service in duplicateServices)
                        {
                            string serviceName = Configurations.ServicePlansInfo.GetFriendlyName(service);
                            IEnumerable<string> ConcurrentSubscriptions = subscriptionVsServices.
                                Where(subscription => subscription.Value.Contains(service)).
                                Select(subscription => subscription.Key);
                            // Three or more names read "A, B and C"; two read "A and B"; one is
                            // kept as is.
                            string joinedConcurrentSubscriptions = ConcurrentSubscriptions.Count() > 2 ?
                                string.Join(", ", ConcurrentSubscriptions.Take(ConcurrentSubscriptions.Count() - 1)) + " and " + ConcurrentSubscriptions.Last() : string.Join(" and ", ConcurrentSubscriptions);
                            if (!duplicateServiceMap.ContainsKey(joinedConcurrentSubscriptions))
                                duplicateServiceMap[joinedConcurrentSubscriptions] = "";
                            // Services shared by the same set of subscriptions are grouped under
                            // one key, separated by commas.
                            duplicateServiceMap[joinedConcurrentSubscriptions] += duplicateServiceMap[joinedConcurrentSubscriptions].Length > 0 ? "," + serviceName : serviceName;
                        }
                        var duplicateSubscriptions = duplicateServiceMap.Keys.ToList();
                        foreach (var subscription in duplicateSubscriptions)
                        {
                            var serviceList = duplicateServiceMap[subscription];
                            // A list with a comma is rewritten with a count: "X,Y" becomes "2
                            // Services (X,Y)".
                            duplicateServiceMap[subscription] = !serviceList.Contains(",") ? serviceList : $"{serviceList.Count(service => service == ',') + 1} Services ({serviceList})";
                        }
                        DetailedDuplicateServices = duplicateServiceMap.ToJsonString();

                        List<string> concurrentSubscription = new List<string>();
                        foreach (var subscription in subscriptionVsServices)
                        {
                            // Counts the duplicate-map entries whose key text contains this
                            // subscription name as a substring, and marks the subscription when
                            // that count equals the number of services it has enabled.
                            if (subscriptionVsServices[subscription.Key].Count == duplicateServiceMap.Where(duplicateSubscription => duplicateSubscription.Key.Contains(subscription.Key)).Select(dupSubscription => dupSubscription.Value).Count())
                                concurrentSubscription.Add(subscription.Key);
                        }
                        // Left unassigned when nothing matches, so HasConcurrentSubscription
                        // reflects the earlier value.
                        if (concurrentSubscription.Count() > 0)
                            ConcurrentSubscription = concurrentSubscription.ToJsonString();
                    }

                    //END-Extended Services

                    IEnumerable<string> exchangeServices = servicePlanNames.
                        Where(service => service.StartsWith("EXCHANGE_S_") && !service.StartsWith("EXCHANGE_S_ARCHI") && !service.StartsWith("EXCHANGE_S_FOUND"));
                    // Friendly names of the enabled Exchange plans with repeats kept: two licenses
                    // both enabling the same Exchange plan give a list of 2.
                    string concurrentExchangeServices = exchangeServices.Where(service => servicePlanNames.Contains(service)).Select(service => Configurations.ServicePlansInfo.GetFriendlyName(service)).ToJsonString();
                    // The JSON is read back to count entries; more than one sets the flag and
                    // keeps the text, otherwise ConcurrentServices is "".
                    HasConcurrentServices = concurrentExchangeServices.DeserializeFromJson<List<string>>().Count > 1;
                    ConcurrentServices = concurrentExchangeServices.DeserializeFromJson<List<string>>().Count > 1 ? concurrentExchangeServices : "";
                }
                // Counts every license entry processed, including repeated friendly names.
                NoOfSubscriptions = productSubscriptions.Count;
                // Joined with "," and no space, unlike the ", " used for expired and suspended
                // names.
                ProductSubscriptions = NoOfSubscriptions > 0 ? string.Join(",", productSubscriptions) : null; //ProductSubscriptions may contain null values

                HasFreeSubscriptions = hasFreeSubscriptions.Count > 0;
                // Names and details are null, not empty, when no free subscription exists.
                FreeSubscriptions = HasFreeSubscriptions ? string.Join(",", hasFreeSubscriptions) : null;
                FreeSubscriptionDetails = HasFreeSubscriptions ? freeSubscriptionDetails.ToJsonString() : null;

                // JSON array of objects with Name and NextStatus built by
                // GetSubscriptionWithNextStatus.
                PurchasedSubscriptionDetails = purchasedSubscriptionDetails.Count > 0 ? purchasedSubscriptionDetails.ToJsonString() : null;

                HasTrialSubscriptions = hasTrialSubscriptions.Count > 0;
                TrialSubscriptionsDetails = HasTrialSubscriptions ? trialSubscriptionDetails.ToJsonString() : null;
                TrialSubscriptions = HasTrialSubscriptions ? string.Join(",", hasTrialSubscriptions) : null; //TrialSubscriptions may contain null values
                SoonToExpireTrial = soonToExpireTrial.Count > 0 ? string.Join(",", soonToExpireTrial) : null; //SoonToExpireTrial may contain null values
                ExpiredTrialSubscriptions = expiredTrialSubscriptions.Count > 0 ? string.Join(",", expiredTrialSubscriptions) : null; //ExpiredTrialSubscriptions may contain null values
                ExpiredPurchasedSubscriptions = expiredPurchasedSubscriptions.Count > 0 ? string.Join(",", expiredPurchasedSubscriptions) : null; //ExpiredPurchasedSubscriptions may contain null values

                SoonToExpireSubscription = soonToExpireSubscription.Count > 0 ? string.Join(",", soonToExpireSubscription) : null; //SoonToExpireSubscription may contain null values
                SoonToBeRemovedSubscriptionName = soonToBeRemovedSubscriptionName.Count > 0 ? string.Join(",", soonToBeRemovedSubscriptionName) : null; //SoonToBeRemovedSubscriptionName may contain null values
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            //Errors Transform (DirSyncProvisioningErrors, IndirectLicenseErrors, Errors)
            if (DirSyncProvisioningErrors != null)
            {
                // Parsed outside any try block, so text that is not a JSON array throws out of
                // Transform; the property must still hold the raw JSON on entry.
                JArray dirSyncProvisioningErrors = JsonConvert.DeserializeObject<JArray>(DirSyncProvisioningErrors);
                if (dirSyncProvisioningErrors.Count > 0)
                {
                    // Added once for a non-empty list; an empty list writes "-" and adds nothing.
                    ErrorTypes += (int) Data.UserError.DirSyncProvisioningError;
                    try
                    {
                        // Cleared first so each error block is appended after the previous one,
                        // separated by a blank line.
                        DirSyncProvisioningErrors = "";
                        foreach (JToken error in dirSyncProvisioningErrors)
                        {
                            // A missing field prints "-": an error with only PropertyName X gives
                            // "Property: X\nValue: -\nCategory: -\nWhen Started: -".
                            DirSyncProvisioningErrors += (DirSyncProvisioningErrors.Length > 0 ? "\n\n" : "") + $"Property: {error["PropertyName"] ?? "-"}\nValue: {error["PropertyValue"] ?? "-"}\nCategory: {error["ErrorCategory"] ?? "-"}\nWhen Started: {error["WhenStarted"] ?? "-"}";
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        // If formatting fails partway, the raw JSON text replaces the partial
                        // result.
                        DirSyncProvisioningErrors = dirSyncProvisioningErrors.ToString();
                    }
                }
                else
                    DirSyncProvisioningErrors = "-";
            }
            // Same pattern as the sync errors, with license, error and reference fields.
            if (IndirectLicenseErrors != null)
            {
                JArray indirectLicenseErrors = JsonConvert.DeserializeObject<JArray>(IndirectLicenseErrors);
                if (indirectLicenseErrors.Count > 0)
                {
                    ErrorTypes += (int)Data.UserError.IndirectLicenseError;
                    try
                    {
                        IndirectLicenseErrors = "";
                        foreach (JToken error in indirectLicenseErrors)
                        {
                            IndirectLicenseErrors += (IndirectLicenseErrors.Length > 0 ? "\n\n" : "") + $"License Type: {error["AccountSku"] ?? "-"}\nError Field: {error["Error"] ?? "-"}\nReference Id: {error["ReferencedObjectId"] ?? "-"}";
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        IndirectLicenseErrors = indirectLicenseErrors.ToString();
                    }
                }
                else
                    IndirectLicenseErrors = "-";
            }
            // Same pattern again for general errors, with detail, resolved flag, service instance
            // and timestamp.
            if (Errors != null)
            {
                JArray errors = JsonConvert.DeserializeObject<JArray>(Errors);
                if (errors.Count > 0)
                {
                    ErrorTypes += (int)Data.UserError.Error;
                    try
                    {
                        Errors = "";
                        foreach (JToken error in errors)
                        {
                            Errors += (Errors.Length > 0 ? "\n\n" : "") + $"Error Detail: {error["ErrorDetail"] ?? "-"}\nIs Resolved: {error["Resolved"] ?? "-"}\nServer Instance: {error["ServiceInstance"] ?? "-"}\nDate: {error["Timestamp"] ?? "-"}";
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        Errors = errors.ToString();
                    }
                }
                else
                    Errors = "-";
            }

            //User source
            UserSource = (int)Data.UserRecord.Source.Cloud;
            // Only names containing "#EXT#", ignoring case, leave the Cloud default.
            if (UserPrincipalName.Contains("#EXT#", StringComparison.OrdinalIgnoreCase))
            { //source: Guest
                string guestKey = "";
                // The key from the first alternative security id is kept only if present and
                // non-empty; parse failures are swallowed and leave guestKey empty.
                if (AlternativeSecurityIds != null && !AlternativeSecurityIds.Equals("[]"))
                {
                    try
                    {
                        JArray altSecIdsArray = JsonConvert.DeserializeObject<JArray>(AlternativeSecurityIds);
                        // More than one id is logged, but only the first is used.
                        if(altSecIdsArray.Count > 1)
                        {
                            Log.Enabled($"ObjectID: {ObjectId} -- AlternativeSecurityIDs: {AlternativeSecurityIds}");
                        }
                        if (altSecIdsArray.Count > 0)
                        {
                            JToken altSecIdInfo = altSecIdsArray[0];
                            if (altSecIdInfo["Key"] != null && altSecIdInfo["Key"].ToString().Length > 0)
                            {
                                guestKey = altSecIdInfo["Key"].ToString();
                                Log.Enabled($"ObjectID: {ObjectId} -- Key: {guestKey} -- Type: {altSecIdInfo["Type"]}");
                            }
                        }
                    }
                    catch (Exception) { }
                }
                // The checks run in order: "#EXT#" in SignInName means Guest, else a real sync
                // time means DirSynced, else a guest key or its absence picks between the two
                // remaining sources.
                if (SignInName.Contains("#EXT#", StringComparison.OrdinalIgnoreCase))
                {
                    UserSource = (int)Data.UserRecord.Source.Guest;
                    
                }
                else if (!LastDirSyncTime.Equals(DateRangeUtil.defaultDBDateTimeVal))
                {//source: Dirsync
                    UserSource = (int)Data.UserRecord.Source.DirSynced;
                }
                else if (guestKey.Length > 0)
                {//source: synced with dirsync
                    UserSource = (int)Data.UserRecord.Source.DirSyncedWithGuestWithDirSync;
                }
                else
                {
                    UserSource = (int)Data.UserRecord.Source.DirSyncedWithGuestWithoutDirSync;
                }
            }
            // Role lookup by tenant and object id in the local cache.
            isAdmin = Operations.LocalCache.UserRoleIdCache.HasAdminRole(TenantId, ObjectId);
            
            ExceptionUtil.JustTry(() =>
            {
                // A null ProxyAddresses gives a null list; the ! operator does no run-time check,
                // so the foreach then throws inside the JustTry block and PrimarySmtpAddress is
                // left unchanged.
                List<string> ProxyAddressesList = this.ProxyAddresses?.DeserializeFromJson<List<string>>(true);//ProxyAddresses may contain null values
                foreach (string proxyAddress in ProxyAddressesList!)
                {
                    // Split breaks on every colon, and element 1 is the text up to a second colon,
                    // if any.
                    string[] proxyInfo = proxyAddress.Split(':');
                    if (proxyInfo.Length > 1)
                        if (proxyInfo[0] == "SMTP")
                        {
                            PrimarySmtpAddress = proxyInfo[1].ToLower();
                            break;
                        }
                }
            });
        }
        /// <summary>
        /// Builds a small JSON object with the subscription's friendly name and a NextStatus text
        /// computed from its next lifecycle date.
        /// </summary>
        private static JObject GetSubscriptionWithNextStatus(MsolSubscription subscription)
        {
            // The dynamic JObject lets Name and NextStatus be set as properties, each becoming a
            // JSON field.
            dynamic targetSubscription = new JObject();
            // can be safely used
#pragma warning disable CS8602 // Dereference of a possibly null reference.
            targetSubscription.Name = subscription.SubscriptionFriendlyName;
#pragma warning restore CS8602 // Dereference of a possibly null reference.
            targetSubscription.NextStatus = Office365.Operations.Helper.MsolValueTransformer.DateTimeTransformer_NextLifecycleActivity(subscription.NextLifecycleDate, subscription);
            return targetSubscription;
        }

        /// <summary>
        /// Fetches one user by ObjectId through an MsolPsClient for the tenant and stores it as an
        /// MsolUser row, passing objectSyncInfo to the client as its InitialSyncStatCalculator.
        /// </summary>
        public static void UpdateNewUserInDB(int tenantId, string objectId, Office365.Operations.Statistics.InitialSyncStatCalculator objectSyncInfo)
        {
            try
            {
                Azure.Msol.Operations.Reporting.MsolPsClient msolPsClient = Operations.Reporting.MsolPsHelper.GetNewMsolPsClient(tenantId);
                msolPsClient.InitialSyncStatCalculator = objectSyncInfo;
                Dictionary<string, string> cmdParams = new Dictionary<string, string> { { "ObjectId", objectId } };
                // "Get-MsolUser" runs with the single ObjectId parameter, and the result is stored
                // as MsolUser.
                msolPsClient.GetObjectAndStoreInDB(tenantId, "Get-MsolUser", cmdParams, typeof(MsolUser));
            }
            catch (Exception ex)
            {
                // Only the first failure in the process is tracked as an app event; every failure
                // is logged with tenant and object id.
                if (!createObjectErrorLogged)
                {
                    ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent("MSOL-PS", $"ERR-NEWUSR:{ex.ToString()}");
                    createObjectErrorLogged = true;
                }
                Log.Exception(ex, $"{tenantId} {objectId}");
            }
        }

        /// <summary>
        /// Static, so shared by all calls in the process; nothing here sets it back to false.
        /// </summary>
        static bool createObjectErrorLogged = false;

        /// <summary>
        /// Matches the tenant exactly and the user principal name ignoring case, and returns the
        /// first match; a database exception is logged and gives null.
        /// </summary>
        public static MsolUser GetUser(int tenantId, string userPrincipalName)
        {
            try
            {
                return ProductCore.Persistence.DBService.FetchDatabaseFirstItem<MsolUser>(
                    NHibernate.Criterion.Restrictions.Eq("TenantId", tenantId) &&
                    NHibernate.Criterion.Restrictions.Eq("UserPrincipalName", userPrincipalName).IgnoreCase(),
                    null);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Same lookup keyed on the exact ObjectId instead of the name.
        /// </summary>
        public static MsolUser GetUser(int tenantId, Guid id)
        {
            try
            {
                return ProductCore.Persistence.DBService.FetchDatabaseFirstItem<MsolUser>(
                    NHibernate.Criterion.Restrictions.Eq("TenantId", tenantId) &&
                    NHibernate.Criterion.Restrictions.Eq("ObjectId", id),
                    null);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }
    }
}
