/*
 * Holds one row per user of a SharePoint web, built from an SpoWeb record and a CSOM User. The two
 * static arrays hold Include expressions in the form ClientContext.Load accepts, for fetching the
 * user fields the constructor reads. The constructor copies web and site identity from the SpoWeb,
 * flags external users, stores group titles as JSON, copies the UserId name parts and marks owners
 * by login name. Equality and hashing use partitionId, siteType, tenantId, siteId, webId and id.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using System.Collections.Generic;
using static Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SpodUtil;
using Microsoft.SharePoint.Client;
using static Zalmevan.Office365.SharePoint.Data.SpoProperties;
using System.Linq.Expressions;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System.Linq;

namespace Zalmevan.Office365.SharePoint.PersistentObjects
{
    public class SpoSiteUser : IPartitionRecord
    {
        /// <summary>
        /// Load expressions for a UserCollection that bring in the scalar user fields, group
        /// titles, and the UserId NameId, NameIdIssuer and TypeId the constructor copies.
        /// </summary>
        public static Expression<Func<UserCollection, object>>[] Properties = {
            sp => sp.Include(p => p.PrincipalType),
            sp => sp.Include(p => p.LoginName),
            sp => sp.Include(p => p.Title),
            sp => sp.Include(p => p.Id),
            sp => sp.Include(p => p.IsHiddenInUI),
            sp => sp.Include(p => p.Email),
            sp => sp.Include(p => p.IsShareByEmailGuestUser),
            sp => sp.Include(p => p.IsSiteAdmin),
            sp => sp.Include(p => p.IsSiteAdmin),
            sp => sp.Include(p => p.UserId),

            sp => sp.Include(p => p.Groups.Include(g => g.Title)),
            sp => sp.Include(p => p.UserId),
            sp => sp.Include(p => p.UserId.NameId),
            sp => sp.Include(p => p.UserId.NameIdIssuer),
            sp => sp.Include(p => p.UserId.TypeId),
        };

        /// <summary>
        /// Expressions for loading a single User's group titles and UserId, which the constructor
        /// reads from source.Groups and source.UserId.
        /// </summary>
        public static Expression<Func<User, object>>[] UserProperties = {
            sp => sp.Groups.Include(g => g.Title),
            sp => sp.UserId,
            sp => sp.Groups.Include(g => g.Title),
            sp => sp.Groups.Include(g => g.Title),
            sp => sp.Groups.Include(g => g.Title),
        };

        public virtual long partitionId { get; set; }
        public virtual int siteType { get; set; }
        [SubPartitionId]
        public virtual int tenantId { get; set; }
        public virtual Guid siteId { get; set; }
        public virtual Guid webId { get; set; }

        public virtual string geoLocation { get; set; }
        public virtual bool isLocatedAtDefaultGeoLocation { get; set; }

        public virtual string email { get; set; }
        /// <summary>
        /// A JSON list of the user's group titles, in the order source.Groups enumerates them.
        /// </summary>
        public virtual string groups { get; set; }

        public virtual bool isShareByEmailGuestUser { get; set; }
        public virtual bool isSiteAdmin { get; set; }
        /// <summary>
        /// True when the exact login name is in the ownerlist passed to the constructor.
        /// </summary>
        public virtual bool isSiteOwner { get; set; }

        public virtual string userId_nameId { get; set; }
        /// <summary>
        /// Holds UserId.NameIdIssuer.
        /// </summary>
        public virtual string userId_nameIdUser { get; set; }
        public virtual string userId_typeId { get; set; }

        public virtual int id { get; set; }
        public virtual bool isHiddenInUI { get; set; }
        public virtual string loginName { get; set; }
        public virtual string title { get; set; }
        public virtual int principalType { get; set; }
        public virtual string objectVersion { get; set; }

        public virtual string webUrl { get; set; }
        public virtual string webTitle { get; set; }
        public virtual string siteUrl { get; set; }
        /// <summary>
        /// Comes from the constructor argument, while the lowercase geoLocation above is copied
        /// from the SpoWeb record.
        /// </summary>
        public virtual string GeoLocation { get; set; }

        public virtual string siteTitle { get; set; }
        public virtual bool isExternalUser { get; set; }
        /// <summary>
        /// Neither constructor assigns this, so it stays 0 unless a caller sets it.
        /// </summary>
        public virtual int userRoleType { get; set; }

        public SpoSiteUser()
        {
        }

        /// <summary>
        /// There is no try block here, so an unloaded User property, an unloaded Groups collection
        /// or a null ownerlist throws out of the constructor.
        /// </summary>
        public SpoSiteUser(SpoWeb spoWebInfo, User source, HashSet<string> ownerlist, string geoLocation)
        {
            tenantId = spoWebInfo.tenantId;
            webId = spoWebInfo.id;
            webUrl = spoWebInfo.url;
            webTitle = spoWebInfo.title;
            siteId = spoWebInfo.siteId;
            siteUrl = spoWebInfo.siteUrl;
            GeoLocation = geoLocation;
            siteTitle = spoWebInfo.siteTitle;

            siteType = spoWebInfo.siteType;
            this.geoLocation = spoWebInfo.geoLocation;
            isLocatedAtDefaultGeoLocation = spoWebInfo.isLocatedAtDefaultGeoLocation;

            email = source.Email;
            // The SpodUtil helper decides externality from the tenant and email. A false result
            // leaves isExternalUser at its default, false.
            if (IsExternal(tenantId, email, null))
            {
                isExternalUser = true;
            }

            List<string> groupNameList = new List<string>();
            // Each group's Title must already be loaded. A user in no group produces an empty list
            // before serialization.
            foreach (var item in source.Groups)
                groupNameList.Add(item.Title);
            groups = groupNameList.ToJsonString(false);

            isShareByEmailGuestUser = source.IsShareByEmailGuestUser;
            isSiteAdmin = source.IsSiteAdmin;

            // When UserId is null, all three userId_ columns stay null.
            if (source.UserId != null)
            {
                userId_nameId = source.UserId.NameId;
                userId_nameIdUser = source.UserId.NameIdIssuer;
                userId_typeId = source.UserId.TypeId;
            }

            this.id = source.Id;
            isHiddenInUI = source.IsHiddenInUI;
            this.loginName = source.LoginName;
            isSiteOwner = ownerlist.Contains(loginName);
            this.title = source.Title;
            this.principalType = (int)source.PrincipalType;
            this.objectVersion = source.ObjectVersion;
        }

        public virtual String GetTableName()
        {
            return SpoSiteUserMap.tableName;
        }

        /// <summary>
        /// Compares only partitionId, siteType, tenantId, siteId, webId and id, so other columns do
        /// not affect equality. obj is cast directly, so it is expected to be a SpoSiteUser.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            SpoSiteUser _spoSiteUser = (SpoSiteUser)obj;
            if (partitionId == _spoSiteUser.partitionId && siteType == _spoSiteUser.siteType && tenantId == _spoSiteUser.tenantId && siteId == _spoSiteUser.siteId && webId == _spoSiteUser.webId && id == _spoSiteUser.id)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Concatenates the same six fields Equals compares, so objects that are equal under
            // Equals always hash alike.
            return (partitionId.ToString() + siteType.ToString() + tenantId.ToString() + siteId.ToString() + webId.ToString() + id.ToString()).GetHashCode();
        }
    }
}
