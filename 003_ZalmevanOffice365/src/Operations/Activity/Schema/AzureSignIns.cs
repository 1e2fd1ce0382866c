/*
 * Holds one Azure AD sign-in record for a tenant and flattens it into the columns it is stored in.
 * Transform is the entry point: it stamps the time fields, then runs the private Update methods in
 * a fixed order. These methods serialize nested objects and lists into the T_ string columns, turn
 * enum strings into integer codes or OR-ed bit sets, and copy nested device, location, MFA and
 * identity values into flat fields. Later steps read values that earlier ones set, such as the
 * status code and the resolved user name. Equals and GetHashCode identify a record by TenantId
 * plus id. The static updateRiskEvents merges a risk detection into an already stored sign-in and
 * then runs one session risk rule on that record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Zalmevan.Office365.PersistentObjects;
using NHibernate.Type;
using Zalmevan.Office365.Azure.Msol.Data;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Utils;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.Common.Constants;
using System.Text.RegularExpressions;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /*Note: 
     1) Fields with classes, lists were stored in two columns with "name" and "T_name"(<- Column that used for tranformation it will be "String" also empty <- since it indiates that the domain class/list was converted into Jsonstring). 
     You can easily find all these fields by the partten "T_" in PostgreSQL.
 
     2) Fields with String enums --> The missing field of the String enum is for the enum which is created right before the String field with the same name and ends by "Code".
     For more please see code of UpdateDeviceDetails() */

    //Azure SignIns Logs API Reference - https://developer.microsoft.com/en-us/graph/docs/api-reference/v1.0/resources/azure_activitylogs
    public class AzureSignIns
    {
        /// <summary>
        /// Id of the single property-update rule that TriggerSessionRiskPuRule looks up in
        /// PuRulesCache and runs; when the cache has no rule under this id, no rule runs.
        /// </summary>
        private const int SessionSummaryRiskPuRuleId = 600005;

        /// <summary>
        /// Together with id this is the record's identity in Equals, GetHashCode and the lookup in
        /// updateRiskEvents; it is also copied into every SignInAccessPolicy row written for this
        /// sign-in.
        /// </summary>
        public virtual int TenantId { get; set; }

        /// <summary>
        /// updateRiskEvents matches a risk detection's requestId against this value, within the
        /// same TenantId.
        /// </summary>
        public virtual string id { get; set; }

        /// <summary>
        /// Transform derives createdMonth from this value, so it must be set before Transform runs.
        /// </summary>
        public virtual DateTime createdDateTime { get; set; }

        public virtual string userDisplayName { get; set; }

        public virtual string userPrincipalName { get; set; }

        /// <summary>
        /// Raw user id text. UpdateUserAppGuid parses it into userGuid and then sets it to null, so
        /// after Transform it still holds text only when it was present but could not be parsed.
        /// </summary>
        public virtual string userId { get; set; }

        public virtual Guid? userGuid { get; set; }

        /// <summary>
        /// Raw application id text. UpdateUserAppGuid parses it into appGuid and then sets it to
        /// null; it keeps its text only when the Guid constructor threw.
        /// </summary>
        public virtual string appId { get; set; }

        /// <summary>
        /// Stays Guid.Empty when appId was missing or malformed; that value makes Transform skip
        /// registering the application name.
        /// </summary>
        public virtual Guid appGuid { get; set; }

        public virtual string appDisplayName { get; set; }

        public virtual string appOwnerTenantId { get; set; }

        public virtual string ipAddress { get; set; }

        public virtual string clientAppUsed { get; set; }

        /// <summary>
        /// Integer code of clientAppUsed, set by UpdateDeviceDetails with ClientAppUsed.Unknown
        /// passed as the fallback.
        /// </summary>
        public virtual int clientAppUsedCode { get; set; }

        public virtual string userAgent { get; set; }

        public virtual string correlationId { get; set; }

        public virtual string conditionalAccessStatus { get; set; }

        /// <summary>
        /// Code of conditionalAccessStatus, set first thing in
        /// UpadateAppliedConditionalAccessPolicies with UnknownFutureValue as the fallback.
        /// </summary>
        public virtual int conditionalAccessStatusCode { get; set; }

        public virtual string originalRequestId { get; set; }

        public virtual bool isInteractive { get; set; }

        public virtual string tokenIssuerName { get; set; }

        public virtual string tokenIssuerType { get; set; }

        /// <summary>
        /// Code of tokenIssuerType, set in UpdateDeviceDetails even when deviceDetail is null.
        /// </summary>
        public virtual int tokenIssuerTypeCode { get; set; }

        public virtual int processingTimeInMilliseconds { get; set; }


        public virtual string riskDetail { get; set; }

        /// <summary>
        /// Code of riskDetail, set in UpdateRiskDetails with RiskDetail.UnknownFutureValue as the
        /// fallback.
        /// </summary>
        public virtual int riskDetailCode { get; set; }

        public virtual string riskLevelAggregated { get; set; }

        public virtual int riskLevelAggregatedCode { get; set; }

        public virtual String riskLevelDuringSignIn { get; set; }

        public virtual int riskLevelDuringSignInCode { get; set; }

        public virtual String riskState { get; set; }

        public virtual int riskStateCode { get; set; }

        public virtual List<string> riskEventTypes { get; set; }

        /// <summary>
        /// Bit set built by OR-ing the code of each entry in riskEventTypes; it stays zero for a
        /// null or empty list. For example, entries whose codes are 2 and 8 give 10.
        /// </summary>
        public virtual long T_riskEventTypes { get; set; }

        public virtual List<string> riskEventTypes_v2 { get; set; }

        /// <summary>
        /// Same OR-ed bit set for riskEventTypes_v2, parsed with the same RiskEventTypes enum as
        /// the first list.
        /// </summary>
        public virtual long T_riskEventTypes_v2 { get; set; }


        public virtual string resourceDisplayName { get; set; }

        public virtual string resourceId { get; set; }

        public virtual Guid? resourceTenantId { get; set; }

        public virtual List<string> authenticationMethodsUsed { get; set; }

        /// <summary>
        /// Bit set OR-ed from every name in authenticationMethodsUsed by UpdateMfaDetails, with
        /// AuthenticationMethodsUsed.Unknown passed as the fallback.
        /// </summary>
        public virtual long T_authenticationMethodsUsed { get; set; }

        public virtual string authenticationRequirement { get; set; }

        public virtual AuthenticationProtocolType? authenticationProtocol { get; set; }

        public virtual OriginalTransferMethod? originalTransferMethod { get; set; }

        public virtual string alternateSignInName { get; set; }

        //For service accounts and app only singIns, identifies the service principal name of the resource
        public virtual string servicePrincipalName { get; set; }

        // User sign-in event types. Supported values are: interactiveUser, nonInteractiveUser, servicePrincipal, managedIdentity
        public virtual List<object> signInEventTypes { get; set; }

        public virtual string T_signInEventTypes { get; set; }

        /// <summary>
        /// OR of the codes of every entry in signInEventTypes. UpdateAllJsonStringDetails tests its
        /// bit of value 4 to choose between the service principal name and the user principal name.
        /// </summary>
        public virtual int signInEventTypesCode { get; set; }

        //For service accounts and app only singIns, identifies the service principal ID of the resource
        public virtual string servicePrincipalId { get; set; }

        //code (Int32) - provides the Azure AD error code which determines a successful (single) logon or the initial error and possible failure reasons (interrupted logons provide more than one entry for various errors until the logon is successful).
        //failureReason (String) - provides the error message or a more detailed explanation for the error code.
        public virtual SignInStatus status { get; set; }

        //Store Description from sign-In status
        public virtual int statusErrorCode { get; set; }

        /// <summary>
        /// Text looked up for statusErrorCode. It is set to an empty string when the lookup throws,
        /// and UpdateSignStatus searches it for "Interrupt" to classify the sign-in.
        /// </summary>
        public virtual string errorCodeDesc { get; set; }

        public virtual string failureReason { get; set; }

        public virtual string additionalDetails { get; set; }

        public virtual DeviceDetail deviceDetail { get; set; }

        /// <summary>
        /// The device fields below are copied from deviceDetail by UpdateDeviceDetails; all of them
        /// stay unset when deviceDetail is null.
        /// </summary>
        public virtual string deviceId { get; set; }

        public virtual string deviceDisplayName { get; set; }

        public virtual string deviceOperatingSystem { get; set; }

        public virtual string deviceBrowser { get; set; }

        public virtual bool? deviceIsCompliant { get; set; }

        public virtual bool? deviceIsManaged { get; set; }

        public virtual string deviceTrustType { get; set; }

        public virtual SignInLocation location { get; set; }

        /// <summary>
        /// city, state and countryOrRegion become "UNKNOWN" when the location object lacks them,
        /// but stay null when location itself is null.
        /// </summary>
        public virtual string city { get; set; }

        public virtual string state { get; set; }

        public virtual string countryOrRegion { get; set; }

        /// <summary>
        /// The three coordinates are copied only when location.geoCoordinates is present; otherwise
        /// they stay null.
        /// </summary>
        public virtual double? altitude { get; set; }

        public virtual double? latitude { get; set; }

        public virtual double? longitude { get; set; }

        public virtual MfaDetail mfaDetail { get; set; }

        /// <summary>
        /// Set only in the MFA branch of UpdateMfaDetails, from the first authentication step that
        /// is not a password step; it stays null in every other case.
        /// </summary>
        public virtual int? authMethod { get; set; }

        public virtual string authDetail { get; set; }

        public virtual List<AppliedConditionalAccessPolicy> appliedConditionalAccessPolicies { get; set; }

        /// <summary>
        /// JSON of the full policy list. The null-conditional call leaves it null when the list is
        /// null.
        /// </summary>
        public virtual string T_appliedConditionalAccessPolicies { get; set; }

        /// <summary>
        /// Display names of every applied policy joined with ", ", for example "A, B" for two
        /// policies named A and B.
        /// </summary>
        public virtual string conditionalAccessPoliciesNames { get; set; }

        public virtual List<string> successfulAppliedConditionalAccessPolicies { get; set; }

        public virtual string T_successfulAppliedConditionalAccessPolicies { get; set; }

        public virtual List<string> failedAppliedConditionalAccessPolicies { get; set; }

        public virtual string T_failedAppliedConditionalAccessPolicies { get; set; }

        public virtual List<string> successfulReportOnlyPolicies { get; set; }

        public virtual string T_successfulReportOnlyPolicies { get; set; }

        public virtual List<string> failedReportOnlyPolicies { get; set; }

        public virtual string T_failedReportOnlyPolicies { get; set; }

        public virtual List<string> blockedAppliedConditionalAccessPolicies { get; set; }

        public virtual string T_blockedAppliedConditionalAccessPolicies { get; set; }

        /// <summary>
        /// JSON of the union of enforced grant controls over every policy whose result is failure,
        /// so a control named by several policies appears once.
        /// </summary>
        public virtual string T_failedEnforcedGrantControls { get; set; }

        public virtual string T_failedEnforcedSessionControls { get; set; }

        public virtual List<object> authenticationProcessingDetails { get; set; }

        // SignInsStatus Success - 1  Failure - 2 Interrupt - 3 Unknown - Default 4
        public virtual int signInSucceessStatus { get; set; }

        public virtual string T_authenticationProcessingDetails { get; set; }

        public virtual List<NetworkLocationDetail> networkLocationDetails { get; set; }

        /// <summary>
        /// Rebuilt as a new list by UpdateNetworkDetails, which flattens the names of all network
        /// locations into it.
        /// </summary>
        public virtual List<object> networkNames { get; set; }

        public virtual string T_networkNames { get; set; }

        //Bit Flag Usage
        public virtual int networkType { get; set; }

        public virtual List<AuthenticationDetail> authenticationDetails { get; set; }

        public virtual string T_authenticationDetails { get; set; }

        //The "mfaSucceededStatus" field will set 1 if sign-insAuthenticationRequirement is MFA Required, 
        //     0 if MFA Required and got failed, jus set -1 (Not Applicable) if Single Start Authentication Required
        public virtual int? mfaSucceededStatus { get; set; }

        public virtual List<authenticationRequirementPolicy> authenticationRequirementPolicies { get; set; }

        public virtual string T_authenticationRequirementPolicies { get; set; }

        /// <summary>
        /// OR of the requirementProvider codes across all authenticationRequirementPolicies; the
        /// value 0 means the list was empty.
        /// </summary>
        public virtual long authenticationRequirementPolicyProvider { get; set; }

        /// <summary>
        /// OR of the detail codes across all authenticationRequirementPolicies, parsed with
        /// AuthenticationRequirementPolicyDetail.Unknown as the fallback.
        /// </summary>
        public virtual long authenticationRequirementPolicyDetail { get; set; }

        //To get the count of Sucess Status With the help of Reports Service
        public virtual int signinStatus_Success { get; set; }

        //To get the count of Failure Status With the help of Reports Service
        public virtual int signinStatus_Failure { get; set; }

        //To get the count of Interrupt Status With the help of Reports Service
        public virtual int signinStatus_Interrupts { get; set; }

        //To get the count of Resolved Risk States With the helpof Reports Service
        public virtual int signinStatus_Resolved { get; set; }

        /// <summary>
        /// This field and the risk detection fields after it are written by updateRiskEvents on the
        /// stored record, not by Transform. This one accumulates each merged detection's event type
        /// code with OR.
        /// </summary>
        public virtual long riskDetectionEventType { get; set; }

        /// <summary>
        /// Overwritten with the state code of the most recently merged detection.
        /// </summary>
        public virtual int riskDetectionState { get; set; }

        /// <summary>
        /// Keeps the highest risk level code among the merged detections.
        /// </summary>
        public virtual int riskDetectionLevel { get; set; }

        public virtual int riskDetectionDetail { get; set; }

        public virtual string riskDetectionSource { get; set; }

        /// <summary>
        /// OR of the timing type codes of all merged detections.
        /// </summary>
        public virtual int riskDetectionTimingType { get; set; }

        /// <summary>
        /// Set in Transform and set again in updateRiskEvents whenever a detection is merged into
        /// the record.
        /// </summary>
        public virtual DateTime signInUpdatedDateTime { get; set; }

        /// <summary>
        /// The lastUpdatedDateTime of the most recently merged detection.
        /// </summary>
        public virtual DateTime riskLastUpdatedDateTime { get; set; }

        public virtual HashSet<string> riskDetectionId { get; set; }

        /// <summary>
        /// JSON array of the ids of the risk detections merged into this sign-in. updateRiskEvents
        /// reads it to choose between updating and inserting a detection, then writes it back with
        /// the new id added.
        /// </summary>
        public virtual string T_riskDetectionId { get; set; }

        //Store Aggregated Level Priority Wise from RiskState
        public virtual int riskDetectionAggregatedLevel { get; set; }

        /*Store Resolved Risk State Count From signinStatus_Resolved whose value are 1 
        and It Indicates the Risk state is Resolved and It will calute at the time of On Insert*/
        public virtual int resolvedTime { get; set; }

        public virtual string ipAddressFromResourceProvider { get; set; }

        public virtual Guid? homeTenantId { get; set; }

        public virtual string signInIdentifier { get; set; }

        public virtual string signInIdentifierType { get; set; }

        public virtual string userType { get; set; }

        /// <summary>
        /// Code of userType, set in the last step of UpdateUserAppGuid with
        /// AzureSignInUserType.Unknown as the fallback.
        /// </summary>
        public virtual int userTypeCode { get; set; }

        public virtual bool flaggedForReview { get; set; }

        /// <summary>
        /// Code parsed from deviceOperatingSystem after its digits and hyphens have been removed.
        /// </summary>
        public virtual int deviceOperatingSystemCode { get; set; }

        public virtual List<object> sessionLifetimePolicies { get; set; }

        public virtual string T_sessionLifetimePolicies { get; set; }

        /// <summary>
        /// Taken from userPrincipalName after any GUID-to-name replacement by the cache lookup.
        /// </summary>
        public virtual string domain { get; set; }

        /// <summary>
        /// Either servicePrincipalName or userPrincipalName, chosen from signInEventTypesCode in
        /// UpdateAllJsonStringDetails.
        /// </summary>
        public virtual string signedInUserOrApplication { get; set; }

        public virtual string crossTenantAccessType { get; set; }

        /// <summary>
        /// Parsed from crossTenantAccessType as a flag set in Transform.
        /// </summary>
        public virtual int crossTenantAccessTypeCode { get; set; }

        public virtual long autonomousSystemNumber { get; set; }

        // Indicates whether the user user was from another cloud
        public virtual bool isExternalUser { get; set; }

        // Indicates whether the account authentication was through another cloud
        public virtual bool isExternalLogin { get; set; }

        /// <summary>
        /// Set in Transform from its own DateTime.UtcNow read, so it can differ by a few ticks from
        /// signInUpdatedDateTime.
        /// </summary>
        public virtual DateTime insertTime { get; set; }

        public virtual AuthenticationAppDeviceDetails authenticationAppDeviceDetails { get; set; }

        /// <summary>
        /// The four authentication app fields are copied from authenticationAppDeviceDetails and
        /// stay unset when that object is null.
        /// </summary>
        public virtual string authenticationAppDeviceId { get; set; }

        public virtual string authenticationAppDeviceOperatingSystem { get; set; }

        public virtual string authenticationClientApp { get; set; }

        public virtual string authenticationAppVersion { get; set; }

        public virtual List<AuthenticationAppPolicyDetails> authenticationAppPolicyEvaluationDetails { get; set; }

        public virtual string T_authenticationAppPolicyEvaluationDetails { get; set; }

        public virtual string clientCredentialType { get; set; }

        public virtual string federatedCredentialId { get; set; }

        public virtual Guid? resourceServicePrincipalId { get; set; }

        public virtual PrivateLinkDetails privateLinkDetails { get; set; }

        public virtual string T_privateLinkDetails { get; set; }

        public virtual string uniqueTokenIdentifier { get; set; }

        //sessionID attribute in original JSON
        public virtual string sessionId { get; set; }

        public virtual string incomingTokenType { get; set; }

        /// <summary>
        /// The first day of createdDateTime's month at midnight; Transform derives it.
        /// </summary>
        public virtual DateTime createdMonth { get; set; }

        public virtual ManagedIdentity managedServiceIdentity { get; set; }

        public virtual string associatedResourceId { get; set; }

        public virtual string federatedTokenId { get; set; }

        public virtual string federatedTokenIssuer { get; set; }

        /// <summary>
        /// Code of managedServiceIdentity.msiType, with UnknownFutureValue as the fallback.
        /// </summary>
        public virtual int managedIdentityTypeCode { get; set; }

        public virtual List<string> interruptedReportOnlyPolicies { get; set; }

        public virtual string T_interruptedReportOnlyPolicies { get; set; }

        public virtual string homeTenantName { get; set; }

        public virtual bool isTenantRestricted { get; set; }


        //For service accounts and app only singIns, identifies the CredentialKeyId which was used by the application
        public virtual string servicePrincipalCredentialKeyId { get; set; }

        public virtual string servicePrincipalCredentialThumbprint { get; set; }

        public virtual string resourceOwnerTenantId { get; set; }

        public virtual string clientSessionId { get; set; }

        public virtual string globalSecureAccessIpAddress { get; set; }

        public virtual bool isThroughGlobalSecureAccess { get; set; }

        public virtual List<string> conditionalAccessAudiences { get; set; }

        public virtual string T_conditionalAccessAudiences { get; set; }

        public virtual string azureResourceId { get; set; }

        public virtual AgentSignIn agent { get; set; }

        public virtual string T_agent { get; set; }

        public virtual List<AppliedAuthenticationEventListener> appliedEventListeners { get; set; }

        public virtual string T_appliedEventListeners { get; set; }

        public virtual List<AuthenticationContext>? authenticationContextClassReferences { get; set; }

        public virtual string? T_authenticationContextClassReferences { get; set; }

        public virtual TokenProtectionStatusDetails? tokenProtectionStatusDetails { get; set; }

        /// <summary>
        /// Falls back to TokenProtectionStatus.UnknownFutureValue when tokenProtectionStatusDetails
        /// is null.
        /// </summary>
        public virtual TokenProtectionStatus? signInSessionStatus { get; set; }

        public virtual string? signInSessionStatusCode { get; set; }


        /// <summary>
        /// Returns the table name held by AzureSignInsMap, so the name of the stored table lives in
        /// one place.
        /// </summary>
        public virtual string GetTableName()
        {
            return AzureSignInsMap.tableName;
        }

        /// <summary>
        /// Flattens the record before persistence. The order of calls matters. UpdateUserAppGuid
        /// must run first, because the application registration reads appGuid and
        /// UpdateAllJsonStringDetails reads the user principal name it may replace.
        /// UpdateSignStatus must run before UpdateMfaDetails and
        /// UpadateAppliedConditionalAccessPolicies, because those read statusErrorCode and
        /// signInSucceessStatus.
        /// </summary>
        public virtual void Transform()
        {
            // Both timestamps are taken in UTC.
            signInUpdatedDateTime = DateTime.UtcNow;
            insertTime = DateTime.UtcNow;
            // The result has Kind Unspecified. For example, a sign-in created on the 17th of a
            // month at 14:05 maps to the 1st of that month at 00:00.
            createdMonth = new DateTime(createdDateTime.Year, createdDateTime.Month, 1);

            UpdateUserAppGuid();
            UpdateRiskDetails();
            // appId has already been cleared when it parsed as a Guid, so the check reads appGuid,
            // which stays empty when the raw value was missing or unparsable.
            if (appGuid != Guid.Empty && appDisplayName != null)
                UpdateNewlySignedInApp();

            // The raw crossTenantAccessType string is kept, and the parsed flags are stored beside
            // it.
            crossTenantAccessTypeCode = PowerShellDataParser.ParseEnumFlag<CrossTenantAccessType>(crossTenantAccessType);

            // When tokenProtectionStatusDetails is null, the status falls back to
            // UnknownFutureValue and the code text becomes null.
            signInSessionStatus = tokenProtectionStatusDetails?.signInSessionStatus ?? TokenProtectionStatus.UnknownFutureValue;
            signInSessionStatusCode = tokenProtectionStatusDetails?.signInSessionStatusCode.ToString();

            // Each Update step catches and logs its own exceptions. A failure leaves that step's
            // fields partly set but does not stop the steps after it.
            UpdateAllJsonStringDetails();
            // Sets statusErrorCode and signInSucceessStatus, which UpdateMfaDetails and the
            // conditional access step below depend on.
            UpdateSignStatus();
            UpdateDeviceDetails();
            // Fills city, state and country, falling back to an IP lookup on ipAddress when the
            // country is missing.
            UpdateLocationDetails();
            UpdateNetworkDetails();
            UpdateMfaDetails();
            // Besides filling fields on this object, this step bulk-inserts SignInAccessPolicy
            // rows into the database.
            UpadateAppliedConditionalAccessPolicies();
            UpdateAuthenticationAppDeviceDetails();
            UpdateManagedIdentityDetails();
        }

        /// <summary>
        /// Builds the bit set of authentication methods used and decides the MFA outcome. The MFA
        /// branch is taken only when there are authentication steps, the requirement compares
        /// case-insensitively to "multifactorauthentication", and the error code is not 53003.
        /// </summary>
        private void UpdateMfaDetails()
        {
            try
            {
                // Each method name contributes its code with OR; for example, two methods with
                // codes 1 and 2 give 3.
                foreach (string authMethodUsed in authenticationMethodsUsed)
                {
                    T_authenticationMethodsUsed |= EnumUtil.longEnumParser<AuthenticationMethodsUsed>(authMethodUsed, AuthenticationMethodsUsed.Unknown, true);
                }

                //Sign-ins' AuthenticationDetail's Key Attribute will always contains "MFA Required" value and "UnkownFutureValue" 
                //If the MTS's AzureSignIns Log's authenticationRequirement key value will set to "multiFactorAuthentication"
                if (authenticationDetails.Count > 0 && authenticationRequirement.ToLower() == "multifactorauthentication" &&
                    statusErrorCode != 53003)//(MFA_Required_Blocked_By_Admin)
                {
                    // Takes the first step whose method is neither "Password" nor "Previously
                    // satisfied", using an exact, case-sensitive match. Example: steps [Password,
                    // succeeded] then [text message, failed] give the text message's method and
                    // detail, and because the last step failed, mfaSucceededStatus becomes 0.
                    foreach (AuthenticationDetail authDetails in authenticationDetails)
                    {
                        if (authDetails.authenticationMethod != "Password" && authDetails.authenticationMethod != "Previously satisfied")
                        {
                            // If no step qualifies, authMethod and authDetail stay null, but
                            // mfaSucceededStatus is still decided by the last step.
                            authMethod = EnumUtil.intEnumParser<AuthMethod>(authDetails.authenticationMethod, AuthMethod.Unknown, true);
                            authDetail = authDetails.authenticationMethodDetail;
                            break;
                        }
                    }
                    //If the mfa process applied -> last details of the applied MFA attempts is the result of the MFA process
                    if (authenticationDetails.Last().succeeded)
                        mfaSucceededStatus = 1;
                    else
                        mfaSucceededStatus = 0;
                }
                else
                    mfaSucceededStatus = -1;//(Not_Applicable) - No MFA Attempt were applied

            }
            catch (Exception ex)
            {
                // The log message carries both input lists so the entry that failed to parse can
                // be traced.
                Log.Exception(ex, "Exception occurred while parsing the Mfa and authentication details : authenticationDetails : " +
                    authenticationDetails.ToJsonString() + ", authenticationMethodsUsed : " + authenticationMethodsUsed.ToJsonString());
            }
        }

        /// <summary>
        /// Serializes nested lists and objects into the T_ string columns and ORs several string
        /// lists into bit sets. One try covers the whole body, so an exception at any step skips
        /// every later assignment in this method, including signedInUserOrApplication.
        /// </summary>
        private void UpdateAllJsonStringDetails()
        {
            try
            {
                // The JSON is stored before the flags are derived from the same list.
                T_authenticationRequirementPolicies = authenticationRequirementPolicies.ToJsonString();

                // For example, two policies whose provider codes are 1 and 4 give
                // authenticationRequirementPolicyProvider 5; their detail codes combine the same
                // way.
                foreach (authenticationRequirementPolicy policy in authenticationRequirementPolicies)
                {
                    //Bit Flag Usage
                    authenticationRequirementPolicyProvider |= EnumUtil.longEnumParser<RequirementProvider>(policy.requirementProvider.ToString(), RequirementProvider.Unknown, true);
                    //Bit Flag Usage
                    authenticationRequirementPolicyDetail |= EnumUtil.longEnumParser<AuthenticationRequirementPolicyDetail>(policy.detail, AuthenticationRequirementPolicyDetail.Unknown, true);
                }

                T_appliedConditionalAccessPolicies = appliedConditionalAccessPolicies?.ToJsonString();
                T_authenticationProcessingDetails = authenticationProcessingDetails?.ToJsonString();

                // The guard leaves signInEventTypesCode at zero for a null or empty list. The
                // foreach casts each object element to string.
                if (signInEventTypes != null && signInEventTypes.Count > 0)
                {
                    foreach (string eventType in signInEventTypes)
                        signInEventTypesCode |= EnumUtil.intEnumParser<SignInEventTypes>(eventType, SignInEventTypes.UnknownFutureValue, true);
                }

                T_signInEventTypes = signInEventTypes.ToJsonString();

                T_authenticationDetails = authenticationDetails.ToJsonString();

                T_sessionLifetimePolicies = sessionLifetimePolicies.ToJsonString();


                // The bit of value 4 selects servicePrincipalName. For example, a code of 5 (1|4)
                // picks the service principal name, and a code of 1 picks the user principal name.
                if ((signInEventTypesCode & 4) == 4)
                    signedInUserOrApplication = servicePrincipalName;
                else
                    signedInUserOrApplication = userPrincipalName;

                T_authenticationAppPolicyEvaluationDetails = authenticationAppPolicyEvaluationDetails.ToJsonString();
                T_privateLinkDetails = privateLinkDetails.ToJsonString();
                // The null-conditional calls leave these columns null, rather than serialized,
                // when their source is null.
                T_agent = agent?.ToJsonString();
                T_appliedEventListeners = appliedEventListeners?.ToJsonString();
                T_authenticationContextClassReferences = authenticationContextClassReferences?.ToJsonString();
                T_conditionalAccessAudiences = conditionalAccessAudiences?.ToJsonString();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception occurred while parsing the Sign-ins Json string based data ");
            }
        }



        /// <summary>
        /// Sorts each applied conditional access policy by result into name lists and builds one
        /// SignInAccessPolicy row per success or failure policy. A row carries result 0 for block,
        /// 1 for success or 2 for failure, plus the OR of the satisfied condition codes. All rows
        /// for this sign-in are bulk-inserted at the end.
        /// </summary>
        private void UpadateAppliedConditionalAccessPolicies()
        {
            try
            {
                conditionalAccessStatusCode = EnumUtil.intEnumParser<ConditionalAccessStatus>(conditionalAccessStatus, ConditionalAccessStatus.UnknownFutureValue, true);

                // HashSets, so a control enforced by several failed policies is serialized once.
                HashSet<string> failedControls = new HashSet<string>();
                HashSet<string> failedSessionControls = new HashSet<string>();

                // Declared outside the loop, so once a blocking policy is seen the flag stays
                // false for every later policy in the list.
                bool signInNotBlocked = true;

                // When the list is null, the result lists are not created here, so the
                // serialization below sees whatever they already held.
                if (appliedConditionalAccessPolicies != null)
                {
                    successfulAppliedConditionalAccessPolicies = new List<string>();
                    failedAppliedConditionalAccessPolicies = new List<string>();
                    blockedAppliedConditionalAccessPolicies = new List<string>();
                    successfulReportOnlyPolicies = new List<string>();
                    failedReportOnlyPolicies = new List<string>();
                    interruptedReportOnlyPolicies = new List<string>();
                    // Collects rows for this sign-in only; they are written together by the single
                    // bulk insert below.
                    List<SignInAccessPolicy> signInAccessPolicyList = new List<SignInAccessPolicy>();

                    foreach (AppliedConditionalAccessPolicy policy in appliedConditionalAccessPolicies)
                    {
                        // Reset for each policy, so the condition bits of one policy never leak
                        // into another policy's row.
                        long conditionsSatisfied = 0;
                        SignInAccessPolicy accessPolicy = new SignInAccessPolicy();

                        // Policies are skipped for interrupted sign-ins (status 3 from
                        // UpdateSignStatus): no list entries and no rows are added, but the empty
                        // control sets are still serialized and the policy names still joined.
                        if (signInSucceessStatus != 3)
                        {
                            // Result strings are compared after lowercasing, so "Failure" and
                            // "failure" match alike.
                            if (policy.result.ToLower() == "failure")
                            {
                                if (policy.enforcedGrantControls.Count > 0)
                                    failedControls.UnionWith(policy.enforcedGrantControls);
                                if (policy.enforcedSessionControls.Count > 0)
                                    failedSessionControls.UnionWith(policy.enforcedSessionControls);


                                // conditionsSatisfied is a comma-separated list. Each name's code
                                // is OR-ed in; for example, "application,users" gives the OR of
                                // those two codes.
                                foreach (string condition in policy.conditionsSatisfied.Split(','))
                                    conditionsSatisfied |= EnumUtil.longEnumParser<SignInsConditionalSetEntity>(condition, SignInsConditionalSetEntity.Unknown, true);

                                // Only the exact spellings "Block" and "block" count as a blocking
                                // grant control.
                                if (policy.enforcedGrantControls.Contains("Block") || policy.enforcedGrantControls.Contains("block"))
                                {
                                    blockedAppliedConditionalAccessPolicies.Add(policy.displayName);
                                    // 0-Block
                                    signInAccessPolicyList.Add(accessPolicy.setAttributes(TenantId, this.id, policy.id, policy.displayName, 0, conditionsSatisfied));
                                    signInNotBlocked = false;
                                }
                                //Failed to meet conditions
                                else
                                {
                                    // Trace with two failure policies where the first enforces
                                    // Block: the first goes to the blocked list with a result 0
                                    // row and clears signInNotBlocked. The second lands here but
                                    // gets no result 2 row, because the flag stays false. A
                                    // failure policy seen before any block gets a result 2 row.
                                    failedAppliedConditionalAccessPolicies.Add(policy.displayName);
                                }
                                // 2-Failure
                                if (signInNotBlocked)
                                    signInAccessPolicyList.Add(accessPolicy.setAttributes(TenantId, this.id, policy.id, policy.displayName, 2, conditionsSatisfied));


                            }
                            else if (policy.result.ToLower() == "success")
                            {
                                // Successful policies always get a result 1 row, whether or not an
                                // earlier policy blocked the sign-in.
                                successfulAppliedConditionalAccessPolicies.Add(policy.displayName);

                                foreach (string condition in policy.conditionsSatisfied.Split(','))
                                    conditionsSatisfied |= EnumUtil.longEnumParser<SignInsConditionalSetEntity>(condition, SignInsConditionalSetEntity.Unknown, true);

                                // 1-Success
                                signInAccessPolicyList.Add(accessPolicy.setAttributes(TenantId, this.id, policy.id, policy.displayName, 1, conditionsSatisfied));
                            }
                            else if (policy.result.ToLower() == "reportonlyfailure")
                            {
                                // Report-only results only fill name lists. They produce no
                                // SignInAccessPolicy rows and no condition bits.
                                failedReportOnlyPolicies.Add(policy.displayName);
                            }
                            else if (policy.result.ToLower() == "reportonlysuccess")
                            {
                                successfulReportOnlyPolicies.Add(policy.displayName);
                            }
                            else if (policy.result.ToLower() == "reportonlyinterrupted")
                            {
                                interruptedReportOnlyPolicies.Add(policy.displayName);
                            }

                        }
                    }

                    T_failedEnforcedGrantControls = failedControls.ToJsonString();
                    T_failedEnforcedSessionControls = failedSessionControls.ToJsonString();

                    // Names of all policies are joined, including skipped and report-only ones.
                    conditionalAccessPoliciesNames = string.Join(", ", appliedConditionalAccessPolicies.Select(x => x.displayName));

                    // Runs once per Transform call and is reached whenever the policy list is
                    // non-null, even when no rows were collected.
                    DBService.BulkInsert<SignInAccessPolicy>(signInAccessPolicyList);
                }
                // These six serializations run outside the null check, so they also run when
                // appliedConditionalAccessPolicies is null.
                T_successfulAppliedConditionalAccessPolicies = successfulAppliedConditionalAccessPolicies.ToJsonString();
                T_failedAppliedConditionalAccessPolicies = failedAppliedConditionalAccessPolicies.ToJsonString();
                T_blockedAppliedConditionalAccessPolicies = blockedAppliedConditionalAccessPolicies.ToJsonString();

                T_successfulReportOnlyPolicies = successfulReportOnlyPolicies.ToJsonString();
                T_failedReportOnlyPolicies = failedReportOnlyPolicies.ToJsonString();
                T_interruptedReportOnlyPolicies = interruptedReportOnlyPolicies.ToJsonString();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception occurred in parsing the appliedConditional Access Policies");
            }
        }

        /// <summary>
        /// Copies the error code, failure reason and details out of status, looks up the code's
        /// description and classifies the sign-in. When it completes, exactly one of
        /// signinStatus_Success, signinStatus_Failure and signinStatus_Interrupts is 1, and
        /// signInSucceessStatus holds the matching value.
        /// </summary>
        private void UpdateSignStatus()
        {
            try
            {
                // status is dereferenced here without a null check. A null status therefore throws
                // before any classification, leaving the counters and signInSucceessStatus
                // unchanged.
                statusErrorCode = Convert.ToInt32(status.errorCode);
                failureReason = status?.failureReason;
                additionalDetails = status?.additionalDetails;

                // The inner try makes a missing description non-fatal: classification still runs
                // on an empty description.
                try
                {
                    errorCodeDesc = AzureErrorCodesCollection.Get(statusErrorCode);
                }
                catch (Exception ex)
                {
                    errorCodeDesc = "";
                    Log.Info($"Error Code Description not found for the ErrorCode : {statusErrorCode}");
                    Log.Warn($"Exception Occured AzureSignIns : {ex.GetBaseException()}");
                }

                // Trace: code 0 gives success. Code 50058 gives interrupt even when its
                // description lacks the word. Any other nonzero code whose description contains
                // "interrupt" in any letter case gives interrupt. All remaining codes give
                // failure.
                if (statusErrorCode == 0)
                {
                    signinStatus_Success = 1;
                    signInSucceessStatus = 1;
                }
                else if (
                    errorCodeDesc.Contains("Interrupt", StringComparison.OrdinalIgnoreCase) ||
                    statusErrorCode.EqualsAnyOf(65001, 16000, 50055, 50129, 50097, 50058)
                    )
                {
                    signinStatus_Interrupts = 1;
                    signInSucceessStatus = 3;
                }
                else
                {
                    signinStatus_Failure = 1;
                    signInSucceessStatus = 2;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception Occurred in parsing Sign-in Status details : " + this.status.ToJsonString());
            }
        }

        //Map the Network details
        private void UpdateNetworkDetails()
        {
            try
            {
                // Starts from a new list, so names from earlier data are never carried over.
                networkNames = new List<object>();
                // Each location's type code is OR-ed into networkType, and its names are appended
                // in order.
                if (networkLocationDetails.Count > 0)
                {
                    foreach (NetworkLocationDetail networkLocation in networkLocationDetails)
                    {
                        networkType |= EnumUtil.intEnumParser<SignInNetworkTypes>(networkLocation.networkType, SignInNetworkTypes.unknownFutureValue, true);
                        networkNames.AddRange(networkLocation.networkNames);
                    }
                }
                // Serialized even when no network locations exist, so the column reflects the
                // empty list.
                T_networkNames = networkNames.ToJsonString();
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception occurred in parsing Network Sign-in details :" + networkLocationDetails.ToJsonString());
            }
        }

        //Map the Sign-in Location details
        private void UpdateLocationDetails()
        {
            try
            {
                // When location is null, none of the location fields are touched.
                if (location != null)
                {
                    // Null or empty parts become the literal "UNKNOWN"; the country check below
                    // relies on that exact spelling.
                    city = location.city.IsNullOrEmpty() ? "UNKNOWN" : location.city;
                    state = location.state.IsNullOrEmpty() ? "UNKNOWN" : location.state;
                    countryOrRegion = location.countryOrRegion.IsNullOrEmpty() ? "UNKNOWN" : location.countryOrRegion;

                    // Falls back to the country looked up from ipAddress, using the lookup's
                    // "country_code" entry. If the lookup returns null, the value stays "UNKNOWN".
                    if (countryOrRegion == "UNKNOWN")
                    {
                        var locationData = IPUtil.IpToCountryConversion(ipAddress);
                        if (locationData != null)
                            countryOrRegion = locationData["country_code"];
                    }

                    // The coordinates may be null individually; they are copied as-is.
                    if (location.geoCoordinates != null)
                    {
                        var points = location.geoCoordinates;

                        altitude = points.altitude;
                        latitude = points.latitude;
                        longitude = points.longitude;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception in parsing the Location Sign-in data :" + location.ToJsonString());
            }
        }

        //Map Device detail attributes
        private void UpdateDeviceDetails()
        {
            try
            {
                //Parsing String Based AzureSignIns data 
                tokenIssuerTypeCode = EnumUtil.intEnumParser<TokenIssuerType>(tokenIssuerType, TokenIssuerType.UnknownFutureValue, true);

                //Parsing String Based AzureSignIns data 
                clientAppUsedCode = EnumUtil.intEnumParser<ClientAppUsed>(clientAppUsed, ClientAppUsed.Unknown, true);

                // The issuer and client app codes above are set even when deviceDetail is null;
                // only the device fields depend on it.
                if (deviceDetail != null)
                {
                    //Parsing String Based AzureSignIns data  
                    deviceId = deviceDetail.deviceId;
                    deviceDisplayName = deviceDetail.displayName;
                    deviceOperatingSystem = deviceDetail.operatingSystem;
                    // Digits and hyphens are stripped before parsing, so "Windows 10" becomes
                    // "Windows " with a trailing space. If deviceOperatingSystem is null,
                    // Regex.Replace throws, JustTry returns null, and null is what gets parsed.
                    deviceOperatingSystemCode = EnumUtil.intEnumParser<SignInDeviceOperatingSystem>(ExceptionUtil.JustTry<string>(() => Regex.Replace(deviceOperatingSystem, @"[\d-]", string.Empty), null), SignInDeviceOperatingSystem.Unknown, true);
                    deviceBrowser = deviceDetail.browser;
                    deviceIsCompliant = deviceDetail.isCompliant;
                    deviceIsManaged = deviceDetail.isManaged;
                    deviceTrustType = deviceDetail.trustType;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception occurred while parsing the device details : " + deviceDetail.ToJsonString());
            }
        }

        //This Method for Add a Newly Signed In Application 
        private void UpdateNewlySignedInApp()
        {
            try
            {
                // AppIdName is a static cache shared by all sign-ins in the process, so each
                // application is registered only once per process.
                bool found = ApplicationNameCollection.AppIdName.ContainsKey(appGuid);
                if (!found)
                {
                    var aN = new SignInApplicationName();
                    // The log line is written even on the Guid.Empty path, which adds nothing.
                    Log.Info("Added Application Name : " + appGuid + " : " + appDisplayName);
                    // The all-zero id is never added to the cache or the store.
                    if (appGuid != Guid.Empty)
                    {
                        // Stores the name, then adds it to the cache, then raises a tracker event
                        // whose value is "displayName|guid".
                        aN.addApplicationName(appGuid, appDisplayName);
                        ApplicationNameCollection.AppIdName.Add(appGuid, appDisplayName);

                        Tracker.UpdateAppEvent("AzureSignInNewAppFound", appDisplayName + "|" + appGuid);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception occurred while Adding the Newly signed in Application Name");
            }
        }

        //RiskDetailCode & RiskEventTypes & RiskLevelAggregated & RiskLevelDuringSignIn & RiskState
        private void UpdateRiskDetails()
        {
            // One try covers all the conversions, so an exception leaves every later code at its
            // previous value.
            try
            {
                //Parsing String Based AzureSignIns data 
                riskDetailCode = EnumUtil.intEnumParser<RiskDetail>(riskDetail, RiskDetail.UnknownFutureValue, true);

                // Null lists leave their bit set at zero.
                if (riskEventTypes != null)
                {
                    foreach (string riskEvent in riskEventTypes)
                    {
                        //Bit Flag Usage
                        T_riskEventTypes |= EnumUtil.longEnumParser<RiskEventTypes>(riskEvent, RiskEventTypes.UnknownFutureValue, true);
                    }
                }

                if (riskEventTypes_v2 != null)
                {
                    foreach (string riskEvent in riskEventTypes_v2)
                    {
                        //Bit Flag Usage
                        T_riskEventTypes_v2 |= EnumUtil.longEnumParser<RiskEventTypes>(riskEvent, RiskEventTypes.UnknownFutureValue, true);
                    }
                }


                // Both risk level strings are parsed with the same RiskLevel enum and the same
                // fallback.
                riskLevelAggregatedCode = EnumUtil.intEnumParser<RiskLevel>(riskLevelAggregated, RiskLevel.UnknownFutureValue, true);

                riskLevelDuringSignInCode = EnumUtil.intEnumParser<RiskLevel>(riskLevelDuringSignIn, RiskLevel.UnknownFutureValue, true);

                riskStateCode = EnumUtil.intEnumParser<RiskState>(riskState, RiskState.UnknownFutureValue, true);

            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Exception occurred while parsing the Risk based details : RiskDetail : {riskDetail}, RiskEventTypes : {this.riskEventTypes.ToJsonString()} : RiskEventTypesV2 : {this.riskEventTypes_v2.ToJsonString()} : RiskLevelAggregated : {this.riskLevelAggregated}, RiskLevelDuring SignIn: {this.riskLevelDuringSignIn}, RiskState : {this.riskState}");
            }
        }

        //Here we are parsing userId, userPrincipalName, appId and userDisplayName's GUID
        private void UpdateUserAppGuid()
        {
            try
            {
                // The method runs four independent try blocks, so a failure in one step does not
                // skip the steps after it.
                Guid tempGUID;
                //If a greater number of SignIns have userPrincipalName in Guid then the below can ignore
                if (Guid.TryParse(userPrincipalName, out tempGUID))
                {
                    // When the principal name is itself a GUID, both it and userDisplayName are
                    // replaced by the name cached for this tenant. If the result still parses as a
                    // GUID, the cache had no entry for it and a warning is logged.
                    userDisplayName = userPrincipalName = UserIdCache.getUpn(TenantId, tempGUID);
                    if (Guid.TryParse(userPrincipalName, out tempGUID))
                        Log.Warn("UserPrincipalName not available in Cache for the GUID : " + userPrincipalName);
                }
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Enabled("Exception occurred while parsing the GUID to userPrincipalName : " + userPrincipalName + " - ExMessage: " + e.Message);
            }
            //Here we are parsing String to GUID for userId and userPrincipalName
            try
            {
                if (!userPrincipalName.IsNullOrEmpty())
                {
                    // Runs after the cache replacement above, so the domain comes from the
                    // resolved name.
                    domain = ParseUtil.GetDomainNameFromEmail(userPrincipalName);
                }

                // new Guid throws FormatException for malformed text. In that case userId keeps
                // its text, and the "#EXT#" check below is skipped because it sits in the same try
                // block.
                if (!userId.IsNullOrEmpty())
                {
                    userGuid = new Guid(userId);
                    userId = null;
                }

                //Determines whether the Email is external and if so, sets the isExternalUser attribute to true
                if (userPrincipalName.Contains("#EXT#", StringComparison.OrdinalIgnoreCase))
                    isExternalUser = true;
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Enabled("Exception in Parsing AzureSignIns UserID : " + userId + " - " + userPrincipalName);
            }

            //Here we are parsing String to GUID for appId            
            try
            {
                if (!appId.IsNullOrEmpty())
                {
                    // A malformed value throws here, so appId keeps its text and appGuid stays
                    // Guid.Empty.
                    appGuid = new Guid(appId);
                    // appId is cleared once parsed; the newly-seen-app step reads appGuid
                    // instead.
                    appId = null; //since we are using this property to different purpose
                }
            }
            catch (Exception e)
            {
                Zalmevan.Common.Utils.Log.Enabled("Exception in Parsing AzureSignIns AppID : " + appId);
            }

            //Parsing String Based AzureSignIns data            
            try
            {
                // Logged but not rethrown; an exception here leaves userTypeCode at its prior
                // value.
                userTypeCode = EnumUtil.intEnumParser<AzureSignInUserType>(userType, AzureSignInUserType.Unknown, true);
            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Enabled("Exception in parsing the Azure SignIns UserType : " + userType + " - ExMessage: " + ex.Message);
            }
        }

        private void UpdateAuthenticationAppDeviceDetails()
        {
            try
            {
                // When the details object is null, the four flat fields stay unset.
                if (authenticationAppDeviceDetails != null)
                {
                    authenticationAppDeviceId = authenticationAppDeviceDetails.deviceId;
                    authenticationAppDeviceOperatingSystem = authenticationAppDeviceDetails.operatingSystem;
                    authenticationClientApp = authenticationAppDeviceDetails.clientApp;
                    authenticationAppVersion = authenticationAppDeviceDetails.appVersion;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception in parsing the AuthenticationAppDeviceDetails Sign-in data :" + authenticationAppDeviceDetails.ToJsonString());
            }
        }

        private void UpdateManagedIdentityDetails()
        {
            try
            {
                // When managedServiceIdentity is null, the three identity fields and the type code
                // stay unset.
                if (managedServiceIdentity != null)
                {
                    associatedResourceId = managedServiceIdentity.associatedResourceId;
                    federatedTokenId = managedServiceIdentity.federatedTokenId;
                    federatedTokenIssuer = managedServiceIdentity.federatedTokenIssuer;
                    managedIdentityTypeCode = EnumUtil.intEnumParser<ManagedIdentityType>(managedServiceIdentity.msiType, ManagedIdentityType.UnknownFutureValue, true);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception in parsing the ManagedIdentity Sign-in data :" + managedServiceIdentity.ToJsonString());
            }
        }

        /// <summary>
        /// Two records are equal when both are exactly of type AzureSignIns with the same TenantId
        /// and id. An instance of a derived type, or null, is never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                if (obj == null || obj.GetType() != typeof(AzureSignIns))
                    return false;

                var signIn = (AzureSignIns)obj;

                // id is compared with string equality, which is ordinal and case-sensitive.
                if (this.TenantId == signIn.TenantId && this.id == signIn.id)
                    return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Example: TenantId 7 with id "abc" hashes the string "7abc". Equal records always build
        /// the same string, which keeps the hash consistent with Equals. Tenant 1 with id "2x" and
        /// tenant 12 with id "x" both build "12x"; that is only a hash collision, and Equals still
        /// tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            //Since id is unique for all, logically hasecode should be "TenantId + id"
            return (this.TenantId.ToString() + id).GetHashCode();
        }

        // Triggers the session summary property-update rule on a sign-in that was already persisted.
        private static void TriggerSessionRiskPuRule(AzureSignIns signIn)
        {
            try
            {
                // The rule is only run for sign-ins that carry a session id.
                if (signIn == null || signIn.sessionId.IsNullOrEmpty())
                    return;

                if (!PuRulesCache.puRules.ContainsKey(SessionSummaryRiskPuRuleId))
                    return;

                // Runs only the single rule with id SessionSummaryRiskPuRuleId against this
                // sign-in, with report source, module and submodule.
                PuRuleExecution.Execute(signIn, AuditDataSource.Report, AuditDataModule.Report,
                    AuditDataSubModule.Report.ToString(), typeof(AzureSignIns), "AzureSignIns",
                    new List<int> { SessionSummaryRiskPuRuleId });
            }
            catch (Exception ex)
            {
                // Exceptions are logged here and not rethrown, so a rule failure does not undo the
                // caller's database update.
                Log.Exception(ex, "Failed to refresh the session risk summary for sign-in " + signIn?.id);
            }
        }

        //Update Risk Events
        public static void updateRiskEvents(bool isInitialSync, SignInsRiskDetections signInRiskDetections)
        {
            // Merges one risk detection into its stored sign-in. Detections with a request id and
            // activity "signin" are matched to the stored sign-in of the same tenant; all others
            // are inserted on their own. When no stored sign-in matches, this method neither
            // inserts nor updates the detection.
            AzureSignIns signIns = null;
            HashSet<string> riskDetectionIds = new HashSet<string>();
            try
            {
                // activity must equal "signin" exactly, including letter case.
                if (signInRiskDetections.requestId != null && signInRiskDetections.activity == "signin")
                {
                    AbstractCriterion riskDetectionCriterion = Restrictions.And(Restrictions.Eq("id", signInRiskDetections.requestId), Restrictions.Eq("TenantId", signInRiskDetections.TenantId));
                    // Looks up the stored sign-in by id and TenantId and takes the first match.
                    signIns = DBService.FetchDatabaseFirstItem<AzureSignIns>(riskDetectionCriterion);
                    if (signIns != null)
                    {
                        //risk_event_type

                        signIns.riskDetectionEventType |= signInRiskDetections.riskEventTypeCode;
                        // Keeps the higher level. For example, a stored 2 and an incoming 1 leave
                        // 2, and an incoming 3 raises it to 3.
                        if (signIns.riskDetectionLevel < signInRiskDetections.riskLevelCode)
                            signIns.riskDetectionLevel = signInRiskDetections.riskLevelCode;
                        // For any state code other than 4, the resolution time in minutes is
                        // written to both the sign-in and the detection. Convert.ToInt32 rounds to
                        // the nearest integer, with ties going to the even one. For example, 90
                        // seconds gives 1.5, which rounds to 2, and 20 seconds rounds to 0 and is
                        // then raised to 1, so a recorded time is never 0.
                        if (signInRiskDetections.riskStateCode != 4)
                        {
                            int resolvedTime = Convert.ToInt32((signInRiskDetections.lastUpdatedDateTime - signInRiskDetections.detectedDateTime).TotalMinutes);
                            signIns.resolvedTime = signInRiskDetections.riskResolvedTime = resolvedTime;
                            if (signIns.resolvedTime == 0)
                            {
                                signIns.resolvedTime = signInRiskDetections.riskResolvedTime = 1;
                            }
                            signIns.signinStatus_Resolved = 1;
                        }
                        // State codes 1, 2 and 3 set the aggregated level to 0 and code 5 sets it
                        // to 3; any other state leaves the aggregated level unchanged.
                        signIns.riskDetectionState = signInRiskDetections.riskStateCode;
                        if (signInRiskDetections.riskStateCode.EqualsAnyOf(1, 2, 3))
                            signIns.riskDetectionAggregatedLevel = 0;
                        else if (signInRiskDetections.riskStateCode.Equals(5))
                            signIns.riskDetectionAggregatedLevel = 3;
                        signIns.riskDetectionDetail = signInRiskDetections.riskDetailCode;
                        signIns.riskDetectionSource = signInRiskDetections.source;
                        signIns.signInUpdatedDateTime = DateTime.UtcNow;
                        signIns.riskDetectionTimingType |= signInRiskDetections.detectionTimingTypeCode;
                        signIns.riskLastUpdatedDateTime = signInRiskDetections.lastUpdatedDateTime;

                        // Ids of detections merged earlier are loaded from the stored JSON into
                        // the set.
                        if (signIns.T_riskDetectionId != null)
                        {
                            var riskDetectionIdList = signIns.T_riskDetectionId.DeserializeFromJson<HashSet<string>>();
                            foreach (string riskDetection in riskDetectionIdList)
                                riskDetectionIds.Add(riskDetection);
                        }

                        // A detection id already in the set is updated in place; a new one is
                        // inserted and then added to the set, so each detection id is stored once
                        // per sign-in.
                        if (riskDetectionIds.Count > 0 && riskDetectionIds.Contains(signInRiskDetections.id))
                        {
                            // Add indicated the insert or update the sign-in risk detection records.
                            DBService.Update(signInRiskDetections);
                        }
                        else
                        {
                            DBService.Insert(signInRiskDetections);
                            riskDetectionIds.Add(signInRiskDetections.id);
                        }

                        //This HashSet Was use to verify Session's Unique Risk detection ID, instead of risk_detection_count

                        signIns.T_riskDetectionId = riskDetectionIds.ToJsonString();
                        // The sign-in is saved before the rule runs, so the rule runs after the
                        // merged values are stored.
                        DBService.Update(signIns);

                        // Refresh the session risk summary once the sign-in is persisted.
                        TriggerSessionRiskPuRule(signIns);
                    }
                }
                else
                {
                    // Detections that do not name a sign-in, or whose activity is not "signin",
                    // are stored without touching any sign-in record.
                    DBService.Insert(signInRiskDetections);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
