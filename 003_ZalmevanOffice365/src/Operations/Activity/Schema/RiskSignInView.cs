/*
 * Holds one flattened row of a sign-in and risk report, with sign-in, device, location,
 * conditional access, authentication and risk-detection fields side by side. Several fields come
 * both as a structured object or list and as a separate T_-prefixed or code property. A row's
 * identity is the pair TenantId and id: Equals compares only those two, and GetHashCode hashes the
 * same pair, so equal rows always hash alike. The table or view name is worked out once from the
 * type by ReportsAPI.GetTableName when RiskSignInViewMap is first initialized, and GetTableName on
 * any instance returns it.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.MicrosoftTeam;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Every member is virtual, as NHibernate needs in order to proxy a persistent type. There is
    /// no constructor logic, so every list and nested object starts null and every value field
    /// starts at its default.
    /// </summary>
    public class RiskSignInView
    {
        /// <summary>
        /// One half of the identity pair checked in Equals and hashed in GetHashCode.
        /// </summary>
        public virtual int TenantId { get; set; }
        /// <summary>
        /// The other half of the identity pair. A null id still takes part: two rows with the same
        /// TenantId and both ids null are equal.
        /// </summary>
        public virtual string id { get; set; }
        /// <summary>
        /// Non-nullable, so a value that is never set reads as DateTime.MinValue rather than null.
        /// </summary>
        public virtual DateTime createdDateTime { get; set; }
        public virtual string userDisplayName { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual string userId { get; set; }
        /// <summary>
        /// Nullable, unlike appGuid below, which reads as Guid.Empty when never set.
        /// </summary>
        public virtual Guid? userGuid { get; set; }
        public virtual string appId { get; set; }
        public virtual Guid appGuid { get; set; }
        public virtual string appDisplayName { get; set; }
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
        public virtual int riskDetailCode { get; set; }
        public virtual string riskLevelAggregated { get; set; }
        public virtual int riskLevelAggregatedCode { get; set; }
        public virtual string riskLevelDuringSignIn { get; set; }
        public virtual int riskLevelDuringSignInCode { get; set; }
        public virtual string riskState { get; set; }
        public virtual int riskStateCode { get; set; }
        /// <summary>
        /// A list of strings paired with T_riskEventTypes, which is a long rather than text;
        /// nothing in this class converts one into the other.
        /// </summary>
        public virtual List<string> riskEventTypes { get; set; }
        public virtual long T_riskEventTypes { get; set; }
        public virtual List<string> riskEventTypes_v2 { get; set; }
        public virtual long T_riskEventTypes_v2 { get; set; }
        public virtual string resourceDisplayName { get; set; }
        public virtual string resourceId { get; set; }
        public virtual Guid? resourceTenantId { get; set; }
        public virtual List<string> authenticationMethodsUsed { get; set; }
        public virtual long T_authenticationMethodsUsed { get; set; }
        public virtual string authenticationRequirement { get; set; }
        public virtual string alternateSignInName { get; set; }
        public virtual string servicePrincipalName { get; set; }
        public virtual List<object> signInEventTypes { get; set; }
        public virtual string T_signInEventTypes { get; set; }
        public virtual int signInEventTypesCode { get; set; }
        public virtual string servicePrincipalId { get; set; }
        public virtual int resolvedTime { get; set; }
        public virtual SignInStatus status { get; set; }
        public virtual int statusErrorCode { get; set; }
        public virtual string errorCodeDesc { get; set; }
        public virtual string failureReason { get; set; }
        public virtual string additionalDetails { get; set; }
        /// <summary>
        /// Nested device object kept next to the flat deviceId to deviceTrustType fields; this
        /// class does not copy values between them.
        /// </summary>
        public virtual DeviceDetail deviceDetail { get; set; }
        public virtual string deviceId { get; set; }
        public virtual string deviceDisplayName { get; set; }
        public virtual string deviceOperatingSystem { get; set; }
        public virtual string deviceBrowser { get; set; }
        /// <summary>
        /// Nullable, so an unknown compliance or managed state stays distinct from false.
        /// </summary>
        public virtual bool? deviceIsCompliant { get; set; }
        public virtual bool? deviceIsManaged { get; set; }
        public virtual string deviceTrustType { get; set; }
        /// <summary>
        /// Nested location object kept next to the flat city to longitude fields; this class does
        /// not fill either from the other.
        /// </summary>
        public virtual SignInLocation location { get; set; }
        public virtual string city { get; set; }
        public virtual string state { get; set; }
        public virtual string countryOrRegion { get; set; }
        /// <summary>
        /// Coordinates are nullable, so a row without a position keeps null rather than 0.
        /// </summary>
        public virtual double? altitude { get; set; }
        public virtual double? latitude { get; set; }
        public virtual double? longitude { get; set; }
        public virtual MfaDetail mfaDetail { get; set; }
        public virtual int? authMethod { get; set; }
        public virtual string authDetail { get; set; }
        public virtual List<AppliedConditionalAccessPolicy> appliedConditionalAccessPolicies { get; set; }
        public virtual string T_appliedConditionalAccessPolicies { get; set; }
        public virtual string conditionalAccessPoliciesNames { get; set; }
        public virtual List<string> successfulAppliedConditionalAccessPolicies { get; set; }
        public virtual string T_successfulAppliedConditionalAccessPolicies { get; set; }
        public virtual List<string> failedAppliedConditionalAccessPolicies { get; set; }
        public virtual string T_failedAppliedConditionalAccessPolicies { get; set; }
        public virtual string T_blockedAppliedConditionalAccessPolicies { get; set; }
        public virtual string T_failedEnforcedGrantControls { get; set; }
        public virtual string T_failedEnforcedSessionControls { get; set; }
        public virtual List<object> authenticationProcessingDetails { get; set; }
        public virtual int signInSucceessStatus { get; set; }
        public virtual string T_authenticationProcessingDetails { get; set; }
        public virtual List<object> networkLocationDetails { get; set; }
        public virtual string T_networkNames { get; set; }
        public virtual int networkType { get; set; }
        public virtual List<AuthenticationDetail> authenticationDetails { get; set; }
        public virtual string T_authenticationDetails { get; set; }
        public virtual int mfaSucceededStatus { get; set; }
        public virtual string crossTenantAccessType { get; set; }
        public virtual long autonomousSystemNumber { get; set; }
        public virtual List<object> authenticationRequirementPolicies { get; set; }
        public virtual string T_authenticationRequirementPolicies { get; set; }
        public virtual long authenticationRequirementPolicyProvider { get; set; }
        public virtual long  authenticationRequirementPolicyDetail { get; set; }
        public virtual int signinStatus_Success { get; set; }
        public virtual int signinStatus_Failure { get; set; }
        public virtual int signinStatus_Interrupts { get; set; }
        public virtual int signinStatus_Resolved { get; set; }
        public virtual DateTime signInUpdatedDateTime { get; set; }
        public virtual int riskDetectionAggregatedLevel { get; set; }
        public virtual string detectionId { get; set; }
        public virtual string requestId { get; set; }
        public virtual string riskCorrelationId { get; set; }
        public virtual long riskTypeCode { get; set; }
        public virtual long riskEventTypeCode { get; set; }
        public virtual int riskDetectionStateCode { get; set; }
        public virtual int riskLevelCode { get; set; }
        public virtual int riskDetectionDetailCode { get; set; }
        public virtual string source { get; set; }
        public virtual int detectionTimingTypeCode { get; set; }
        public virtual string activity { get; set; }
        public virtual DateTime activityDateTime { get; set; }
        public virtual DateTime detectedDateTime { get; set; }
        public virtual DateTime lastUpdatedDateTime { get; set; }
        public virtual string additionalInfo { get; set; }
        public virtual string riskCity { get; set; }
        public virtual string riskDetectionState { get; set; }
        public virtual string riskCountryOrRegion { get; set; }
        public virtual double? riskLatitude { get; set; }
        public virtual double? riskLongitude { get; set; }
        public virtual string ipAddressFromResourceProvider { get; set; }
        public virtual Guid? homeTenantId { get; set; }
        public virtual string signInIdentifier { get; set; }
        public virtual string signInIdentifierType { get; set; }
        public virtual int userTypeCode { get; set; }
        public virtual bool flaggedForReview { get; set; }
        public virtual int deviceOperatingSystemCode { get; set; }
        public virtual List<string> sessionLifetimePolicies { get; set; }
        public virtual string T_sessionLifetimePolicies { get; set; }
        public virtual string domain { get; set; }
        public virtual bool isExternalUser { get; set; }
        public virtual string signedInUserOrApplication { get; set; }
        
        /// <summary>
        /// Two rows are equal when TenantId and id match, and every other field is ignored; for
        /// example, rows with TenantId 3 and id "a" are equal even if their riskState values
        /// differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            // A null obj casts to null here rather than throwing.
            var _object = (RiskSignInView)obj;
            // With a null _object the ?. yields a null int?, which never equals TenantId, so the
            // method returns false.
            if (_object?.TenantId == TenantId && _object?.id == id)
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Builds "TenantId|id" and hashes that string: TenantId 5 and id "ab" give the hash of
            // "5|ab", and a null id joins as empty text, giving "5|". Equal rows build the same
            // text, so they hash alike.
            return string.Join("|", new List<object>() { TenantId, id }).GetHashCode();
        }

        /// <summary>
        /// Every instance returns the same shared name held by the map class.
        /// </summary>
        public virtual string GetTableName()
        {
            return RiskSignInViewMap.viewName;
        }
    }

    public class RiskSignInViewMap
    {
        /// <summary>
        /// Returns true and does no other work.
        /// </summary>
        public static bool CreateView()
        {
            return true;
        }

        /// <summary>
        /// Static and computed once, when RiskSignInViewMap is first used, from the RiskSignInView
        /// type; instances read it through GetTableName.
        /// </summary>
        public static string viewName = MicrosoftTeam.PersistentObjects.ReportsAPI.GetTableName(typeof(RiskSignInView));
    }
}
