/*
 * Holds one user-level row derived from a file permission, carrying the file's location keys, the
 * SharePoint identifiers and the permission's link attributes. Transform fills those fields from a
 * DriveItem and a FilePermissionCollection, and the caller sets the identity fields such as email
 * and loginName. Equals and GetHashCode define identity by email plus the location and permission
 * keys, so duplicates collapse in hash-based collections.
 */
using System;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    public class FilePermissionUser
    {
        public virtual int tenantIdPk { get; set; }
        public virtual int siteType { get; set; }
        public virtual int siteIdPk { get; set; }
        public virtual int driveIdPk { get; set; }
        public virtual string parentIdPk { get; set; }
        public virtual string fileIdPk { get; set; }
        /// <summary>
        /// Holds the id of the FilePermissionCollection this row came from, which Transform sets.
        /// </summary>
        public virtual string permissionIdPk { get; set; }

        /// <summary>
        /// Not part of Equals or GetHashCode, so two instances with different Id values but the
        /// same email and keys compare equal.
        /// </summary>
        public virtual int Id { get; set; }

        public virtual string sharepointIdsListId { get; set; }
        public virtual string sharepointIdsListItemUniqueId { get; set; }
        public virtual Guid? sharepointIdsSiteId { get; set; }
        public virtual Guid? sharepointIdsWebId { get; set; }

        public virtual string email { get; set; }
        public virtual string loginName { get; set; }
        public virtual string displayname { get; set; }

        public virtual int siteUserorGroupId { get; set; }

        public virtual Guid guidId { get; set; }
        public virtual string domain { get; set; } 
        public virtual DateTime insertedTime { get; set; }
        public virtual bool isDeleted { get; set; }
        
        public virtual bool isInherited { get; set; }
        public virtual int memberType { get; set; }
        public virtual bool isExternalUser { get; set; }
        public virtual string sharedSource { get; set; }
        public virtual bool isInvited { get; set; }
        public virtual bool addUserToFileStat { get; set; } 
        /// <summary>
        /// Both an enum-typed and an int-typed permission type are kept. Transform sets neither of
        /// them.
        /// </summary>
        public virtual SPFilePermissionType _permissionType { get; set; }
        public virtual int permissionType { get; set; }
        public virtual bool isFirstSeen { get; set; }
        public virtual int linkType { get; set; }
        public virtual bool isInheritedFromRoot { get; set; }
        
        public virtual int linkRole { get; set; }
        
        public virtual bool isLink { get; set; }
        public virtual int role { get; set; } 
         

        /// <summary>
        /// Transform copies only the keys, the SharePoint ids and the link and role data. It leaves
        /// email, loginName, displayname, domain, memberType and the external flags untouched, so
        /// the caller must set them separately.
        /// </summary>
        public virtual void Transform(DriveItem file, FilePermissionCollection permission)
        {
            fileIdPk = file.id;
            siteType = file.siteType;
            permissionIdPk = permission.id;
            // DateTime.Now gives local time, not UTC.
            insertedTime = DateTime.Now;
            tenantIdPk = file.tenantIdPk;
            siteIdPk = file.siteIdPk;
            driveIdPk = file.driveIdPk;
            parentIdPk = file.parentId;

             
            // The invite flag and the file-stat flag are taken from the permission, not from the
            // file.
            isInvited = permission.usersAreInvites;
            addUserToFileStat = permission.addUserToFileStat;

            sharepointIdsSiteId = file.sharepointIdsSiteId;
            sharepointIdsWebId = file.sharepointIdsWebId;
            sharepointIdsListId = file.sharepointIdsListId;
            sharepointIdsListItemUniqueId = file.sharepointIdsListItemUniqueId;
            linkType = permission.linkType;
            linkRole = permission.linkRole;
            isLink = permission.isLink;
            role = permission.role;

        }

         
        /// <summary>
        /// The check is an is-test, so a subclass instance can equal a base instance when the
        /// compared fields match. Id and all non-key fields are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is FilePermissionUser)
            {
                var us = (FilePermissionUser)obj;
                // The string fields are compared with ==, which for strings compares values and is
                // case-sensitive, so the same email with different letter case gives two distinct
                // users.
                if ((us != null ? us.email : null) == email && us.tenantIdPk == tenantIdPk && us.siteIdPk == siteIdPk && us.driveIdPk == driveIdPk && us.parentIdPk == parentIdPk && us.fileIdPk == fileIdPk && us.permissionIdPk == permissionIdPk  
                    && us.siteType == siteType  )
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The hash joins the same fields that Equals compares, with | between them. For example,
        /// email a@x, tenant 1, site 2, drive 3, parent p, file f, permission q and site type 0
        /// give the string a@x|1|2|3|p|f|q|0. A null string concatenates as empty, so null and an
        /// empty email hash alike, although Equals still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return (email + "|" + tenantIdPk + "|" + siteIdPk + "|" + driveIdPk + "|" + parentIdPk + "|" + fileIdPk + "|" + permissionIdPk + "|" + siteType).GetHashCode();
        }
    }
}
