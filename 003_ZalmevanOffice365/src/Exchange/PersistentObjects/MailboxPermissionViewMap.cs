/*
 * Maps MailboxPermissionView onto a database view and builds that view with raw SQL. The view
 * joins mailbox permission rows with Exchange user view rows, so each permission carries the
 * directory details of the user it was granted to. The constructor names the view, tells
 * NHibernate to leave its schema alone, and declares a seven-column composite key plus the columns
 * to read. CreateView drops any table or view with the same name, then recreates the view from
 * MailboxPermissionMap.tableName and ExchangeUserViewMap.viewName, so both of those must already
 * exist when it runs.
 */
using System;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.Office365.Configurations;

namespace Zalmevan.Office365.Exchange.PersistentObjects {
    public class MailboxPermissionViewMap : ClassMapping<MailboxPermissionView> {

        /// <summary>
        /// The name is built from the prefix plus the underscore form of the entity's type name.
        /// Both Table in the constructor and the SQL in CreateView read this field, which keeps the
        /// mapping and the created view pointing at the same object.
        /// </summary>
        public static string viewName = "o365_exo_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MailboxPermissionView).Name);

        public MailboxPermissionViewMap() {
            // The mapped "table" is really the view created by CreateView, so rows are read
            // through the join and not from a stored table.
            Table(viewName);
            // SchemaAction None keeps NHibernate's schema export and update from creating or
            // altering this object; CreateView is the only code here that defines it.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            // A view has no primary key of its own, so these seven columns together act as the
            // entity identity. Within one session, NHibernate treats rows that agree on all seven
            // as the same object.
            ComposedId(map => {
                map.Property(x => x.partitionId);
                map.Property(x => x.TenantId);
                map.Property(x => x.Guid);
                map.Property(x => x.UserPrincipal);
                map.Property(x => x.Deny);
                map.Property(x => x.Type);
                map.Property(x => x.UniqueId);
            });
            // Every column mapped from here on has to be produced by the SELECT in CreateView, so
            // adding a property means adding its column to that SQL as well.
            Property(x => x.MailboxGuid);
            Property(x => x.MailboxUserId);
            Property(x => x.AccessRights);
            Property(x => x.Identity);
            Property(x => x.InheritanceType);
            Property(x => x.IsInherited);
            Property(x => x.IsInbuiltAccount);
            Property(x => x.Name);
            Property(x => x.MailboxDisplayName);
            Property(x => x.UserPrincipalName);
            // Since the schema is never generated from this map, Length(4001) only changes how
            // NHibernate types and sizes the value. It is set on the columns that hold address
            // lists, photos and other long text.
            Property(x => x.EmailAddresses, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.Alias, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.RecipientType);
            Property(x => x.RecipientTypeDetails);
            Property(x => x.IsMailboxEnabled);
            Property(x => x.accountEnabled);
            Property(x => x.city);
            Property(x => x.companyName);
            Property(x => x.country);
            Property(x => x.userDeletionTimestamp);
            Property(x => x.department);
            Property(x => x.facsimileTelephoneNumber);
            Property(x => x.givenName);
            Property(x => x.userImmutableId);
            Property(x => x.jobTitle);
            Property(x => x.userLastDirSyncTime);
            Property(x => x.userMail);
            Property(x => x.mailNickname);
            Property(x => x.mobile);
            Property(x => x.objectId);
            Property(x => x.userAadIsDeleted);
            Property(x => x.userAadIsSoftDeleted);
            Property(x => x.userOnPremisesSecurityIdentifier);
            Property(x => x.otherMails, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.passwordPolicies);
            Property(x => x.postalCode);
            Property(x => x.preferredLanguage);
            Property(x => x.userProvisioningErrors);
            Property(x => x.userProxyAddresses, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.sipProxyAddress);
            Property(x => x.state);
            Property(x => x.streetAddress, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.surname);
            Property(x => x.telephoneNumber);
            Property(x => x.userUsageLocation);
            Property(x => x.userType);
            Property(x => x.manager);
            Property(x => x.directReports);
            Property(x => x.memberOf);
            Property(x => x.members);
            Property(x => x.licenseMask, mapping => {
                // The anonymous object becomes the user type's parameter named Type.
                // BitArrayUserType receives the assembly-qualified name of the BitArrayDynamic
                // wrapper it should build for the stored bits.
                mapping.Type<BitArrayUserType>(new { Type = typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName });
            });
            Property(x => x.licenseCount);
            Property(x => x.noPasswordExpiry);
            Property(x => x.weakPassword);
            Property(x => x.aad_originalUserPrincipalName);
            Property(x => x.roleFlags, mapping => {
                // Role flags use the same wrapper type as the management and non-management flags
                // mapped below, parameterized by DirectoryRoleTemplatesInfo rather than
                // LicenseHoldingType.
                mapping.Type<BitArrayUserType>(new { Type = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName });
                // Marked not nullable in the mapping, unlike the two other role flag columns.
                mapping.NotNullable(true);
            });
            // Same custom type and parameter as roleFlags, but with no not-null setting.
            Property(x => x.managementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new { Type = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));
            Property(x => x.nonManagementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new { Type = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));
            // isLicensed is mapped not nullable, like roleFlags.
            Property(x => x.isLicensed, nullable => nullable.NotNullable(true));
            Property(x => x.hasPhoto);
            Property(x => x.photo48, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.photo96, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.thumbnailPhoto, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.objectType);
            Property(x => x.DirSyncProvisioningErrors);
            Property(x => x.Errors);
            Property(x => x.LastPasswordChangeTimestamp);
            Property(x => x.OverallProvisioningStatus);
            Property(x => x.PreferredDataLocation);
            Property(x => x.WhenCreated);
            Property(x => x.StrongAuthenticationPhoneAppDetails);
            Property(x => x.StrongAuthenticationUserDetails);
            Property(x => x.StrongPasswordRequired);
            Property(x => x.DefaultMFAMethod);
            Property(x => x.AllMFAMethods);
            Property(x => x.MFAActivated);
            Property(x => x.MFADeviceNames, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.MFANoOfDevices);
            Property(x => x.MFADeviceAuthTypes);
            Property(x => x.MFAStatus);
            Property(x => x.AuthenticationPhoneNumbers, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.AuthenticationEmails, mapping => {
                mapping.Length(4001);
            });
            Property(x => x.PasswordNeverChanged);
            Property(x => x.DaysSincePasswordLastChanged);
            Property(x => x.PasswordExpiryDate);
            Property(x => x.DaysToPasswordExpiry);
            Property(x => x.PasswordExpired);
            Property(x => x.RealPasswordNeverExpires);
            Property(x => x.PasswordNeverExpiresSource);
            Property(x => x.DomainName);
            Property(x => x.externalDomain);
            Property(x => x.isExternalUser);
            Property(x => x.UserSource);
            Property(x => x.isGuestUser);
            Property(x => x.Identity);
            Property(x => x.isMailboxHaveDelegatedPermission);
        }

        /// <summary>
        /// Returns true once the CREATE statement has run. Any exception from the drop, the session
        /// or the SQL is logged and turned into false, so callers learn of failure only through the
        /// return value.
        /// </summary>
        public static bool CreateView(long partitionId = -1) {
            try {
                // CREATE OR REPLACE VIEW cannot replace a table, so an existing table of this name
                // is dropped first. Otherwise the old view is dropped, which lets the new
                // definition change its column list instead of being limited to what REPLACE
                // accepts. The drop has to come before the create.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                else
                    DBService.DropView(viewName);

                Log.Info($"Creating View '{viewName}'...");
                // The session is disposed when the using block ends. No transaction is opened
                // around the statement here.
                using (var session = DBService.GetSession()) {
                    // The SELECT takes permission columns first, aliasing the permission row's
                    // display_name to mailbox_display_name so it stays apart from the user's own
                    // name fields, then appends the user view's columns. The inner JOIN matches on
                    // tenant and on user_principal equal to either the user's identity or
                    // user_principal_name. A permission with no matching user is left out, and one
                    // whose principal matches several user rows appears once per match. Both
                    // partition ids are taken from PartitionRecordManager when this string is
                    // built and are written into the SQL as literals. The view therefore shows
                    // only those two partitions and has to be recreated to follow a newer
                    // partition.
                    string sql = $@"CREATE OR REPLACE VIEW {viewName}
                    AS SELECT 
                        {MailboxPermissionMap.tableName}.partition_id,
                        {MailboxPermissionMap.tableName}.tenant_id,
                        {MailboxPermissionMap.tableName}.guid,
                        {MailboxPermissionMap.tableName}.mailbox_guid,
                        {MailboxPermissionMap.tableName}.mailbox_user_id,
                        {MailboxPermissionMap.tableName}.user_principal,
                        {MailboxPermissionMap.tableName}.deny,
                        {MailboxPermissionMap.tableName}.type,
                        {MailboxPermissionMap.tableName}.unique_id,
                        {MailboxPermissionMap.tableName}.display_name AS mailbox_display_name,
                        {MailboxPermissionMap.tableName}.access_rights,
                        {MailboxPermissionMap.tableName}.alias,
                        {MailboxPermissionMap.tableName}.email_addresses,
                        {MailboxPermissionMap.tableName}.identity,
                        {MailboxPermissionMap.tableName}.inheritance_type,
                        {MailboxPermissionMap.tableName}.is_inbuilt_account,
                        {MailboxPermissionMap.tableName}.is_inherited,
                        {MailboxPermissionMap.tableName}.is_mailbox_enabled,
                        {MailboxPermissionMap.tableName}.name,
                        {MailboxPermissionMap.tableName}.recipient_type,
                        {MailboxPermissionMap.tableName}.recipient_type_details,
                        {MailboxPermissionMap.tableName}.user_principal_name,
                        {ExchangeUserViewMap.viewName}.account_enabled,{ExchangeUserViewMap.viewName}.city,{ExchangeUserViewMap.viewName}.company_name,{ExchangeUserViewMap.viewName}.country,
                        {ExchangeUserViewMap.viewName}.user_deletion_timestamp,{ExchangeUserViewMap.viewName}.department,
                        {ExchangeUserViewMap.viewName}.facsimile_telephone_number,{ExchangeUserViewMap.viewName}.given_name,
                        {ExchangeUserViewMap.viewName}.user_immutable_id,{ExchangeUserViewMap.viewName}.job_title,{ExchangeUserViewMap.viewName}.user_last_dir_sync_time, 
                        public.{ExchangeUserViewMap.viewName}.user_mail,{ExchangeUserViewMap.viewName}.mail_nickname,{ExchangeUserViewMap.viewName}.mobile,{ExchangeUserViewMap.viewName}.object_id,{ExchangeUserViewMap.viewName}.user_aad_is_deleted,
                        {ExchangeUserViewMap.viewName}.user_aad_is_soft_deleted,{ExchangeUserViewMap.viewName}.user_on_premises_security_identifier,
                        {ExchangeUserViewMap.viewName}.other_mails, {ExchangeUserViewMap.viewName}.password_policies,{ExchangeUserViewMap.viewName}.postal_code,{ExchangeUserViewMap.viewName}.preferred_language,
                        {ExchangeUserViewMap.viewName}.user_provisioning_errors,{ExchangeUserViewMap.viewName}.user_proxy_addresses,
                        {ExchangeUserViewMap.viewName}.sip_proxy_address,{ExchangeUserViewMap.viewName}.state,{ExchangeUserViewMap.viewName}.street_address,{ExchangeUserViewMap.viewName}.surname,{ExchangeUserViewMap.viewName}.telephone_number,
                        {ExchangeUserViewMap.viewName}.user_usage_location,{ExchangeUserViewMap.viewName}.user_type ,
                        {ExchangeUserViewMap.viewName}.manager ,{ExchangeUserViewMap.viewName}.direct_reports,{ExchangeUserViewMap.viewName}.members,{ExchangeUserViewMap.viewName}.member_of ,{ExchangeUserViewMap.viewName}.license_mask,
                        {ExchangeUserViewMap.viewName}.license_count,{ExchangeUserViewMap.viewName}.no_password_expiry,{ExchangeUserViewMap.viewName}.weak_password,
                        {ExchangeUserViewMap.viewName}.aad_original_user_principal_name,{ExchangeUserViewMap.viewName}.role_flags, {ExchangeUserViewMap.viewName}.management_role_flags, {ExchangeUserViewMap.viewName}.non_management_role_flags,
                        {ExchangeUserViewMap.viewName}.is_licensed,{ExchangeUserViewMap.viewName}.has_photo,{ExchangeUserViewMap.viewName}.photo48,{ExchangeUserViewMap.viewName}.photo96,
                        {ExchangeUserViewMap.viewName}.thumbnail_photo,{ExchangeUserViewMap.viewName}.object_type,
                        {ExchangeUserViewMap.viewName}.dir_sync_provisioning_errors, {ExchangeUserViewMap.viewName}.errors, {ExchangeUserViewMap.viewName}.indirect_license_errors,
                        {ExchangeUserViewMap.viewName}.last_password_change_timestamp,
                        {ExchangeUserViewMap.viewName}.overall_provisioning_status, 
                        {ExchangeUserViewMap.viewName}.preferred_data_location, {ExchangeUserViewMap.viewName}.when_created as when_created, 
                        {ExchangeUserViewMap.viewName}.strong_authentication_phone_app_details,
                        {ExchangeUserViewMap.viewName}.strong_authentication_user_details, {ExchangeUserViewMap.viewName}.strong_password_required, 
                        {ExchangeUserViewMap.viewName}.default_mfa_method, {ExchangeUserViewMap.viewName}.all_mfa_methods, {ExchangeUserViewMap.viewName}.mfa_activated, {ExchangeUserViewMap.viewName}.mfa_device_names, {ExchangeUserViewMap.viewName}.mfa_no_of_devices,    
                        {ExchangeUserViewMap.viewName}.mfa_device_auth_types ,{ExchangeUserViewMap.viewName}.mfa_status, {ExchangeUserViewMap.viewName}.authentication_phone_numbers, {ExchangeUserViewMap.viewName}.authentication_emails, 
                        {ExchangeUserViewMap.viewName}.password_never_changed, {ExchangeUserViewMap.viewName}.days_since_password_last_changed, {ExchangeUserViewMap.viewName}.password_expiry_date, 
                        {ExchangeUserViewMap.viewName}.days_to_password_expiry, {ExchangeUserViewMap.viewName}.password_expired, {ExchangeUserViewMap.viewName}.real_password_never_expires, {ExchangeUserViewMap.viewName}.password_never_expires_source,
                        {ExchangeUserViewMap.viewName}.domain_name,{ExchangeUserViewMap.viewName}.external_domain, {ExchangeUserViewMap.viewName}.is_external_user, {ExchangeUserViewMap.viewName}.user_source, {ExchangeUserViewMap.viewName}.is_guest_user,
                        {ExchangeUserViewMap.viewName}.is_mailbox_have_delegated_permission 
                        FROM {MailboxPermissionMap.tableName}
                        JOIN {ExchangeUserViewMap.viewName} ON {MailboxPermissionMap.tableName}.tenant_id = {ExchangeUserViewMap.viewName}.tenant_id and ({MailboxPermissionMap.tableName}.user_principal = {ExchangeUserViewMap.viewName}.identity or {MailboxPermissionMap.tableName}.user_principal = {ExchangeUserViewMap.viewName}.user_principal_name) and {MailboxPermissionMap.tableName}.partition_id = {PartitionRecordManager.GetUpdatedPartitionId<MailboxPermission>()} and {ExchangeUserViewMap.viewName}.partition_id = {PartitionRecordManager.GetUpdatedPartitionId<ExchangeUserView>()}";
                    // ExecuteUpdate sends the DDL straight to the database; its affected-row count
                    // is ignored.
                    session.CreateSQLQuery(sql).ExecuteUpdate();
                }
                // Reached only after the statement ran without throwing.
                return true;
            } catch (Exception e) {
                // The exception is logged and not rethrown, so a failed drop or create leaves the
                // database in whatever state the last successful statement produced.
                Log.Exception(e);
                // A false result can mean the old view or table was already dropped while the new
                // view was never created.
                return false;
            }
        }
    }
}
