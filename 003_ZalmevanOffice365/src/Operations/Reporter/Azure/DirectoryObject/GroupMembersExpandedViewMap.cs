/*
 * Maps the GroupMembersExpandedView entity onto a database materialized view and builds and
 * refreshes that view with raw SQL. The constructor gives NHibernate the view name and a
 * four-column composite key, and turns off schema generation for it. CreateView drops any table or
 * materialized view with that name, then creates the view with a recursive query over the
 * GroupOwnerAndMemberView source. The query flattens nested group membership: each group member
 * appears under every group that contains it, directly or through nested groups. RefreshViewData
 * refreshes the source view before this one, because this view's rows are computed from it.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using Zalmevan.Common.Extensions;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class GroupMembersExpandedViewMap : ClassMapping<GroupMembersExpandedView>
    {
        /// <summary>
        /// Computed once from the entity type and shared by the mapping, CreateView and
        /// RefreshViewData, so all three point at the same database object.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof(GroupMembersExpandedView));
        public GroupMembersExpandedViewMap()
        {
            Table(viewName);
            // NHibernate schema tools must leave this object alone; it is built only by
            // CreateView.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            // The four columns together form the key, because one member can appear several times
            // under different root or parent groups.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.rootGroupId);
                map.Property(x => x.parentGroupId);
                map.Property(x => x.memberId);
            });
            Property(x => x.rootGroupMail);
            Property(x => x.parentGroupMail);
            Property(x => x.rootGroupDisplayName);
            Property(x => x.memberMail);
            Property(x => x.memberType);
            Property(x => x.nestedLevel);
            Property(x => x.parentGroupDisplayName);
            Property(x => x.userPrincipalName);
            Property(x => x.memberDisplayName);
            Property(x => x.associationType);
        }

        /// <summary>
        /// Returns true when the view was created. Any exception from the drops or the CREATE is
        /// logged and turns into false.
        /// </summary>
        public static bool CreateView()
        {
            Log.Enabled("group member expanded creat view called");
            try
            {
                // Removes a plain table and any materialized view with the same name first, so the
                // CREATE statement does not fail because the name is already taken.
                if (DBService.CheckTableExists(viewName))
                {
                    DBService.DropTable(viewName);
                }
                DBService.DropMaterilaizedView(viewName);
                Log.Info($"Creating View '{viewName}'...");
                using (ISession session = DBService.GetSession(false))
                {
                    // The anchor part turns each source row into level 1, with the root and parent
                    // set to its own group and the path set to [group]. The recursive part joins
                    // rows whose group_id equals a member_id already reached. Those rows keep the
                    // root and the root's association_type, set the parent to the nested group,
                    // add 1 to the level and append the group to the path. Example: A contains B
                    // and B contains U gives rows (A,A,B,1), (B,B,U,1) and (A,B,U,2 with path
                    // [A,B]). The path check stops cycles such as B containing A.
                    string sqlForViewCreation =  @"CREATE materialized VIEW {0} AS
                     with recursive {1} as(
                    select
	                    {2}.tenant_id as tenant_id,
	                        {2}.group_id as root_group_id,
	                        {2}.group_mail as root_group_mail,
	                        {2}.group_display_name as root_group_display_name,
	                        {2}.group_id as parent_group_id,
	                        {2}.group_mail as parent_group_mail,
	                        {2}.group_display_name as parent_group_display_name,
	                        {2}.member_id as member_id,
	                        {2}.user_principal_name,
							{2}.member_display_name,
	                        {2}.member_mail as member_mail,
	                        {2}.member_type as member_type,
	                        {2}.association_type,
	                        1 as nested_level,
                            ARRAY[{2}.group_id] AS path
                    from {2}
                    union all
                    select
		                    {2}.tenant_id,
		                    {1}.root_group_id as root_group_id,
		                    {1}.root_group_mail as root_group_mail,
		                    {1}.root_group_display_name as root_group_display_name,
		                    {2}.group_id as parent_group_id,
		                    {2}.group_mail as parent_group_mail,
		                    {2}.group_display_name as parent_group_display_name,
		                    {2}.member_id as member_id,
		                    {2}.user_principal_name,
		                     {2}.member_display_name as member_display_name,
		                    {2}.member_mail as member_mail,
	                        {2}.member_type as member_type,
	                        {1}.association_type as association_type,
	                        {1}.nested_level + 1 as nested_level,
                            {1}.path || {2}.group_id as path
                    from {2}
                    join {1} on
	                    {1}.member_id = {2}.group_id  
                        WHERE {2}.group_id <> ALL ({1}.path)
	                    ) select * from {1}
                    ".FormatWith(viewName, "groupMemberRecursiveAlias", DirectoryObject.GetTableName(typeof(GroupOwnerAndMemberView))/* table name */);
                    // ExecuteUpdate is used because the DDL statement returns no rows.
                    IQuery query = session.CreateSQLQuery(sqlForViewCreation);
                    query.ExecuteUpdate();
                    Log.Info("Creating Index");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The source view is refreshed first only if it exists as a materialized view, and its
        /// result is ignored. Only a failure in this view's own refresh returns false.
        /// </summary>
        public static bool RefreshViewData()
        {
            if (DBService.CheckMaterializedViewExists(GroupOwnerAndMemberViewMap.viewName))
                GroupOwnerAndMemberViewMap.RefreshViewData();
            try
            {
                using (ISession session = DBService.GetSession(false))
                {
                    IQuery query = session.CreateSQLQuery($"refresh materialized view {viewName}");
                    query.ExecuteUpdate();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
            return true;
        }
    }
}
