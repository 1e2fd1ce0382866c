/*
 * Holds one sign-in record as a flat object of public virtual get/set properties, with no
 * constructor and no logic beyond identity and a table name. Nested values (status, device,
 * location, MFA details, policy and network lists) sit beside flattened scalar columns and numeric
 * code fields. Nothing in the class keeps these related fields in step, so whoever fills an
 * instance must set each one it needs. Two instances count as equal when their TenantId and id
 * match, and GetHashCode follows the same rule. GetTableName hands back the view name held by
 * MailboxAzureSignInsViewMap.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Every member is virtual, so a subclass can override any property or method. Without a
    /// constructor, every list and set property starts as null rather than empty, value-type
    /// properties start at their defaults, and DateTime properties start at DateTime.MinValue.
    /// </summary>
    public class MailboxAzureSignInsView
    {
        /// <summary>
        /// First half of the identity used by Equals and GetHashCode. Changing it while the
        /// instance sits in a hashed collection strands the entry under its old hash.
        /// </summary>
        public virtual int TenantId
        {
            get;
            set;
        }
        
        /// <summary>
        /// Second half of the identity. It is compared with string ==, which is ordinal and
        /// case-sensitive, so "ABC" and "abc" are different records. A null id is allowed and only
        /// equals another null id.
        /// </summary>
        public virtual string id
        {
            get;
            set;
        }
        /// <summary>
        /// Non-nullable, so an unset value reads as DateTime.MinValue instead of null. Nothing here
        /// sets or checks its Kind.
        /// </summary>
        public virtual DateTime createdDateTime
        {
            get;
            set;
        }

        public virtual string userDisplayName
        {
            get;
            set;
        }

        public virtual string userPrincipalName
        {
            get;
            set;
        }

        public virtual string userId
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, unlike appGuid below, so a missing user Guid stays null instead of defaulting
        /// to Guid.Empty.
        /// </summary>
        public virtual Guid? userGuid
        {
            get;
            set;
        }

        public virtual string appId
        {
            get;
            set;
        }

        /// <summary>
        /// Non-nullable Guid: an unset value is Guid.Empty, which cannot be told apart from an
        /// explicit empty Guid.
        /// </summary>
        public virtual Guid appGuid
        {
            get;
            set;
        }

        public virtual string appDisplayName
        {
            get;
            set;
        }

        public virtual string ipAddress
        {
            get;
            set;
        }

        public virtual string clientAppUsed
        {
            get;
            set;
        }
        /// <summary>
        /// Stored independently of clientAppUsed. Setting one does not update the other, and the
        /// same holds for every text/Code pair in this class.
        /// </summary>
        public virtual int clientAppUsedCode
        {
            get;
            set;
        }
        public virtual string userAgent
        {
            get;
            set;
        }
        public virtual string correlationId
        {
            get;
            set;
        }
        public virtual string conditionalAccessStatus
        {
            get;
            set;
        }
        public virtual int conditionalAccessStatusCode
        {
            get;
            set;
        }
        public virtual string originalRequestId
        {
            get;
            set;
        }
        public virtual bool isInteractive
        {
            get;
            set;
        }
        public virtual string tokenIssuerName
        {
            get;
            set;
        }
        public virtual string tokenIssuerType
        {
            get;
            set;
        }
        public virtual int tokenIssuerTypeCode
        {
            get;
            set;
        }
        public virtual int processingTimeInMilliseconds
        {
            get;
            set;
        }
        public virtual string riskDetail
        {
            get;
            set;
        }
        public virtual int riskDetailCode
        {
            get;
            set;
        }
        public virtual string riskLevelAggregated
        {
            get;
            set;
        }
        public virtual int riskLevelAggregatedCode
        {
            get;
            set;
        }
        public virtual string riskLevelDuringSignIn
        {
            get;
            set;
        }
        public virtual int riskLevelDuringSignInCode
        {
            get;
            set;
        }
        public virtual string riskState
        {
            get;
            set;
        }
        public virtual int riskStateCode
        {
            get;
            set;
        }
        /// <summary>
        /// Starts null. The T_riskEventTypes property that follows is a separate long, and this
        /// class never derives one from the other.
        /// </summary>
        public virtual List<string> riskEventTypes
        {
            get;
            set;
        }
        public virtual long T_riskEventTypes
        {
            get;
            set;
        }
        public virtual List<string> riskEventTypes_v2
        {
            get;
            set;
        }
        public virtual long T_riskEventTypes_v2
        {
            get;
            set;
        }
        public virtual string resourceDisplayName
        {
            get;
            set;
        }
        public virtual string resourceId
        {
            get;
            set;
        }
        public virtual Guid? resourceTenantId
        {
            get;
            set;
        }
        public virtual List<string> authenticationMethodsUsed
        {
            get;
            set;
        }
        public virtual long T_authenticationMethodsUsed
        {
            get;
            set;
        }
        public virtual string authenticationRequirement
        {
            get;
            set;
        }
        public virtual string alternateSignInName
        {
            get;
            set;
        }
        public virtual string servicePrincipalName
        {
            get;
            set;
        }
        /// <summary>
        /// Elements are typed as object, so readers must cast each item themselves.
        /// </summary>
        public virtual List<object> signInEventTypes
        {
            get;
            set;
        }

        /// <summary>
        /// This T_ companion is a string, while T_riskEventTypes and T_riskEventTypes_v2 are longs.
        /// Each T_ property keeps its own type, and nothing here converts between them.
        /// </summary>
        public virtual string T_signInEventTypes
        {
            get;
            set;
        }
        public virtual int signInEventTypesCode
        {
            get;
            set;
        }
        public virtual string servicePrincipalId
        {
            get;
            set;
        }
        /// <summary>
        /// Nested status object. statusErrorCode, errorCodeDesc, failureReason and
        /// additionalDetails below are separate auto-properties, so they can disagree with it.
        /// </summary>
        public virtual SignInStatus status
        {
            get;
            set;
        }

        public virtual int statusErrorCode
        {
            get;
            set;
        }

        public virtual string errorCodeDesc
        {
            get;
            set;
        }

        public virtual string failureReason
        {
            get;
            set;
        }

        public virtual string additionalDetails
        {
            get;
            set;
        }

        /// <summary>
        /// Nested device object. The deviceId through deviceTrustType properties are independent
        /// copies, and assigning this object does not fill them in.
        /// </summary>
        public virtual DeviceDetail deviceDetail
        {
            get;
            set;
        }

        public virtual string deviceId
        {
            get;
            set;
        }

        public virtual string deviceDisplayName
        {
            get;
            set;
        }

        public virtual string deviceOperatingSystem
        {
            get;
            set;
        }

        public virtual string deviceBrowser
        {
            get;
            set;
        }

        /// <summary>
        /// Three states: true, false, or null when the value was never set.
        /// </summary>
        public virtual bool? deviceIsCompliant
        {
            get;
            set;
        }

        public virtual bool? deviceIsManaged
        {
            get;
            set;
        }

        public virtual string deviceTrustType
        {
            get;
            set;
        }

        /// <summary>
        /// Nested location object. city, state, countryOrRegion and the coordinates below are set
        /// separately.
        /// </summary>
        public virtual SignInLocation location
        {
            get;
            set;
        }

        public virtual string city
        {
            get;
            set;
        }

        public virtual string state
        {
            get;
            set;
        }

        public virtual string countryOrRegion
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so an unknown altitude stays null rather than 0.
        /// </summary>
        public virtual double? altitude
        {
            get;
            set;
        }

        public virtual double? latitude
        {
            get;
            set;
        }

        public virtual double? longitude
        {
            get;
            set;
        }
        public virtual MfaDetail mfaDetail
        {
            get;
            set;
        }

        public virtual int? authMethod
        {
            get;
            set;
        }

        public virtual string authDetail
        {
            get;
            set;
        }

        /// <summary>
        /// Typed list of policy objects. Its string companion and the successful, failed,
        /// report-only and blocked name lists are all stored independently.
        /// </summary>
        public virtual List<AppliedConditionalAccessPolicy> appliedConditionalAccessPolicies
        {
            get;
            set;
        }

        public virtual string T_appliedConditionalAccessPolicies
        {
            get;
            set;
        }

        public virtual string conditionalAccessPoliciesNames
        {
            get;
            set;
        }
        public virtual List<string> successfulAppliedConditionalAccessPolicies
        {
            get;
            set;
        }

        public virtual string T_successfulAppliedConditionalAccessPolicies
        {
            get;
            set;
        }
        public virtual List<string> failedAppliedConditionalAccessPolicies
        {
            get;
            set;
        }

        public virtual string T_failedAppliedConditionalAccessPolicies
        {
            get;
            set;
        }
        public virtual List<string> successfulReportOnlyPolicies
        {
            get;
            set;
        }

        public virtual string T_successfulReportOnlyPolicies
        {
            get;
            set;
        }
        public virtual List<string> failedReportOnlyPolicies
        {
            get;
            set;
        }

        public virtual string T_failedReportOnlyPolicies
        {
            get;
            set;
        }
        public virtual List<string> blockedAppliedConditionalAccessPolicies
        {
            get;
            set;
        }

        public virtual string T_blockedAppliedConditionalAccessPolicies
        {
            get;
            set;
        }
        public virtual string T_failedEnforcedGrantControls
        {
            get;
            set;
        }
        public virtual string T_failedEnforcedSessionControls
        {
            get;
            set;
        }
        /// <summary>
        /// Untyped list, like signInEventTypes. Its string companion
        /// T_authenticationProcessingDetails comes a few members later.
        /// </summary>
        public virtual List<object> authenticationProcessingDetails
        {
            get;
            set;
        }
        public virtual int signInSucceessStatus
        {
            get;
            set;
        }
        public virtual string T_authenticationProcessingDetails
        {
            get;
            set;
        }
        public virtual List<NetworkLocationDetail> networkLocationDetails
        {
            get;
            set;
        }
        public virtual List<object> networkNames
        {
            get;
            set;
        }
        public virtual string T_networkNames
        {
            get;
            set;
        }
        public virtual int networkType
        {
            get;
            set;
        }
        public virtual List<AuthenticationDetail> authenticationDetails
        {
            get;
            set;
        }
        public virtual string T_authenticationDetails
        {
            get;
            set;
        }
        public virtual int? mfaSucceededStatus
        {
            get;
            set;
        }
        /// <summary>
        /// Typed list paired with a string companion and two long fields. No member derives one
        /// from another.
        /// </summary>
        public virtual List<authenticationRequirementPolicy> authenticationRequirementPolicies
        {
            get;
            set;
        }
        public virtual string T_authenticationRequirementPolicies
        {
            get;
            set;
        }
        public virtual long authenticationRequirementPolicyProvider
        {
            get;
            set;
        }
        public virtual long authenticationRequirementPolicyDetail
        {
            get;
            set;
        }
        /// <summary>
        /// One of four separate int status fields. Nothing in the class limits how many of them are
        /// non-zero at once.
        /// </summary>
        public virtual int signinStatus_Success
        {
            get;
            set;
        }
        public virtual int signinStatus_Failure
        {
            get;
            set;
        }
        public virtual int signinStatus_Interrupts
        {
            get;
            set;
        }
        public virtual int signinStatus_Resolved
        {
            get;
            set;
        }
        public virtual long riskDetectionEventType
        {
            get;
            set;
        }
        public virtual int riskDetectionState
        {
            get;
            set;
        }
        public virtual int riskDetectionLevel
        {
            get;
            set;
        }
        public virtual int riskDetectionDetail
        {
            get;
            set;
        }
        public virtual string riskDetectionSource
        {
            get;
            set;
        }
        public virtual int riskDetectionTimingType
        {
            get;
            set;
        }
        /// <summary>
        /// Non-nullable like createdDateTime, so an unset value reads as DateTime.MinValue.
        /// </summary>
        public virtual DateTime signInUpdatedDateTime
        {
            get;
            set;
        }
        public virtual DateTime riskLastUpdatedDateTime
        {
            get;
            set;
        }
        /// <summary>
        /// A HashSet collapses duplicate ids, and with the default comparer the check is
        /// case-sensitive. It starts null, so callers must create it before adding to it.
        /// </summary>
        public virtual HashSet<string> riskDetectionId
        {
            get;
            set;
        }
        public virtual string T_riskDetectionId
        {
            get;
            set;
        }
        public virtual int riskDetectionAggregatedLevel
        {
            get;
            set;
        }
        public virtual int resolvedTime
        {
            get;
            set;
        }
        public virtual string ipAddressFromResourceProvider
        {
            get;
            set;
        }
        public virtual Guid?  homeTenantId
        {
            get;
            set;
        }

        public virtual string signInIdentifier
        {
            get;
            set;
        }

        public virtual string signInIdentifierType
        {
            get;
            set;
        }
        public virtual string userType
        {
            get;
            set;
        }
        public virtual int userTypeCode
        {
            get;
            set;
        }
        public virtual bool flaggedForReview
        {
            get;
            set;
        }
        public virtual int deviceOperatingSystemCode
        {
            get;
            set;
        }
        public virtual List<object> sessionLifetimePolicies
        {
            get;
            set;
        }
        public virtual string T_sessionLifetimePolicies
        {
            get;
            set;
        }
        public virtual string domain
        {
            get;
            set;
        }
        public virtual string signedInUserOrApplication
        {
            get;
            set;
        }
        public virtual string crossTenantAccessType
        {
            get;
            set;
        }
        public virtual int crossTenantAccessTypeCode
        {
            get;
            set;
        }
        public virtual long autonomousSystemNumber
        {
            get;
            set;
        }
        public virtual bool isExternalUser
        {
            get;
            set;
        }
        public virtual bool isExternalLogin
        {
            get;
            set;
        }
        /// <summary>
        /// Defaults to DateTime.MinValue when never assigned.
        /// </summary>
        public virtual DateTime insertTime
        {
            get;
            set;
        }
        /// <summary>
        /// This property, PrimarySmtpAddress and ExchangeGuid carry mailbox data alongside the
        /// sign-in fields. None of the three takes part in equality.
        /// </summary>
        public virtual long RecipientTypeDetails
        {
            get;
            set;
        }
        public virtual string PrimarySmtpAddress
        {
            get;
            set;
        }
        public virtual Guid ExchangeGuid
        {
            get;
            set;
        }


        #region Override Methods
        /// <summary>
        /// Equality looks only at TenantId and id and ignores every other property. Two records
        /// with the same tenant and id compare equal even if their other fields differ.
        /// </summary>
        public override bool Equals(Object obj)
        {
            // The as cast yields null when obj is null or not a MailboxAzureSignInsView, including
            // a different type with the same fields.
            MailboxAzureSignInsView azureSignIns = obj as MailboxAzureSignInsView;
            // For a null cast, azureSignIns?.TenantId is a null int?, and comparing it to an int
            // gives false. The && then stops before azureSignIns.id is read, so a null argument
            // returns false without an exception.
            if (azureSignIns?.TenantId == TenantId && azureSignIns.id == id)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Built from the same two fields as Equals, so any two equal instances get the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            // Example: TenantId 7 and id "abc" hash the string "7|abc". A null id concatenates as
            // empty, giving "7|". The "|" separator keeps TenantId 1 with id "23" apart from
            // TenantId 12 with id "3".
            return (TenantId + "|" + id).GetHashCode();
        }
        #endregion
        /// <summary>
        /// Virtual, so a subclass can return another name. The base version reads the static
        /// viewName from MailboxAzureSignInsViewMap, so every instance gets the same value.
        /// </summary>
        public virtual string GetTableName()
        {
            return MailboxAzureSignInsViewMap.viewName;
        }
    }
}
