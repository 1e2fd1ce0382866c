/*
 * Defines and builds a database view that pairs each stored API permission of an Azure application
 * with that application's own attributes. AzureApplicationAPIPermissionsViewMap.CreateView removes
 * any table or view already holding the view name. It then runs one CREATE OR REPLACE VIEW
 * statement that inner-joins the permissions table to the application table on tenant and object
 * id. AzureApplicationAPIPermissionsView is the row shape read from that view, and both classes
 * use the same static view name.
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
    /// One row of the view, with the permission columns first and then the application columns,
    /// aliased to these property names: display_name reads as appName, description as
    /// appDescription and created_date_time as appCreatedDateTime.
    /// </summary>
    public class AzureApplicationAPIPermissionsView
    {
        public virtual int tenantId { get; set; }
        public virtual Guid appObjectId { get; set; }
        public virtual String resourceAppId { get; set; }
        public virtual String resourceAppName { get; set; }
        public virtual String permissionId { get; set; }
        public virtual int permissionType { get; set; }
        public virtual String permissionName { get; set; }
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
        public virtual  string? verifiedPublisherAddedDateTime { get; set; }
        public virtual string countriesBlockedForMinors { get; set; }
        public virtual string legalAgeGroupRule { get; set; }
        public virtual bool acceptMappedClaims { get; set; }

        /// <summary>
        /// Compares only tenant, application object id, resource application id and permission id,
        /// so two rows with those keys equal are equal even if an application attribute differs
        /// between reads.
        /// </summary>
        public override bool Equals(object? obj)
        {
            // A null argument leaves app null, so each ?. yields null, which never equals a value,
            // and Equals(null) returns false.
            AzureApplicationAPIPermissionsView? app= (AzureApplicationAPIPermissionsView?)obj;
            if (app?.appObjectId == appObjectId && app?.tenantId == tenantId && app?.resourceAppId == resourceAppId && app?.permissionId == permissionId)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Joins the same four keys with a bar and hashes the text, which keeps the hash consistent
        /// with Equals. For example, tenant 7, Guid g, resource r and permission p give "7|g|r|p",
        /// and a null string key joins as an empty segment.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object> { tenantId, appObjectId, resourceAppId, permissionId }).GetHashCode();
        }
        /// <summary>
        /// Returns the map class's static name, so reading rows and CreateView work against one
        /// name.
        /// </summary>
        public virtual String GetTableName()
        {
            return AzureApplicationAPIPermissionsViewMap.viewName;
        }

    }

    public class AzureApplicationAPIPermissionsViewMap
    {
        /// <summary>
        /// Set once, when the map class is first used, from the view type through
        /// DirectoryObject.GetTableName.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof(AzureApplicationAPIPermissionsView));
        /// <summary>
        /// Returns true once the view statement has run, and false after any exception, which is
        /// logged rather than rethrown.
        /// </summary>
        public static Boolean CreateView()
        {
            try
            {
                // A table already using the view's name is dropped first, since CREATE OR REPLACE
                // VIEW cannot replace a table.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                // An existing view is dropped as well, so the view is built fresh from the column
                // list below.
                if (DBService.CheckViewExists(viewName))
                    DBService.DropView(viewName);
                Log.Info("Creating View '" + viewName + "'...");

                using (var session = DBService.GetSession())
                {
                    // {2} is the permissions table and {1} the application table. The inner join
                    // keeps only permissions whose application row has the same tenant_id and
                    // whose object_id equals app_object_id.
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
                      "from {2} join {1} on {1}.tenant_id = {2}.tenant_id and {1}.object_id = {2}.app_object_id";
                    // Fills {0} with the view name, {1} with the application table name and {2}
                    // with the permissions table name, in the order the SQL expects.
                    var cmd = session.CreateSQLQuery(Print.FormatWith(viewName, DirectoryObject.GetTableName(typeof(AzureApplication)), AzureApplicationAPIPermissions.AzureApplicationAPIPermissionsMap.tableName));
                    // Runs the statement on the session, and the using block disposes the session
                    // whether the statement succeeds or throws.
                    cmd.ExecuteUpdate();
                }


            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            return true;

        }
    }
}
