/*
 * Defines a read-only NHibernate mapping for a database view that pairs each directory user with
 * their manager, and builds that view with raw SQL. The constructor binds the entity to the view
 * name and turns off schema actions. It keys rows by tenant, user and manager ids, then maps the
 * user's columns and the manager's columns. CreateView drops any existing object under the view
 * name, then runs a CREATE OR REPLACE VIEW that joins the directory link table to the user table
 * twice. Failures are logged and reported as false rather than thrown.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class UserManagerRelationshipViewMap : ClassMapping<UserManagerRelationshipView>
    {
        /// <summary>
        /// Computed once when the type initializes; the mapping and CreateView both read it, so the
        /// entity always queries the object that CreateView builds.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof(UserManagerRelationshipView));

        public UserManagerRelationshipViewMap()
        {
            Table(viewName);
            // Schema export and update skip this name, because the view is created only by
            // CreateView.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);


            // One user can have several manager links, so the user id alone is not unique; the
            // tenant, user and manager triple identifies a row.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.userId);
                map.Property(x => x.managerId);
            });

            Property(x => x.accountEnabled);
            Property(x => x.assignedPlans);
            Property(x => x.city);
            Property(x => x.companyName);
            Property(x => x.country);
            Property(x => x.deletionTimestamp);
            Property(x => x.department);
            Property(x => x.dirSyncEnabled);
            Property(x => x.displayName);
            Property(x => x.facsimileTelephoneNumber);
            Property(x => x.givenName);
            Property(x => x.immutableId);
            Property(x => x.jobTitle);
            Property(x => x.lastDirSyncTime);
            Property(x => x.mail);
            Property(x => x.mailNickname);
            Property(x => x.mobile);
            Property(x => x.onPremisesSecurityIdentifier);
            Property(x => x.otherMails);
            Property(x => x.physicalDeliveryOfficeName);
            Property(x => x.postalCode);
            Property(x => x.state);
            Property(x => x.surname);
            Property(x => x.telephoneNumber);
            Property(x => x.usageLocation);
            Property(x => x.userPrincipalName);
            Property(x => x.userType);
            Property(x => x.aad_originalUserPrincipalName);
            // The bit-array user type is given the assembly-qualified name of
            // BitArrayDynamic<DirectoryRoleTemplatesInfo>, so the stored column is read back as
            // that wrapper. The next two flag columns use the same setup.
            Property(x => x.roleFlags, mapping => mapping.Type<BitArrayUserType>(new { type = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));
            Property(x => x.managementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new { type = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));
            Property(x => x.nonManagementRoleFlags, mapping => mapping.Type<BitArrayUserType>(new { type = typeof(BitArrayDynamic<DirectoryRoleTemplatesInfo>).AssemblyQualifiedName }));
            // These manager values come from the joined manager row through the manager_ aliases
            // in CreateView's SELECT; renaming either side breaks the mapping.
            Property(x => x.manager_city);
            Property(x => x.manager_companyName);
            Property(x => x.manager_country);
            Property(x => x.manager_department);
            Property(x => x.manager_displayName);
            Property(x => x.manager_jobTitle);
            Property(x => x.manager_userPrincipalName);
            // Taken from the manager's row (the direct_reports column of the _mgr alias), not the
            // user's.
            Property(x => x.directReports);

        }
        public static bool CreateView()
        {
            try
            {
                // Any existing object with the view name is dropped before the view is recreated.
                if (DBService.CheckTableExists(viewName))
                {
                    DBService.DropTable(viewName);
                }

                Log.Info("Creating View '" + viewName + "'...");

                using (var session = DBService.GetSession())
                {
                    
                    // Placeholders: {0} is the view, {1} the user table as the reporting user, {2}
                    // the same table aliased with an _mgr suffix as the manager, {3} the link
                    // table. A link's source_object_id is the user and target_object_id the
                    // manager, and both joins also match tenant_id so pairs never cross tenants.
                    // With a user table named users, the manager alias is users_mgr. Inner joins
                    // drop users with no matching link or manager, and rows flagged aad_is_deleted
                    // in any of the three tables are excluded, as are links whose association_type
                    // is not 2.
                    var sql = @"CREATE OR REPLACE VIEW {0} AS
                    (select 
                    {1}.tenant_id,
                    {1}.object_id as user_id,
                    {1}.account_enabled,
                    {1}.assigned_plans,
                    {1}.city,
                    {1}.company_name,
                    {1}.country,
                    {1}.deletion_timestamp,
                    {1}.department,
                    {1}.dir_sync_enabled,
                    {1}.display_name,
                    {1}.facsimile_telephone_number,
                    {1}.given_name,
                    {1}.immutable_id,
                    {1}.job_title,
                    {1}.last_dir_sync_time,
                    {1}.mail,
                    {1}.mail_nickname,
                    {1}.mobile,
                    {1}.on_premises_security_identifier,
                    {1}.other_mails,
                    {1}.physical_delivery_office_name,
                    {1}.postal_code,
                    {1}.state,
                    {1}.surname,
                    {1}.telephone_number,
                    {1}.usage_location,
                    {1}.user_principal_name,
                    {1}.user_type,
                    {1}.aad_original_user_principal_name,
                    {1}.role_flags,
                    {1}.management_role_flags,
                    {1}.non_management_role_flags,

                    {2}_mgr.object_id as manager_id,
                    {2}_mgr.city as manager_city,
                    {2}_mgr.company_name as manager_company_name,
                    {2}_mgr.country as manager_country,
                    {2}_mgr.department as manager_department,
                    {2}_mgr.display_name as manager_display_name,
                    {2}_mgr.job_title as manager_job_title,
                    {2}_mgr.user_principal_name as manager_user_principal_name,
                    {2}_mgr.direct_reports

                    from {3}
                     inner join {2} as {2}_mgr
	                    on {2}_mgr.object_id= {3}.target_object_id and {2}_mgr.tenant_id = {3}.tenant_id 
                     inner join {1}
 	                    on {1}.object_id = {3}.source_object_id and {1}.tenant_id = {3}.tenant_id where {1}.aad_is_deleted = false and {2}_mgr.aad_is_deleted = false and {3}.aad_is_deleted = false and {3}.association_type = 2)
                    ".FormatWith(
                    viewName,
                    DirectoryObject.GetTableName(typeof(User)),
                    DirectoryObject.GetTableName(typeof(User)),
                    DirectoryObject.GetTableName(typeof(DirectoryLink))
                    );

                    var queryObj = session.CreateSQLQuery(sql);
                    // The DDL runs through the session's connection; the affected-row count it
                    // returns is not used.
                    queryObj.ExecuteUpdate();
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including in the drop step, is logged and swallowed, so callers
                // learn of it only through the false result.
                Log.Exception(ex);
                return false;
            }
        }
    }
}
