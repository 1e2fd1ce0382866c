using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using System;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SignInStatus
    {
        /// <summary>
        /// Zero means the sign-in succeeded; failureReason and additionalDetails then carry no
        /// failure.
        /// </summary>
        public int errorCode { get; set; }

        public string failureReason { get; set; }

        public string additionalDetails { get; set; }
    }

    public class DeviceDetail
    {
        public string deviceId { get; set; }

        public string displayName { get; set; }

        public string operatingSystem { get; set; }

        public string browser { get; set; }

        // Specifies whether the device is marked as compliant or not.
        public bool isCompliant { get; set; }

        // Specifies whether the device marked as managed or not.
        public bool isManaged { get; set; }

        public string trustType { get; set; }
    }

    /// <summary>
    /// Each coordinate is nullable so a missing value stays null instead of reading as zero, which
    /// is a real point on the map.
    /// </summary>
    public class GeoCoordinates
    {
        public double? altitude { get; set; }

        public double? latitude { get; set; }

        public double? longitude { get; set; }
    }

    public class SignInLocation
    {
        public string city { get; set; }

        public string state { get; set; }

        public string countryOrRegion { get; set; }

        public GeoCoordinates geoCoordinates { get; set; }
    }

    public class MfaDetail
    {
        public string authMethod { get; set; }

        public string authDetail { get; set; }
    }

    public class NetworkLocationDetail
    {
        /// <summary>
        /// Held as plain objects, so the names are not typed when read back.
        /// </summary>
        public System.Collections.Generic.List<object> networkNames { get; set; }

        public string networkType { get; set; }
    }

    public class AppliedConditionalAccessPolicy
    {
        public string id { get; set; }

        /// <summary>
        /// Null when the policy set no authentication strength.
        /// </summary>
        public AuthenticationStrength authenticationStrength { get; set; }
        public string displayName { get; set; }

        public System.Collections.Generic.List<string> enforcedGrantControls { get; set; }
        public System.Collections.Generic.List<string> enforcedSessionControls { get; set; }

        public string conditionsSatisfied { get; set; }
        public string conditionsNotSatisfied { get; set; }
        /// <summary>
        /// The include and exclude lists hold which conditions matched, one entry per condition,
        /// and may be empty when the policy did not apply.
        /// </summary>
        public System.Collections.Generic.List<ConditionalAccessRuleSatisfied> includeRulesSatisfied { get; set; }
        public System.Collections.Generic.List<ConditionalAccessRuleSatisfied> excludeRulesSatisfied { get; set; }
        public string result { get; set; }
        public System.Collections.Generic.List<string> sessionControlsNotSatisfied { get; set; }
    }

    public class AuthenticationStrength
    {
        public string authenticationStrengthId { get; set; }
        public string authenticationStrengthResult { get; set; }
        public string displayName { get; set; }
    }

    public class ConditionalAccessRuleSatisfied
    {
        public string conditionalAccessCondition { get; set; }
        public string ruleSatisfied { get; set; }
    }

    public class AuthenticationDetail
    {
        /// <summary>
        /// A non-nullable DateTime, so a step with no time reads as DateTime.MinValue rather than
        /// null.
        /// </summary>
        public DateTime authenticationStepDateTime { get; set; }
        public string authenticationMethod { get; set; }
        public string authenticationMethodDetail { get; set; }
        public bool succeeded { get; set; }
        public string authenticationStepResultDetail { get; set; }
        public string authenticationStepRequirement { get; set; }
    }

    public class authenticationRequirementPolicy
    {
        public RequirementProvider requirementProvider { get; set; }

        public string detail { get; set; }
    }

    public class AuthenticationAppDeviceDetails
    {
        public string deviceId { get; set; }
        public string operatingSystem { get; set; }
        public string clientApp { get; set; }
        public string appVersion { get; set; }
    }

    public class AuthenticationAppPolicyDetails
    {
        public string policyName { get; set; }
        public string adminConfiguration { get; set; }
        public string status { get; set; }
        public string authenticationEvaluation { get; set; }
    }

    public class PrivateLinkDetails
    {
        public string policyId { get; set; }
        public string policyName { get; set; }
        /// <summary>
        /// Nullable so a missing resource id stays null instead of an all-zero Guid.
        /// </summary>
        public Guid? resourceId { get; set; }
        public string policyTenantId { get; set; }
    }

    public class ManagedIdentity
    {
        public string associatedResourceId { get; set; }
        public string federatedTokenId { get; set; }
        public string federatedTokenIssuer { get; set; }
        public string msiType { get; set; }
    }

    /// <summary>
    /// The members are virtual, unlike the other sign-in types here, so this class can be proxied
    /// if it is mapped.
    /// </summary>
    public class AgentSignIn
    {
        // Represents the object ID of the agent subject.
        public virtual string agentSubjectParentId { get; set; }

        // Represents the type of the agent subject.
        public virtual string agentSubjectType { get; set; }

        // Represents the agent type.
        public virtual string agentType { get; set; }

        // Represents the client ID (AppId) of the parent agent blueprint.
        public virtual string parentAppId { get; set; }
    }

    public class AppliedAuthenticationEventListener
    {
        // Represents the type of authentication event.
        public string eventType { get; set; }

        // Represents the ID of the authentication event listener for the shadow OnTokenIssuanceStart listener.
        public string executedListenerId { get; set; }

        // Represents the authentication event handler result.
        public AuthenticationEventHandlerResult handlerResult { get; set; }
    }

    /// <summary>
    /// Base type with no members; a result is only useful once read as a subtype such as
    /// CustomExtensionCalloutResult.
    /// </summary>
    public class AuthenticationEventHandlerResult
    {
        // Leave empty
    }

    public class CustomExtensionCalloutResult : AuthenticationEventHandlerResult
    {
        // Represents the date and time the external Rest API callout was made by Azure AD.
        public System.DateTimeOffset calloutDateTime { get; set; }

        // Represents the customExtensionId of the extension configured in Azure AD.
        public string customExtensionId { get; set; }

        // Represents the classified error code of the failure, if any.
        public int errorCode { get; set; }

        // Represents the overall status of the external Rest API call.
        public int httpStatus { get; set; }

        // Represents the number of attempts made to evaluate the authentication event.
        public int numberOfAttempts { get; set; }
    }

    public class AuthenticationContext
    {
        // Represents the object ID of the authentication context.
        public string id { get; set; }

        // Represents the description of the authentication context configured in Azure AD.
        public string detail { get; set; }
    }

    /// <summary>
    /// signInSessionStatusCode is kept next to the enum status, so a code the enum does not define
    /// can still be read.
    /// </summary>
    public class TokenProtectionStatusDetails
    {
        // Represents the Token Protection session status.
        public TokenProtectionStatus signInSessionStatus { get; set; }

        // Represents the sign-in session status code.
        public int signInSessionStatusCode { get; set; }
    }
}
