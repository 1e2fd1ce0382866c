/*
 * Maps a read-only entity onto a database view that joins Azure sign-in audit rows to Exchange
 * Online mailbox rows, and builds that view with raw SQL. The constructor tells NHibernate how
 * entity properties line up with the view's columns, and CreateView makes the view those columns
 * come from. The view must exist before any query against the entity runs. Because NHibernate is
 * told to leave the schema alone, this file's SQL is the only place the view's shape is defined,
 * so the column list and the mappings have to be kept in step by hand.
 */
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Each mapped property has to resolve to a column that the SELECT list in CreateView produces.
    /// A property with no matching view column would make queries fail, while extra view columns
    /// such as recipient_type are simply ignored.
    /// </summary>
    public class MailboxAzureSignInsViewMap : ClassMapping<MailboxAzureSignInsView>
    {
        public MailboxAzureSignInsViewMap()
        {
            // viewName is a static field, so it is set during type initialization before this
            // constructor body reads it.
            this.Table(viewName);
            // Schema export and update tools skip this object, so NHibernate never creates or
            // drops the view, and nothing changes in the database if properties are added here
            // without also editing the SQL in CreateView.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);

            // NHibernate identifies a row by the TenantId and id pair, so two rows sharing an id
            // but differing in TenantId are loaded as separate entities.
            this.ComposedId(x =>
            {
                // The view's tenant_id column comes from o365_exo_mailbox; the join guarantees it
                // equals the sign-in row's tenant_id.
                x.Property(x => x.TenantId);
                x.Property(x => x.id);
            });

            Property(x => x.createdDateTime);
            Property(x => x.userDisplayName);
            Property(x => x.userPrincipalName);
            // In the view, user_id is taken from o365_exo_mailbox and equals the sign-in row's
            // user_guid through the join condition.
            Property(x => x.userId);
            Property(x => x.userGuid);
            Property(x => x.appId);
            Property(x => x.appGuid);
            Property(x => x.appDisplayName);
            Property(x => x.authenticationRequirement);
            Property(x => x.ipAddress);
            Property(x => x.clientAppUsedCode);
            // A length above 4000 makes NHibernate use its large-text string type instead of a
            // bounded string for this column. The same setting is repeated on the other long or
            // list-valued text columns below.
            Property(x => x.userAgent, mapping => mapping.Length(4001));
            Property(x => x.correlationId);
            Property(x => x.conditionalAccessStatusCode);
            Property(x => x.originalRequestId);
            Property(x => x.isInteractive);
            Property(x => x.tokenIssuerName);
            Property(x => x.tokenIssuerTypeCode);
            Property(x => x.processingTimeInMilliseconds);
            Property(x => x.riskDetailCode);
            Property(x => x.riskLevelAggregatedCode);
            Property(x => x.riskLevelDuringSignInCode);
            Property(x => x.riskStateCode);
            Property(x => x.T_riskEventTypes);
            Property(x => x.T_riskEventTypes_v2);
            Property(x => x.resourceDisplayName);
            Property(x => x.resourceId);
            Property(x => x.T_authenticationMethodsUsed);
            Property(x => x.alternateSignInName);
            Property(x => x.servicePrincipalId);
            Property(x => x.servicePrincipalName);
            Property(x => x.authMethod);
            Property(x => x.authDetail);
            Property(x => x.T_appliedConditionalAccessPolicies, mapping => mapping.Length(4001));
            Property(x => x.T_failedEnforcedGrantControls, mapping => mapping.Length(4001));
            Property(x => x.T_failedEnforcedSessionControls, mapping => mapping.Length(4001));
            Property(x => x.T_authenticationProcessingDetails, mapping => mapping.Length(4001));
            Property(x => x.T_authenticationDetails, mapping => mapping.Length(4001));
            Property(x => x.mfaSucceededStatus);
            // The property name and the view column sign_in_succeess_status use the same spelling,
            // and both must change together if either is renamed.
            Property(x => x.signInSucceessStatus);
            Property(x => x.T_authenticationRequirementPolicies, mapping => mapping.Length(4001));
            Property(x => x.authenticationRequirementPolicyProvider);
            Property(x => x.authenticationRequirementPolicyDetail);
            Property(x => x.resourceTenantId);
            Property(x => x.statusErrorCode);
            Property(x => x.errorCodeDesc);
            Property(x => x.failureReason, mapping => mapping.Length(4001));
            Property(x => x.additionalDetails, mapping => mapping.Length(4001));
            Property(x => x.deviceId);
            Property(x => x.deviceDisplayName);
            Property(x => x.deviceOperatingSystem);
            Property(x => x.deviceBrowser);
            Property(x => x.deviceIsCompliant);
            Property(x => x.deviceIsManaged);
            Property(x => x.deviceTrustType);
            Property(x => x.city);
            Property(x => x.state);
            Property(x => x.countryOrRegion);
            Property(x => x.altitude);
            Property(x => x.latitude);
            Property(x => x.longitude);
            Property(x => x.conditionalAccessPoliciesNames, mapping => mapping.Length(4001));
            Property(x => x.T_signInEventTypes, mapping => mapping.Length(4001));
            Property(x => x.signInEventTypesCode);
            Property(x => x.T_networkNames, mapping => mapping.Length(4001));
            Property(x => x.networkType);
            Property(x => x.T_successfulAppliedConditionalAccessPolicies, mapping => mapping.Length(4001));
            Property(x => x.T_failedAppliedConditionalAccessPolicies, mapping => mapping.Length(4001));
            Property(x => x.T_blockedAppliedConditionalAccessPolicies, mapping => mapping.Length(4001));
            Property(x => x.T_successfulReportOnlyPolicies, mapping => mapping.Length(4001));
            Property(x => x.T_failedReportOnlyPolicies, mapping => mapping.Length(4001));
            Property(x => x.signinStatus_Success);
            Property(x => x.signinStatus_Failure);
            Property(x => x.signinStatus_Interrupts);
            Property(x => x.signinStatus_Resolved);
            Property(x => x.deviceOperatingSystemCode);
            Property(x => x.T_sessionLifetimePolicies, mapping => mapping.Length(4001));
            Property(x => x.riskDetectionDetail);
            Property(x => x.riskDetectionEventType);
            Property(x => x.riskDetectionLevel);
            Property(x => x.riskDetectionState);
            Property(x => x.signInUpdatedDateTime);
            Property(x => x.riskDetectionTimingType);
            Property(x => x.riskLastUpdatedDateTime);
            Property(x => x.riskDetectionSource);
            Property(x => x.T_riskDetectionId, mapping => mapping.Length(4001));
            Property(x => x.riskDetectionAggregatedLevel);
            Property(x => x.resolvedTime);
            Property(x => x.ipAddressFromResourceProvider);
            Property(x => x.homeTenantId);
            Property(x => x.signInIdentifier);
            Property(x => x.signInIdentifierType);
            Property(x => x.userTypeCode);
            Property(x => x.flaggedForReview);
            Property(x => x.domain);
            Property(x => x.crossTenantAccessType);
            Property(x => x.crossTenantAccessTypeCode);
            Property(x => x.autonomousSystemNumber);
            Property(x => x.isExternalUser);
            Property(x => x.isExternalLogin);
            Property(x => x.signedInUserOrApplication);
            Property(x => x.insertTime);
            // PrimarySmtpAddress, ExchangeGuid and RecipientTypeDetails are the mailbox-side
            // columns. Every row therefore describes one sign-in paired with one matching mailbox.
            Property(x => x.PrimarySmtpAddress);
            Property(x => x.ExchangeGuid);
            Property(x => x.RecipientTypeDetails);
        }

        /// <summary>
        /// The name gets a fixed prefix plus the entity type name converted by StringUtil. Both the
        /// mapping's Table call and CreateView read it, so changing it renames the view everywhere
        /// at once.
        /// </summary>
        public static string viewName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MailboxAzureSignInsView).Name);

        /// <summary>
        /// The method returns true once the CREATE statement has run and false if any step threw.
        /// Callers learn about a failure only through that flag and the log. partitionId has a
        /// default value, so callers may omit it.
        /// </summary>
        public static bool CreateView(long partitionId = -1)
        {
            try
            {
                // Any existing object with the view name is dropped before the new one is created.
                // If the drop succeeds and the CREATE then fails, no view is left and the method
                // returns false.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);

                Log.Info("Creating View '" + viewName + "'...");

                // The session is disposed when the using block ends. No explicit transaction is
                // opened around the statement.
                using (var session = DBService.GetSession())
                {
                    // FormatWith puts viewName in place of {0}. The inner JOIN keeps only sign-ins
                    // whose user_guid and tenant_id both match a mailbox row. A sign-in with no
                    // such mailbox is left out, and one that matches two mailbox rows appears
                    // twice, once for each match.
                    var totalRecordsSql =
                        ("CREATE OR REPLACE VIEW {0} \r\nAS SELECT o365audit_azure_sign_ins.id,\r\no365audit_azure_sign_ins.created_date_time,\r\no365audit_azure_sign_ins.user_display_name,\r\no365audit_azure_sign_ins.user_principal_name,\r\no365audit_azure_sign_ins.user_guid,\r\no365audit_azure_sign_ins.app_id,\r\no365audit_azure_sign_ins.app_guid,\r\no365audit_azure_sign_ins.app_display_name,\r\no365audit_azure_sign_ins.ip_address,\r\no365audit_azure_sign_ins.client_app_used_code,\r\no365audit_azure_sign_ins.user_agent,\r\no365audit_azure_sign_ins.correlation_id,\r\no365audit_azure_sign_ins.conditional_access_status_code,\r\no365audit_azure_sign_ins.original_request_id,\r\no365audit_azure_sign_ins.is_interactive,\r\no365audit_azure_sign_ins.token_issuer_name,\r\no365audit_azure_sign_ins.token_issuer_type_code,\r\no365audit_azure_sign_ins.processing_time_in_milliseconds,\r\no365audit_azure_sign_ins.risk_detail_code,\r\no365audit_azure_sign_ins.risk_level_aggregated_code,\r\no365audit_azure_sign_ins.risk_level_during_sign_in_code,\r\no365audit_azure_sign_ins.risk_state_code,\r\no365audit_azure_sign_ins.t_risk_event_types,\r\no365audit_azure_sign_ins.t_risk_event_types_v2,\r\no365audit_azure_sign_ins.resource_display_name,\r\no365audit_azure_sign_ins.resource_id,\r\no365audit_azure_sign_ins.resource_tenant_id,\r\no365audit_azure_sign_ins.t_authentication_methods_used,\r\no365audit_azure_sign_ins.authentication_requirement,\r\no365audit_azure_sign_ins.alternate_sign_in_name,\r\no365audit_azure_sign_ins.service_principal_name,\r\no365audit_azure_sign_ins.t_sign_in_event_types,\r\no365audit_azure_sign_ins.sign_in_event_types_code,\r\no365audit_azure_sign_ins.service_principal_id,\r\no365audit_azure_sign_ins.status_error_code,\r\no365audit_azure_sign_ins.error_code_desc,\r\no365audit_azure_sign_ins.failure_reason,\r\no365audit_azure_sign_ins.additional_details,\r\no365audit_azure_sign_ins.device_id,\r\no365audit_azure_sign_ins.device_display_name,\r\no365audit_azure_sign_ins.device_operating_system,\r\no365audit_azure_sign_ins.device_browser,\r\no365audit_azure_sign_ins.device_is_compliant,\r\no365audit_azure_sign_ins.device_is_managed,\r\no365audit_azure_sign_ins.device_trust_type,\r\no365audit_azure_sign_ins.city,\r\no365audit_azure_sign_ins.state,\r\no365audit_azure_sign_ins.country_or_region,\r\no365audit_azure_sign_ins.altitude,\r\no365audit_azure_sign_ins.latitude,\r\no365audit_azure_sign_ins.longitude,\r\no365audit_azure_sign_ins.auth_method,\r\no365audit_azure_sign_ins.auth_detail,\r\no365audit_azure_sign_ins.t_applied_conditional_access_policies,\r\no365audit_azure_sign_ins.conditional_access_policies_names,\r\no365audit_azure_sign_ins.t_successful_applied_conditional_access_policies,\r\no365audit_azure_sign_ins.t_failed_applied_conditional_access_policies,\r\no365audit_azure_sign_ins.t_successful_report_only_policies,\r\no365audit_azure_sign_ins.t_failed_report_only_policies,\r\no365audit_azure_sign_ins.t_blocked_applied_conditional_access_policies,\r\no365audit_azure_sign_ins.t_failed_enforced_grant_controls,\r\no365audit_azure_sign_ins.t_failed_enforced_session_controls,\r\no365audit_azure_sign_ins.sign_in_succeess_status,\r\no365audit_azure_sign_ins.t_authentication_processing_details,\r\no365audit_azure_sign_ins.t_network_names,\r\no365audit_azure_sign_ins.network_type,\r\no365audit_azure_sign_ins.t_authentication_details,\r\no365audit_azure_sign_ins.mfa_succeeded_status,\r\no365audit_azure_sign_ins.t_authentication_requirement_policies,\r\no365audit_azure_sign_ins.authentication_requirement_policy_provider,\r\no365audit_azure_sign_ins.authentication_requirement_policy_detail,\r\no365audit_azure_sign_ins.signin_status_success,\r\no365audit_azure_sign_ins.signin_status_failure,\r\no365audit_azure_sign_ins.signin_status_interrupts,\r\no365audit_azure_sign_ins.signin_status_resolved,\r\no365audit_azure_sign_ins.risk_detection_event_type,\r\no365audit_azure_sign_ins.risk_detection_state,\r\no365audit_azure_sign_ins.risk_detection_level,\r\no365audit_azure_sign_ins.risk_detection_detail,\r\no365audit_azure_sign_ins.risk_detection_source,\r\no365audit_azure_sign_ins.risk_detection_timing_type,\r\no365audit_azure_sign_ins.sign_in_updated_date_time,\r\no365audit_azure_sign_ins.risk_last_updated_date_time,\r\no365audit_azure_sign_ins.t_risk_detection_id,\r\no365audit_azure_sign_ins.risk_detection_aggregated_level,\r\no365audit_azure_sign_ins.resolved_time,\r\no365audit_azure_sign_ins.ip_address_from_resource_provider,\r\no365audit_azure_sign_ins.home_tenant_id,\r\no365audit_azure_sign_ins.sign_in_identifier,\r\no365audit_azure_sign_ins.sign_in_identifier_type,\r\no365audit_azure_sign_ins.user_type_code,\r\no365audit_azure_sign_ins.flagged_for_review,\r\no365audit_azure_sign_ins.device_operating_system_code,\r\no365audit_azure_sign_ins.t_session_lifetime_policies,\r\no365audit_azure_sign_ins.domain,\r\no365audit_azure_sign_ins.signed_in_user_or_application,\r\no365audit_azure_sign_ins.cross_tenant_access_type,\r\no365audit_azure_sign_ins.cross_tenant_access_type_code,\r\no365audit_azure_sign_ins.autonomous_system_number,\r\no365audit_azure_sign_ins.is_external_user,\r\no365audit_azure_sign_ins.is_external_login,\r\no365audit_azure_sign_ins.insert_time,\r\no365_exo_mailbox.tenant_id,\r\no365_exo_mailbox.user_id,\r\no365_exo_mailbox.primary_smtp_address,\r\no365_exo_mailbox.recipient_type,\r\no365_exo_mailbox.recipient_type_details,\r\no365_exo_mailbox.exchange_guid\r\n   FROM o365audit_azure_sign_ins\r\n     JOIN o365_exo_mailbox ON o365audit_azure_sign_ins.user_guid = o365_exo_mailbox.user_id " +
                        " AND o365audit_azure_sign_ins.tenant_id = o365_exo_mailbox.tenant_id;").FormatWith(viewName);

                    // CreateSQLQuery sends the text to the database as-is, so the SQL dialect must
                    // be one that accepts CREATE OR REPLACE VIEW.
                    var query = session.CreateSQLQuery(totalRecordsSql);
                    // ExecuteUpdate is used because the statement changes schema and returns no
                    // rows. Its row-count result is discarded.
                    query.ExecuteUpdate();
                }

                return true;
            }
            catch (Exception e)
            {
                // Every exception type ends here, including failures from the existence check and
                // the drop. Each is logged and turned into a false return instead of being
                // rethrown.
                Log.Exception(e);
                return false;
            }
        }
    }
}
