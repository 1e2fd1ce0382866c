/*
 * Maps an entity that pairs each directory application or service principal with one of its owners
 * onto a database view, and builds that view. The constructor tells NHibernate which view column
 * feeds each property. It sets a three-part key and uses custom bit-array types for the license
 * and role masks. It also switches schema generation off, so NHibernate never creates the object
 * itself. CreateView drops any table or view already holding the name, then issues one CREATE OR
 * REPLACE VIEW statement that unions four joins over the directory link table. The shared static
 * name ties the two halves together, so the view has to exist before the entity is queried, and
 * CreateView is what provides it.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// Each property here is read from a column of the view built by CreateView, whose SELECT
    /// aliases are the snake_case forms of the property names, e.g. ownerMailNickName comes from
    /// mail_nickname aliased as owner_mail_nick_name.
    /// </summary>
    public class AzureApplicationOwnerViewMap : ClassMapping<AzureApplicationOwnerView>
    {
        /// <summary>
        /// Resolved once, when the class is first used, through the same GetTableName lookup the
        /// query uses for the joined tables. Both the Table call and CreateView read this field, so
        /// the entity always reads from the object that CreateView drops and recreates.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof(AzureApplicationOwnerView));
        /// <summary>
        /// Only records mapping metadata for NHibernate's configuration; nothing in the constructor
        /// touches the database.
        /// </summary>
        public AzureApplicationOwnerViewMap()
        {
            // The name given here is a view rather than a table, so NHibernate issues ordinary
            // SELECTs against whatever CreateView last produced.
            Table(AzureApplicationOwnerViewMap.viewName);
            // Keeps NHibernate's schema export, update and validation away from this object, so no
            // table is generated under the view name; CreateView alone brings it into being.
            base.SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            // No single column identifies a row, because an application can have several owners
            // and an owner can own several applications. tenantId separates tenants, so the key is
            // the tenant, app object and owner triple. In service principal rows, the
            // app_object_id value is that service principal's own object_id.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.appObjectId);
                map.Property(x => x.ownerId);
            });
            Property(x => x.appId);
            Property(x => x.appName);
            Property(x => x.appDescription);
            Property(x => x.appCreatedDateTime);
            Property(x => x.availableToOtherTenants);
            Property(x => x.supportedAccountTypes);
            Property(x => x.applicationTemplateId);
            Property(x => x.replyUrls);
            Property(x => x.verifiedPublisherName);
            Property(x => x.verifiedPublisherId);
            Property(x => x.verifiedPublisherAddedDateTime);
            Property(x => x.tags);
            Property(x => x.notes);
            Property(x => x.homePageUrl);
            Property(x => x.logoutUrl);
            Property(x => x.logoUrl);
            Property(x => x.marketingUrl);
            Property(x => x.privacyStatementUrl);
            Property(x => x.supportUrl);
            Property(x => x.termsOfServiceUrl);
            Property(x => x.errorUrl);
            // Not stored anywhere; the view sets it as a literal, 1 where the owner is joined from
            // the user table and 5 where the owner is joined from the service principal table.
            Property(x => x.ownerType);
            Property(x => x.objectType);
            // Spelled exactly like the view column service_prinicpal_classification, which the
            // application branches fill with 0 and the service principal branches take from the
            // stored value, so the property name has to keep matching that column.
            Property(x => x.servicePrinicpalClassification);
            // The columns from here on describe the owner. When the owner is a service principal,
            // only owner_id, account_enabled, owner_deletion_timestamp, owner_display_name and
            // owner_member_of carry values, and every other owner column is null.
            Property(x => x.accountEnabled);
            // These columns carry longer text than the default string length allows, so they are
            // declared with length 4001.
            Property(x => x.assignedLicenses, mapping => mapping.Length(4001));
            Property(x => x.assignedPlans, mapping => mapping.Length(4001));
            Property(x => x.city);
            Property(x => x.companyName);
            Property(x => x.country);
            Property(x => x.ownerDeletionTimestamp);
            Property(x => x.department);
            Property(x => x.ownerDirSyncEnabled);
            Property(x => x.ownerDisplayName);
            Property(x => x.facsimileTelephoneNumber);
            Property(x => x.givenName);
            Property(x => x.immutableId);
            Property(x => x.jobTitle);
            Property(x => x.ownerLastDirSyncTime);
            Property(x => x.ownerMail);
            Property(x => x.ownerMailNickName);
            Property(x => x.ownerManager);
            Property(x => x.ownerDirectReports);
            Property(x => x.ownerMemberOf);
            Property(x => x.ownerMembers);
            Property(x => x.mobile);
            Property(x => x.ownerOnPremisesSecurityIdentifier);
            Property(x => x.otherMails, mapping => mapping.Length(4001));
            Property(x => x.passwordPolicies);
            Property(x => x.physicalDeliveryOfficeName);
            Property(x => x.postalCode);
            Property(x => x.preferredLanguage);
            Property(x => x.provisionedPlans, mapping => mapping.Length(4001));
            Property(x => x.ownerProvisioningErrors, mapping => mapping.Length(4001));
            Property(x => x.ownerProxyAddresses, mapping => mapping.Length(4001));
            Property(x => x.sipProxyAddress);
            Property(x => x.state);
            Property(x => x.streetAddress, mapping => mapping.Length(4001));
            Property(x => x.surname);
            Property(x => x.telephoneNumber);
            Property(x => x.usageLocation);
            Property(x => x.userPrincipalName);
            Property(x => x.userType);
            // Passes the assembly-qualified name of BitArrayDynamic<LicenseHoldingType> as a
            // parameter to BitArrayUserType, telling the custom type which bit-array wrapper the
            // column converts to; the two masks that follow use the same setup.
            Property(x => x.licenseMask, mapping => mapping.Type<BitArrayUserType>(new GenericClassParameter<string>(typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName)));
            Property(x => x.disabledLicenseMask, mapping => mapping.Type<BitArrayUserType>(new GenericClassParameter<string>(typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName)));
            Property(x => x.suspendedLicenseMask, mapping => mapping.Type<BitArrayUserType>(new GenericClassParameter<string>(typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName)));
            Property(x => x.licenseCount);
            Property(x => x.noPasswordExpiry);
            Property(x => x.weakPassword);
            Property(x => x.aad_originalUserPrincipalName);
            // The role masks use the same custom type but are keyed by DirectoryRoleTemplatesInfo
            // instead of LicenseHoldingType, so their bits follow a different layout from the
            // license masks.
            Property(x => x.roleFlags, mapping => mapping.Type<BitArrayUserType>(new GenericClassParameter<string>(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName)));
            Property(x => x.managementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new GenericClassParameter<string>(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName)));
            Property(x => x.nonManagementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new GenericClassParameter<string>(typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName)));
            Property(x => x.isLicensed, nullable => nullable.NotNullable(true));
            Property(x => x.hasPhoto);
            Property(x => x.photo48, mapping => mapping.Length(4001));
            Property(x => x.photo96, mapping => mapping.Length(4001));
            Property(x => x.thumbnailPhoto, mapping => mapping.Length(4001));
            Property(x => x.isExternalUser);
            Property(x => x.externalDomain);
            Property(x => x.isGuestUser);
        }
        /// <summary>
        /// Rebuilds the view and reports success as a bool: true once the CREATE statement has run
        /// without throwing, false after any failure, which is logged. It can be called repeatedly,
        /// since each call clears whatever object currently holds the name.
        /// </summary>
        public static bool CreateView()
        {
            // Every step sits inside this try, including the existence checks, the drops and
            // opening the session, so a database error is never thrown to the caller.
            try
            {
                // A table under the view's name would block creating a view with that name, so any
                // such table is removed first.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                // An existing view is dropped before the CREATE OR REPLACE, so the view is rebuilt
                // from scratch each time rather than replaced in place.
                if (DBService.CheckViewExists(viewName))
                    DBService.DropView(viewName);
                Log.Info("Creating View '" + viewName + "'...");

                // The session is disposed by the using block whether or not the statement
                // succeeds; no transaction is opened around the statement here.
                using (var session = DBService.GetSession(false))
                {
                    // FormatWith fills {0} with the view name, {1} the application table, {2} the
                    // directory link table, {3} the user table, {4} the service principal table
                    // and {5} an alias for a second join of that table. Every branch keeps link
                    // rows with association_type 3 that are not deleted. The first two branches
                    // take source_object_type 8 joined to applications, with owners drawn from
                    // users and then from service principals. The last two take type 7 joined to
                    // service principals, whose logo_url and error_url come out null. The fourth
                    // branch aliases the owner side as {5}, since the service principal table
                    // appears twice.
                    string QUERY = Zalmevan.Common.Extensions.StringExtensions.FormatWith(@"CREATE OR REPLACE VIEW {0} AS 
                        (SELECT
                        {1}.tenant_id, {1}.object_id as app_object_id, {1}.app_id, {1}.display_name as app_name, {1}.description as app_description, {1}.created_date_time as app_created_date_time, {1}.available_to_other_tenants, {1}.supported_account_type_code as supported_account_types,
                        {1}.application_template_id, {1}.reply_urls, {1}.verified_publisher_name, {1}.verified_publisher_id, {1}.verified_publisher_added_date_time, {1}.tags, {1}.notes,
                        {1}.home_page_url, {1}.logout_url, {1}.logo_url, {1}.marketing_url, {1}.privacy_statement_url, {1}.support_url, {1}.terms_of_service_url, {1}.error_url, {1}.object_type, 0 as service_prinicpal_classification,
                        {3}.object_id as owner_id, {3}.account_enabled, {3}.assigned_licenses,{3}.assigned_plans,{3}.city, {3}.company_name, {3}.country, 
                        {3}.deletion_timestamp as owner_deletion_timestamp, {3}.department, {3}.dir_sync_enabled as owner_dir_sync_enabled, {3}.display_name as owner_display_name,
                        {3}.facsimile_telephone_number, {3}.given_name, {3}.immutable_id, {3}.job_title, {3}.last_dir_sync_time as owner_last_dir_sync_time, {3}.mail as owner_mail, {3}.mail_nickname as owner_mail_nick_name,
                        {3}.mobile, {3}.on_premises_security_identifier as owner_on_premises_security_identifier, {3}.other_mails, {3}.password_policies, {3}.physical_delivery_office_name, {3}.postal_code,
                        {3}.preferred_language,{3}.provisioned_plans, {3}.provisioning_errors as owner_provisioning_errors, {3}.proxy_addresses as owner_proxy_addresses, {3}.sip_proxy_address, {3}.state,
                        {3}.street_address, {3}.surname, {3}.telephone_number, {3}.usage_location, {3}.user_principal_name, {3}.user_type, {3}.manager as owner_manager, {3}.direct_reports as owner_direct_reports,
                        {3}.members as owner_members, {3}.member_of as owner_member_of, {3}.license_mask, {3}.disabled_license_mask, {3}.suspended_license_mask, {3}.license_count, {3}.no_password_expiry,
                        {3}.weak_password, {3}.aad_original_user_principal_name, {3}.role_flags,{3}.management_role_flags, {3}.non_management_role_flags, {3}.is_licensed, {3}.has_photo, {3}.photo48, {3}.photo96, {3}.thumbnail_photo,
                        {3}.is_external_user, {3}.external_domain, {3}.is_guest_user, 1 as owner_type
                        from {2} 
                            inner join {3} on {3}.object_id = {2}.target_object_id  
                            inner join {1} on {1}.object_id = {2}.source_object_id where {2}.association_type = 3 and {2}.source_object_type = 8 and {2}.aad_is_deleted = false)
                        union all
                        (SELECT
                        {1}.tenant_id, {1}.object_id as app_object_id, {1}.app_id, {1}.display_name as app_name, {1}.description as app_description, {1}.created_date_time as app_created_date_time, {1}.available_to_other_tenants, {1}.supported_account_type_code as supported_account_types,
                        {1}.application_template_id, {1}.reply_urls, {1}.verified_publisher_name, {1}.verified_publisher_id, {1}.verified_publisher_added_date_time, {1}.tags, {1}.notes,
                        {1}.home_page_url, {1}.logout_url, {1}.logo_url, {1}.marketing_url, {1}.privacy_statement_url, {1}.support_url, {1}.terms_of_service_url, {1}.error_url, {1}.object_type, 0 as service_prinicpal_classification,
                        {4}.object_id as owner_id, {4}.account_enabled, null as assigned_licenses,null as assigned_plans,null as city, null as company_name, null as country, 
                        {4}.deletion_timestamp as owner_deletion_timestamp, null as department, null as owner_dir_sync_enabled, {4}.display_name as owner_display_name,
                        null as facsimile_telephone_number, null as given_name, null as immutable_id, null as job_title, null as owner_last_dir_sync_time, null as owner_mail, null as owner_mail_nick_name,
                        null as mobile, null as owner_on_premises_security_identifier, null as other_mails, null as password_policies, null as physical_delivery_office_name, null as postal_code,
                        null as preferred_language,null as provisioned_plans, null as owner_provisioning_errors, null as owner_proxy_addresses, null as sip_proxy_address, null as state,
                        null as street_address, null as surname, null as telephone_number, null as usage_location, null as user_principal_name, null as user_type, null as owner_manager, null as owner_direct_reports,
                        null as owner_members, {4}.member_of as owner_member_of, null as license_mask, null as disabled_license_mask, null as suspended_license_mask, null as license_count, null as no_password_expiry,
                        null as weak_password, null as aad_original_user_principal_name, null as role_flags,null as management_role_flags, null as non_management_role_flags, null as is_licensed, null as has_photo, null as photo48, null as photo96, null as thumbnail_photo,
                        null as is_external_user, null as external_domain, null as is_guest_user, 5 as owner_type
                        from {2} 
                            inner join {4} on {4}.object_id = {2}.target_object_id  
                            inner join {1} on {1}.object_id = {2}.source_object_id where {2}.association_type = 3 and {2}.source_object_type = 8 and {2}.aad_is_deleted = false)

                        union all
                        (SELECT
                        {4}.tenant_id, {4}.object_id, {4}.app_id, {4}.display_name as app_name,{4}.app_description,{4}.created_date_time as app_created_date_time, {4}.available_to_other_tenants, {4}.supported_account_type_code as supported_account_types, {4}.application_template_id, 
                        {4}.reply_urls,{4}.verified_publisher_name, {4}.verified_publisher_id, {4}.verified_publisher_added_date_time, {4}.tags, {4}.notes,
                        {4}.homepage as home_page_url, {4}.logout_url, null as logo_url, {4}.marketing_url, {4}.privacy_statement_url, {4}.support_url, {4}.terms_of_service_url, null as error_url, {4}.object_type, {4}.service_prinicpal_classification,
                        {3}.object_id as owner_id, {3}.account_enabled, {3}.assigned_licenses,{3}.assigned_plans,{3}.city, {3}.company_name, {3}.country, 
                        {3}.deletion_timestamp as owner_deletion_timestamp, {3}.department, {3}.dir_sync_enabled as owner_dir_sync_enabled, {3}.display_name as owner_display_name,
                        {3}.facsimile_telephone_number, {3}.given_name, {3}.immutable_id, {3}.job_title, {3}.last_dir_sync_time as owner_last_dir_sync_time, {3}.mail as owner_mail, {3}.mail_nickname as owner_mail_nick_name,
                        {3}.mobile, {3}.on_premises_security_identifier as owner_on_premises_security_identifier, {3}.other_mails, {3}.password_policies, {3}.physical_delivery_office_name, {3}.postal_code,
                        {3}.preferred_language,{3}.provisioned_plans, {3}.provisioning_errors as owner_provisioning_errors, {3}.proxy_addresses as owner_proxy_addresses, {3}.sip_proxy_address, {3}.state,
                        {3}.street_address, {3}.surname, {3}.telephone_number, {3}.usage_location, {3}.user_principal_name, {3}.user_type, {3}.manager as owner_manager, {3}.direct_reports as owner_direct_reports,
                        {3}.members as owner_members, {3}.member_of as owner_member_of, {3}.license_mask, {3}.disabled_license_mask, {3}.suspended_license_mask, {3}.license_count, {3}.no_password_expiry,
                        {3}.weak_password, {3}.aad_original_user_principal_name, {3}.role_flags,{3}.management_role_flags, {3}.non_management_role_flags, {3}.is_licensed, {3}.has_photo, {3}.photo48, {3}.photo96, {3}.thumbnail_photo,
                        {3}.is_external_user, {3}.external_domain, {3}.is_guest_user, 1 as owner_type
                        from {2} 
                            inner join {3} on {3}.object_id = {2}.target_object_id  
                            inner join {4} on {4}.object_id = {2}.source_object_id where {2}.association_type = 3 and {2}.source_object_type = 7 and {2}.aad_is_deleted = false)
                        union all
                        (SELECT
                        {4}.tenant_id, {4}.object_id, {4}.app_id, {4}.display_name as app_name,{4}.app_description,{4}.created_date_time as app_created_date_time, {4}.available_to_other_tenants, {4}.supported_account_type_code as supported_account_types, {4}.application_template_id, 
                        {4}.reply_urls,{4}.verified_publisher_name, {4}.verified_publisher_id, {4}.verified_publisher_added_date_time, {4}.tags, {4}.notes,
                        {4}.homepage as home_page_url, {4}.logout_url, null as logo_url, {4}.marketing_url, {4}.privacy_statement_url, {4}.support_url, {4}.terms_of_service_url, null as error_url, {4}.object_type, {4}.service_prinicpal_classification,
                        {5}.object_id as owner_id, {5}.account_enabled, null as assigned_licenses,null as assigned_plans,null as city, null as company_name, null as country, 
                        {5}.deletion_timestamp as owner_deletion_timestamp, null as department, null as owner_dir_sync_enabled, {5}.display_name as owner_display_name,
                        null as facsimile_telephone_number, null as given_name, null as immutable_id, null as job_title, null as owner_last_dir_sync_time, null as owner_mail, null as owner_mail_nick_name,
                        null as mobile, null as owner_on_premises_security_identifier, null as other_mails, null as password_policies, null as physical_delivery_office_name, null as postal_code,
                        null as preferred_language,null as provisioned_plans, null as owner_provisioning_errors, null as owner_proxy_addresses, null as sip_proxy_address, null as state,
                        null as street_address, null as surname, null as telephone_number, null as usage_location, null as user_principal_name, null as user_type, null as owner_manager, null as owner_direct_reports,
                        null as owner_members, {5}.member_of as owner_member_of, null as license_mask, null as disabled_license_mask, null as suspended_license_mask, null as license_count, null as no_password_expiry,
                        null as weak_password, null as aad_original_user_principal_name, null as role_flags,null as management_role_flags, null as non_management_role_flags, null as is_licensed, null as has_photo, null as photo48, null as photo96, null as thumbnail_photo,
                        null as is_external_user, null as external_domain, null as is_guest_user, 5 as owner_type
                        from {2} 
                            inner join {4} as {5} on {5}.object_id = {2}.target_object_id  
                            inner join {4} on {4}.object_id = {2}.source_object_id where {2}.association_type = 3 and {2}.source_object_type = 7 and {2}.aad_is_deleted = false)", viewName,
                            DirectoryObject.GetTableName(typeof(AzureApplication)), DirectoryObject.GetTableName(typeof(DirectoryLink)), DirectoryObject.GetTableName(typeof(User)), DirectoryObject.GetTableName(typeof(ServicePrincipal)), "service_principal_alias");

                    // UNION ALL takes its column names from the first SELECT and matches the rest
                    // by position. That is why the unaliased {4}.object_id in the later branches
                    // still lands in app_object_id, and why every branch must keep the same column
                    // count and order, padding with null. The affected-row count is ignored; only
                    // an exception marks failure.
                    session.CreateSQLQuery(QUERY).ExecuteUpdate();
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed; a view left dropped but not recreated is
                // reported only through the false result below.
                Log.Exception(ex);
                // Callers must check this result, because after a failure partway through, the old
                // view or table may already be gone.
                return false;
            }

            // Reached only after the CREATE statement completed, so a true result means the view
            // exists with the columns the mapping above expects.
            return true;
        }
    }
}
