/*
 * Builds a database view that pairs each mailbox permission row with the directory user whose
 * external object id matches the permission's mailbox user id. The view shows the permission
 * columns next to the user's profile, license, role, password and MFA columns. The view name is
 * fixed once in a static field. CreateView drops any table or view with that name, then fills the
 * SQL template with this name, the permission table name from MailboxPermissionOneToOneMap and the
 * user view name from ExchangeUserViewMap, and runs it in a session. Failures are logged and
 * reported as false instead of being thrown.
 */
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Transform;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    public class MailboxPermissionOneToOneViewMap
    {
        /// <summary>
        /// Computed once, when the class is first used, from the fixed prefix and the underscore
        /// form that StringUtil gives for the MailboxPermissionOneToOneView type name, so renaming
        /// that type changes the view name. The same value is both dropped and created, so both
        /// steps act on the same database object.
        /// </summary>
        public static string viewName = "o365_exo_"  + StringUtil.CamelCaseToUnderscroreCase(typeof(MailboxPermissionOneToOneView).Name) ;


        /// <summary>
        /// Callers get a compile-time obsolete warning with this message, but the method still runs
        /// and returns true on success and false on any exception.
        /// </summary>
        [Obsolete("Not used now, Dpm config used to create view ")]
        public static bool CreateView()
        {
            // The drop steps are inside the try as well, so a failed drop ends the method with
            // false before any view is created.
            try
            {
                // CREATE OR REPLACE VIEW cannot turn an existing table into a view, so a table
                // with this name is dropped first. Otherwise any existing view is dropped, so the
                // new definition may have a different column list instead of having to keep the
                // old one.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                else
                    DBService.DropView(viewName);

                // Logged before the session opens, so if a later step fails the log still shows
                // which name was being created.
                Log.Info("Creating View '" + viewName + "'...");
                // The using block disposes the session whether the statement succeeds or throws.
                using (ISession session = DBService.GetSession(false))
                {
                    // {0} is the view, {1} the permission table and {2} the user view. The join
                    // keeps only pairs from the same tenant whose user
                    // external_directory_object_id is non-empty and, cast to uuid, equals the
                    // permission's mailbox_user_id. A permission with no matching user gets no
                    // row, and a user matched by several permissions appears once per permission.
                    // The \r\n breaks only lay out the SQL text.
                    string sqlQuery = "CREATE OR REPLACE VIEW {0} AS SELECT \r\n\r\n" +
                        "                        {1}.partition_id,\r\n" +
                        "                        {1}.tenant_id,\r\n" +
                        "                        {1}.guid,\r\n" +
                        "                        {1}.user_principal,\r\n" +
                        "                        {1}.mailbox_guid,\r\n" +
                        "                        {1}.mailbox_user_id,\r\n" +
                        "                        {1}.allow_access_rights,\r\n" +
                        "                        {1}.deny_access_rights,\r\n" +
                        "                        {1}.effective_access_rights,\r\n" +
                        "                        {1}.identity,\r\n" +
                        "                        {1}.is_inbuilt_account,\r\n" +
                        "                        {1}.name,\r\n" +
                        "                        {1}.display_name,\r\n" +
                        "                        {1}.user_id,\r\n" +
                        "                        {1}.user_principal_name,\r\n" +
                        "                        {1}.email_addresses,\r\n" +
                        "                        {1}.alias,\r\n" +
                        "                        {1}.recipient_type,\r\n" +
                        "                        {1}.recipient_type_details,\r\n" +
                        "                        {1}.is_mailbox_enabled,\r\n" +
                        "\r\n" +
                        "                        {2}.account_enabled,\r\n" +
                        "                        {2}.city,\r\n" +
                        "                        {2}.company_name,\r\n" +
                        "                        {2}.country,\r\n" +
                        "                        {2}.user_deletion_timestamp,\r\n" +
                        "                        {2}.department,\r\n" +
                        "                        {2}.facsimile_telephone_number,\r\n" +
                        "                        {2}.given_name,\r\n" +
                        "                        {2}.user_immutable_id,\r\n" +
                        "                        {2}.job_title,\r\n" +
                        "                        {2}.user_last_dir_sync_time, \r\n" +
                        "                        {2}.user_mail,\r\n" +
                        "                        {2}.mail_nickname,\r\n" +
                        "                        {2}.mobile,\r\n" +
                        "                        {2}.object_id,\r\n" +
                        "                        {2}.user_aad_is_deleted,\r\n" +
                        "                        {2}.user_aad_is_soft_deleted,\r\n" +
                        "                        {2}.user_on_premises_security_identifier,\r\n" +
                        "                        {2}.other_mails,\r\n" +
                        "                        {2}.password_policies,\r\n" +
                        "                        {2}.postal_code,\r\n" +
                        "                        {2}.preferred_language,\r\n" +
                        "                        {2}.user_provisioning_errors,\r\n" +
                        "                        {2}.user_proxy_addresses,\r\n" +
                        "                        {2}.sip_proxy_address,\r\n" +
                        "                        {2}.state,\r\n" +
                        "                        {2}.street_address,\r\n" +
                        "                        {2}.surname,\r\n" +
                        "                        {2}.telephone_number,\r\n" +
                        "                        {2}.user_usage_location,\r\n" +
                        "                        {2}.user_type,\r\n" +
                        "                        {2}.manager,\r\n" +
                        "                        {2}.direct_reports,\r\n" +
                        "                        {2}.members,{2}.member_of,\r\n" +
                        "                        {2}.license_mask,\r\n" +

                        "                        {2}.license_count,\r\n" +
                        "                        {2}.no_password_expiry,\r\n" +
                        "                        {2}.weak_password,\r\n" +
                        "                        {2}.aad_original_user_principal_name,\r\n" +
                        "                        {2}.role_flags,\r\n" +
                        "                        {2}.management_role_flags,\r\n" +
                        "                        {2}.non_management_role_flags,\r\n" +
                        "                        {2}.is_licensed,\r\n" +
                        "                        {2}.has_photo,\r\n" +
                        "                        {2}.photo48,\r\n" +
                        "                        {2}.photo96,\r\n" +
                        "                        {2}.thumbnail_photo,\r\n" +
                        "                        {2}.object_type,\r\n" +
                        "                        {2}.on_premises_provisioning_errors, \r\n" +
                        "                        {2}.service_provisioning_errors, \r\n" +
                        "                        {2}.last_password_change_date_time, \r\n" +
                        "                        {2}.preferred_data_location, \r\n" +
                        "                        {2}.when_created as when_created, \r\n" +
                        "                        {2}.strong_authentication_phone_app_details, \r\n" +
                        "                        {2}.strong_authentication_user_details, \r\n" +
                        "                        {2}.default_mfa_method, \r\n" +
                        "                        {2}.all_mfa_methods, \r\n" +
                        "                        {2}.mfa_device_names,\r\n" +
                        "                        {2}.mfa_no_of_devices,    \r\n" +
                        "                        {2}.mfa_device_auth_types , \r\n" +
                        "                        {2}.authentication_phone_numbers, \r\n" +
                        "                        {2}.authentication_emails, \r\n" +
                        "                        {2}.password_never_changed, \r\n" +
                        "                        {2}.days_since_password_last_changed, \r\n" +
                        "                        {2}.password_expiry_date, \r\n" +
                        "                        {2}.days_to_password_expiry, \r\n" +
                        "                        {2}.password_expired, \r\n" +
                        "                        {2}.real_password_never_expires, \r\n" +
                        "                        {2}.password_never_expires_source,\r\n" +
                        "                        {2}.domain_name,\r\n" +
                        "                        {2}.external_domain, \r\n" +
                        "                        {2}.is_external_user, \r\n" +
                        "                        {2}.user_source, \r\n" +
                        "                        {2}.is_guest_user,\r\n" +
                        "                        {2}.is_mailbox_have_delegated_permission \r\n" +
                        "                        FROM {1} JOIN {2} ON {1}.tenant_id = {2}.tenant_id and\r\n" +
                        "                                             {2}.external_directory_object_id <> '' and\r\n" +
                        "                                             {1}.mailbox_user_id = cast({2}.external_directory_object_id as uuid);";
                    // Fills the three placeholders in order; the table and view names come from
                    // the other map classes, so renaming either one carries into this view
                    // definition.
                    string format = sqlQuery.FormatWith(viewName, MailboxPermissionOneToOneMap.tableName, ExchangeUserViewMap.viewName);
                    // Runs the DDL text directly through the session with ExecuteUpdate; no entity
                    // mapping is involved.
                    session.CreateSQLQuery(format).ExecuteUpdate();
                }
                // Reached only after both the drop and the CREATE statement complete without an
                // exception.
                return true;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed here, so the false return is the caller's
                // only sign of failure.
                Log.Exception(ex);
                return false;
            }
        }
    }
}
