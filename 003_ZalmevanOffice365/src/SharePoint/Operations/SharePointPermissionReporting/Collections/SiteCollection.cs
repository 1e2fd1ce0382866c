/*
 * Holds one SharePoint site or OneDrive record that DBService persists, plus counts and short
 * samples that describe its external sharing. Properties with empty setters are derived from other
 * fields, so anything assigned to them is discarded. transform normalizes a filled record: it sets
 * the deleted state, the site type, the copied IDs and the tenant. SetStats must run after
 * transform, because its database query filters on the site and web IDs that transform copies, and
 * it needs siteUsers, siteGroups and groupMembers to be loaded. CheckAndUpdate then writes the
 * record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations;
using Zalmevan.Office365.Operations.Reporter.Azure;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.SharePoint.Operations;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.Office365.Mgmt.ManagementObjects;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    public class SiteCollection
    {
        public virtual DateTime lastUpdatedTime { get; set; }

        /// <summary>
        /// Built from tenantId and hexId, so for tenantId 7 it is "7/" followed by hexId.
        /// </summary>
        public virtual string hexPath
        {
            get { return $"{tenantId}/{hexId}"; }
            set { }
        }

        public virtual int tenantId { get; set; }

        public virtual bool isOneDrive { get; set; }

        public virtual int siteType { get; set; }

        /// <summary>
        /// Always the inverse of isOneDrive, and the setter does nothing.
        /// </summary>
        public virtual bool isSite { get { return !isOneDrive; } set { } }

        /// <summary>
        /// Joins the two GUIDs with a comma; the value means nothing until transform copies them
        /// from sharepointIds.
        /// </summary>
        public virtual string id
        {
            get { return $"{sharepointIdsSiteId},{sharepointIdsWebId}"; }
            set { }
        }

        public virtual Guid sharepointIdsSiteId { get; set; }

        public virtual Guid sharepointIdsWebId { get; set; }

        /// <summary>
        /// Derived from siteId on every read, so changing siteId changes hexId and hexPath.
        /// </summary>
        public virtual string hexId
        {
            get { return siteId.ToSpodHexConversion(); }
            set { }
        }

        public virtual int siteId { get; set; }

        public virtual Root root { get; set; }

        public virtual Deleted deleted { get; set; }

        public virtual SharepointIds sharepointIds { get; set; }

        public virtual string displayName { get; set; }

        public virtual string name { get; set; }

        public virtual DateTime createdDateTime { get; set; }

        public virtual string description { get; set; }

        public virtual string eTag { get; set; }

        public virtual DateTime lastModifiedDateTime { get; set; }

        public virtual string webUrl { get; set; }
        public virtual string deletedState { get; set; }

        public virtual bool isDeleted { get; set; }

        /// <summary>
        /// site list Id
        /// </summary>
        public virtual string sharepointIds_listId { get; set; }

        public virtual string sharepointIds_listItemId { get; set; }

        public virtual string sharepointIds_listItemUniqueId { get; set; }

        public virtual string sharepointIdsSiteUrl { get; set; }

        public virtual string sharepointIdsTenantId { get; set; }

        /// <summary>
        /// Chooses insert (true) or update (false) in CheckAndUpdate; the default false means
        /// update.
        /// </summary>
        public virtual bool IsNewSite { get; set; } = false;
        public virtual int SubSitesCount { get; set; }
        public virtual int DrivesCount { get; set; }
        public virtual int siteUsersCount { get; set; }
        public virtual int siteGroupsCount { get; set; }
        public virtual IEnumerable<GroupMembersView> o365Groups { get; set; }
        public virtual IEnumerable<SpoSiteUser> siteUsers { get; set; }
        public virtual IEnumerable<SpoSiteGroup> siteGroups { get; set; }
        public virtual IEnumerable<SpoSiteGroupMember> groupMembers { get; set; }
        public virtual int securityGroupsCount { get; set; }
        public virtual int externalUsersCount { get; set; }
        public virtual int externalDomainsCount { get; set; }
        public virtual int groupsWithExternalUsersCount { get; set; }
        public virtual HashSet<string> linksWithExternalUsers { get; set; }
        public virtual HashSet<string> externalDomains { get; set; }
        public virtual HashSet<string> siteUsersString { get; set; }
        public virtual HashSet<string> siteGroupsString { get; set; }
        public virtual HashSet<string> securityGroups { get; set; }
        public virtual HashSet<string> groupsWithExternalUsers { get; set; }
        public virtual HashSet<string> externalUsers { get; set; }
        public virtual int totalLinksWithExternalUsers { get; set; }
        public virtual int externalAdminsCount { get; set; }
        public virtual int externalOwnersCount { get; set; }
        public virtual int externalMembersCount { get; set; }
        public virtual int externalVisitorsCount { get; set; }

        /// <summary>
        /// Any exception, such as a null webUrl or sharepointIds, is logged and swallowed; fields
        /// assigned before the failure keep their new values and later ones stay unchanged.
        /// </summary>
        public virtual void transform(int tenantId)
        {
            try
            {
                deletedState = deleted?.state;

                // Any webUrl containing "-my" anywhere counts as OneDrive with siteType 1; the
                // else branch sets siteType 2 but leaves isOneDrive as it was.
                if (webUrl.EndsWith("-my.sharepoint.com") || webUrl.Contains("-my"))
                {
                    isOneDrive = true;
                    siteType = 1;
                }
                else
                {
                    siteType = 2;
                }

                sharepointIdsSiteId = sharepointIds.siteId;
                sharepointIdsWebId = sharepointIds.webId;

                this.tenantId = tenantId;

                // A deleted object whose state is null still counts as not deleted.
                isDeleted = deleted?.state != null;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Always returns 0 and reads no state.
        /// </summary>
        public virtual int GetStats()
        {
            return 0;
        }

        /// <summary>
        /// Handles sites in list order and returns true whenever the loop completes; an exception
        /// from DBService stops the sites that remain.
        /// </summary>
        public static bool CheckAndUpdate(List<SiteCollection> sites)
        {
            foreach (var site in sites)
            {
                CheckAndUpdate(site);
            }

            return true;
        }

        public static void CheckAndUpdate(SiteCollection site)
        {
            if (site.IsNewSite)
                DBService.Insert(site);
            else
                DBService.Update(site);
        }

        /// <summary>
        /// Combines one database query of group members with the in-memory siteUsers, siteGroups
        /// and groupMembers to fill the counts and five-item samples.
        /// </summary>
        public virtual void SetStats()
        {
            // Matches member rows with a non-null email whose siteId and webId equal this site's
            // copied IDs.
            var siteCondition = Restrictions.Conjunction().Add(Restrictions.Eq(nameof(SpoSiteGroupMember.siteId), sharepointIdsSiteId)).
                Add(Restrictions.Eq(nameof(SpoSiteGroupMember.webId), sharepointIdsWebId));
            var condition = Restrictions.Conjunction().Add(Restrictions.IsNotNull(nameof(SpoSiteGroupMember.email))).
                Add(siteCondition);

            // Externality is tested in memory after the fetch; when no external member is found,
            // the owner and admin counts keep their previous values.
            var members = DBService.FetchDatabaseItems<SpoSiteGroupMember>(condition).Where(x => SpodUtil.IsExternal(x.tenantId, x.email)).ToHashSet();
            if (members.Count() > 0)
            {
                externalOwnersCount = members.Where(x => x.isOwner).Count();
                externalAdminsCount = members.Where(x => x.isSiteAdmin).Count();

            }
            // Users (principalType 1) are keyed by email and security groups (principalType 4) by
            // title, while external users come from every principal type; the hash sets collapse
            // duplicates.
            var tempUsers = siteUsers.Where(x => x.principalType == 1).Select(x => x.email).ToHashSet();
            var tempExternalUsers = siteUsers.Where(x => SpodUtil.IsExternal(x.tenantId, x.email)).Select(x => x.email).ToHashSet();
            var temp_securityGroups = siteUsers.Where(x => x.principalType == 4).Select(x => x.title).ToHashSet();
            var domain = tempExternalUsers.Select(x => ParseUtil.GetDomainNameFromEmail(x)).ToHashSet();

            // Collects the IDs of groups that have at least one external member, taken from the
            // loaded groupMembers rather than the query above.
            var groupIds = groupMembers.Where(x => SpodUtil.IsExternal(x.tenantId, x.email)).Select(x => x.groupId).ToHashSet();
            // Site groups owned by "System Account" are excluded here, and the intersect keeps
            // only the remaining groups that contain an external member.
            var sGroups = siteGroups.Where(x => x.ownerTitle != "System Account");
            var intersect = sGroups.Select(x => x.id).Intersect(groupIds);
            var externalSiteGroups = sGroups.Where(x => intersect.Contains(x.id)).Select(x => x.loginName).ToHashSet();
            // Sharing-link groups are those owned by "System Account" whose title starts with
            // "SharingLinks" and that contain an external member.
            var linksId = siteGroups.Where(x => x.ownerTitle == "System Account" && x.title.StartsWith("SharingLinks")).Select(x => x.id).Intersect(groupIds);
            var linksWithExternalUserSet = siteGroups.Where(x => linksId.Contains(x.id)).Select(x => x.loginName).ToHashSet();

            // Counts use the full sets and the samples below are cut to five, so 12 external users
            // give externalUsersCount 12 and five entries in externalUsers.
            securityGroupsCount = temp_securityGroups.Count;
            siteUsersCount = tempUsers.Count;
            // Counts every filtered group without removing duplicates, whereas siteGroupsString
            // removes duplicate login names before taking five.
            siteGroupsCount = sGroups.Count();
            externalUsersCount = tempExternalUsers.Count;
            externalDomainsCount = domain.Count;
            groupsWithExternalUsersCount = externalSiteGroups.Count;
            totalLinksWithExternalUsers = linksWithExternalUserSet.Count;

            // Take(5) on a HashSet keeps five elements in no defined order, so the sample can
            // differ between runs.
            securityGroups = temp_securityGroups.Take(5).ToHashSet();
            siteUsersString = tempUsers.Take(5).ToHashSet();
            siteGroupsString = sGroups.Select(x => x.loginName).Take(5).ToHashSet();
            externalUsers = tempExternalUsers.Take(5).ToHashSet();
            externalDomains = domain.Take(5).ToHashSet();
            groupsWithExternalUsers = externalSiteGroups.Take(5).ToHashSet();
            linksWithExternalUsers = linksWithExternalUserSet.Take(5).ToHashSet();
        }
    }
}
