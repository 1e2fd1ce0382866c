/*
 * Stores Azure AD directory roles and their membership per tenant. A DirectoryRole is built either
 * from a Graph client IDirectoryRole or from a dictionary, and Transform sets its roleMask from
 * the template table. HandleDirObjProperties applies a members@delta list by passing
 * DirectoryRoleMember rows to TryInsertOrUpdate. When a removed member holds no other active role,
 * it also clears that member's admin flag. DirectoryRoleMap maps the role table with tenantId and
 * objectId as key, and DirectoryRoleMember is a membership row keyed by tenant, role and member.
 */
using Microsoft.Azure.ActiveDirectory.GraphClient;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Office365.Configurations;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Utils;
using System.Linq;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Constants;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
	public class DirectoryRole : DirectoryObject
    {
        public virtual string description { get; set; }
        public virtual string displayName { get; set; }
        public virtual bool roleDisabled { get; set; }
        public virtual Guid roleTemplateId { get; set; }
        public virtual string scopedMembers { get; set; }
		public virtual DateTime deletedDateTime { get; set; }
        public virtual int members { get; set; }
        /// <summary>
        /// Defaults to true and stays true when the source role leaves IsSystem unset.
        /// </summary>
        public virtual bool isSystem { get; set; } = true;


        /// <summary>
        /// dirRole must not be null, and new Guid throws on a null or malformed ObjectId or
        /// RoleTemplateId, so both must be present. An unset RoleDisabled leaves roleDisabled
        /// false.
        /// </summary>
        public DirectoryRole(int tenantId, IDirectoryRole dirRole)
        {
            this.tenantId = tenantId;
            this.objectId = new Guid(dirRole.ObjectId);
            this.description = dirRole.Description;
            this.displayName = dirRole.DisplayName;
            if (dirRole?.IsSystem.HasValue == true)
            {
                this.isSystem = (bool)dirRole?.IsSystem;
            }
            if (dirRole.RoleDisabled.HasValue)
            {
                this.roleDisabled = (bool)dirRole.RoleDisabled;
            }
            this.roleTemplateId = new Guid(dirRole.RoleTemplateId);
        }

        public DirectoryRole()
        {
            
        }

        /// <summary>
        /// Expects the keys id, displayName, description and roleTemplateId with non-null values. A
        /// missing key throws KeyNotFoundException, and a null value throws on ToString. isSystem
        /// keeps its default of true and roleDisabled stays false.
        /// </summary>
        public DirectoryRole(int tenantId, Dictionary<string, object> roleObject)
        {
            this.tenantId = tenantId;
            this.objectId = new Guid(roleObject["id"].ToString());
            this.displayName = roleObject["displayName"].ToString();
            this.description = roleObject["description"].ToString();
            this.roleTemplateId = new Guid(roleObject["roleTemplateId"].ToString());
        }

        /// <summary>
        /// Holds the template's mask index; it keeps its current value (0 on a new object) when
        /// Transform finds no template for roleTemplateId.
        /// </summary>
        public virtual int roleMask { get; set; }
        public override void Transform()
        {
            if (DirectoryRoleTemplatesInfo.Items.ContainsKey(roleTemplateId))
                this.roleMask = DirectoryRoleTemplatesInfo.Items[roleTemplateId].maskIndex;
        }

        public override void HandleDirObjProperties(Dictionary<string, object> changes, DirectoryObject oldDirectoryObject = null, DirectoryObject newDirectoryObject = null,
            DirectoryObjectType objectType = null, bool isNew = false, params object[] extraProps)
        {
            base.HandleDirObjProperties(changes, oldDirectoryObject, newDirectoryObject, objectType, isNew, extraProps);

            try
            {
                if (changes.ContainsKey("members@delta"))
                {
                    // Round-trips the delta value through JSON so it arrives as a list of
                    // dictionaries, whatever type the changes dictionary stored it as.
                    var memberDeltaChanges = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(changes["members@delta"].ToJsonString());
                    foreach (Dictionary<string, object> member in memberDeltaChanges)
                    {
                        // Each member has its own try, so a bad entry is logged and the rest of
                        // the list is still applied.
                        try
                        {
                            bool isDeletedMember = false;
                            Guid memberId = new Guid(member["id"].ToString());
                            // A removed member is set to non-admin only when it holds no other
                            // role; only the isAdmin column is written.
                            if (member.ContainsKey("@removed"))
                            {
                                isDeletedMember = true;
                                User user = new User() { isAdmin = false };
                                using (ISession session = DBService.GetSession())
                                {
                                    using (ITransaction tx = session.BeginTransaction())
                                    {
                                        ICriteria criteria = session.CreateCriteria<User>();
                                        criteria.Add(NHibernate.Criterion.Restrictions.Eq("tenantId", this.tenantId));
                                        criteria.Add(NHibernate.Criterion.Restrictions.Eq("objectId", memberId));
                                        // Counts this member's non-deleted memberships in roles
                                        // other than this one. Because this role is excluded, the
                                        // count does not depend on whether this role's row has
                                        // already been marked deleted.
                                        ICriteria otherRolesCriteria = session.CreateCriteria<DirectoryRoleMember>();
                                        otherRolesCriteria.Add(NHibernate.Criterion.Restrictions.Eq("tenantId", this.tenantId));
                                        otherRolesCriteria.Add(NHibernate.Criterion.Restrictions.Eq("memberId", memberId));
                                        otherRolesCriteria.Add(NHibernate.Criterion.Restrictions.Eq("isDeleted", false));
                                        otherRolesCriteria.Add(NHibernate.Criterion.Restrictions.Not(NHibernate.Criterion.Restrictions.Eq("roleId", this.id)));
                                        otherRolesCriteria.SetProjection(NHibernate.Criterion.Projections.RowCount());
                                        if (otherRolesCriteria.UniqueResult<int>() == 0)
                                            MyDBService.UpdateData<User>(user, criteria, "isAdmin");
                                        tx.Commit();
                                    }
                                }
                            }
                            // Added members are passed to TryInsertOrUpdate with isDeleted false
                            // and removed members with true.
                            DirectoryRoleMember directoryRoleMember = new DirectoryRoleMember(tenantId, this.id, memberId, isDeletedMember);
                            DBService.TryInsertOrUpdate(directoryRoleMember);
                        }
                        catch(Exception de)
                        {
                            Log.Exception(de);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // A failure outside the per-member loop, such as a delta value that does not
                // deserialize, is logged with the role's id from changes.
                Log.Exception(e, $"Unable to process Role: {changes["id"]}");
            }
        }

        /// <summary>
        /// Equal when tenantId and objectId match. A null argument makes that?.tenantId null, which
        /// compares unequal, so false is returned without reading objectId.
        /// </summary>
        public override bool Equals(object obj)
        {
            DirectoryRole that = (DirectoryRole)obj;

            if (that?.tenantId == tenantId && that.objectId == objectId)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            return string.Join("|", new List<object>() { tenantId, objectId }).GetHashCode();
        }

        /// <summary>
        /// Returns the table name cached by DirectoryRoleMap.
        /// </summary>
        public virtual string GetTableName() {
            return DirectoryRoleMap.tableName;
        }
    }

    public class DirectoryRoleMap : ClassMapping<DirectoryRole>
    {
        public DirectoryRoleMap()
        {
            // tableName is a static field, initialized before any instance constructor runs, so it
            // is already set here even though it is declared below.
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.objectId);
            });
			Property(x => x.description, mapping => { mapping.Length(4001); });
            Property(x => x.displayName);
            Property(x => x.isSystem);
            Property(x => x.roleDisabled);
            Property(x => x.roleTemplateId);
            Property(x => x.roleMask);
            Property(x => x.members);
        }
        public static string tableName = DirectoryObject.GetTableName(typeof(DirectoryRole));
    }

    /// <summary>
    /// A membership row linking a member to a role within a tenant; isDeleted marks a member
    /// removed through a delta.
    /// </summary>
    public class DirectoryRoleMember
    {
        public virtual int tenantId { get; set; }
        public virtual Guid roleId { get; set; }
        public virtual Guid memberId { get; set; }
        public virtual bool isDeleted { get; set; }

        public DirectoryRoleMember() { }

        public DirectoryRoleMember(int tenantId, Guid roleId, Guid memberId, bool isDeleted)
        {
            this.tenantId = tenantId;
            this.roleId = roleId;
            this.memberId = memberId;
            this.isDeleted = isDeleted;

        }

        /// <summary>
        /// Identity is tenant, role and member; isDeleted is not compared, so a removed row and an
        /// active row for the same pair are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            DirectoryRoleMember that = (DirectoryRoleMember)obj;

            if (that?.roleId == roleId && that.memberId == memberId && that.tenantId == tenantId)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same three fields that Equals compares, joined with '|'.
            return string.Join("|", new List<object>() { tenantId, roleId, memberId }).GetHashCode();
        }

        /// <summary>
        /// Returns the table name held by DirectoryRoleMemberMap.
        /// </summary>
        public virtual string GetTableName()
        {
            return DirectoryRoleMemberMap.tableName;
        }

    }
}
