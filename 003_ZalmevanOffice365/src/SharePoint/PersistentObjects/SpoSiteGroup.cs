/*
 * Represents one SharePoint Online site group as a persistable record, keyed by partition, site
 * type, tenant, site, web and group id. The constructor first copies site and web context from an
 * SpoWeb, then copies the group's own CSOM properties, which must already be loaded on the client
 * context. The static expression arrays list those group properties in the form ClientContext.Load
 * accepts. Equals and GetHashCode compare only the six key fields, which SpoSiteGroupMap also
 * declares as the composite id, and GetTableName returns the table name that map builds.
 * partitionId is left for the caller to assign.
 */
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Microsoft.SharePoint.Client;
using System.Linq.Expressions;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.SharePoint.PersistentObjects
{
    /// <summary>
    /// Members are virtual and a parameterless constructor exists because NHibernate needs both to
    /// create and proxy instances.
    /// </summary>
    public class SpoSiteGroup : IPartitionRecord
    {
        /// <summary>
        /// Load expressions asking for Id, LoginName, Title and PrincipalType on every group of a
        /// GroupCollection, which the constructor reads for the id and identity columns.
        /// </summary>
        public static Expression<Func<GroupCollection, object>>[] Properties = new Expression<Func<GroupCollection, object>>[]{
                d => d.Include(d => d.Id),
                d => d.Include(d => d.LoginName),
                d => d.Include(d => d.Title),
                d => d.Include(d => d.PrincipalType),
            };

        /// <summary>
        /// Further per-group load expressions; Users.Count is requested because the constructor
        /// reads it as memberCount.
        /// </summary>
        public static Expression<Func<Group, object>>[] GroupProperties = new Expression<Func<Group, object>>[]{
                d => d.Include(d => d.AllowMembersEditMembership),
                d => d.Include(d => d.AllowRequestToJoinLeave),
                d => d.Include(d => d.AutoAcceptRequestToJoinLeave),
                d => d.Include(d => d.CanCurrentUserEditMembership),
                d => d.Include(d => d.CanCurrentUserManageGroup),
                d => d.Include(d => d.CanCurrentUserViewMembership),
                d => d.Include(d => d.Description),
                d => d.Include(d => d.OnlyAllowMembersViewMembership),
                d => d.Include(d => d.OwnerTitle),
                d => d.Include(d => d.RequestToJoinLeaveEmailSetting),
                d => d.Include(d => d.Users.Count),
            };

        /// <summary>
        /// Part of the composite key but not set by the constructor, so it stays 0 until the caller
        /// assigns it.
        /// </summary>
        public virtual long partitionId { get; set; }
        public virtual int siteType { get; set; }
        [SubPartitionId]
        public virtual int tenantId { get; set; }
        public virtual Guid siteId { get; set; }
        public virtual string siteUrl { get; set; }
        /// <summary>
        /// Takes the constructor's geoLocation argument, whereas geoLocation below copies the web's
        /// value; only the lowercase one is mapped to a column.
        /// </summary>
        public virtual string GeoLocation { get; set; } 
        public virtual string siteTitle { get; set; }
        public virtual Guid webId { get; set; }
        public virtual string webUrl { get; set; }
        public virtual string webTitle { get; set; }
        public virtual string geoLocation { get; set; }
        public virtual bool isLocatedAtDefaultGeoLocation { get; set; }
        public virtual bool allowMembersEditMembership { get; set; }
        public virtual bool allowRequestToJoinLeave { get; set; }
        public virtual bool autoAcceptRequestToJoinLeave { get; set; }
        public virtual bool canCurrentUserEditMembership { get; set; }
        public virtual bool canCurrentUserManageGroup { get; set; }
        public virtual bool canCurrentUserViewMembership { get; set; }
        public virtual string description { get; set; }
        public virtual bool onlyAllowMembersViewMembership { get; set; }
        public virtual string ownerTitle { get; set; }
        public virtual string requestToJoinLeaveEmailSetting { get; set; }
        public virtual int memberCount { get; set; }
        public virtual int id { get; set; }
        public virtual bool isHiddenInUI { get; set; }
        public virtual string loginName { get; set; }
        public virtual string title { get; set; }
        public virtual int principalType { get; set; }
        /// <summary>
        /// Not set by the constructor, so a freshly built record starts as false.
        /// </summary>
        public virtual bool isDeleted { get; set; }

        public SpoSiteGroup()
        { }
        /// <summary>
        /// Reading a CSOM property that was not loaded throws, so source must come from a load
        /// covering both expression arrays plus IsHiddenInUI.
        /// </summary>
        public SpoSiteGroup(SpoWeb spoWebInfo, Group source, string geoLocation)
        {
            this.tenantId = spoWebInfo.tenantId;
            this.webId = spoWebInfo.id;
            this.webUrl = spoWebInfo.url;
            this.webTitle = spoWebInfo.title;
            this.siteId = spoWebInfo.siteId;
            this.siteUrl = spoWebInfo.siteUrl;
            this.siteTitle = spoWebInfo.siteTitle;
            this.siteType = spoWebInfo.siteType;
            this.geoLocation = spoWebInfo.geoLocation;
            this.isLocatedAtDefaultGeoLocation = spoWebInfo.isLocatedAtDefaultGeoLocation;
            this.GeoLocation = geoLocation;

            this.allowMembersEditMembership = source.AllowMembersEditMembership;
            this.allowRequestToJoinLeave = source.AllowRequestToJoinLeave;
            this.autoAcceptRequestToJoinLeave = source.AutoAcceptRequestToJoinLeave;
            this.canCurrentUserEditMembership = source.CanCurrentUserEditMembership;
            this.canCurrentUserManageGroup = source.CanCurrentUserManageGroup;
            this.canCurrentUserViewMembership = source.CanCurrentUserViewMembership;
            this.description = source.Description;
            this.onlyAllowMembersViewMembership = source.OnlyAllowMembersViewMembership;
            this.ownerTitle = source.OwnerTitle;
            // Values that IsNullOrEmpty rejects, such as an empty string, are stored as null, so
            // the column holds either a non-empty setting or null.
            if (!source.RequestToJoinLeaveEmailSetting.IsNullOrEmpty())
                this.requestToJoinLeaveEmailSetting = source.RequestToJoinLeaveEmailSetting;
            else
                this.requestToJoinLeaveEmailSetting = null;
            this.memberCount = source.Users.Count;
            this.id = source.Id;
            this.isHiddenInUI = source.IsHiddenInUI;
            this.loginName = source.LoginName;
            this.title = source.Title;
            // The PrincipalType enum is stored as its underlying number.
            this.principalType = (int)source.PrincipalType;
        }

        /// <summary>
        /// Returns the name built in SpoSiteGroupMap, so the record and its mapping share one table
        /// name.
        /// </summary>
        public virtual string GetTableName()
        {
            return SpoSiteGroupMap.tableName;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;

            // The is check also accepts subclasses such as NHibernate proxies; any other type
            // falls through to false.
            if (obj is SpoSiteGroup)
            {
                SpoSiteGroup toCompare = (SpoSiteGroup)obj;
                // Only the six composite-key fields take part, so two records for the same group
                // with different titles or flags compare equal.
                if (this.partitionId == toCompare.partitionId && this.siteType == toCompare.siteType && this.tenantId == toCompare.tenantId
                    && this.siteId == toCompare.siteId && this.webId == toCompare.webId && this.id == toCompare.id)
                    return true;
            }

            return false;
        }
        public override int GetHashCode()
        {
            // Concatenating the key fields without separators keeps equal keys at equal hashes.
            // Different keys can still collide: partitionId 1 with siteType 23 and partitionId 12
            // with siteType 3 both start "123". Equals then tells such records apart.
            return (this.partitionId.ToString() + this.siteType.ToString() + this.tenantId.ToString() + this.siteId.ToString() + this.webId.ToString() + this.id.ToString()).GetHashCode();
        }
    }
}
