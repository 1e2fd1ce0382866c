/*
 * Maps a database view that pairs each live user with each sponsor linked to it, and also creates
 * that view. The mapping constructor binds the entity to the view named in viewName, keys each row
 * by tenant, user and sponsor, and maps the user's columns and the sponsor's columns. Schema tools
 * are told to skip this mapping, so the view exists only after CreateView has run its SQL.
 * CreateView must therefore run before any session queries this entity, and both parts rely on
 * viewName naming the same object.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;

/// <summary>
/// The view name is worked out once from the entity type and kept in the static field below. Both
/// the Table call and CreateView read that field, so changing how the name is derived moves the
/// mapping and the created view together.
/// </summary>
public class UserSponsorRelationshipViewMap : ClassMapping<UserSponsorRelationshipView>
{
    // Variables
    public static string viewName = DirectoryObject.GetTableName(typeof(UserSponsorRelationshipView));

    /// <summary>
    /// The constructor only declares mapping metadata and makes no database call, so the view does
    /// not need to exist yet when this mapping is built.
    /// </summary>
    public UserSponsorRelationshipViewMap()
    {
        // Defining the mapping between entity UserSponsorRelationshipView and database view 'UserSponsorRelationshipView'
        // Defining the column names, and their referal entity fields from UserSponsorRelationshipView class
        // leave alone the attributes that are not part of UserSponsorRelationshipView class
        
        Table(viewName);
        // SchemaAction None leaves this class out of NHibernate schema export, update and
        // validation, so those tools neither create a table under the view's name nor check it;
        // CreateView alone builds the object.
        SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);

        // A three-part key is needed because the view yields one row per user and sponsor. A user
        // with two sponsors appears twice with the same tenantId and userId, so userId alone would
        // merge both rows into one entity. Example: user U in tenant T with sponsor user S and
        // sponsor group G gives keys (T,U,S) and (T,U,G).
        ComposedId( map =>
        {
            map.Property(x => x.tenantId);
            map.Property(x => x.userId);
            // sponsorId is filled from the sponsor user's object_id in one branch of the view and
            // from the group's object_id in the other.
            map.Property(x => x.sponsorId);
        });

        Property(x => x.accountEnabled);
        // Setting an explicit length of 4001 replaces NHibernate's default string length for this
        // text column; otherMails below uses the same value.
        Property(x => x.assignedPlans,mapping => {mapping.Length(4001);});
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
        Property(x => x.otherMails,mapping=>{mapping.Length(4001);});
        Property(x => x.physicalDeliveryOfficeName);
        Property(x => x.postalCode);
        Property(x => x.state);
        Property(x => x.surname);
        Property(x => x.telephoneNumber);
        Property(x => x.usageLocation);
        Property(x => x.userPrincipalName);
        Property(x => x.userType);
        Property(x => x.aad_originalUserPrincipalName);
        // BitArrayUserType reads and writes the three role masks, and it is given the type info of
        // BitArrayDynamic<DirectoryRoleTemplatesInfo> so it can rebuild that wrapper from the
        // stored value. The view copies these three columns unchanged from the user table.
        Property(x => x.roleFlags, mapping => { mapping.Type<BitArrayUserType>(TypeHelper<BitArrayDynamic<DirectoryRoleTemplatesInfo>>.TypeInfo); });
        Property(x => x.managementRoleFlags, mapping => { mapping.Type<BitArrayUserType>(TypeHelper<BitArrayDynamic<DirectoryRoleTemplatesInfo>>.TypeInfo); });
        Property(x => x.nonManagementRoleFlags, mapping => { mapping.Type<BitArrayUserType>(TypeHelper<BitArrayDynamic<DirectoryRoleTemplatesInfo>>.TypeInfo); });

        // These sponsor columns come from the sponsor user when the link targets a user. For a
        // group sponsor, only sponsor_display_name is filled, from the group, and city, company
        // name, country, department, job title and principal name come through as null, so these
        // properties must accept null.
        Property(x => x.sponsor_city);
        Property(x => x.sponsor_companyName);
        Property(x => x.sponsor_country);
        Property(x => x.sponsor_department);
        Property(x => x.sponsor_displayName);
        Property(x => x.sponsor_jobTitle);
        Property(x => x.sponsor_userPrincipalName);
        // Both branches take sponsor_type from the link's target_object_type, and that value tells
        // a user-sponsor row apart from a group-sponsor row.
        Property(x => x.sponsor_type);

        // directReports is taken from the sponsor side, either the sponsor user's or the group's
        // direct_reports column, and not from the user the row describes.
        Property(x => x.directReports);
    }

    /// <summary>
    /// Rebuilds the view and reports the outcome as a bool instead of throwing. Any exception from
    /// the existence check, the drop or the SQL is logged and turned into false, so callers must
    /// check the result before querying this entity.
    /// </summary>
    public static bool CreateView()
    {
        try
        {
            // CREATE OR REPLACE VIEW can only replace a view, so any object of the same name that
            // CheckTableExists finds is dropped first.
            if (DBService.CheckTableExists(viewName))
            {
                DBService.DropTable(viewName);
            }

            // In the first branch of the query below, the user table is joined twice. The sponsor
            // side therefore uses an alias made of the user table name plus _sponsor, and every
            // sponsor column is read through that alias.
            Log.Info($"Creating View '{viewName}'...");

            // The query is two SELECTs joined with UNION ALL: one for links whose target is a user
            // and one for links whose target is a group. UNION ALL keeps every row, and it needs
            // both SELECTs to list the same number of columns in the same order, which is why the
            // group branch supplies literal nulls. In each branch the link is inner-joined to its
            // target and to the described user, each join also matching tenant_id. Only links with
            // association_type 4 pass, and only where aad_is_deleted is false on all three rows;
            // users with no such link are left out.
            string query = $@"CREATE OR REPLACE VIEW {viewName} AS
                    (select 
                    {DirectoryObject.GetTableName(typeof(User))}.tenant_id,
                    {DirectoryObject.GetTableName(typeof(User))}.object_id as user_id,
                    {DirectoryObject.GetTableName(typeof(User))}.account_enabled,
                    {DirectoryObject.GetTableName(typeof(User))}.assigned_plans,
                    {DirectoryObject.GetTableName(typeof(User))}.city,
                    {DirectoryObject.GetTableName(typeof(User))}.company_name,
                    {DirectoryObject.GetTableName(typeof(User))}.country,
                    {DirectoryObject.GetTableName(typeof(User))}.deletion_timestamp,
                    {DirectoryObject.GetTableName(typeof(User))}.department,
                    {DirectoryObject.GetTableName(typeof(User))}.dir_sync_enabled,
                    {DirectoryObject.GetTableName(typeof(User))}.display_name,
                    {DirectoryObject.GetTableName(typeof(User))}.facsimile_telephone_number,
                    {DirectoryObject.GetTableName(typeof(User))}.given_name,
                    {DirectoryObject.GetTableName(typeof(User))}.immutable_id,
                    {DirectoryObject.GetTableName(typeof(User))}.job_title,
                    {DirectoryObject.GetTableName(typeof(User))}.last_dir_sync_time,
                    {DirectoryObject.GetTableName(typeof(User))}.mail,
                    {DirectoryObject.GetTableName(typeof(User))}.mail_nickname,
                    {DirectoryObject.GetTableName(typeof(User))}.mobile,
                    {DirectoryObject.GetTableName(typeof(User))}.on_premises_security_identifier,
                    {DirectoryObject.GetTableName(typeof(User))}.other_mails,
                    {DirectoryObject.GetTableName(typeof(User))}.physical_delivery_office_name,
                    {DirectoryObject.GetTableName(typeof(User))}.postal_code,
                    {DirectoryObject.GetTableName(typeof(User))}.state,
                    {DirectoryObject.GetTableName(typeof(User))}.surname,
                    {DirectoryObject.GetTableName(typeof(User))}.telephone_number,
                    {DirectoryObject.GetTableName(typeof(User))}.usage_location,
                    {DirectoryObject.GetTableName(typeof(User))}.user_principal_name,
                    {DirectoryObject.GetTableName(typeof(User))}.user_type,
                    {DirectoryObject.GetTableName(typeof(User))}.aad_original_user_principal_name,
                    {DirectoryObject.GetTableName(typeof(User))}.role_flags,
                    {DirectoryObject.GetTableName(typeof(User))}.management_role_flags,
                    {DirectoryObject.GetTableName(typeof(User))}.non_management_role_flags,

                    {DirectoryObject.GetTableName(typeof(User))}_sponsor.object_id as sponsor_id,
                    {DirectoryObject.GetTableName(typeof(User))}_sponsor.city as sponsor_city,
                    {DirectoryObject.GetTableName(typeof(User))}_sponsor.company_name as sponsor_company_name,
                    {DirectoryObject.GetTableName(typeof(User))}_sponsor.country as sponsor_country,
                    {DirectoryObject.GetTableName(typeof(User))}_sponsor.department as sponsor_department,
                    {DirectoryObject.GetTableName(typeof(User))}_sponsor.display_name as sponsor_display_name,
                    {DirectoryObject.GetTableName(typeof(User))}_sponsor.job_title as sponsor_job_title,
                    {DirectoryObject.GetTableName(typeof(User))}_sponsor.user_principal_name as sponsor_user_principal_name,
                    {DirectoryObject.GetTableName(typeof(DirectoryLink))}.target_object_type as sponsor_type,
                    {DirectoryObject.GetTableName(typeof(User))}_sponsor.direct_reports

                    from {DirectoryObject.GetTableName(typeof(DirectoryLink))}
                     inner join {DirectoryObject.GetTableName(typeof(User))} as {DirectoryObject.GetTableName(typeof(User))}_sponsor
	                    on {DirectoryObject.GetTableName(typeof(User))}_sponsor.object_id= {DirectoryObject.GetTableName(typeof(DirectoryLink))}.target_object_id and {DirectoryObject.GetTableName(typeof(User))}_sponsor.tenant_id = {DirectoryObject.GetTableName(typeof(DirectoryLink))}.tenant_id 
                     inner join {DirectoryObject.GetTableName(typeof(User))}
 	                    on {DirectoryObject.GetTableName(typeof(User))}.object_id = {DirectoryObject.GetTableName(typeof(DirectoryLink))}.source_object_id and {DirectoryObject.GetTableName(typeof(User))}.tenant_id = {DirectoryObject.GetTableName(typeof(DirectoryLink))}.tenant_id where {DirectoryObject.GetTableName(typeof(User))}.aad_is_deleted = false and {DirectoryObject.GetTableName(typeof(User))}_sponsor.aad_is_deleted = false and {DirectoryObject.GetTableName(typeof(DirectoryLink))}.aad_is_deleted = false and {DirectoryObject.GetTableName(typeof(DirectoryLink))}.association_type = 4)
                    union all
                    (select 
                    {DirectoryObject.GetTableName(typeof(User))}.tenant_id,
                    {DirectoryObject.GetTableName(typeof(User))}.object_id as user_id,
                    {DirectoryObject.GetTableName(typeof(User))}.account_enabled,
                    {DirectoryObject.GetTableName(typeof(User))}.assigned_plans,
                    {DirectoryObject.GetTableName(typeof(User))}.city,
                    {DirectoryObject.GetTableName(typeof(User))}.company_name,
                    {DirectoryObject.GetTableName(typeof(User))}.country,
                    {DirectoryObject.GetTableName(typeof(User))}.deletion_timestamp,
                    {DirectoryObject.GetTableName(typeof(User))}.department,
                    {DirectoryObject.GetTableName(typeof(User))}.dir_sync_enabled,
                    {DirectoryObject.GetTableName(typeof(User))}.display_name,
                    {DirectoryObject.GetTableName(typeof(User))}.facsimile_telephone_number,
                    {DirectoryObject.GetTableName(typeof(User))}.given_name,
                    {DirectoryObject.GetTableName(typeof(User))}.immutable_id,
                    {DirectoryObject.GetTableName(typeof(User))}.job_title,
                    {DirectoryObject.GetTableName(typeof(User))}.last_dir_sync_time,
                    {DirectoryObject.GetTableName(typeof(User))}.mail,
                    {DirectoryObject.GetTableName(typeof(User))}.mail_nickname,
                    {DirectoryObject.GetTableName(typeof(User))}.mobile,
                    {DirectoryObject.GetTableName(typeof(User))}.on_premises_security_identifier,
                    {DirectoryObject.GetTableName(typeof(User))}.other_mails,
                    {DirectoryObject.GetTableName(typeof(User))}.physical_delivery_office_name,
                    {DirectoryObject.GetTableName(typeof(User))}.postal_code,
                    {DirectoryObject.GetTableName(typeof(User))}.state,
                    {DirectoryObject.GetTableName(typeof(User))}.surname,
                    {DirectoryObject.GetTableName(typeof(User))}.telephone_number,
                    {DirectoryObject.GetTableName(typeof(User))}.usage_location,
                    {DirectoryObject.GetTableName(typeof(User))}.user_principal_name,
                    {DirectoryObject.GetTableName(typeof(User))}.user_type,
                    {DirectoryObject.GetTableName(typeof(User))}.aad_original_user_principal_name,
                    {DirectoryObject.GetTableName(typeof(User))}.role_flags,
                    {DirectoryObject.GetTableName(typeof(User))}.management_role_flags,
                    {DirectoryObject.GetTableName(typeof(User))}.non_management_role_flags,

                    {DirectoryObject.GetTableName(typeof(Group))}.object_id as sponsor_id,
                    null as sponsor_city,
                    null as sponsor_company_name,
                    null as sponsor_country,
                    null as sponsor_department,
                    {DirectoryObject.GetTableName(typeof(Group))}.display_name as sponsor_display_name,
                    null as sponsor_job_title,
                    null as sponsor_user_principal_name,
                    {DirectoryObject.GetTableName(typeof(DirectoryLink))}.target_object_type as sponsor_type,
                    {DirectoryObject.GetTableName(typeof(Group))}.direct_reports

                    from {DirectoryObject.GetTableName(typeof(DirectoryLink))}
                     inner join {DirectoryObject.GetTableName(typeof(Group))}
	                    on {DirectoryObject.GetTableName(typeof(Group))}.object_id= {DirectoryObject.GetTableName(typeof(DirectoryLink))}.target_object_id and {DirectoryObject.GetTableName(typeof(Group))}.tenant_id = {DirectoryObject.GetTableName(typeof(DirectoryLink))}.tenant_id 
                     inner join {DirectoryObject.GetTableName(typeof(User))}
 	                    on {DirectoryObject.GetTableName(typeof(User))}.object_id = {DirectoryObject.GetTableName(typeof(DirectoryLink))}.source_object_id and {DirectoryObject.GetTableName(typeof(User))}.tenant_id = {DirectoryObject.GetTableName(typeof(DirectoryLink))}.tenant_id where {DirectoryObject.GetTableName(typeof(User))}.aad_is_deleted = false and {DirectoryObject.GetTableName(typeof(Group))}.aad_is_deleted = false and {DirectoryObject.GetTableName(typeof(DirectoryLink))}.aad_is_deleted = false and {DirectoryObject.GetTableName(typeof(DirectoryLink))}.association_type = 4)
                    ";
            // The session is disposed when the block ends, whether ExecuteUpdate succeeds or
            // throws.
            using(var session = DBService.GetSession())
            {
                // The SQL runs as a raw query rather than through the entity mapping, and the row
                // count that ExecuteUpdate returns is not used.
                session.CreateSQLQuery(query).ExecuteUpdate();
            }

            // Control reaches this line only when the drop and the create both finished without an
            // exception.
            return true;
        }
        catch(System.Exception ex)
        {
            Log.Exception(ex);
            // A false result means the view may not exist now, so this entity cannot be queried
            // until a later call succeeds.
            return false;
        }
    }
}
