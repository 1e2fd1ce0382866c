using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System;
using System.Collections.Generic;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Reporting row joining one sign-in with one conditional access policy, so a single sign-in
    /// shows up once per policy. Identity covers tenant, partition, sign-in id and policy id.
    /// </summary>
    public class SignInAccessPolicyView : IPartitionRecord
    {
        /// <summary>
        /// Runs once, before the first use of this type, so the alias is registered before any
        /// partition lookup goes through this view.
        /// </summary>
        static SignInAccessPolicyView()
        {
            // Registers ConditionalAccessPolicies as an alias of this view type in the partition
            // record registry.
            PartitionRecordManager.PartitionRecordInfo.RegisterAlias<ConditionalAccessPolicies, SignInAccessPolicyView>();
        }
        /// <summary>
        /// Together with partitionId, this scopes the row; both take part in Equals and
        /// GetHashCode.
        /// </summary>
        public virtual int tenantId { get; set; }
        public virtual long partitionId { get; set; }

        /*
         * Primary Key
         */
        /// <summary>
        /// The unique identifier of the entity where the sign-in goes for another resource. This is the entity that the authentication request is targeted to.
        /// </summary>
        public virtual string id { get; set; }
        /// <summary>
        /// The date and time that the sign-in was initiated, represented using ISO 8601 format
        /// </summary>
        public virtual DateTime createdDateTime { get; set; }
        /// <summary>
        /// The display name of the user that initiated the sign-in.
        /// </summary>
        public virtual string userDisplayName { get; set; }
        /// <summary>
        /// The user principal name (UPN) of the user that initiated the sign-in.
        /// </summary>
        public virtual string userPrincipalName { get; set; }
        public virtual string userId { get; set; }
        public virtual Guid? userGuid { get; set; }
        public virtual string appId { get; set; }
        public virtual Guid appGuid { get; set; }
        public virtual string appDisplayName { get; set; }
        public virtual string authenticationRequirement { get; set; }
        public virtual string ipAddress { get; set; }
        public virtual string clientAppUsed { get; set; }
        public virtual int clientAppUsedCode { get; set; }
        public virtual string userAgent { get; set; }
        public virtual string correlationId { get; set; }
        public virtual string conditionalAccessStatus { get; set; }
        public virtual int conditionalAccessStatusCode { get; set; }
        public virtual string originalRequestId { get; set; }
        public virtual bool isInteractive { get; set; }
        public virtual string tokenIssuerName { get; set; }
        public virtual string tokenIssuerType { get; set; }
        public virtual int tokenIssuerTypeCode { get; set; }
        public virtual int processingTimeInMilliseconds { get; set; }
        public virtual string riskDetail { get; set; }
        public virtual int riskDetailCode { get; set; }
        public virtual string riskLevelAggregated { get; set; }
        public virtual int riskLevelAggregatedCode { get; set; }
        public virtual string riskLevelDuringSignIn { get; set; }
        public virtual int riskLevelDuringSignInCode { get; set; }
        public virtual string riskState { get; set; }
        public virtual int riskStateCode { get; set; }
        /// <summary>
        /// The T_-prefixed members appear to hold text or numeric forms of the structured values
        /// listed next to them, kept as flat columns for the view.
        /// </summary>
        public virtual long T_riskEventTypes { get; set; }
        public virtual long T_riskEventTypes_v2 { get; set; }
        public virtual string resourceDisplayName { get; set; }
        public virtual string resourceId { get; set; }
        public virtual long T_authenticationMethodsUsed { get; set; }
        public virtual string alternateSignInName { get; set; }
        public virtual string servicePrincipalName { get; set; }
        public virtual string servicePrincipalId { get; set; }
        /// <summary>
        /// If Status.errorCode does not equal zero, then additional information is provided with this detailed error text that may be useful to an expert user.
        /// </summary>
        public virtual string authDetail { get; set; }
        /// <summary>
        ///     Indicates the sign-in resource authentication method.
        /// </summary>
        public virtual int? authMethod { get; set; }
        /// <summary>
        /// Provides the error code of the sign-in activity.
        /// </summary>
        public virtual int statusErrorCode { get; set; }
        /// <summary>
        /// Provides a summarized descriptor for ERRORCODE.
        /// </summary>
        public virtual string errorCodeDesc { get; set; }
        /// <summary>
        /// Provides a textual explanation for the sign-in activity based on the value specified in errorCode.
        /// </summary>
        public virtual string failureReason { get; set; }
        /// <summary>
        /// Provides additional details for the sign-in activity if present.
        /// </summary>
        public virtual string additionalDetails { get; set; }
        /// <summary>
        /// Unique ID (GUID) for the device used for sign-in.
        /// </summary>
        public virtual string deviceId { get; set; }
        /// <summary>
        /// Indicates the display name of the device used for the sign-in activity.
        /// </summary>
        public virtual string deviceDisplayName { get; set; }
        /// <summary>
        /// Indicates the Operating System name used for the sign-in activity.
        /// </summary>
        public virtual string deviceOperatingSystem { get; set; }
        /// <summary>
        /// Indicates the browser information of the used for sign-in.
        /// </summary>
        public virtual string deviceBrowser { get; set; }
        /// <summary>
        /// If TRUE, then the device is compliant.
        /// </summary>
        public virtual bool? deviceIsCompliant { get; set; }
        /// <summary>
        /// If TRUE, then the device is managed. Otherwise, returns FALSE.
        /// </summary>
        public virtual bool? deviceIsManaged { get; set; }
        /// <summary>
        /// Provides information about whether the signed-in device is workplace or Azure AD-joined.
        /// </summary>
        public virtual string deviceTrustType { get; set; }
        /// <summary>
        /// Provides the city where the sign-in originated.
        /// </summary>
        public virtual string city { get; set; }
        /// <summary>
        /// Provides the state where the sign-in originated.
        /// </summary>
        public virtual string state { get; set; }
        /// <summary>
        /// Provides the country code where the sign-in originated.
        /// </summary>
        public virtual string countryOrRegion { get; set; }
        /// <summary>
        /// Provides the altitude (in meters) from which the sign-in occurred.
        /// </summary>
        public virtual double? altitude { get; set; }
        /// <summary>
        /// Provides the latitude (in decimal degrees) from which the sign-in occurred.
        /// </summary>
        public virtual double? latitude { get; set; }
        /// <summary>
        /// Provides the longitude (in decimal degrees) from which the sign-in occurred.
        /// </summary>
        public virtual double? longitude { get; set; }
        /// <summary>
        /// Text form of the applied policy list; the success, failure and blocked lists below split
        /// it by outcome.
        /// </summary>
        public virtual string T_appliedConditionalAccessPolicies { get; set; }
        public virtual string conditionalAccessPoliciesNames { get; set; }
        public virtual string T_authenticationProcessingDetails { get; set; }
        public virtual string T_networkNames { get; set; }
        public virtual int networkType { get; set; }
        public virtual string T_authenticationDetails { get; set; }
        public virtual string T_authenticationRequirementPolicies { get; set; }
        public virtual long authenticationRequirementPolicyProvider { get; set; }
        public virtual long authenticationRequirementPolicyDetail { get; set; }
        public virtual Guid? resourceTenantId { get; set; }
        public virtual string T_signInEventTypes { get; set; }
        public virtual int signInEventTypesCode { get; set; }
        public virtual int signInSucceessStatus { get; set; }
        public virtual string T_successfulAppliedConditionalAccessPolicies { get; set; }
        public virtual string T_failedAppliedConditionalAccessPolicies { get; set; }
        public virtual string T_blockedAppliedConditionalAccessPolicies { get; set; }
        public virtual string T_failedEnforcedGrantControls { get; set; }
        public virtual string T_failedEnforcedSessionControls { get; set; }
        public virtual string domain { get; set; }
        public virtual bool isExternalUser { get; set; }

        /// <summary>
        ///     The unique identifier of the policy.
        /// </summary>
        public virtual Guid accessPolicyId { get; set; }

        /// <summary>
        ///     The display name of the policy.
        /// </summary>
        public virtual string accessPolicyDisplayName { get; set; }

        /// <summary>
        ///     Indicates the date and time the policy was created.The Timestamp type represents date and time information using ISO 8601 format and is always in UTC time.For example, midnight UTC on Jan 1, 2014 would look like this: '2014-01-01T00:00:00Z'
        /// </summary>
        public virtual DateTime? accessPolicyCreatedDateTime { get; set; }

        /// <summary>
        ///     Indicates the last modified date and time of the policy. The Timestamp type represents date and time information using ISO 8601 format and is always in UTC time.For example, midnight UTC on Jan 1, 2014 would look like this: '2014-01-01T00:00:00Z'
        /// </summary>
        public virtual DateTime? accessPolicyModifiedDateTime { get; set; }

        /// <summary>
        ///     Indicates whether the policy is in enabled, disabled or enabledForReportingButNotEnforced state.The possible values are: enabled, disabled, enabledForReportingButNotEnforced, unknownFutureValue.
        /// </summary>
        public virtual string accessPolicyState { get; set; }
        public virtual int stateCode { get; set; }
        public virtual string clientApplications { get; set; }
        /// <summary>
        /// Object graph from the policy. The include and exclude lists, counts and flags below are
        /// flattened copies of parts of it.
        /// </summary>
        public virtual Conditions conditions { get; set; }
        public virtual int userRiskLevelCode { get; set; }
        public virtual int signInRiskLevelCode { get; set; }
        public virtual long clientAppTypesCode { get; set; }
        public virtual string deviceStates { get; set; }
        public virtual string T_deviceStates { get; set; }
        public virtual int includeDeviceStatesFlag { get; set; }
        public virtual int excludeDeviceStatesFlag { get; set; }
        public virtual int deviceStatesCount { get; set; }
        public virtual int includeDevicesStatesCount { get; set; }
        public virtual int excludeDevicesStatesCount { get; set; }

        public virtual int includeDevicesFlag { get; set; }
        public virtual int excludeDevicesFlag { get; set; }
        public virtual int devicesCount { get; set; }
        public virtual int includeDevicesCount { get; set; }
        public virtual int excludeDevicesCount { get; set; }

        public virtual string includePlatformsList { get; set; }
        public virtual int includePlatformFlags { get; set; }
        public virtual int includePlatformsCount { get; set; }
        public virtual string excludePlatformsList { get; set; }
        public virtual int excludePlatformsCount { get; set; }
        public virtual int excludePlatformFlags { get; set; }

        public virtual string includeLocationsList { get; set; }
        public virtual int includeLocationFlag { get; set; }
        public virtual int includeLocationsCount { get; set; }
        public virtual string excludeLocationsList { get; set; }
        public virtual int excludeLocationsCount { get; set; }
        public virtual int excludeLocationFlag { get; set; }

        public virtual string includeApplicationsList { get; set; }
        /// <summary>
        /// Raw object list; T_includeApplicationsData below is its text column.
        /// </summary>
        public virtual List<object> incudeApplicationsData { get; set; }
        public virtual string T_includeApplicationsData { get; set; }
        public virtual int includeApplicationsCount { get; set; }

        public virtual string excludeApplicationsList { get; set; }
        public virtual List<object> excludeApplicationsData { get; set; }
        public virtual int excludeApplicationsCount { get; set; }
        public virtual string T_excludeApplicationsData { get; set; }
        public virtual string includeUserActionsList { get; set; }
        public virtual string includeUsersList { get; set; }
        public virtual List<object> includeUsersData { get; set; }
        public virtual string T_includeUsersData { get; set; }
        public virtual int includeUsersCount { get; set; }
        public virtual string excludeUsersList { get; set; }
        public virtual List<object> excludeUsersData { get; set; }
        public virtual int excludeUsersCount { get; set; }
        public virtual string T_excludeUsersData { get; set; }

        public virtual string includeGroupsList { get; set; }
        public virtual List<object> includeGroupsData { get; set; }
        public virtual string T_includeGroupsData { get; set; }
        public virtual int includeGroupsCount { get; set; }
        public virtual string excludeGroupsList { get; set; }
        public virtual List<object> excludeGroupsData { get; set; }
        public virtual string T_excludeGroupsData { get; set; }
        public virtual int excludeGroupsCount { get; set; }

        public virtual string includeRolesList { get; set; }
        public virtual List<object> includeRolesData { get; set; }
        public virtual string T_includeRolesData { get; set; }
        public virtual int includeRolesCount { get; set; }
        public virtual string excludeRolesList { get; set; }
        public virtual List<object> excludeRolesData { get; set; }
        public virtual string T_excludeRolesData { get; set; }
        public virtual int excludeRolesCount { get; set; }

        /// <summary>
        /// Keyed counts; T_ConditionAsJson and T_conditionalCount hold their text form for storage.
        /// </summary>
        public virtual Dictionary<string, int> conditionsAsJson { get; set; }
        public virtual string T_ConditionAsJson { get; set; }
        public virtual long hasConditionOn { get; set; }
        public virtual int conditionalFlag { get; set; }
        public virtual Dictionary<string, int> conditionalCount { get; set; }
        public virtual string T_conditionalCount { get; set; }
        /// <summary>
        /// Source object for the grantControls columns below; the same pattern holds for
        /// sessionControls.
        /// </summary>
        public virtual GrantControls grantControls { get; set; }
        public virtual int accessStateCode { get; set; }
        public virtual int grantControlsOperator { get; set; }
        public virtual List<object> grantControlsBuiltInControls { get; set; }
        public virtual string T_grantControlsBuiltInControls { get; set; }
        public virtual long grantControlsBuiltInControlsCode { get; set; }
        public virtual string grantControlsCustomAuthenticationFactors { get; set; }
        public virtual string grantControlsTermsOfUse { get; set; }

        public virtual SessionControls sessionControls { get; set; }
        public virtual int sessionControlFlags { get; set; }
        public virtual string sessionControlsApplicationEnforcedRestrictions { get; set; }
        public virtual string sessionControlsSignInFrequency { get; set; }
        public virtual int sessionControlsPersistentBrowser { get; set; }
        public virtual int sessionControlsCloudAppSecurity { get; set; }

        /// <summary>
        /// Separate counters per sign-in outcome, so a report can sum each one across rows.
        /// </summary>
        public virtual int signinStatus_Success { get; set; }
        public virtual int signinStatus_Failure { get; set; }
        public virtual int signinStatus_Interrupts { get; set; }
        public virtual int signinStatus_Resolved { get; set; }

        public virtual int conditionalAccessPolicyResultStatus { get; set; }

        public virtual long conditionsSatisfied { get; set; }
        public virtual int blockedSignIn { get; set; }
        public virtual int failedToAccessRequirement { get; set; }

        /// <summary>
        /// Values taken from the matching risk detection record and joined onto the sign-in row.
        /// </summary>
        public virtual long riskDetectionEventType { get; set; }
        public virtual int riskDetectionState { get; set; }
        public virtual int riskDetectionLevel { get; set; }
        public virtual string T_riskDetectionId { get; set; }
        public virtual int riskDetectionDetail { get; set; }
        public virtual string riskDetectionSource { get; set; }
        public virtual int riskDetectionTimingType { get; set; }

        public virtual DateTime signInUpdatedDateTime { get; set; }
        public virtual DateTime riskLastUpdatedDateTime { get; set; }
        public virtual int riskDetectionAggregatedLevel { get; set; }

        public virtual string ipAddressFromResourceProvider { get; set; }
        public virtual Guid? homeTenantId { get; set; }

        public virtual string signInIdentifier { get; set; }
        public virtual string signInIdentifierType { get; set; }
        /// <summary>
        ///     Indicates the user type. The possible values are member, guest or unknownFutureValue.
        /// </summary>
        public virtual int userTypeCode { get; set; }
        public virtual bool flaggedForReview { get; set; }
        /// <summary>
        ///     Satisfied authentication method. For example mfaDone = True if Multifactor authentication (MFA) authentication is performed
        /// </summary>
        public virtual int mfaSucceededStatus { get; set; }
        public virtual int deviceOperatingSystemCode { get; set; }
        public virtual string T_sessionLifetimePolicies { get; set; }
        public virtual string crossTenantAccessType { get; set; }
        public virtual long autonomousSystemNumber { get; set; }
        public virtual string signedInUserOrApplication { get; set; }

        /// <summary>
        /// Equal when tenant, partition, sign-in id and policy id all match; other fields are
        /// ignored.
        /// </summary>
        public override bool Equals(object obj)
        {

            // A direct cast, so an object of another type throws InvalidCastException. A null obj
            // gets through the cast, and the null-conditional checks then make the comparison
            // false.
            SignInAccessPolicyView s = (SignInAccessPolicyView)obj;
            if (s?.tenantId == tenantId
                && s?.partitionId == partitionId
                && s?.id == id
                && s?.accessPolicyId == accessPolicyId)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Key parts joined with "|" in the same order Equals uses, so equal rows hash alike.
        /// Tenant 5, partition 7, id "a", policy g gives "5|7|a|g". The separator keeps ids from
        /// shifting into a neighbouring field, unless an id itself holds "|".
        /// </summary>
        public override int GetHashCode()
        {
            // Combining properties to create a unique hash
            return string.Join("|", new List<object> { tenantId, partitionId, id, accessPolicyId }).GetHashCode();
        }

        /// <summary>
        /// Every instance returns the one cached view name from the map class.
        /// </summary>
        public virtual string GetTableName()
        {
            return SignInAccessPolicyViewMap.viewName;
        }
    }

    public class SignInAccessPolicyViewMap
    {
        /// <summary>
        /// Resolved once, when the map class is first initialised, through ReportsAPI from the
        /// view's type.
        /// </summary>
        public static string viewName = ReportsAPI.GetTableName(typeof(SignInAccessPolicyView));

        /// <summary>
        /// Always returns true and does no work here.
        /// </summary>
        public static bool CreateView()
        {
            return true;
        }
    }
}
