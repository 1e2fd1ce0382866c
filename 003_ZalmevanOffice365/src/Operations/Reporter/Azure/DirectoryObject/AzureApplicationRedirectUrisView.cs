/*
 * Describes one row of a database view that joins each stored application redirect URI with fields
 * of its owning Azure application, and builds that view. CreateView clears any table or view under
 * the view's name, then runs a CREATE OR REPLACE VIEW statement through an NHibernate session. The
 * row's GetTableName and the map share one static viewName, so both always use the same name. Rows
 * are identified by tenant, application object id, redirect URI type and URI only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zalmevan.Common.Utils;
using NHibernate;

using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AzureApplicationRedirectUrisView
    {
        /// <summary>
        /// The first four properties are the row's identity; Equals and GetHashCode read nothing
        /// else, so rows differing only in application data compare equal.
        /// </summary>
        public virtual int tenantId { get; set; }
        public virtual Guid appObjectId { get; set; }
        public virtual string redirectUriType { get; set; }
        public virtual string redirectUri { get; set; }
        /// <summary>
        /// appName, appDescription and appCreatedDateTime match the query's aliases app_name,
        /// app_description and app_created_date_time rather than the source column names.
        /// </summary>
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
        public virtual string verifiedPublisherAddedDateTime { get; set; }
        public virtual string countriesBlockedForMinors { get; set; }
        public virtual string legalAgeGroupRule { get; set; }
        public virtual bool acceptMappedClaims { get; set; }

        /// <summary>
        /// A null argument gives false, because other?.appObjectId is then a null Guid? that never
        /// equals appObjectId, and &amp;&amp; stops before other.tenantId is read. A non-null
        /// object of another type makes the cast throw InvalidCastException.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = (AzureApplicationRedirectUrisView)obj;

            if (other?.appObjectId == appObjectId
                && other.tenantId == tenantId
                && other.redirectUriType == redirectUriType
                && other.redirectUri == redirectUri)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Joins the four key values into a string such as "7|&lt;guid&gt;|Web|&lt;uri&gt;" and
        /// hashes it, so rows that Equals matches always share a hash; null strings join as empty
        /// text.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<dynamic>
            {
                tenantId,
                appObjectId,
                redirectUriType,
                redirectUri
            }).GetHashCode();
        }

        public virtual string GetTableName()
        {
            return AzureApplicationRedirectUrisViewMap.viewName;
        }
    }

    public class AzureApplicationRedirectUrisViewMap
    {
        /// <summary>
        /// The static initializer resolves this once from the row type; every drop, log line and
        /// create below uses it.
        /// </summary>
        public static string viewName = typeof(AzureApplicationRedirectUrisView).GetTableName();

        /// <summary>
        /// Returns false if any step throws, after logging the exception, which is not rethrown, so
        /// callers must check the result.
        /// </summary>
        public static bool CreateView()
        {
            try
            {
                // A table holding the view's name would stop a view of that name being created, so
                // it is dropped before the view checks.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);

                if (DBService.CheckViewExists(viewName))
                    DBService.DropView(viewName);

                Log.Info($"Creating View '{viewName}'...");

                using (ISession session = DBService.GetSession())
                {
                    // Selects every redirect URI column plus the application columns through an
                    // inner join on tenant_id and object_id = app_object_id, so URIs whose
                    // application row is missing or has aad_is_deleted set are left out. Table
                    // names are interpolated because SQL identifiers cannot be bound as
                    // parameters.
                    string query = $@"CREATE OR REPLACE VIEW {viewName} 
                      AS SELECT
                      {AzureApplicationRedirectUris.AzureApplicationRedirectUrisMap.tableName}.* ,
                      {typeof(AzureApplication).GetTableName()}.available_to_other_tenants,
                      {typeof(AzureApplication).GetTableName()}.supported_account_type_code,
                      {typeof(AzureApplication).GetTableName()}.display_name as app_name,
                      {typeof(AzureApplication).GetTableName()}.app_id,
                      {typeof(AzureApplication).GetTableName()}.description as app_description,
                      {typeof(AzureApplication).GetTableName()}.is_fallback_public_client,
                      {typeof(AzureApplication).GetTableName()}.created_date_time as app_created_date_time,
                      {typeof(AzureApplication).GetTableName()}.application_template_id,
                      {typeof(AzureApplication).GetTableName()}.home_page_url,
                      {typeof(AzureApplication).GetTableName()}.logout_url,
                      {typeof(AzureApplication).GetTableName()}.logo_url,
                      {typeof(AzureApplication).GetTableName()}.marketing_url,
                      {typeof(AzureApplication).GetTableName()}.privacy_statement_url,
                      {typeof(AzureApplication).GetTableName()}.support_url,
                      {typeof(AzureApplication).GetTableName()}.terms_of_service_url,
                      {typeof(AzureApplication).GetTableName()}.error_url,
                      {typeof(AzureApplication).GetTableName()}.oauth2allow_implicit_flow,
                      {typeof(AzureApplication).GetTableName()}.oauth2allow_id_token_implicit_flow,
                      {typeof(AzureApplication).GetTableName()}.reply_urls,
                      {typeof(AzureApplication).GetTableName()}.is_device_only_auth_supported,
                      {typeof(AzureApplication).GetTableName()}.notes,
                      {typeof(AzureApplication).GetTableName()}.publisher_domain,
                      {typeof(AzureApplication).GetTableName()}.is_signed_auth_request_required,
                      {typeof(AzureApplication).GetTableName()}.allowed_weak_algorithms,
                      {typeof(AzureApplication).GetTableName()}.service_management_reference,
					  {typeof(AzureApplication).GetTableName()}.tags,
                      {typeof(AzureApplication).GetTableName()}.token_encryption_key_id,
                      {typeof(AzureApplication).GetTableName()}.verified_publisher_name,
                      {typeof(AzureApplication).GetTableName()}.verified_publisher_id,
                      {typeof(AzureApplication).GetTableName()}.verified_publisher_added_date_time,
                      {typeof(AzureApplication).GetTableName()}.countries_blocked_for_minors,
                      {typeof(AzureApplication).GetTableName()}.legal_age_group_rule,
                      {typeof(AzureApplication).GetTableName()}.accept_mapped_claims
                      from {AzureApplicationRedirectUris.AzureApplicationRedirectUrisMap.tableName} join {typeof(AzureApplication).GetTableName()} on {typeof(AzureApplication).GetTableName()}.tenant_id = {AzureApplicationRedirectUris.AzureApplicationRedirectUrisMap.tableName}.tenant_id and {typeof(AzureApplication).GetTableName()}.object_id = {AzureApplicationRedirectUris.AzureApplicationRedirectUrisMap.tableName}.app_object_id where {typeof(AzureApplication).GetTableName()}.aad_is_deleted = false";

                    session.CreateSQLQuery(query).ExecuteUpdate();
                }

            }catch (Exception e)
            {
                // A failure here may come after the drops have already run, so false can mean the
                // view no longer exists.
                Log.Exception(e);
                return false;
            }

            return true;
        }
    }
}
