/*
 * Builds and maps a database materialized view that lists, per tenant, each group together with
 * the users and groups linked to it through directory links of association type 1 or 3.
 * GroupOwnerAndMemberView is the row type, and GroupOwnerAndMemberViewMap binds it to the view by
 * name with a four-column composite key. The map's two static methods manage the view itself.
 * CreateView must run before RefreshViewData, because a refresh recomputes the rows of a view that
 * already exists. Both methods report failure by logging and returning false rather than throwing.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// One row of the view, identified by the tuple tenantId, groupId, memberId and
    /// associationType, so the same member linked to the same group under two association types
    /// gives two distinct rows.
    /// </summary>
    public class GroupOwnerAndMemberView
    {
        public virtual int tenantId { get; set; }
        public virtual Guid groupId { get; set; }
        public virtual string groupDisplayName { get; set; }
        public virtual string groupMail { get; set; }
        public virtual bool mailEnabled { get; set; }
        public virtual bool securityEnabled { get; set; }
        public virtual int groupType { get; set; }
        public virtual Guid memberId { get; set; }
        public virtual string memberDisplayName { get; set; }
        public virtual string memberMail { get; set; }
        public virtual string userPrincipalName { get; set; }
        /// <summary>
        /// Copied from the link row; only values 1 and 3 reach the view because of the WHERE
        /// clauses in CreateView.
        /// </summary>
        public virtual int associationType { get; set; }
        /// <summary>
        /// Set by the view query itself rather than read from a source column: 1 when the linked
        /// object is a user, 3 when it is a group.
        /// </summary>
        public virtual int memberType { get; set; }

        /// <summary>
        /// Compares only the four key fields, matching the composite id and GetHashCode. A null
        /// argument gives false: input?.tenantId becomes null, which never equals an int, and
        /// &amp;&amp; stops before input.groupId is read.
        /// </summary>
        public override bool Equals(object obj)
        {
            var input = (GroupOwnerAndMemberView)obj;
            if (input?.tenantId == this.tenantId && input.groupId == this.groupId && input.memberId == this.memberId
                && input.associationType == this.associationType)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hashes the same four fields that Equals compares, so equal rows hash alike. For example,
        /// tenant 5 with association 1 produces the string "5|&lt;groupId&gt;|&lt;memberId&gt;|1",
        /// and that string's hash is returned.
        /// </summary>
        public override int GetHashCode()
        {
            var propertyList = new List<object> { tenantId, groupId, memberId, associationType };
            return string.Join("|", propertyList).GetHashCode();
        }
    }

    /// <summary>
    /// NHibernate by-code mapping that only reads the view; nothing in this mapping writes to it.
    /// </summary>
    public class GroupOwnerAndMemberViewMap : ClassMapping<GroupOwnerAndMemberView>
    {
        /// <summary>
        /// Computed once when the map type is first initialised; the Table call, CreateView and
        /// RefreshViewData all use it, so the view name is defined in one place.
        /// </summary>
        public static string viewName =
            DirectoryObject.GetTableName(typeof(GroupOwnerAndMemberView));

        public GroupOwnerAndMemberViewMap()
        {
            this.Table(viewName);
            // Keeps NHibernate schema tools from creating, altering or dropping this object, since
            // it is a materialized view built by CreateView and not a table.
            this.SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            // A view has no surrogate key, so the four columns that Equals compares form the
            // identifier; NHibernate relies on the Equals and GetHashCode overrides above for such
            // a composite id.
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.groupId);
                map.Property(x => x.memberId);
                map.Property(x => x.associationType);
            });
            this.Property(x => x.groupDisplayName);
            this.Property(x => x.groupMail);
            this.Property(x => x.mailEnabled);
            this.Property(x => x.securityEnabled);
            this.Property(x => x.groupType);
            this.Property(x => x.memberDisplayName);
            this.Property(x => x.memberMail);
            this.Property(x => x.userPrincipalName);
            this.Property(x => x.memberType);
        }
        /// <summary>
        /// Rebuilds the view from scratch and returns true only if every step completed.
        /// </summary>
        public static bool CreateView()
        {
            try
            {
                // A plain table with the same name would block CREATE MATERIALIZED VIEW, so it is
                // removed first.
                if (DBService.CheckTableExists(viewName))
                {
                    DBService.DropTable(viewName);
                }
                Log.Info($"Creating View '{viewName}'...");
                // Dropping any previous view lets the method be run repeatedly, with the new
                // definition replacing the old one.
                DBService.DropMaterilaizedView(viewName);

                using (var session = DBService.GetSession())
                {
                    // This is a UNION ALL of two selects over the directory link table, each
                    // joined to the group on the link's source side. The first joins users on the
                    // target side and tags rows member_type 1. The second joins groups again as
                    // group_alias, tags rows 3, and sets user_principal_name to NULL. Both match
                    // tenant_id on every join, skip group_type 4 (on both sides in the second),
                    // keep association types 1 and 3 and drop links with aad_is_deleted set. UNION
                    // ALL keeps duplicate rows.
                    var viewQuery =
                        $@"CREATE materialized VIEW {viewName}
                        AS SELECT {DirectoryObject.GetTableName(typeof(Group))}.tenant_id,
                        {DirectoryObject.GetTableName(typeof(Group))}.object_id AS group_id,
                        {DirectoryObject.GetTableName(typeof(Group))}.display_name AS group_display_name,
                        {DirectoryObject.GetTableName(typeof(Group))}.mail AS group_mail,
                        {DirectoryObject.GetTableName(typeof(Group))}.mail_enabled,
                        {DirectoryObject.GetTableName(typeof(Group))}.security_enabled,
                        {DirectoryObject.GetTableName(typeof(Group))}.group_type,
                        {DirectoryObject.GetTableName(typeof(User))}.object_id AS member_id,
                        {DirectoryObject.GetTableName(typeof(User))}.display_name AS member_display_name,
                        {DirectoryObject.GetTableName(typeof(User))}.mail AS member_mail,
                        {DirectoryObject.GetTableName(typeof(User))}.user_principal_name,
                        {DirectoryObject.GetTableName(typeof(DirectoryLink))}.association_type,
                        1 AS member_type
                        FROM {DirectoryObject.GetTableName(typeof(DirectoryLink))}
                        JOIN {DirectoryObject.GetTableName(typeof(Group))} ON {DirectoryObject.GetTableName(typeof(Group))}.object_id = {DirectoryObject.GetTableName(typeof(DirectoryLink))}.source_object_id AND {DirectoryObject.GetTableName(typeof(Group))}.tenant_id = {DirectoryObject.GetTableName(typeof(DirectoryLink))}.tenant_id AND {DirectoryObject.GetTableName(typeof(Group))}.group_type <> 4
                        JOIN {DirectoryObject.GetTableName(typeof(User))} ON {DirectoryObject.GetTableName(typeof(DirectoryLink))}.target_object_id = {DirectoryObject.GetTableName(typeof(User))}.object_id AND {DirectoryObject.GetTableName(typeof(DirectoryLink))}.tenant_id = {DirectoryObject.GetTableName(typeof(User))}.tenant_id
                        WHERE ({DirectoryObject.GetTableName(typeof(DirectoryLink))}.association_type = 3 OR {DirectoryObject.GetTableName(typeof(DirectoryLink))}.association_type = 1) AND {DirectoryObject.GetTableName(typeof(DirectoryLink))}.aad_is_deleted = false
                        UNION ALL
                        SELECT {DirectoryObject.GetTableName(typeof(Group))}.tenant_id,
                        {DirectoryObject.GetTableName(typeof(Group))}.object_id AS group_id,
                        {DirectoryObject.GetTableName(typeof(Group))}.display_name AS group_display_name,
                        {DirectoryObject.GetTableName(typeof(Group))}.mail AS group_mail,
                        {DirectoryObject.GetTableName(typeof(Group))}.mail_enabled,
                        {DirectoryObject.GetTableName(typeof(Group))}.security_enabled,
                        {DirectoryObject.GetTableName(typeof(Group))}.group_type,
                        group_alias.object_id AS member_id,
                        group_alias.display_name AS member_display_name,
                        group_alias.mail AS member_mail,
                        NULL AS user_principal_name,
                        {DirectoryObject.GetTableName(typeof(DirectoryLink))}.association_type,
                        3 AS member_type
                        FROM {DirectoryObject.GetTableName(typeof(DirectoryLink))}
                        JOIN {DirectoryObject.GetTableName(typeof(Group))} ON {DirectoryObject.GetTableName(typeof(Group))}.object_id = {DirectoryObject.GetTableName(typeof(DirectoryLink))}.source_object_id AND {DirectoryObject.GetTableName(typeof(Group))}.tenant_id = {DirectoryObject.GetTableName(typeof(DirectoryLink))}.tenant_id AND {DirectoryObject.GetTableName(typeof(Group))}.group_type <> 4
                        JOIN {DirectoryObject.GetTableName(typeof(Group))} AS group_alias ON {DirectoryObject.GetTableName(typeof(DirectoryLink))}.target_object_id = group_alias.object_id AND {DirectoryObject.GetTableName(typeof(DirectoryLink))}.tenant_id = group_alias.tenant_id AND group_alias.group_type <> 4
                        WHERE ({DirectoryObject.GetTableName(typeof(DirectoryLink))}.association_type = 3 OR {DirectoryObject.GetTableName(typeof(DirectoryLink))}.association_type = 1) AND {DirectoryObject.GetTableName(typeof(DirectoryLink))}.aad_is_deleted = false;
                        ";
                    // Creating a materialized view fills it with the query result at this moment;
                    // later changes to the source tables appear only after RefreshViewData.
                    session.CreateSQLQuery(viewQuery).ExecuteUpdate();
                }
                Log.Enabled("");
            }
            catch (Exception e)
            {
                // Any failure, including one in the drops before the create, is logged and
                // reported as false, and the view may then be missing.
                Log.Exception(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Re-runs the stored query of the existing view and replaces its rows; it returns false
        /// after logging if the view does not exist or the refresh fails.
        /// </summary>
        public static bool RefreshViewData()
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    session.CreateSQLQuery($"refresh materialized view {viewName}").ExecuteUpdate();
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
