/*
 * Maps the credential report entity onto a database view and builds that view. The constructor
 * registers the view name, a four-column composite key and the plain columns with NHibernate.
 * Schema action None keeps NHibernate's schema tools from creating or altering the view, so
 * CreateView must run before the mapping is queried. CreateView clears any table or view already
 * holding the name, then issues one SQL statement that pairs each credential row with its owning
 * application or service principal. The mapping and CreateView read the same static view name, so
 * they always target the same object.
 */
using System;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.View
{
    public class AzureAppCredentialsViewMap : ClassMapping<AzureAppCredentialsView>
    {
        /// <summary>
        /// Computed once when the type is first used; the constructor and CreateView both read it,
        /// so the mapped name and the created view cannot drift apart.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof(AzureAppCredentialsView));

        public AzureAppCredentialsViewMap()
        {
            this.Table(viewName);
            // None stops NHibernate schema export and update from touching this object; the view
            // exists only through CreateView.
            this.SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);

            // These four columns together form the identity NHibernate uses to tell rows apart, so
            // two rows sharing all four values load as the same entity within a session.
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.appObjectId);
                map.Property(x => x.keyId);
                map.Property(x => x.credentialType);
            });

            this.Property(x => x.startDateTime);
            this.Property(x => x.endDateTime);
            this.Property(x => x.displayName);
            this.Property(x => x.customKeyIdentifier);
            this.Property(x => x.certificateType);
            this.Property(x => x.usage);
            this.Property(x => x.hint);
            this.Property(x => x.secretText);
            this.Property(x => x.isExpired);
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
            // Overrides NHibernate's default string length so longer tag text is not sized as a
            // short string.
            this.Property(x => x.tags, mapping => { mapping.Length(4001); });
            this.Property(x => x.tokenEncryptionKeyId);
            this.Property(x => x.objectType);
            this.Property(x => x.expiredDays);
            this.Property(x => x.expiringDays);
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


                // A plain table left under the view's name would block creating the view, so it is
                // dropped first; any old view is dropped next, so the CREATE below starts clean.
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
                    // {3} credentials table. Credential columns come first via {3}.*. The first
                    // SELECT pairs each credential with a non-deleted application and sets the
                    // classification to 0. The second pairs it with a non-deleted service
                    // principal, renaming homepage and publisher_name so both halves share column
                    // names and order, which UNION ALL needs.
                    var viewQuery = "CREATE OR REPLACE VIEW {0} \r\n                      AS (SELECT\r\n                      {3}.* ,\r\n                      {1}.available_to_other_tenants,\r\n                      {1}.supported_account_type_code,\r\n                      {1}.display_name as app_name,\r\n                      {1}.app_id,\r\n                      {1}.description as app_description,\r\n                      {1}.created_date_time as app_created_date_time,\r\n                      {1}.application_template_id,\r\n                      {1}.home_page_url,\r\n                      {1}.logout_url,\r\n                      {1}.marketing_url,\r\n                      {1}.privacy_statement_url,\r\n                      {1}.support_url,\r\n                      {1}.terms_of_service_url,\r\n                      {1}.reply_urls,\r\n                      {1}.notes,\r\n                      {1}.publisher_domain,\r\n\t\t\t\t\t  {1}.tags,\r\n                      {1}.token_encryption_key_id,\r\n                      {1}.object_type,\r\n                      0 as service_prinicpal_classification\r\n                      from {3} join {1} on {1}.tenant_id = {3}.tenant_id and {1}.object_id = {3}.app_object_id where {1}.aad_is_deleted = false)\r\n    \r\n                      union all\r\n                      (SELECT\r\n                      {3}.* ,\r\n                      {2}.available_to_other_tenants,\r\n                      {2}.supported_account_type_code,\r\n                      {2}.display_name as app_name,\r\n                      {2}.app_id,\r\n                      {2}.app_description,\r\n                      {2}.created_date_time as app_created_date_time,\r\n                      {2}.application_template_id,\r\n                      {2}.homepage as home_page_url,\r\n                      {2}.logout_url,\r\n                      {2}.marketing_url,\r\n                      {2}.privacy_statement_url,\r\n                      {2}.support_url,\r\n                      {2}.terms_of_service_url,\r\n                      {2}.reply_urls,\r\n                      {2}.notes,\r\n                      {2}.publisher_name as publisher_domain,\r\n\t\t\t\t\t  {2}.tags,\r\n                      {2}.token_encryption_key_id,\r\n                      {2}.object_type,\r\n                      {2}.service_prinicpal_classification\r\n                      from {3} join {2} on {2}.tenant_id = {3}.tenant_id and {2}.object_id = {3}.app_object_id where {2}.aad_is_deleted = false)";
                    // Fills the placeholders in order, e.g. {1} becomes the table name derived for
                    // AzureApplication.
                    viewQuery = viewQuery.FormatWith(viewName, DirectoryObject.GetTableName(typeof(AzureApplication)), DirectoryObject.GetTableName(typeof(ServicePrincipal)), AzureApplicationCredentials.AzureApplicationCredentialsMap.tableName);
                    var query = session.CreateSQLQuery(viewQuery);
                    // Runs the DDL; the count it returns is not used.
                    query.ExecuteUpdate();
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
