/*
 * Holds one row per role assignment on a SharePoint web, and the companion ClassMapping maps it
 * through NHibernate to a table keyed by partition, tenant, site, web and member id. The
 * constructor records the member's id, title and login name, then branches on whether the member
 * is a User or a Group to fill type-specific columns. If those type-specific reads fail, it logs
 * and continues. memberType ends as 1 for a user, 2 for a group whose PrincipalType is
 * SharePointGroup, 4 for any other group, and 0 for anything else.
 */
using Zalmevan.Common.Utils;
using Microsoft.SharePoint.Client;
using NHibernate.Mapping.ByCode.Conformist;
using Polly;
using System;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using static Zalmevan.Office365.SharePoint.Data.SpoProperties;

namespace Zalmevan.Office365.SharePoint.PersistentObjects
{
    public class SpoSitePermission : IPartitionRecord
    {
        public virtual long partitionId { get; set; }
        [SubPartitionId]
        public virtual int tenantId { get; set; }
        public virtual Guid siteId { get; set; }
        public virtual Guid webId { get; set; }

        public virtual int id { get; set; }
        public virtual string displayName { get; set; }
        public virtual string email { get; set; }
        public virtual string loginName { get; set; }
        public virtual int memberType { get; set; }
        public virtual string domain { get; set; }
        /// <summary>
        /// Set to local DateTime.Now when the object is constructed, not when it is saved.
        /// </summary>
        public virtual DateTime insertedTime { get; set; }
        public virtual bool isExternalUser { get; set; }
        /// <summary>
        /// The constructor always sets this to "site".
        /// </summary>
        public virtual string sharedSource { get; set; }
        public virtual bool isSiteAdmin { get; set; }
        public virtual string role { get; set; }
        public virtual string ownerTitle { get; set; }

        public SpoSitePermission()
        {
        }

        /// <summary>
        /// roles is stored unchanged in role. The member's Id, Title and LoginName are read outside
        /// any try, so they must be loaded or the constructor throws.
        /// </summary>
        public SpoSitePermission(int tenantId, Guid siteId, Guid webId, RoleAssignment roleAssignment, string roles)
        {
            this.tenantId = tenantId;
            this.siteId = siteId;
            this.webId = webId;

            id = roleAssignment.Member.Id;
            displayName = roleAssignment.Member.Title;
            loginName = roleAssignment.Member.LoginName;
            insertedTime = DateTime.Now;
            sharedSource = "site";
            role = roles;

            if (roleAssignment.Member is User)
            {
                try
                {
                    User siteUser = (User)roleAssignment.Member;
                    memberType = 1;
                    // The email column takes UserPrincipalName, not the user's Email property.
                    email = siteUser.UserPrincipalName;
                    if (email != null && email.Contains("@"))
                    {
                        domain = email.Split('@')[1];
                    }
                    // A user is external when the login name contains "#ext#" in any letter case.
                    // A null loginName throws here; the catch then leaves isExternalUser and
                    // isSiteAdmin false.
                    isExternalUser = loginName.ToLower().Contains("#ext#");
                    isSiteAdmin = siteUser.IsSiteAdmin;
                }
                catch (Exception e)
                {
                    Log.Info("Some properties of Site User is empty or ot initilized. Error message : " + e.Message);
                }
            }
            else if (roleAssignment.Member is Group)
            {
                try
                {
                    Group siteGroup = (Group)roleAssignment.Member;
                    // The lowercased PrincipalType name is compared to "sharepointgroup". A
                    // SharePointGroup gives 2, and any other principal type, such as a security
                    // group, gives 4.
                    memberType = siteGroup.PrincipalType.ToString().ToLower().Equals("sharepointgroup") ? 2 : 4;
                    ownerTitle = siteGroup.OwnerTitle;
                }
                catch (Exception e)
                {
                    Log.Info("Some properties of Site Group is empty or ot initilized. Error message : " + e.Message);
                }
            }
            else
            {
                // memberType stays 0, and the user- and group-specific columns stay null or false.
                Log.Info("unknown Type of entry under RoleAssignment's member property");
            }
        }

        public virtual string GetTableName()
        {
            return SpoSitePermissionMap.tableName;
        }

        /// <summary>
        /// Compares only the five composite-key fields, so role, memberType and the other columns
        /// do not affect equality. obj is cast directly, so it is expected to be a
        /// SpoSitePermission.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            SpoSitePermission _site = (SpoSitePermission)obj;
            if (partitionId == _site.partitionId && tenantId == _site.tenantId && siteId == _site.siteId && webId == _site.webId && id == _site.id)
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the concatenated key fields, so objects that are equal under Equals share a
            // hash.
            return (partitionId.ToString() + tenantId.ToString() + siteId.ToString() + webId.ToString() + id.ToString()).GetHashCode();
        }
    }

    public class SpoSitePermissionMap : ClassMapping<SpoSitePermission>
    {
        /// <summary>
        /// Built from the "o365_" prefix plus the class name passed through
        /// CamelCaseToUnderscroreCase.
        /// </summary>
        public static String tableName = "o365_" + (typeof(SpoSitePermission).Name).CamelCaseToUnderscroreCase();

        public SpoSitePermissionMap()
        {
            Table(tableName);
            // The key has no role column, so a member can have only one row per web. Several roles
            // for that member on that web must share the single role string.
            ComposedId(map => {
                map.Property(x => x.partitionId);
                map.Property(x => x.tenantId);
                map.Property(x => x.siteId);
                map.Property(x => x.webId);
                map.Property(x => x.id);
            });
            Property(x => x.displayName);
            Property(x => x.email);
            Property(x => x.loginName);
            Property(x => x.memberType);
            Property(x => x.domain);
            Property(x => x.isExternalUser);
            Property(x => x.isSiteAdmin);
            Property(x => x.ownerTitle);
            Property(x => x.insertedTime);
            Property(x => x.role);
        }
    }

}
