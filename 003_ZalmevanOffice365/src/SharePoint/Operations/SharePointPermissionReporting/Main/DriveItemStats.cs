/*
 * Counts a drive's files and folders by sharing state with one grouped NHibernate count query over
 * DriveItem rows, and can return one library's totals as JSON. Prepare groups rows by tenant, the
 * five sharing flags, site id and drive id, then adds each group's row count into a
 * DocumentLibStats stored under a "tenant:site:web:drive" key. Compute builds that same key from
 * its arguments and serializes the matching entry. The query is not filtered by site or drive, so
 * the result holds one entry for every drive among the rows that match the tenant filter.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

public class DriveItemStats
{
    
    /// <summary>
    /// Builds the key in the same "tenant:site:web:drive" format Prepare uses, indexes Prepare's
    /// dictionary with it, and serializes that entry with ToJsonString.
    /// </summary>
    public static string Compute(int tenantId, Guid siteId, Guid siteWebId, string driveId)
    {
        return Prepare(tenantId,siteId,siteWebId,driveId)[$"{tenantId}:{siteId}:{siteWebId}:{driveId}"].ToJsonString();
    }

    public static Dictionary<string, DocumentLibStats> Prepare(int tenantId, Guid siteId, Guid siteWebId, string driveId)
    {
        string driveLibId = $"{tenantId}:{siteId}:{siteWebId}:{driveId}";
        var pendingUniquePermissionReset = new HashSet<string>();
        try
        {
            // The using declaration disposes the session when the try block is left, after the
            // query has been listed.
            using var session = DBService.GetSession();
            var criteria = session.CreateCriteria<DriveItem>();
            // A tenantId of 0 adds no restriction, so rows of every tenant are grouped and each
            // tenant's drives get their own keys.
            if (tenantId != 0)
                criteria.Add(Restrictions.Eq("tenantIdPk", tenantId));
            var sharedWithUsersCountStore = new Dictionary<string, DocumentLibStats>();
            // The projection is set on a copy, so the base criteria keep only the tenant
            // restriction.
            var criteriaClone = CriteriaTransformer.Clone(criteria);
                ProjectionList projectionList = Projections.ProjectionList();
                // The order of these projections fixes the indexes read below: 0 tenant, 1
                // isFolder, 2 isShared, 3 isSharedExternally, 4 hasUniquePermissions, 5
                // hasOnlyAnonymousLink, 6 siteIdPk, 7 driveId, 8 count.
                projectionList.Add(Projections.GroupProperty("tenantIdPk"));
                projectionList.Add(Projections.GroupProperty("isFolder"));
                projectionList.Add(Projections.GroupProperty("isShared"));
                projectionList.Add(Projections.GroupProperty("isSharedExternally"));
                projectionList.Add(Projections.GroupProperty("hasUniquePermissions"));
                projectionList.Add(Projections.GroupProperty("hasOnlyAnonymousLink"));
                projectionList.Add(Projections.GroupProperty("siteIdPk"));
                projectionList.Add(Projections.GroupProperty("driveId"));
                projectionList.Add(Projections.Count("id"));
                criteriaClone.SetProjection(projectionList);
                // Each result row is an object[] for one distinct combination of the eight grouped
                // values, holding how many items share it.
                var infoTypeItems = criteriaClone.List<object>();
                foreach (var item in infoTypeItems)
                {
                    var info = (object[]) item;
                    // The site and web Guids are not projected (siteIdPk is the stored int id),
                    // so the requested siteId and siteWebId fill those parts of the key to match
                    // the key Compute looks up; the drive id tells the libraries apart.
                    string driveLibIdentification = $"{info[0]}:{siteId}:{siteWebId}:{info[7]}";
                    
                    var isFolder = Convert.ToBoolean(info[1]);
                    var isShared = Convert.ToBoolean(info[2]);
                    var isSharedExternally = Convert.ToBoolean(info[3]);
                    var hasUniquePermission = Convert.ToBoolean(info[4]);
                    var hasOnlyAnonymousLink = Convert.ToBoolean(info[5]);
                    // info[8] is the count column, the last of the nine projected columns.
                    var groupByCount = Convert.ToInt32(info[8]);
                    // The first row seen for a drive creates its stats object, and later rows for
                    // the same drive add to it. For example, rows (file, shared, 3) and (file, not
                    // shared, 2) give fileCount 5, fileSharedCount 3 and filesNotSharedCount 2.
                    if (!sharedWithUsersCountStore.ContainsKey(driveLibIdentification))
                    {
                        sharedWithUsersCountStore[driveLibIdentification] =
                            new DocumentLibStats();
                        pendingUniquePermissionReset.Add(driveLibIdentification);
                    }

                    if (!isFolder)
                    {
                        sharedWithUsersCountStore[driveLibIdentification].fileCount+=groupByCount;
                        if(isShared) sharedWithUsersCountStore[driveLibIdentification].fileSharedCount+=groupByCount;
                        else sharedWithUsersCountStore[driveLibIdentification].filesNotSharedCount+=groupByCount;
                        // An externally shared group counts as external even when isShared is
                        // false, and a shared group that is not external counts as internal, so a
                        // row never adds to both counters.
                        if(isSharedExternally) sharedWithUsersCountStore[driveLibIdentification].filesSharedExternallyCount+=groupByCount;
                        else if (isShared && !isSharedExternally) sharedWithUsersCountStore[driveLibIdentification].filesSharedInternallyCount+=groupByCount;
                        // Only files are counted for anonymous-only links; the folder branch has
                        // no counterpart.
                        if (hasOnlyAnonymousLink) sharedWithUsersCountStore[driveLibIdentification].TotalFilesWithOnlyAnonymousLinks +=groupByCount;  
                    }
                    else
                    {
                        sharedWithUsersCountStore[driveLibIdentification].folderCount+=groupByCount;
                        if(isShared) sharedWithUsersCountStore[driveLibIdentification].folderSharedCount+=groupByCount;
                        else sharedWithUsersCountStore[driveLibIdentification].FoldersNotSharedCount+=groupByCount;
                        if(isSharedExternally) sharedWithUsersCountStore[driveLibIdentification].foldersSharedExternallyCount+=groupByCount;
                        else if (isShared && !isSharedExternally) sharedWithUsersCountStore[driveLibIdentification].foldersSharedInternallyCount+=groupByCount;
                    }
                }
                return sharedWithUsersCountStore;
        }
        catch (Exception)
        {
            // Any failure in the query or in the conversions gives null instead of a partial
            // dictionary.
            return null;
        }
    }
    
}
