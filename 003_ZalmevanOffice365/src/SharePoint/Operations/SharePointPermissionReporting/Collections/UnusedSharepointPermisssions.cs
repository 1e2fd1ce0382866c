/*
 * Maps the rows of a database materialized view that pairs member_type 1 file-permission entries
 * with per-user file activity aggregates. The entity is mapped with SchemaAction.None, so
 * NHibernate never creates it. The database object comes only from CreateView, which drops any
 * table or materialized view of the same name and then builds it again. RefreshViewData recomputes
 * that view, so CreateView must have run before any refresh or query.
 */
using System;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.AutomatedDataCollection;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;


public class UnusedSharepointPermisssions
{
    public virtual int tenantIdPk { get; set; }
    public virtual Guid sharepointIdsSiteId { get; set; }
    public virtual Guid sharepointIdsWebId { get; set; }
    public virtual string sharepointIdsListId { get; set; }
    public virtual string sharepointIdsListItemUniqueId { get; set; }
    public virtual string email { get; set; }
    public virtual bool isExternalUser { get; set; }
    public virtual int UserClassification { get; set; }
    public virtual bool IsActivityByOneDriveOwner { get; set; }
    public virtual string UserDomain { get; set; }
    public virtual int UserType { get; set; }
    public virtual int TotalFileActivityCount { get; set; }
    public virtual int TotalFolderActivityCount { get; set; }
    public virtual int TotalFileAndFolderActivityCount { get; set; }
    public virtual int TotalActivityCount { get; set; }
    public virtual int siteIdPk { get; set; }
    public virtual int driveIdPk { get; set; }
    public virtual int siteType { get; set; }
    public virtual string itemId { get; set; }
    public virtual string permissionId { get; set; }
    public virtual string webUrl { get; set; }
    public virtual string name { get; set; }
    public UnusedSharepointPermisssions()
    {

    }
    public override bool Equals(object obj)
    {
        if (obj is UnusedSharepointPermisssions)
        {
            var item = (UnusedSharepointPermisssions)obj;
            // Equality compares tenant, site, web, list, list item and email. siteType is part of
            // the composite id but is not compared, so two rows that differ only in siteType are
            // equal.
            if (item?.tenantIdPk == tenantIdPk && item?.sharepointIdsSiteId == sharepointIdsSiteId && item?.sharepointIdsWebId == sharepointIdsWebId
                && item?.sharepointIdsListId == sharepointIdsListId && item?.sharepointIdsListItemUniqueId == sharepointIdsListItemUniqueId && item.email == email)
                return true;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // The fields are joined with no separator. Equal objects still build identical strings, so
        // the hash agrees with Equals.
        return $"{tenantIdPk}{sharepointIdsSiteId}{sharepointIdsWebId}{sharepointIdsListId}{sharepointIdsListItemUniqueId}{email}".GetHashCode();
    }
}

public class UnusedSharepointPermisssionsMap : ClassMapping<UnusedSharepointPermisssions>
{
    /// <summary>
    /// The same name serves as the mapped table and as the materialized view that CreateView
    /// builds.
    /// </summary>
    public static string viewName = StringUtil.CamelCaseToUnderscroreCase("spod_analytics" + nameof(UnusedSharepointPermisssions));

    public UnusedSharepointPermisssionsMap()
    {
        Table(viewName);
        // SchemaAction.None keeps NHibernate's schema export and update from creating or altering
        // this object.
        SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);

        // The view has no single key column, so the identity is composed of these seven columns.
        ComposedId(map =>
        {
            map.Property(x => x.tenantIdPk);
            map.Property(x => x.siteType);
            map.Property(x => x.sharepointIdsSiteId);
            map.Property(x => x.sharepointIdsWebId);
            map.Property(x => x.sharepointIdsListId);
            map.Property(x => x.sharepointIdsListItemUniqueId);
            map.Property(x => x.email);
        });
        Property(x => x.isExternalUser);
        Property(x => x.UserClassification);
        Property(x => x.IsActivityByOneDriveOwner);
        Property(x => x.UserDomain);
        Property(x => x.UserType);
        Property(x => x.TotalFileActivityCount);
        Property(x => x.TotalFolderActivityCount);
        Property(x => x.TotalFileAndFolderActivityCount);
        Property(x => x.TotalActivityCount);
        Property(x => x.webUrl, mapping => { mapping.Length(4001); });
        Property(x => x.name, mapping => { mapping.Length(4001); });
        Property(x => x.siteIdPk);
        Property(x => x.driveIdPk);
        Property(x => x.itemId);
        Property(x => x.permissionId);
    }


    /// <summary>
    /// Create MatView for UnusedSharepointPermisssions
    /// </summary>
    /// <returns></returns>
    public static bool CreateView()
    {
        Log.Enabled("Unused Sharepoint Permissions MatView Called");
        try
        {
            // A plain table with this name is dropped first, because a materialized view cannot be
            // created over an existing relation name.
            if (DBService.CheckTableExists(viewName))
            {
                DBService.DropTable(viewName);
            }

            // Any existing view is dropped as well, so each call is a full rebuild that recomputes
            // all rows.
            if(DBService.CheckMaterializedViewExists(viewName))
            {
                Log.Info($"View '{viewName}' exists so dropping..");
                DBService.DropMaterilaizedView(viewName);

            }
            Log.Info($"Creating View '{viewName}'...");

            using (var session = DBService.GetSession())
            {
                // The activity aggregate table name is built from the dynamic-model table prefix.
                var tableName = DynamicPersistentModelManager.DPM_TABLE_NAME_PREFIX + "spodpuraggfileuser";
                var spfpuvTable = $"spod_file_permission_user_view";
                // create a one to one mapping of file permission and the file activity
                string ViewQuery = $@"create materialized VIEW {viewName} AS
                        (select t1.tenant_id_pk,
                        t1.sharepoint_ids_web_id,
                        t1.sharepoint_ids_list_id,
                        t1.sharepoint_ids_site_id,
                        t1.sharepoint_ids_list_item_unique_id,                        
                        t1.site_id_pk,
                        t1.drive_id_pk,
                        t1.site_type,
                        t1.email,
                        t1.item_id,
                        t1.permission_id,
                        t1.web_url,
                        t1.name,
                        t1.is_external_user,
                        {tableName}.user_classification,
                        {tableName}.is_activity_by_one_drive_owner,
                        {tableName}.user_domain,
                        {tableName}.user_type,
                        COALESCE({tableName}.total_file_activity_count,0) as total_file_activity_count,
                        COALESCE({tableName}.total_folder_activity_count, 0) as total_folder_activity_count,
                        COALESCE({tableName}.total_file_and_folder_activity_count, 0) as total_file_and_folder_activity_count,
                        COALESCE({tableName}.total_activity_count, 0) as total_activity_count
                        from (select {spfpuvTable}.tenant_id_pk,
                        {spfpuvTable}.sharepoint_ids_web_id,
                        {spfpuvTable}.sharepoint_ids_list_id,
                        {spfpuvTable}.sharepoint_ids_site_id,
                        {spfpuvTable}.sharepoint_ids_list_item_unique_id,
                        {spfpuvTable}.email,
                        {spfpuvTable}.is_external_user,
                        {spfpuvTable}.id as item_id,
                        {spfpuvTable}.id7409007 as permission_id,
                        {spfpuvTable}.name,
                        {spfpuvTable}.site_id_pk,
                        {spfpuvTable}.drive_id_pk,
                        {spfpuvTable}.web_url,
                        {spfpuvTable}.site_type
                        from {spfpuvTable} where {spfpuvTable}.member_type = 1) t1 left join {tableName} on 
                        LOWER(t1.email) = LOWER({tableName}.user_id)
                        AND t1.email <> '' 
                        AND t1.tenant_id_pk = {tableName}.tenant_id 
                        AND t1.sharepoint_ids_web_id = {tableName}.web_id 
                        AND t1.sharepoint_ids_web_id <> '00000000-0000-0000-0000-000000000000' 
                        AND t1.sharepoint_ids_list_id = {tableName}.list_id 
                        AND t1.sharepoint_ids_list_id <> '' 
                        AND t1.sharepoint_ids_site_id = {tableName}.site 
                        AND t1.sharepoint_ids_site_id <> '00000000-0000-0000-0000-000000000000' 
                        AND t1.sharepoint_ids_list_item_unique_id = {tableName}.list_item_unique_id 
                        AND t1.sharepoint_ids_list_item_unique_id <> '');
                        ";
                // The inner select keeps only member_type = 1 rows and exposes id as item_id and
                // id7409007 as permission_id. The left join keeps every such row even when there
                // is no activity. Unmatched rows get null classification fields, and their four
                // counts are coalesced to 0. A match needs case-insensitive email equality plus
                // exact tenant, web, list, site and list item ids. A row with an empty email, list
                // id or list item id, or an all-zero web or site GUID, never matches.
                session.CreateSQLQuery(ViewQuery).ExecuteUpdate();

                Log.Info($"Creating Index");

            }
        }
        catch (System.Exception ex)
        {
            // Any failure, including one in the drop steps, is logged and returns false. If
            // creation fails after the drops, no view of this name is left.
            Log.Exception(ex);
            return false;
        }
        return true;

    }

    public static bool RefreshViewData()
    {
        try
        {
            Log.Info(viewName +" refreshed.");
            using (var session = DBService.GetSession())
            {
                // REFRESH recomputes the whole view from the current source tables. It fails if
                // CreateView has not built the view, and that failure returns false.
                string ViewQuery = $@"refresh materialized view {viewName}";
                session.CreateSQLQuery(ViewQuery).ExecuteUpdate();
            }
        }
        catch (System.Exception ex)
        {
            Log.Exception(ex);
            return false;
        }
        return true;
    }
}
