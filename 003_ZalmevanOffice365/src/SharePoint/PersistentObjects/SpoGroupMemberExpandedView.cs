/*
 * Builds and maps a read-only database view that lists, for SharePoint sites with site_type 2,
 * each site group member plus the directory-group members expanded beneath matching groups. The
 * entity's Equals and GetHashCode use the same eight fields that the NHibernate mapping declares
 * as its composite identifier, so all three must change together. The mapping class resolves the
 * view name once and hides it from NHibernate schema tools. CreateView drops any object of that
 * name and rebuilds the view from the site group member table and the expanded group members view,
 * which must exist first. RefreshViewData refreshes it later.
 */
namespace Zalmevan.Office365.SharePoint.PersistentObjects;

using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Office365.Operations.Reporter.Azure.DirectoryObject;
using ProductCore.Persistence;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

public class SpoGroupMemberExpandedView
{
    public virtual int tenantId { get; set; }

    public virtual Guid siteId { get; set; } //unique siteid

    public virtual Guid webId { get; set; }

    public virtual Guid parentGroupId { get; set; }

    public virtual string parentGroupMail { get; set; }

    public virtual Guid memberId { get; set; }

    public virtual string memberMail { get; set; }

    /// <summary>
    /// In the view this is 3 when no directory member matched or the SharePoint principal_type is
    /// 4, and 1 for other direct site-group rows; expanded rows take the directory member_type.
    /// </summary>
    public virtual int memberType { get; set; }

    /// <summary>
    /// Direct site-group rows get 1, and expanded rows get the directory nested_level plus 1, so a
    /// directory member at level 1 appears here at level 2.
    /// </summary>
    public virtual int nestedLevel { get; set; }

    public virtual string webUrl { get; set; }

    public virtual int siteType { get; set; }

    public virtual string memberDisplayName { get; set; }

    public virtual string userPrincipalName { get; set; }

    public virtual string webTitle { get; set; }

    public virtual string groupTitle { get; set; }

    public virtual Guid rootGroupId { get; set; }

    public virtual string rootGroupMail { get; set; }

    public virtual string rootGroupDisplayName { get; set; }

    public virtual string parentGroupDisplayName { get; set; }

    public virtual int  spoGroupId { get; set; }

    public virtual int spoMemberId { get; set; }

    /// <summary>
    /// A null argument makes byo?.tenantId null, which never equals an int, so the result is false.
    /// An argument of any other type throws InvalidCastException at the cast. memberDisplayName is
    /// compared case-sensitively with ordinal string equality.
    /// </summary>
    public override bool Equals(object obj)
    {
        var byo = (SpoGroupMemberExpandedView)obj;
        if (byo?.tenantId == this.tenantId 
            && byo.siteId == this.siteId
            && byo.webId == this.webId
            && byo.spoGroupId == this.spoGroupId
            && byo.spoMemberId == this.spoMemberId
            && byo.memberDisplayName == this.memberDisplayName
            && byo.parentGroupId == this.parentGroupId
            && byo.nestedLevel == this.nestedLevel)
            //The groupMail and memberMail filed will transform to lowercase characters in database,
            // but stores the correct format in Msgraph.
            //So they may contain different character not exist in actual AD account
            //If the account includes no lowercase characters, the results are as normal
        {
	        return true;
        }
        return false;
    }

    /// <summary>
    /// Joins the same eight values that Equals compares, separated by '|', and hashes the resulting
    /// string, so equal objects give equal strings and equal hashes. A null memberDisplayName joins
    /// as an empty field. For tenant 7 and nested level 2, the string starts with '7|' and ends
    /// with '|2'.
    /// </summary>
    public override int GetHashCode()
    {
        var ret = string.Join("|", new List<object>
        {
            tenantId, siteId, webId, spoGroupId, spoMemberId, memberDisplayName, parentGroupId, nestedLevel
        }).GetHashCode();
        return ret;
    }
}

public class SpoGroupMemberExpandedViewMap : ClassMapping<SpoGroupMemberExpandedView>
{
    /// <summary>
    /// Resolved once when the class is first used, and shared by the mapping, CreateView and
    /// RefreshViewData.
    /// </summary>
    public static string viewName = DirectoryObject.GetTableName(typeof(SpoGroupMemberExpandedView));

    public SpoGroupMemberExpandedViewMap()
    {
        Table(viewName);
        // Keeps NHibernate schema export and update from creating or altering this object, so only
        // CreateView defines it.
        SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);

        // NHibernate identifies entities by these eight columns together. The entity overrides
        // Equals and GetHashCode over the same set because a composite-id class needs them to
        // agree with this list.
        ComposedId(map =>
        {
            map.Property(x => x.tenantId);
            map.Property(x => x.siteId);
            map.Property(x => x.webId);
            map.Property(x => x.spoGroupId);
            map.Property(x => x.spoMemberId);
            map.Property(x => x.memberDisplayName);
            map.Property(x => x.parentGroupId);
            map.Property(x => x.nestedLevel);
        });
        Property(x => x.groupTitle);
        Property(x => x.memberId);
        Property(x => x.memberMail);
        Property(x => x.parentGroupMail);
        Property(x => x.memberType);
        Property(x => x.webUrl);
        Property(x => x.siteType);
        Property(x => x.userPrincipalName);
        Property(x => x.webTitle);
        Property(x => x.rootGroupId);
        Property(x => x.rootGroupMail);
        Property(x => x.rootGroupDisplayName);
        Property(x => x.parentGroupDisplayName);
    }

    /// <summary>
    /// Returns true once the create statement has run, or false after logging any exception from
    /// the existence check, the drop or the create.
    /// </summary>
    public static bool CreateView()
    {
        Log.Enabled("group member expanded creat view called");
        try
        {
            // Dropping first lets the column list change, because PostgreSQL's create or replace
            // view refuses to remove or reorder the columns of an existing view.
            if (DBService.CheckTableExists(viewName))
            {
                DBService.DropTable(viewName);
            }

            Log.Info("Creating View '" + viewName + "'...");

            using (ISession session = DBService.GetSession(false))
            {
                // The SQL references the expanded group members view, so that view must exist
                // before this runs or the statement fails.
                string groupMembersViewName = DirectoryObject.GetTableName(typeof(GroupMembersExpandedView));
                // The first branch keeps site group member rows whose login_guid is a directory
                // group's root_group_id and whose principal_type is not 1, then requires the
                // SharePoint title to name that group. For a group 'Sales', 'Sales Owners' matches
                // association_type 3, 'Sales Members' matches association_type 1, and 'sales'
                // matches any association. Each matching directory member becomes a row, coalesce
                // falls back to the SharePoint title and email, and distinct removes duplicate
                // rows.
                string creatSql = $@"create or replace view {viewName} as
                        select distinct
                        {"filtered_group_member_alias"}.tenant_id,
                        {"filtered_group_member_alias"}.site_type,
                        {"filtered_group_member_alias"}.site_id,
                        {"filtered_group_member_alias"}.web_id,
                        {"filtered_group_member_alias"}.web_url,
                        {"filtered_group_member_alias"}.web_title,
                        {"filtered_group_member_alias"}.group_title,
                        {"filtered_group_member_alias"}.group_id as spo_group_id,
                        {"filtered_group_member_alias"}.id as spo_member_id,
                        {groupMembersViewName}.root_group_id,
                            {groupMembersViewName}.root_group_mail,
                            {groupMembersViewName}.root_group_display_name,
                            {groupMembersViewName}.parent_group_id,
                            {groupMembersViewName}.parent_group_mail,
                            {groupMembersViewName}.parent_group_display_name,
                            coalesce({groupMembersViewName}.member_id,'00000000-0000-0000-0000-000000000000') as member_id,
                            {groupMembersViewName}.user_principal_name,
                            coalesce({groupMembersViewName}.member_display_name,{"filtered_group_member_alias"}.title) as member_display_name,
                            coalesce({groupMembersViewName}.member_mail,{"filtered_group_member_alias"}.email) as member_mail,
                            coalesce({groupMembersViewName}.member_type, 3) as member_type,
                            coalesce({groupMembersViewName}.nested_level+1,1) as nested_level
                           FROM (
                                SELECT  {SpoSiteGroupMemberMap.tableName}.site_type,
                                {SpoSiteGroupMemberMap.tableName}.tenant_id,
                                {SpoSiteGroupMemberMap.tableName}.site_id,
                                {SpoSiteGroupMemberMap.tableName}.web_id,
                                {SpoSiteGroupMemberMap.tableName}.group_id,
                                {SpoSiteGroupMemberMap.tableName}.id,
                                {SpoSiteGroupMemberMap.tableName}.web_url,
                                {SpoSiteGroupMemberMap.tableName}.web_title,
                                {SpoSiteGroupMemberMap.tableName}.group_title,
                                {SpoSiteGroupMemberMap.tableName}.title,
                                {SpoSiteGroupMemberMap.tableName}.email,
                                {SpoSiteGroupMemberMap.tableName}.principal_type,
                                {SpoSiteGroupMemberMap.tableName}.user_principal_name,
                                {SpoSiteGroupMemberMap.tableName}.login_guid FROM {SpoSiteGroupMemberMap.tableName} WHERE site_type = 2  
                                ) as {"filtered_group_member_alias"}
                        left JOIN {groupMembersViewName}
                          ON {"filtered_group_member_alias"}.tenant_id = {groupMembersViewName}.tenant_id AND {"filtered_group_member_alias"}.login_guid = {groupMembersViewName}.root_group_id 
                        WHERE 
                        {"filtered_group_member_alias"}.principal_type <> 1
                        AND {"filtered_group_member_alias"}.login_guid = {groupMembersViewName}.root_group_id
                        AND (
                                (
                                {"filtered_group_member_alias"}.title ILIKE ({groupMembersViewName}.root_group_display_name || ' owners')
                                AND {groupMembersViewName}.association_type = 3
                                )
                                OR 
                                (
                                {"filtered_group_member_alias"}.title ILIKE ({groupMembersViewName}.root_group_display_name || ' members')
                                AND {groupMembersViewName}.association_type = 1
                                )
                                OR (
                                LOWER({"filtered_group_member_alias"}.title) = LOWER({groupMembersViewName}.root_group_display_name)
                                )
                            )
                        union all
                        select 
                        {"site_group_alias"}.tenant_id,
                        {"site_group_alias"}.site_type,
                        {"site_group_alias"}.site_id,
                        {"site_group_alias"}.web_id,
                        {"site_group_alias"}.web_url,
                        {"site_group_alias"}.web_title,
                        {"site_group_alias"}.group_title,
                        {"site_group_alias"}.group_id as spo_group_id,
                        {"site_group_alias"}.id as spo_member_id,
                        '00000000-0000-0000-0000-000000000000' as root_group_id,
                        null as root_group_mail,
                        null as root_group_display_name,
                        '00000000-0000-0000-0000-000000000000' as parent_group_id,
                            null as parent_group_mail,
                            null as parent_group_display_name,
                        {"site_group_alias"}.login_guid as member_id,
                        {"site_group_alias"}.user_principal_name,
                        {"site_group_alias"}.title as member_display_name,
                        {"site_group_alias"}.email as member_mail,
                        CASE 
                            WHEN {"site_group_alias"}.principal_type = 4 THEN 3
                            ELSE 1
                        END AS member_type,
                        1 as nested_level
                        from {SpoSiteGroupMemberMap.tableName} as {"site_group_alias"} where {"site_group_alias"}.site_type =2;
                    ";
                // The union all branch adds every site_type 2 site group member itself as a
                // level-1 row without root or parent group data, so an expanded group also appears
                // as its own direct entry. ExecuteUpdate runs the whole statement immediately.
                session.CreateSQLQuery(creatSql).ExecuteUpdate();

                Log.Info("Creating Index");
            }
        }
        catch (Exception e)
        {
            // Errors are logged and turned into a false return instead of propagating, so callers
            // must check the result.
            Log.Exception(e, null, true);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true when the refresh statement runs, or false after logging any exception.
    /// </summary>
    public static bool RefreshViewData()
    {
        try
        {
            using (ISession session = DBService.GetSession(false))
            {
                // In PostgreSQL, refresh materialized view without concurrently recomputes all
                // rows and blocks reads of the view until it finishes.
                session.CreateSQLQuery("refresh materialized view " + viewName).ExecuteUpdate();
            }
        }
        catch (Exception e)
        {
            Log.Exception(e, null, true);
            return false;
        }

        return true;
    }
}
