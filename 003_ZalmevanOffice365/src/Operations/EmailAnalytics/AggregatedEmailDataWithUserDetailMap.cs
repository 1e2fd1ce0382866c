/*
 * Defines a database view that joins each per-user aggregated email row with that user's directory
 * details, and builds that view. The constructor maps the entity onto the view name kept in a
 * static field and keys it on Period, TenantId, Date and UserMailId. It also turns off schema
 * actions, so NHibernate leaves the view to CreateView. CreateView uses the same name, removes any
 * table or view already holding it, and runs one CREATE OR REPLACE VIEW statement over three
 * sources: the aggregated user email table, the Exchange user view and the mail alias table. It
 * reports the outcome as a bool.
 */
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Cfg.MappingSchema;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using System.Data.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.PersistentObjects;

namespace Zalmevan.Office365.Operations.EmailAnalytics
{
    public class AggregatedEmailDataWithUserDetailMap : ClassMapping<AggregatedEmailDataWithUserDetail>
    {
        /// <summary>
        /// Computed once when the type is initialized and shared by the constructor and CreateView,
        /// so the mapping and the created view always use the same name.
        /// </summary>
        public static string viewName = PersistentManager.NHibernatePersistentManager.GetTableNameFormat("office365", typeof(AggregatedEmailDataWithUserDetail));
        public AggregatedEmailDataWithUserDetailMap() {
            this.Table(viewName);
            // The object is a view built by CreateView, so schema export and update must leave it
            // alone; otherwise NHibernate could try to create it as a table.
            this.SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            // Same four-column key as the per-user aggregated table, whose columns the view
            // selects with {1}.*.
            this.ComposedId(map => { map.Property(x => x.Period); map.Property(x=>x.TenantId); map.Property(x => x.Date); map.Property(x => x.UserMailId); });
            // The user detail properties that follow read columns named by the aliases in
            // CreateView, such as given_name as first_name and job_title as title.
            this.Property(x => x.DateInfo0);
            this.Property(x => x.DateInfo1);
            this.Property(x => x.DateInfo2);
            this.Property(x => x.DateInfo3);
            this.Property(x => x.IsSent);
            this.Property(x => x.IsReceived);
            this.Property(x => x.IsExternalSent);
            this.Property(x => x.IsExternalReceived);
            this.Property(x => x.IsInternalSent);
            this.Property(x => x.IsInternalReceived);
            this.Property(x => x.IsSelf);
            this.Property(x => x.AlternateEmailAddresses);
            this.Property(x => x.AlternateMobilePhones);
            this.Property(x => x.AlternativeSecurityIds);
            this.Property(x => x.City);
            // Not a stored column: the view derives it as 0 when recipient_type_details is 4, and
            // as -1 for any other value, including NULL.
            this.Property(x => x.CloudExchangeRecipientDisplayType);
            this.Property(x => x.Country);
            this.Property(x => x.Department);
            this.Property(x => x.DisplayName);
            this.Property(x => x.Fax);
            this.Property(x => x.FirstName);
            this.Property(x => x.ImmutableId);
            this.Property(x => x.IsLicensed);
            this.Property(x => x.LastName);
            this.Property(x => x.LiveId);
            this.Property(x => x.MSExchRecipientTypeDetails);
            this.Property(x => x.MSRtcSipDeploymentLocator);
            this.Property(x => x.MSRtcSipPrimaryUserAddress);
            this.Property(x => x.MobilePhone);
            this.Property(x => x.Office);
            this.Property(x => x.PhoneNumber);
            this.Property(x => x.PostalCode);
            this.Property(x => x.PreferredDataLocation);
            this.Property(x => x.PreferredLanguage);
            this.Property(x => x.ProxyAddresses);
            this.Property(x => x.PrimarySmtpAddress);
            this.Property(x => x.SignInName);
            this.Property(x => x.State);
            this.Property(x => x.StreetAddress);
            this.Property(x => x.Title);
            this.Property(x => x.UsageLocation);
            this.Property(x => x.UserPrincipalName);
            this.Property(x => x.ValidationStatus);
            this.Property(x => x.WhenCreated);
            this.Property(x => x.DomainName);
            this.Property(x => x.isAdmin);
            this.Property(x => x.UserSource);
            this.Property(x => x.RecipientTypeDetails);
        }

        /// <summary>
        /// The three source objects must already exist, since the view reads all of them; any
        /// failure is turned into a false result instead of an exception.
        /// </summary>
        public static bool CreateView()
        {
            try
            {
                // A table with this name is dropped first because CREATE OR REPLACE VIEW replaces
                // only views. The existing view is then dropped so the new definition is created
                // from scratch rather than replaced in place.
                if(DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                if (DBService.CheckViewExists(viewName))
                    DBService.DropView(viewName);
                Log.Info("Creating View '{0}'...", viewName);
                using (var session = DBService.GetSession())
                {
                    // {1} is the aggregated user email table, {2} the Exchange user view and {3}
                    // the mail alias table. A row joins a user when both have the same tenant and
                    // the user's object_id equals the external_directory_object_id of the alias
                    // row whose alias equals user_mail_id. The inner join drops aggregated rows
                    // with no such user. If the scalar subquery finds several alias rows, the
                    // database raises an error and the catch turns it into false.
                    var sql = string.Format(@"CREATE OR REPLACE VIEW {0} AS SELECT {1}.*, 
                                {2}.other_mails as alternate_email_addresses,
                                {2}.alternate_mobile_phones,
                                {2}.alternative_security_ids,
                                {2}.city,
                                CASE
                                    WHEN {2}.recipient_type_details = 4 THEN 0 
                                    ELSE -1 
                                END AS cloud_exchange_recipient_display_type,
                                {2}.country,
                                {2}.department,
                                {2}.display_name,
                                {2}.facsimile_telephone_number as fax,
                                {2}.given_name as first_name,
                                {2}.immutable_id,
                                {2}.is_licensed,
                                {2}.surname as last_name,
                                {2}.live_id,
                                {2}.ms_exch_recipient_type_details,
                                {2}.ms_rtc_sip_deployment_locator,
                                {2}.ms_rtc_sip_primary_user_address,
                                {2}.mobile as mobile_phone,
                                {2}.office,
                                {2}.telephone_number as phone_number,
                                {2}.postal_code,
                                {2}.preferred_data_location,
                                {2}.preferred_language,
                                {2}.user_proxy_addresses as proxy_addresses,
                                {2}.primary_smtp_address,
                                {2}.sip_proxy_address as sign_in_name,
                                {2}.state,
                                {2}.street_address,
                                {2}.job_title as title,
                                {2}.usage_location,
                                {2}.user_principal_name,
                                {2}.validation_status,
                                {2}.when_created,
                                {2}.domain_name,
                                {2}.is_admin,
                                {2}.user_source,
                                {2}.recipient_type_details
                        from {1} inner join {2} on {1}.tenant_id = {2}.tenant_id 
                            and (select {3}.external_directory_object_id from {3} where {3}.tenant_id = {1}.tenant_id and {3}.alias = {1}.user_mail_id) = {2}.object_id",
                        viewName, AggregatedUserEmailDataMap.tableName, ExchangeUserViewMap.viewName, MailAliasMap.tableName);
                    // The DDL runs through the session's native SQL path; the returned row count
                    // is not used.
                    session.CreateSQLQuery(sql).ExecuteUpdate();

                }
                return true;
            }
            catch (Exception e)
            {
                // The exception is logged rather than rethrown, so callers learn of the failure
                // only through the false result.
                Zalmevan.Common.Utils.Log.Exception(e);
                return false;
            }
        }
    }
}
