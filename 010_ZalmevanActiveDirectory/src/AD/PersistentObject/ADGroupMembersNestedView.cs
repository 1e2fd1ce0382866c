/*
 * Exposes recursive group membership from the link table as a read-only entity. CreateView
 * rebuilds a PostgreSQL materialized view whose recursive query follows group-in-group links. For
 * every member it reaches, the view records the root group, the immediate parent and the depth.
 * ADGroupMembersNestedViewMap maps that view with a five-column composite key, and
 * ADGroupMembersNestedView compares and hashes on the same five fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ActiveDirectory.AD;
using Zalmevan.ProductCore.Essentials.CommonSettings.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public class ADGroupMembersNestedView
    {
        public virtual int TenantId { get; set; }

        public virtual Guid rootGroupId { get; set; }
        public virtual Guid parentGroupId { get; set; }
        public virtual Guid memberId { get; set; }

        /// <summary>
        /// Holds the link's group_members value only when member_type is 2; any other type gets 0,
        /// as computed in the view query.
        /// </summary>
        public virtual int groupMembers { get; set; }
        public virtual int memberType { get; set; }
        /// <summary>
        /// Direct members of the root group have level 1, and each further level of nesting adds
        /// one.
        /// </summary>
        public virtual int nestedLevel { get; set; }

        public virtual string rootParentMail { get; set; }
        public virtual string parentGroupMail { get; set; }
        public virtual string memberMail { get; set; }
        public virtual string parentGroupName { get; set; }
        public virtual string memberName { get; set; }
        public virtual string groupName { get; set; }

        public override bool Equals(object obj)
        {
            var that = (ADGroupMembersNestedView)obj;
            if (that?.TenantId == TenantId && that.rootGroupId == rootGroupId && that.parentGroupId == parentGroupId && that.memberId == memberId && that.nestedLevel == nestedLevel) return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Joins the five key fields with "|", as in "3|root|parent|member|2", and hashes that
            // text. These are the same fields Equals compares, so equal rows hash alike.
            return string.Join("|", new List<object>() { TenantId, rootGroupId, parentGroupId , memberId, nestedLevel }).GetHashCode();
        }
    }

    public class ADGroupMembersNestedViewMap : ClassMapping<ADGroupMembersNestedView>
    {
        public static string viewName = ADDirectoryObject.GetTableName(typeof(ADGroupMembersNestedView));

        public ADGroupMembersNestedViewMap()
        {
            Table(viewName);
            // With no schema action, NHibernate's schema tools neither create nor drop this view,
            // so CreateView is what builds it.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            // Composite key matches the Equals fields; the nesting level keeps apart a member reached
            // through the same parent on paths of different depth.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.rootGroupId);
                map.Property(x => x.parentGroupId);
                map.Property(x => x.memberId);
                map.Property(x => x.nestedLevel);
            });

            Property(x => x.groupMembers);
            Property(x => x.memberType);
            Property(x => x.rootParentMail);
            Property(x => x.parentGroupMail );
            Property(x => x.memberMail);
            Property(x => x.parentGroupName);
            Property(x => x.memberName);
            Property(x => x.groupName);
        }

        /// <summary>
        /// Drops any existing view, recreates it and adds an index. Returns false after logging if
        /// any step throws, and true otherwise.
        /// </summary>
        public static bool CreateView()
        {
            try
            {
                // The old view is removed first so that the CREATE below does not collide with an
                // existing object of the same name.
                if (DBService.CheckTableExists(viewName))
                {
                    DBService.CascadeDropTable(viewName);
                }
                
                Log.Info("Creating View '" + viewName + "'...");

                using (var session = DBService.GetSession())
                {

                    var tableName = ADDirectoryObject.GetTableName(typeof(ADLinks));
                    string alias   = "ADgroupMemberRecursiveAlias"; 

                    // The anchor part turns every link row into a level-1 row whose root and
                    // parent are the link's source and whose path holds that source. The recursive
                    // part joins link rows whose source is a member already found, keeps the
                    // root's name and mail, adds one to the level and appends the source to the
                    // path. The sourceid <> ALL(path) test stops at any group already on the path,
                    // so cyclic nesting ends. For example, links A→B and B→C give (A,A,B,1) and
                    // (B,B,C,1), and then (A,B,C,2) with path {A,B}.
                    var createViewSql = @"CREATE MATERIALIZED VIEW  {0} AS
                     WITH RECURSIVE {1} AS(
                    select
	                        {2}.domain as tenant_id,
       	                        {2}.sourceid as root_group_id,
                            {2}.sourcename as group_name,
                            {2}.group_mail as root_parent_mail,
	                        {2}.sourceid as parent_group_id,
                            {2}.group_mail as parent_group_mail,
                            {2}.sourcename as parent_group_name,
	                    case 
		                        when {2}.member_type = 2 then {2}.group_members
			                    else 0
	                    end as group_members,
	                        {2}.targetid as member_id,
                            {2}.mail as member_mail,
	                        {2}.member_type as member_type,
                            {2}.targetname as member_name,
	                        1 as nested_level,
                            ARRAY[{2}.sourceid] AS path
                    from {2}
                    union all
                    select
		                    {2}.domain,
		                    {1}.root_group_id as root_group_id,
                            {1}.group_name as group_name,
                            {1}.root_parent_mail as root_parent_mail,
		                    {2}.sourceid as parent_group_id,
                            {2}.group_mail as parent_group_mail,
                            {2}.sourcename as parent_group_name,
	                    case
		                    when {2}.member_type = 2 then {2}.group_members
		                    else 0
	                    end as group_members,
		                    {2}.targetid as member_id,
                            {2}.mail as member_mail,
	                        {2}.member_type as member_type,
                            {2}.targetname as member_name,
	                        {1}.nested_level + 1 as nested_level,
                            {1}.path || {2}.sourceid

                    from {2}
                    join {1} on
	                    {1}.member_id = {2}.sourceid  
                      WHERE {2}.sourceid <> ALL ({1}.path)
	                    ) select * from {1}
                    ";

                    // {0} is the view name, {1} the recursive alias and {2} the link table.
                    createViewSql = createViewSql.FormatWith(viewName, alias, tableName);

                    // A materialized view stores its rows as computed at creation, so later
                    // changes to the link table show up only after the view is rebuilt or
                    // refreshed.
                    session.CreateSQLQuery(createViewSql).ExecuteUpdate();

                    Log.Info("Creating Index");
                    DBService.CreateIndex(viewName, new List<string> { "lower(group_name)", "nested_level" });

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
