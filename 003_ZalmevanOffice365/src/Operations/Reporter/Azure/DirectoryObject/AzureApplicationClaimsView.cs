/*
 * Defines and builds a database view that pairs each stored token claim of an Azure application
 * with that application's attributes. AzureApplicationClaimsViewMap.CreateView drops any table or
 * view holding the view name. It then creates the view as an inner join of the claims table to the
 * application table, keeping only applications not flagged as deleted. AzureApplicationClaimsView
 * is the row shape read from it, keyed by tenant, application object id, token type and claim
 * name.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Persistence;
using Microsoft.Graph;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text.Json.Serialization;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// One claim row joined with its application, where display_name, description and
    /// created_date_time arrive under the aliases appName, appDescription and appCreatedDateTime.
    /// </summary>
    public class AzureApplicationClaimsView
    {
        public virtual int tenantId { get; set; }
        public virtual Guid appObjectId { get; set; }
        public virtual String claimsType { get; set; }
        public virtual string groupTypes { get; set; }
        public virtual String tokenType { get; set; }
        public virtual String additionalProperties { get; set; }
        public virtual String essential { get; set; }
        public virtual String name { get; set; }
        public virtual String source { get; set; }
        public virtual string appId { get; set; }
        public virtual string appName { get; set; }
        public virtual string appDescription { get; set; }
        public virtual bool availableToOtherTenants { get; set; }
        public virtual int supportedAccountTypeCode { get; set; }
        public virtual bool isFallbackPublicClient { get; set; }
        public virtual DateTime appCreatedDateTime { get; set; }
        public virtual string applicationTemplateId { get; set; }
        public virtual string homePageUrl { get; set; }
        public virtual string logoutUrl { get; set; }
        public virtual string logoUrl { get; set; }
        public virtual string marketingUrl { get; set; }
        public virtual string privacyStatementUrl { get; set; }
        public virtual string supportUrl { get; set; }
        public virtual string termsOfServiceUrl { get; set; }
        public virtual string errorUrl { get; set; }
        public virtual bool oauth2AllowImplicitFlow { get; set; }
        public virtual bool oauth2AllowIdTokenImplicitFlow { get; set; }
        public virtual string replyUrls { get; set; }
        public virtual bool isDeviceOnlyAuthSupported { get; set; }
        public virtual string notes { get; set; }
        public virtual string publisherDomain { get; set; }
        public virtual bool isSignedAuthRequestRequired { get; set; }
        public virtual string allowedWeakAlgorithms { get; set; }
        public virtual string serviceManagementReference { get; set; }
        public virtual string tags { get; set; }
        public virtual string tokenEncryptionKeyId { get; set; }
        public virtual string verifiedPublisherName { get; set; }
        public virtual string verifiedPublisherId { get; set; }
        public virtual string? verifiedPublisherAddedDateTime { get; set; }
        public virtual string countriesBlockedForMinors { get; set; }
        public virtual string legalAgeGroupRule { get; set; }
        public virtual bool acceptMappedClaims { get; set; }
        /// <summary>
        /// Identity ignores claimsType, source and every application column. Two rows for the same
        /// application with token type t and claim name n are equal even if their sources differ.
        /// </summary>
        public override bool Equals(object? obj)
        {
            // A null argument gives a null app, so every ?. comparison is false and the method
            // returns false.
            AzureApplicationClaimsView? app = (AzureApplicationClaimsView?)obj;
            if (app?.appObjectId == appObjectId && app?.tenantId == tenantId && app?.tokenType == tokenType && app?.name == name)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Hashes the bar-joined text of the same four keys used by Equals. For example, tenant 3,
        /// Guid g, token type "idToken" and name "email" give "3|g|idToken|email", and a null
        /// tokenType or name becomes an empty segment.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object> { tenantId, appObjectId, tokenType, name }).GetHashCode();
        }
        /// <summary>
        /// Returns the map class's static name, so rows are read from the view that CreateView
        /// builds.
        /// </summary>
        public virtual String GetTableName()
        {
            return AzureApplicationClaimsViewMap.viewName;
        }

    }

    public class AzureApplicationClaimsViewMap
    {
        /// <summary>
        /// Computed once from the view type through DirectoryObject.GetTableName when the map class
        /// is first used.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof(AzureApplicationClaimsView));
        /// <summary>
        /// Returns true after the statement runs and false after any exception, which is logged and
        /// not rethrown.
        /// </summary>
        public static Boolean CreateView()
        {
            try
            {
                // Removes a table squatting on the view name, because CREATE OR REPLACE VIEW
                // cannot replace a table.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                // Drops any existing view so the definition is rebuilt rather than merged with the
                // old one.
                if (DBService.CheckViewExists(viewName))
                    DBService.DropView(viewName);
                Log.Info("Creating View '" + viewName + "'...");

                using (var session = DBService.GetSession())
                {
                    // {2} is the claims table and {1} the application table. A claim appears only
                    // when its application row matches on tenant_id and object_id and has
                    // aad_is_deleted false, so claims of deleted applications drop out of the
                    // view.
                    String Print = "CREATE OR REPLACE VIEW {0} " +
                      "AS SELECT\n" +
                      "{2}.* ,\n" +
                      "{1}.available_to_other_tenants,\n" +
                      "{1}.supported_account_type_code,\n" +
                      "{1}.display_name as app_name,\n" +
                      "{1}.app_id,\n" +
                      "{1}.description as app_description,\n" +
                      "{1}.is_fallback_public_client,\n" +
                      "{1}.created_date_time as app_created_date_time,\n" +
                      "{1}.application_template_id,\n" +
                      "{1}.home_page_url,\n" +
                      "{1}.logout_url,\n" +
                      "{1}.logo_url,\n" +
                      "{1}.marketing_url,\n" +
                      "{1}.privacy_statement_url,\n" +
                      "{1}.support_url,\n" +
                      "{1}.terms_of_service_url,\n" +
                      "{1}.error_url,\n" +
                      "{1}.oauth2allow_implicit_flow,\n" +
                      "{1}.oauth2allow_id_token_implicit_flow,\n" +
                      "{1}.reply_urls,\n" +
                      "{1}.is_device_only_auth_supported,\n" +
                      "{1}.notes,\n" +
                      "{1}.publisher_domain,\n" +
                      "{1}.is_signed_auth_request_required,\n" +
                      "{1}.allowed_weak_algorithms,\n" +
                      "{1}.service_management_reference,\n" +
                      "{1}.tags,\n" +
                      "{1}.token_encryption_key_id,\n" +
                      "{1}.verified_publisher_name,\n" +
                      "{1}.verified_publisher_id,\n" +
                      "{1}.verified_publisher_added_date_time,\n" +
                      "{1}.countries_blocked_for_minors,\n" +
                      "{1}.legal_age_group_rule,\n" +
                      "{1}.accept_mapped_claims\n" +
                      "from {2} join {1} on {1}.tenant_id = {2}.tenant_id and {1}.object_id = {2}.app_object_id " +
                      "where {1}.aad_is_deleted = false";
                    // Fills {0} with the view name, {1} with the application table and {2} with
                    // the claims table, matching the placeholders above.
                    var cmd = session.CreateSQLQuery(Print.FormatWith(viewName, DirectoryObject.GetTableName(typeof(AzureApplication)), AzureApplicationClaims.AzureApplicationClaimsMap.tableName));
                    cmd.ExecuteUpdate();
                }


            }
            catch (Exception ex)
            {
                // Failures of the drops, the session or the statement all land here and are
                // logged.
                Log.Exception(ex);
                return false;
            }
            return true;

        }
    }
}
