/*
 * Holds one row per member of a SharePoint site group, and the companion ClassMapping maps it to a
 * table through NHibernate. The constructor copies tenant, site, web and group identity from an
 * already-built SpoSiteGroup, then reads the CSOM User and classifies it by email domain. It also
 * flags whether the group is the web's associated member or visitor group. Failures in the later
 * steps are logged or swallowed, so a partly filled row is still produced. Seven identity fields
 * form the composite key, and Equals and GetHashCode compare exactly those fields. The constructor
 * never sets partitionId, so it stays 0 unless assigned before saving.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using System.Collections.Generic;
using static Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SpodUtil;
using Microsoft.SharePoint.Client;
using static Zalmevan.Office365.SharePoint.Data.SpoProperties;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System.Linq;

namespace Zalmevan.Office365.SharePoint.PersistentObjects
{
    public class SpoSiteGroupMember : IPartitionRecord
    {
        public virtual long partitionId { get; set; }
        public virtual int siteType { get; set; }
        [SubPartitionId]
        public virtual int tenantId { get; set; }
        public virtual Guid siteId { get; set; }
        public virtual string siteUrl { get; set; }
        /// <summary>
        /// Filled from the constructor's geoLocation argument. Unlike the lowercase geoLocation
        /// below, which is copied from the group record, SpoSiteGroupMemberMap does not map it, so
        /// it is not persisted.
        /// </summary>
        public virtual string GeoLocation { get; set; }
        public virtual string siteTitle { get; set; }
        public virtual Guid webId { get; set; }
        public virtual string webUrl { get; set; }
        public virtual string webTitle { get; set; }

        public virtual string geoLocation { get; set; }
        public virtual bool isLocatedAtDefaultGeoLocation { get; set; }

        public virtual int groupId { get; set; }
        public virtual string groupTitle { get; set; }

        public virtual int id { get; set; }
        public virtual string title { get; set; }
        public virtual string email { get; set; }
        public virtual string loginName { get; set; }
        public virtual string domainName { get; set; }
        public virtual bool isExternalUser { get; set; }
        public virtual bool isSystemAccount { get; set; }
        public virtual bool isSiteAdmin { get; set; }
        public virtual bool isOwner { get; set; }
        public virtual bool isSiteMember { get; set; }
        public virtual bool isSiteVisitor { get; set; }
        public virtual int principalType { get; set; }
        public virtual string userPrincipalName { get; set; }

        /// <summary>
        /// Parsed from the last '|' segment of the login name; stays Guid.Empty when that segment
        /// does not start with a GUID.
        /// </summary>
        public virtual Guid loginGuid { get; set; }

        /// <summary>
        /// NHibernate needs a parameterless constructor to materialize rows loaded from the table.
        /// </summary>
        public SpoSiteGroupMember()
        {
        }

        /// <summary>
        /// The User reads before the first try block are unguarded, so an unloaded property or a
        /// null groupOwnerlist throws out of the constructor.
        /// </summary>
        public SpoSiteGroupMember(Web web, SpoSiteGroup spoSiteGroup, User source, HashSet<string> groupOwnerlist, string geoLocation)
        {
            tenantId = spoSiteGroup.tenantId;
            webId = spoSiteGroup.webId;
            webUrl = spoSiteGroup.webUrl;
            webTitle = spoSiteGroup.webTitle;
            siteId = spoSiteGroup.siteId;
            siteUrl = spoSiteGroup.siteUrl;
            siteTitle = spoSiteGroup.siteTitle;
            groupId = spoSiteGroup.id;
            groupTitle = spoSiteGroup.title;

            siteType = spoSiteGroup.siteType;
            this.geoLocation = spoSiteGroup.geoLocation;
            isLocatedAtDefaultGeoLocation = spoSiteGroup.isLocatedAtDefaultGeoLocation;
            GeoLocation = geoLocation;

            this.userPrincipalName = source.UserPrincipalName;
            id = source.Id;
            title = source.Title;
            loginName = source.LoginName;
            email = source.Email;
            isSiteAdmin = source.IsSiteAdmin;
            // A member is an owner only when its exact login name is in groupOwnerlist.
            isOwner = groupOwnerlist.Contains(loginName);
            try
            {
                // Only values containing '@' reach domain parsing and classification. Any other
                // email leaves domainName null and both classification flags false.
                if (source.Email != null && source.Email.Contains('@'))
                {
                    domainName = ParseUtil.GetDomainNameFromEmail(source.Email);
                    // Only the SYSTEM and EXTERNAL results set a flag; any other classification
                    // leaves both false.
                    UserType userType = (UserType)ClassifyUser(tenantId, source.Email);
                    if(userType == UserType.SYSTEM)
                        isSystemAccount = true;
                    else if(userType == UserType.EXTERNAL)
                        isExternalUser = true;
                }
                // These three assignments share the try block with the email steps, so an
                // exception there skips them and they keep their defaults (0 and false).
                principalType = (int)source.PrincipalType;
                // The group counts as the web's member group when its id equals
                // AssociatedMemberGroup.Id. JustTry is given false as the fallback, so a missing
                // or unloaded associated group yields false.
                isSiteMember = ExceptionUtil.JustTry(() => { return spoSiteGroup.id == web.AssociatedMemberGroup.Id; }, false);
                isSiteVisitor = ExceptionUtil.JustTry(() => { return spoSiteGroup.id == web.AssociatedVisitorGroup.Id; }, false);
            }
            catch (Exception e)
            {
                // Only the message is logged and nothing is rethrown, so construction continues to
                // the login GUID step.
                Log.Info("Error message : " + e.Message);
            }

            try
            {
                if (!source.LoginName.IsNullOrEmpty())
                {
                    // Takes the first 36 characters of the last '|' segment, the length of a
                    // hyphenated GUID. For example, "x|y|" followed by a 36-character GUID parses,
                    // and trailing characters after the GUID are ignored. A segment shorter than
                    // 36 characters makes Substring throw, and the empty catch below leaves
                    // loginGuid as Guid.Empty.
                    string tempGUIDStr = source.LoginName.Split('|').LastOrDefault()?.Substring(0, 36);
                    if (tempGUIDStr != null && Guid.TryParse(tempGUIDStr, out Guid _guid))
                        this.loginGuid = _guid;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the same static name the mapping passes to Table(), so records and table stay in
        /// step.
        /// </summary>
        public virtual String GetTableName()
        {
            return SpoSiteGroupMemberMap.tableName;
        }

        /// <summary>
        /// Compares only the seven composite-key fields, so two rows for the same member of the
        /// same group are equal whatever their other columns hold. obj is cast directly, so it is
        /// expected to be a SpoSiteGroupMember.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            SpoSiteGroupMember _spoSiteGroupMember = (SpoSiteGroupMember)obj;
            if (partitionId == _spoSiteGroupMember.partitionId && siteType == _spoSiteGroupMember.siteType && tenantId == _spoSiteGroupMember.tenantId && siteId == _spoSiteGroupMember.siteId && webId == _spoSiteGroupMember.webId && groupId == _spoSiteGroupMember.groupId && id == _spoSiteGroupMember.id)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Concatenates the string forms of the same seven key fields, so objects that are
            // equal under Equals always produce the same hash.
            return (partitionId.ToString() + siteType.ToString() + tenantId.ToString() + siteId.ToString() + webId.ToString() + groupId.ToString() + id.ToString()).GetHashCode();
        }
    }


    public class SpoSiteGroupMemberMap : ClassMapping<SpoSiteGroupMember>
    {
        /// <summary>
        /// Built from the "o365_" prefix plus the class name passed through
        /// CamelCaseToUnderscroreCase, so renaming the class renames the table.
        /// </summary>
        public static string tableName = "o365_" + typeof(SpoSiteGroupMember).Name.CamelCaseToUnderscroreCase();

        public SpoSiteGroupMemberMap()
        {
            Table(tableName);
            // NHibernate composite ids rely on the entity's Equals and GetHashCode, which is why
            // those overrides use exactly these seven fields.
            ComposedId(map => {
                map.Property(x => x.partitionId);
                map.Property(x => x.siteType);
                map.Property(x => x.tenantId);
                map.Property(x => x.siteId);
                map.Property(x => x.webId);
                map.Property(x => x.groupId);
                map.Property(x => x.id);
            });
            Property(x => x.geoLocation);
            Property(x => x.isLocatedAtDefaultGeoLocation);
            Property(x => x.webTitle);
            Property(x => x.webUrl, mapping =>
            {
                // Only webUrl gets an explicit length; the other string columns use the mapping's
                // default length.
                mapping.Length(4001);
            });
            Property(x => x.siteUrl);
            Property(x => x.siteTitle);
            Property(x => x.groupTitle);
            Property(x => x.email);
            Property(x => x.domainName);
            Property(x => x.isExternalUser);
            Property(x => x.isSystemAccount);
            Property(x => x.isSiteAdmin);
            Property(x => x.isOwner);
            Property(x => x.isSiteVisitor);
            Property(x => x.isSiteMember);
            Property(x => x.loginName);
            Property(x => x.title);
            Property(x => x.principalType);
            Property(x => x.userPrincipalName);
            Property(x => x.loginGuid);
        }
    }
}
