using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class AzureSignInsMap : ClassMapping<AzureSignIns>
    {
        /// <summary>
        /// The table name is the fixed prefix joined to the entity's type name after passing it
        /// through the underscore conversion. Because it uses typeof, renaming the entity class
        /// renames the table. The index code below reads this same field, so both stay on one name.
        /// </summary>
        public static string tableName =
            $"{"O365Audit_"}{StringUtil.CamelCaseToUnderscroreCase(typeof(AzureSignIns).Name)}";

        public AzureSignInsMap()
        {
            // Maps the entity to the table name computed above and not to a default derived from
            // the class.
            Table(tableName);
            // Rows are identified by the pair of tenant and sign-in id. The same id may appear
            // once in each tenant, but a repeated pair within a tenant is a key conflict.
            ComposedId(map =>
            {
                map.Property(x =>  x.TenantId);
                // The id gets the same 4001 length as the other long text columns.
                map.Property(x =>  x.id, mapping => { mapping.Length(4001);});
            });
            //Schema.createdDateTime column_description: Date and time (UTC) when the sign-in was created.The Timestamp type uses the format: 'YYYY-MM-DDTHH:mm:ssZ'.For example: '2014-01-01T00:00:00Z'.
            Property(x =>  x.createdDateTime);
            //Schema.userDisplayName column_description: Display name of the user that initiated the sign-in.
            Property(x =>  x.userDisplayName, mapping => { mapping.Length(4001);});
            //Schema.userPrincipalName column_description: User principal name of the user that initiated the sign-in.
            Property(x =>  x.userPrincipalName, mapping => { mapping.Length(4001);});
            //Schema.userId column_description: ID of the user that initiated the sign-in.
            Property(x =>  x.userId, mapping => { mapping.Length(4001);});
            // This is mapped apart from userId and has no length, so it keeps the default column
            // type for its property type.
            Property(x =>  x.userGuid);
            //Schema.appId column_description: Application identifier in Azure Active Directory.
            Property(x =>  x.appId, mapping => { mapping.Length(4001);});
            // Like userGuid, this is a separate column from the text appId, with no length set.
            Property(x =>  x.appGuid);
            //Schema.appDisplayName column_description: App name displayed in the Azure portal.
            Property(x =>  x.appDisplayName, mapping => { mapping.Length(4001);});
            //Schema.authenticationRequirement column_description: Level of authentication needed for the sign-in. Possible values: singleFactorAuthentication, multiFactorAuthentication.
            Property(x =>  x.authenticationRequirement, mapping => { mapping.Length(4001);});
            //Schema.authenticationProtocol column_description: Authentication protocol to sign in to tenant. Possible values are: none, oAuth2, samlp, wsfed.
            Property(x =>  x.authenticationProtocol);
            //Schema.originalTransferMethod column_description: Original method of the transfer. Possible values are: inPrivateDomain, acrossPrivateDomains.
            Property(x =>  x.originalTransferMethod);
            //Schema.ipAddress column_description: IP address of the client used to sign in.
            Property(x =>  x.ipAddress, mapping => { mapping.Length(4001);});
            //Schema.clientAppUsedCode column_description: Additional info on client app used code
            Property(x =>  x.clientAppUsedCode);
            Property(x =>  x.userAgent, mapping => { mapping.Length(4001);});
            //Schema.correlationId column_description: Correlation ID of the sign-in.
            Property(x =>  x.correlationId, mapping => { mapping.Length(4001);});
            //Schema.conditionalAccessStatusCode column_description: Indicates the status of the conditional access policy.
            Property(x =>  x.conditionalAccessStatusCode);
            //Schema.originalRequestId column_description: Original request ID of the sign-in.
            Property(x =>  x.originalRequestId, mapping => { mapping.Length(4001);});
            //Schema.isInteractive column_description: Indicates if a sign-in is interactive or not.
            Property(x =>  x.isInteractive);
            Property(x =>  x.tokenIssuerName, mapping => { mapping.Length(4001);});
            //Schema.tokenIssuerTypeCode column_description: Indicates the type of token issuer for the sign-in.
            Property(x =>  x.tokenIssuerTypeCode);
            //Schema.processingTimeInMilliseconds column_description: Processing time from request received to the response sent, in milliseconds.
            Property(x =>  x.processingTimeInMilliseconds);
            //Schema.riskDetailCode column_description: Provides the 'reason' behind a specific state of a risky user, sign-in or a risk detection.
            Property(x =>  x.riskDetailCode);
            //Schema.riskLevelAggregatedCode column_description: Aggregated risk level. The value hidden is returned when the risk level is only visible for P2 administrators. Possible values are: none, low, medium, high, hidden, unknownFutureValue.
            Property(x =>  x.riskLevelAggregatedCode);
            //Schema.riskLevelDuringSignInCode column_description: Risk level during sign-in. The value hidden is returned when the risk level is only visible for P2 administrators. Possible values are: none, low, medium, high, hidden, unknownFutureValue.
            Property(x =>  x.riskLevelDuringSignInCode);
            //Schema.riskStateCode column_description: Risk state.Possible values are: none, confirmedSafe, remediated, dismissed, atRisk, confirmedCompromised, unknownFutureValue.
            Property(x =>  x.riskStateCode);
            // Unlike T_riskEventTypes_v2 and most other T_ columns, this one has no length, so it
            // keeps the default column size.
            Property(x =>  x.T_riskEventTypes);
            //Schema.T_riskEventTypes_v2 column_description: Risk event types. Possible types are: (Taken)
            Property(x =>  x.T_riskEventTypes_v2);
            Property(x =>  x.resourceDisplayName, mapping => { mapping.Length(4001);});
            Property(x =>  x.resourceId, mapping => { mapping.Length(4001);});
            // This one also has no length, unlike most other T_ columns, so it keeps the default
            // size.
            Property(x =>  x.T_authenticationMethodsUsed);
            //Schema.alternateSignInName column_description: The alternate name associated with the user initiating the sign-in.
            Property(x =>  x.alternateSignInName, mapping => { mapping.Length(4001);});
            //Schema.servicePrincipalId column_description: The service principal ID.
            Property(x =>  x.servicePrincipalId, mapping => { mapping.Length(4001);});
            //Schema.servicePrincipalName column_description: The display name of the client service principal.
            Property(x =>  x.servicePrincipalName, mapping => { mapping.Length(4001);});
            //Schema.authMethod column_description: Authentication methods
            Property(x =>  x.authMethod);
            //Schema.authDetail column_description: Authentication details
            Property(x =>  x.authDetail, mapping => { mapping.Length(4001);});
            // The several conditional access policy columns below are all mapped separately and
            // each gets the 4001 length.
            Property(x =>  x.T_appliedConditionalAccessPolicies, mapping => { mapping.Length(4001);});
            //Schema.T_failedEnforcedGrantControls column_description: Conditional Access Failed Enforced Grant Controls
            Property(x =>  x.T_failedEnforcedGrantControls, mapping => { mapping.Length(4001);});
            //Schema.T_failedEnforcedSessionControls column_description: Conditional Access Failed Enforced Session Controls
            Property(x =>  x.T_failedEnforcedSessionControls, mapping => { mapping.Length(4001);});
            Property(x =>  x.T_authenticationProcessingDetails, mapping => { mapping.Length(4001);});
            Property(x =>  x.T_authenticationDetails, mapping => { mapping.Length(4001);});
            //Schema.mfaSucceededStatus column_description: Indicates if MFA Succeeded or not
            Property(x =>  x.mfaSucceededStatus);
            //Schema.signInSucceessStatus column_description: Indicates if sign-in is success of not
            Property(x =>  x.signInSucceessStatus);
            Property(x =>  x.T_authenticationRequirementPolicies, mapping => { mapping.Length(4001);});
            // The provider and detail columns have no length, while the policies column just above
            // gets 4001.
            Property(x =>  x.authenticationRequirementPolicyProvider);
            Property(x =>  x.authenticationRequirementPolicyDetail);
            //Schema.resourceTenantId column_description: Resource Tenant ID
            Property(x =>  x.resourceTenantId);
            //Schema.statusErrorCode column_description: Status error code for the sign-in attempt. (0 - means sucess)
            Property(x =>  x.statusErrorCode);
            //Schema.errorCodeDesc column_description: Error code description
            Property(x =>  x.errorCodeDesc, mapping => { mapping.Length(4001);});
            //Schema.failureReason column_description: Provides the 'reason' that sign-in has failed.
            Property(x =>  x.failureReason, mapping => { mapping.Length(4001);});
            //Schema.additionalDetails column_description: Provides additional description for the error code.
            Property(x =>  x.additionalDetails, mapping => { mapping.Length(4001);});
            //Schema.deviceId column_description: Unique ID representing the device.
            Property(x =>  x.deviceId, mapping => { mapping.Length(4001);});
            //Schema.deviceDisplayName column_description: Refers to the name of the device used for the sign-in.
            Property(x =>  x.deviceDisplayName, mapping => { mapping.Length(4001);});
            Property(x =>  x.deviceOperatingSystem, mapping => { mapping.Length(4001);});
            //Schema.deviceBrowser column_description: Browser value posted to the Conditional Access Policy Service. In the case of an interactive sign-in, this should be the user-agent of user's browser.
            Property(x =>  x.deviceBrowser, mapping => { mapping.Length(4001);});
            //Schema.deviceIsCompliant column_description: True means the device complies with policies.
            Property(x =>  x.deviceIsCompliant);
            //Schema.deviceIsManaged column_description: True means that the device is listed in Intune.
            Property(x =>  x.deviceIsManaged);
            //Schema.deviceTrustType column_description: Type of trust for the device.
            Property(x =>  x.deviceTrustType, mapping => { mapping.Length(4001);});
            //Schema.city column_description: City name from part of the IP address in sign-in.
            Property(x =>  x.city, mapping => { mapping.Length(4001);});
            //Schema.state column_description: State name in sign-in, part of the IP address.
            Property(x =>  x.state, mapping => { mapping.Length(4001);});
            //Schema.countryOrRegion column_description: Country or region name in sign-in, part of the IP address.
            Property(x =>  x.countryOrRegion, mapping => { mapping.Length(4001);});
            //Schema.altitude column_description: Altitude component of the geo-coordinates where the sign-in was initiated.
            Property(x =>  x.altitude);
            //Schema.latitude column_description: Latitude component of the geo-coordinates where the sign-in was initiated.
            Property(x =>  x.latitude);
            //Schema.longitude column_description: Longitude component of the geo-coordinates where the sign-in was initiated.
            Property(x =>  x.longitude);
            Property(x =>  x.conditionalAccessPoliciesNames, mapping => { mapping.Length(4001);});
            //Schema.T_signInEventTypes column_description: User sign-in event type
            Property(x =>  x.T_signInEventTypes, mapping => { mapping.Length(4001);});
            //Schema.signInEventTypesCode column_description: Indicates the type of token issuer for the sign-in.
            Property(x =>  x.signInEventTypesCode);
            Property(x =>  x.T_networkNames, mapping => { mapping.Length(4001);});
            //Schema.networkType column_description: Network Type
            Property(x =>  x.networkType);
            //Schema.T_successfulAppliedConditionalAccessPolicies column_description: Names of successfully applied conditional access policies
            Property(x =>  x.T_successfulAppliedConditionalAccessPolicies, mapping => { mapping.Length(4001);});
            //Schema.T_failedAppliedConditionalAccessPolicies column_description: Conditional Access Failure policies
            Property(x =>  x.T_failedAppliedConditionalAccessPolicies, mapping => { mapping.Length(4001);});
            //Schema.T_blockedAppliedConditionalAccessPolicies column_description: Names of blocked applied conditional access policies during sign in.
            Property(x =>  x.T_blockedAppliedConditionalAccessPolicies, mapping => { mapping.Length(4001);});
            //Schema.T_successfulReportOnlyPolicies column_description: Conditional Access sign-in success
            Property(x =>  x.T_successfulReportOnlyPolicies, mapping => { mapping.Length(4001);});
            //Schema.T_failedReportOnlyPolicies column_description: Conditional Access sign-in failure
            Property(x =>  x.T_failedReportOnlyPolicies, mapping => { mapping.Length(4001);});
            //Schema.signinStatus_Success column_description: Indicates if sign-in status is success
            Property(x =>  x.signinStatus_Success);
            //Schema.signinStatus_Failure column_description: Indicates if sign-in status is failure
            Property(x =>  x.signinStatus_Failure);
            //Schema.signinStatus_Interrupts column_description: Sign-in Interrupt status
            Property(x =>  x.signinStatus_Interrupts);
            //Schema.signinStatus_Resolved column_description: Sign-in Interrupt Resolved
            Property(x =>  x.signinStatus_Resolved);
            //Schema.deviceOperatingSystemCode column_description: Device Operating system
            Property(x =>  x.deviceOperatingSystemCode);
            // This is mapped with the 4001 length, like the other T_ list columns.
            Property(x =>  x.T_sessionLifetimePolicies, mapping => { mapping.Length(4001);});
            //Schema.riskDetectionDetail column_description: Provides the 'reason' behind a specific state of a risky user, sign-in or a risk detection.
            Property(x =>  x.riskDetectionDetail);
            //Schema.riskDetectionEventType column_description: Risk detection type
            Property(x =>  x.riskDetectionEventType);
            //Schema.riskDetectionLevel column_description: Risk detection level
            Property(x =>  x.riskDetectionLevel);
            //Schema.riskDetectionState column_description: Risk state. Possible values are: (Taken)
            Property(x =>  x.riskDetectionState);
            //Schema.signInUpdatedDateTime column_description: Date and time (UTC) when sign-in was updated
            Property(x =>  x.signInUpdatedDateTime);
            //Schema.riskDetectionTimingType column_description: Indicates the time of the risk detection.
            Property(x =>  x.riskDetectionTimingType);
            //Schema.riskLastUpdatedDateTime column_description: Time at which the associated risk was last updated
            Property(x =>  x.riskLastUpdatedDateTime);
            //Schema.riskDetectionSource column_description: Source of the associated risk detection
            Property(x =>  x.riskDetectionSource, mapping => { mapping.Length(4001);});
            //Schema.T_riskDetectionId column_description: Identifier for the associated risk detection
            Property(x =>  x.T_riskDetectionId, mapping => { mapping.Length(4001);});
            //Schema.riskDetectionAggregatedLevel column_description: Risk Level calculated by Microsoft
            Property(x =>  x.riskDetectionAggregatedLevel);
            //Schema.resolvedTime column_description: Time user marked the event risk resolved
            Property(x =>  x.resolvedTime);
            //Schema.ipAddressFromResourceProvider column_description: IP address of the sign-in request from Resource Provider
            Property(x =>  x.ipAddressFromResourceProvider, mapping => { mapping.Length(4001);});
            //Schema.homeTenantId column_description: Tenant ID of the Home Tenant
            Property(x =>  x.homeTenantId);
            //Schema.signInIdentifier column_description: Identifier used to sign in
            Property(x =>  x.signInIdentifier, mapping => { mapping.Length(4001);});
            //Schema.signInIdentifierType column_description: Sign-in identifier type
            Property(x =>  x.signInIdentifierType, mapping => { mapping.Length(4001);});
            //Schema.userTypeCode column_description: Indicates the type of user
            Property(x =>  x.userTypeCode);
            //Schema.flaggedForReview column_description: Indicates the flag for the sign-in review
            Property(x =>  x.flaggedForReview);
            //Schema.domain column_description: Domain is that part of your web address that comes after www. It is a human-friendly way of referring to an IP address, which is a unique number assigned to every website.
            Property(x =>  x.domain, mapping => { mapping.Length(4001);});
            //Schema.crossTenantAccessType column_description: Cross tenant access type
            Property(x =>  x.crossTenantAccessType, mapping => { mapping.Length(4001);});
            // This is mapped next to the crossTenantAccessType text column but has no length, so
            // it keeps the default type of its property.
            Property(x =>  x.crossTenantAccessTypeCode);
            //Schema.autonomousSystemNumber column_description: Autonomous System Number (ASN) is a number assigned to a system to identify it on the Internet, for example, 8075.
            Property(x =>  x.autonomousSystemNumber);
            //Schema.isExternalUser column_description: Indicates if the user is external
            Property(x =>  x.isExternalUser);
            //Schema.isExternalLogin column_description: Indicates if the login is external
            Property(x =>  x.isExternalLogin);
            //Schema.homeTenantName column_description: Display name of the home tenant
            Property(x =>  x.homeTenantName, mapping => { mapping.Length(4001);});
            //Schema.appOwnerTenantId column_description: Application owner tenant identifier
            Property(x =>  x.appOwnerTenantId, mapping => { mapping.Length(4001);});
            //Schema.isTenantRestricted column_description: Indicates if a sign-in is by a restricted tenant or not.
            Property(x =>  x.isTenantRestricted);
            //Schema.servicePrincipalCredentialKeyId column_description: Identifier for the certificate that the required in case of a service principal login.
            Property(x =>  x.servicePrincipalCredentialKeyId, mapping => { mapping.Length(4001);});
            //Schema.servicePrincipalCredentialThumbprint column_description: Thumbprint of the certificate that the service principal used in case of sign-ins by a service principal.
            Property(x =>  x.servicePrincipalCredentialThumbprint, mapping => { mapping.Length(4001);});
            //Schema.resourceOwnerTenantId column_description: Tenant Identifier for the owner of the resource.
            Property(x =>  x.resourceOwnerTenantId, mapping => { mapping.Length(4001);});
            //Schema.sessionId column_description: Session identifier for grouping sign-ins
            Property(x =>  x.sessionId, mapping => { mapping.Length(4001);});
            //Schema.clientSessionId column_description: Client's session identifier
            Property(x =>  x.clientSessionId, mapping => { mapping.Length(4001);});
            //Schema.globalSecureAccessIpAddress column_description: IP address of Global Secure Access service (Internet Access and Private Access) if the sign-in is through Global Secure Access.
            Property(x =>  x.globalSecureAccessIpAddress, mapping => { mapping.Length(4001);});
            //Schema.isThroughGlobalSecureAccess column_description: Indicates if a sign-in is through Global secure access or not.
            Property(x =>  x.isThroughGlobalSecureAccess);
            // The T_ columns here and on the following lines all get the 4001 length.
            Property(x =>  x.T_conditionalAccessAudiences, mapping => { mapping.Length(4001);});
            //Schema.azureResourceId column_description: Azure Active Directory identifier to the resource that the user is signing in to.
            Property(x =>  x.azureResourceId, mapping => { mapping.Length(4001);});
            Property(x =>  x.T_agent, mapping => { mapping.Length(4001);});
            Property(x =>  x.T_appliedEventListeners, mapping => { mapping.Length(4001);});
            Property(x =>  x.T_authenticationContextClassReferences, mapping => { mapping.Length(4001);});
            //Schema.signInSessionStatus column_description: Sign in session status
            Property(x =>  x.signInSessionStatus);
            //Schema.signInSessionStatusCode column_description: Sign in session status code
            Property(x =>  x.signInSessionStatusCode, mapping => { mapping.Length(4001);});
            //Schema.insertTime column_description: Insert time.
            Property(x =>  x.insertTime);
            //Schema.uniqueTokenIdentifier column_description: Unique token identifier
            Property(x =>  x.uniqueTokenIdentifier, mapping => { mapping.Length(4001);});
            //Schema.incomingTokenType column_description: Indicates the type of token that was presented to Azure Active Directory for authentication.
            Property(x =>  x.incomingTokenType, mapping => { mapping.Length(4001);});
            // This is mapped with the 4001 length like the surrounding text columns.
            Property(x =>  x.signedInUserOrApplication, mapping => { mapping.Length(4001);});
            //Schema.authenticationAppDeviceId column_description: Authentication application device identifier
            Property(x =>  x.authenticationAppDeviceId, mapping => { mapping.Length(4001);});
            //Schema.authenticationAppDeviceOperatingSystem column_description: Authentication application operating system
            Property(x =>  x.authenticationAppDeviceOperatingSystem, mapping => { mapping.Length(4001);});
            //Schema.authenticationClientApp column_description: Authentication client application
            Property(x =>  x.authenticationClientApp, mapping => { mapping.Length(4001);});
            //Schema.authenticationAppVersion column_description: Authentication application version
            Property(x =>  x.authenticationAppVersion, mapping => { mapping.Length(4001);});
            //Schema.T_authenticationAppPolicyEvaluationDetails column_description: Authentication application policy evaluation details
            Property(x =>  x.T_authenticationAppPolicyEvaluationDetails, mapping => { mapping.Length(4001);});
            //Schema.clientCredentialType column_description: Client credential type
            Property(x =>  x.clientCredentialType, mapping => { mapping.Length(4001);});
            //Schema.federatedCredentialId column_description: Identifier for the associated federated credential.
            Property(x =>  x.federatedCredentialId, mapping => { mapping.Length(4001);});
            //Schema.resourceServicePrincipalId column_description: Service principal for the resource
            Property(x =>  x.resourceServicePrincipalId);
            //Schema.T_privateLinkDetails column_description: Private link details
            Property(x =>  x.T_privateLinkDetails, mapping => { mapping.Length(4001);});
            //Schema.createdMonth column_description: Created month
            Property(x =>  x.createdMonth);
            //Schema.associatedResourceId column_description: In the chained sign ins, this field shows the resource ID of associated first party service event for any added sign event.
            Property(x =>  x.associatedResourceId, mapping => { mapping.Length(4001);});
            //Schema.federatedTokenId column_description: Token identifier that issued a federated credential.
            Property(x =>  x.federatedTokenId, mapping => { mapping.Length(4001);});
            //Schema.federatedTokenIssuer column_description: The issuer of the federated token.
            Property(x =>  x.federatedTokenIssuer, mapping => { mapping.Length(4001);});
            //Schema.managedIdentityTypeCode column_description: Managed identity type code.
            Property(x =>  x.managedIdentityTypeCode);
            //Schema.T_interruptedReportOnlyPolicies column_description: Conditional Access sign-in Interrupted
            Property(x =>  x.T_interruptedReportOnlyPolicies, mapping => { mapping.Length(4001);});
        }

        /// <summary>
        /// Runs the index steps through the tracker and returns whether none are left pending. It
        /// is static and does not depend on a mapping instance having been built.
        /// </summary>
        public static bool CreateIndexes()
        {
            // The tracker name ties index creation for this table to one tracker. The pending-task
            // checks below are only about tasks under this name.
            var tracker = new BatchExecutionTracker("DBIndex_AzureSignIns");
            // When the tracker reports nothing pending, both indexes are treated as already
            // handled, so this returns true at once without running or logging anything.
            if (!tracker.HasAnyPendingTask()) return true;
            // The first argument is the task's name within this tracker, and it is built from
            // tableName. Renaming the table therefore changes the task names as well as the table.
            tracker.Execute(
             $"{tableName}_createdDateTime",
              () => DBService.CreateIndex(tableName, new List<string>() { $"{StringUtil.CamelCaseToUnderscroreCase("createdDateTime")} DESC" }, null, false) 
            );
            // TenantId comes first so lookups scoped to one tenant can seek on it before narrowing
            // by session. Keep this column order if queries change.
            tracker.Execute(
             $"{tableName}_sessionId",
              () => DBService.CreateIndex(tableName, new List<string>() { StringUtil.CamelCaseToUnderscroreCase($"TenantId"), StringUtil.CamelCaseToUnderscroreCase($"{"sessionId"}") }, null, false,
                 $"{StringUtil.CamelCaseToUnderscroreCase("sessionId")} IS NOT NULL")
            );

            tracker.Done();
            // Status is read only after Done, so it is true only when no task under this tracker
            // is still pending, including one whose Execute did not complete on this pass.
            var status = !tracker.HasAnyPendingTask();
            // The result is logged only on the path that ran the tasks, not on the early return
            // above.
            Log.Info($"DBIndex Status: {status}");
            // Callers get false whenever some task is still pending, and can call again later.
            return status;
        }
    }
}
