/*
 * Defines the entity for application roles and scopes joined with their owning application or
 * service principal, its NHibernate mapping onto a database view, and the routine that builds that
 * view. The entity's Equals and GetHashCode use the same four fields that the mapping declares as
 * its composite key, which NHibernate relies on to match loaded rows. Because the mapping uses
 * schema action None, CreateView is the only thing that creates the view. It drops any table or
 * view with that name, then runs a UNION ALL query over the roles table and the two directory
 * tables. The static view name is shared by the mapping, CreateView and the entity's GetTableName.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.View
{
    /// <summary>
    /// One row of the view; members are virtual so NHibernate can build proxies of the entity.
    /// </summary>
    public class AzureApplicationRolesandScopesView
    {

        public virtual int tenantId { get; set; }
        public virtual Guid appObjectId { get; set; }
        public virtual Guid roleId { get; set; }
        public virtual int roleType { get; set; }
        public virtual string displayName { get; set; }
        public virtual string description { get; set; }
        public virtual bool isEnabled { get; set; }
        public virtual string value { get; set; }
        public virtual string allowedTypes { get; set; }
        public virtual string userConsentDescription { get; set; }
        public virtual string userConsentDisplayName { get; set; }
        public virtual string origin { get; set; }
        public virtual int objectType { get; set; }
        public virtual string appId { get; set; }
        public virtual string appName { get; set; }
        public virtual string appDescription { get; set; }
        public virtual bool availableToOtherTenants { get; set; }
        public virtual int supportedAccountTypeCode { get; set; }
        public virtual DateTime appCreatedDateTime { get; set; }
        public virtual string applicationTemplateId { get; set; }
        public virtual string homePageUrl { get; set; }
        public virtual string logoutUrl { get; set; }
        public virtual string marketingUrl { get; set; }
        public virtual string privacyStatementUrl { get; set; }
        public virtual string supportUrl { get; set; }
        public virtual string termsOfServiceUrl { get; set; }
        public virtual string replyUrls { get; set; }
        public virtual string notes { get; set; }
        public virtual string publisherDomain { get; set; }
        public virtual string tags { get; set; }
        public virtual string tokenEncryptionKeyId { get; set; }
        public virtual string verifiedPublisherName { get; set; }
        public virtual string verifiedPublisherId { get; set; }
        /// <summary>
        /// Nullable, so a NULL in the view's verified_publisher_added_date_time column loads as
        /// null.
        /// </summary>
        public virtual DateTime? verifiedPublisherAddedDateTime { get; set; }


        /// <summary>
        /// Holds 0 for rows from the application half of the view and the service principal's
        /// stored value for rows from the other half.
        /// </summary>
        public virtual int servicePrinicpalClassification { get; set; }

        /// <summary>
        /// Equal only when tenant, application object, role id and role type all match, the same
        /// fields as the composite key.
        /// </summary>
        public override bool Equals(object obj)
        {
            var rhs = (AzureApplicationRolesandScopesView)obj;
            // For a null argument the key is null, which never equals the non-null appObjectId, so
            // the && chain stops before rhs.tenantId is read and false is returned.
            Guid? leftUniqueKey = rhs?.appObjectId;

            if (leftUniqueKey == appObjectId && rhs.tenantId == tenantId && rhs.roleId == roleId && rhs.roleType == roleType)
                return true;
            
            return false;
        }

        /// <summary>
        /// For tenant 7 and role type 1 this hashes a string like
        /// "7|&lt;appObjectId&gt;|&lt;roleId&gt;|1", so objects that Equals treats as equal get the
        /// same hash. String hashes can differ between runs on .NET Core, so the value must not be
        /// stored.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|",
                new List<object>
                {
                    tenantId, appObjectId, roleId, roleType
                }.ConvertAll(x => x.ToString())).GetHashCode();
        }

        /// <summary>
        /// Gives the same static name the mapping and CreateView use.
        /// </summary>
        public virtual string GetTableName()
        {
            return AzureApplicationRolesandScopesViewMap.viewName;
        }

    }
    public class AzureApplicationRolesandScopesViewMap : ClassMapping<AzureApplicationRolesandScopesView>
    {
        /// <summary>
        /// Computed once at type initialization and shared by the mapping, CreateView and the
        /// entity's GetTableName.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof(AzureApplicationRolesandScopesView));

        public AzureApplicationRolesandScopesViewMap()
        {
            this.Table(viewName);
            // None keeps NHibernate's schema tools away; only CreateView creates this view.
            this.SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);

            // These four columns together identify a row for NHibernate and must stay in step with
            // the fields Equals and GetHashCode compare.
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.appObjectId);
                map.Property(x => x.roleId);
                map.Property(x => x.roleType);
            });
            this.Property(x => x.displayName);
            // description and userConsentDescription, like tags below, get length 4001 instead of
            // NHibernate's default string length, so long text is not sized as a short string.
            this.Property(x => x.description, mapping => { mapping.Length(4001); });
            this.Property(x => x.isEnabled);
            this.Property(x => x.value);
            this.Property(x => x.allowedTypes);
            this.Property(x => x.userConsentDescription, mapping => { mapping.Length(4001); });
            this.Property(x => x.userConsentDisplayName);
            this.Property(x => x.origin);
            this.Property(x => x.objectType);
            this.Property(x => x.appId);
            this.Property(x => x.appName);
            this.Property(x => x.appDescription);
            this.Property(x => x.availableToOtherTenants);
            this.Property(x => x.supportedAccountTypeCode);
            this.Property(x => x.appCreatedDateTime);
            this.Property(x => x.applicationTemplateId);
            this.Property(x => x.homePageUrl);
            this.Property(x => x.logoutUrl);
            this.Property(x => x.marketingUrl);
            this.Property(x => x.privacyStatementUrl);
            this.Property(x => x.supportUrl);
            this.Property(x => x.termsOfServiceUrl);
            this.Property(x => x.replyUrls);
            this.Property(x => x.notes);
            this.Property(x => x.publisherDomain);
            this.Property(x => x.tags, mapping => { mapping.Length(4001); });
            this.Property(x => x.tokenEncryptionKeyId);
            this.Property(x => x.verifiedPublisherName);
            this.Property(x => x.verifiedPublisherId);
            this.Property(x => x.verifiedPublisherAddedDateTime);
            this.Property(x => x.servicePrinicpalClassification);


        }
        /// <summary>
        /// Returns true when the view was created and false when any step threw; the exception is
        /// logged, not rethrown, so callers must check the result.
        /// </summary>
        public static bool CreateView()
        {
            
            try
            {


                // A table holding the view's name would block the CREATE, so it is dropped before
                // any old view is dropped.
                if (DBService.CheckTableExists(viewName))
                {
                    DBService.DropTable(viewName);
                }
                if (DBService.CheckViewExists(viewName))
                {
                    DBService.DropView(viewName);
                }
                Log.Info($"Creating View '{viewName}'...");
                using (var session = DBService.GetSession())
                {
                    // Placeholders: {0} view, {1} application table, {2} service principal table,
                    // {3} roles and scopes table. Role columns come first via {3}.*. Each half
                    // joins on tenant and object id, skips deleted directory rows and takes the
                    // verified publisher columns from its own table. The application half sets
                    // classification to 0. The service principal half renames homepage and
                    // publisher_name so both halves match in name and order for UNION ALL.
                    var viewQuery = "CREATE OR REPLACE VIEW {0} \r\n                      AS (SELECT\r\n                      {3}.* ,\r\n                      {1}.available_to_other_tenants,\r\n                      {1}.supported_account_type_code,\r\n                      {1}.display_name as app_name,\r\n                      {1}.app_id,\r\n                      {1}.description as app_description,\r\n                      {1}.created_date_time as app_created_date_time,\r\n                      {1}.application_template_id,\r\n                      {1}.home_page_url,\r\n                      {1}.logout_url,\r\n                      {1}.marketing_url,\r\n                      {1}.privacy_statement_url,\r\n                      {1}.support_url,\r\n                      {1}.terms_of_service_url,\r\n                      {1}.reply_urls,\r\n                      {1}.notes,\r\n                      {1}.publisher_domain,\r\n\t\t\t\t\t  {1}.tags,\r\n                      {1}.token_encryption_key_id,\r\n                      {1}.verified_publisher_name,\r\n                      {1}.verified_publisher_id,\r\n                      {1}.verified_publisher_added_date_time,\r\n                      0 as service_prinicpal_classification\r\n                      from {3} join {1} on {1}.tenant_id = {3}.tenant_id and {1}.object_id = {3}.app_object_id where {1}.aad_is_deleted = false)\r\n    \r\n                      union all\r\n                      (SELECT\r\n                      {3}.* ,\r\n                      {2}.available_to_other_tenants,\r\n                      {2}.supported_account_type_code,\r\n                      {2}.display_name as app_name,\r\n                      {2}.app_id,\r\n                      {2}.app_description,\r\n                      {2}.created_date_time as app_created_date_time,\r\n                      {2}.application_template_id,\r\n                      {2}.homepage as home_page_url,\r\n                      {2}.logout_url,\r\n                      {2}.marketing_url,\r\n                      {2}.privacy_statement_url,\r\n                      {2}.support_url,\r\n                      {2}.terms_of_service_url,\r\n                      {2}.reply_urls,\r\n                      {2}.notes,\r\n                      {2}.publisher_name as publisher_domain,\r\n\t\t\t\t\t  {2}.tags,\r\n                      {2}.token_encryption_key_id,\r\n                      {2}.verified_publisher_name,\r\n                      {2}.verified_publisher_id,\r\n                      {2}.verified_publisher_added_date_time,\r\n                      {2}.service_prinicpal_classification\r\n                      from {3} join {2} on {2}.tenant_id = {3}.tenant_id and {2}.object_id = {3}.app_object_id where {2}.aad_is_deleted = false)";
                    // {3} is filled with the roles and scopes table name, so the view is built
                    // over that table rather than the credentials table.
                    viewQuery = viewQuery.FormatWith(viewName, DirectoryObject.GetTableName(typeof(AzureApplication)), DirectoryObject.GetTableName(typeof(ServicePrincipal)), AzureApplicationRolesandScopes.AzureApplicationRolesandScopesMap.tableName);
                    var query = session.CreateSQLQuery(viewQuery);
                    // Runs the DDL; the count it returns is not used.
                    query.ExecuteUpdate();
                }
            }
            catch (Exception ex)
            {
                // Any failure, from the existence checks through the CREATE, ends here; false
                // tells the caller the view may be missing or may be the old one.
                Log.Exception(ex);

                return false;

            }




            return true;
        }
    }
}
