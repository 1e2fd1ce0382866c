/*
 * Supplies the DriveItem-to-DocumentLibStats mapping for SharePoint permission reporting. The
 * constructor passes the base StatsUpdaterMapping two tables keyed by stat name, one of per-item
 * incremental values and one of update values. It then sets the two key functions that name the
 * stats bucket of an item and of its parent. Static methods build both tables fresh for every
 * instance.
 */
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.StatsUpdater;
using System;
using Zalmevan.Common.Utils;
using System.Collections.Generic;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
  /// <summary>
  /// Each of the 34 update keys also appears among the 39 incremental keys; only numberOfItems,
  /// totalFileSizeInMb, toalFileSizeInGb, ItemsWithUniquePermission and ItemsWithOptionsDisabled
  /// are incremental alone. The keys use the default ordinal, case-sensitive string comparer, so
  /// spelling must match exactly.
  /// </summary>
  public class DriveItemStatsUpdaterMap : StatsUpdaterMapping<DriveItem, DocumentLibStats>
  {
    /// <summary>
    /// The tables come from static methods because arguments to base(...) run before the instance
    /// exists and cannot touch instance members; the key functions are assigned afterwards, in the
    /// body.
    /// </summary>
    public DriveItemStatsUpdaterMap() : base(GetIncrementalFields(), GetUpdateFields())
    {
      // The parent key is siteId, then "_", then driveId, e.g. "s1_d1". If parentReference is
      // null, both ?. parts concatenate as empty and the key is just "_".
      ParentStatsSpecifier = item => item.parentReference?.siteId + "_" + item.parentReference?.driveId;
      // An item's own key uses its siteId and driveId directly, so siteId "s1" and driveId "d1"
      // give "s1_d1". That is also the parent key of any item whose parentReference names the same
      // site and drive. A null part adds nothing, giving e.g. "_d1".
      ItemStatsSpecifier = item => item.siteId + "_" + item.driveId;
    }
    /// <summary>
    /// Each selector turns one item into its contribution: numberOfItems is always 1, the
    /// flag-style entries are the int 1 or 0, and the size entries are doubles. fileSize is cast to
    /// double before dividing, so 5242880 bytes gives 5.0 MB and 0.0048828125 GB; the largest
    /// divisor, 1073741824, still fits in int.
    /// </summary>
    private static Dictionary<string, Func<DriveItem, object>> GetIncrementalFields()
    {
      // A null sharedSources makes each ?. test compare null with 0, which is false, so those
      // entries give 0. The createdByFlag and lastModifiedByFlag pairs are complements, so each
      // item adds 1 to exactly one entry of each pair. The CreatedAndModified pair is not: an
      // external creator and an internal modifier add 0 to both. A repeated key throws
      // ArgumentException when the initializer runs.
      var map = new Dictionary<string, Func<DriveItem, object>>
      {
        { "numberOfItems", _ => 1 },
        { "totalFileSizeInMb", item => (((double)item.fileSize) / (1024 * 1024)) },
        { "toalFileSizeInGb", item => (((double)item.fileSize) / (1024 * 1024 * 1024)) },
        { "ItemsWithUniquePermission", item => (item.IsCriticalItem() ? 1 : 0) },
        { "ItemsWithExternalAccess", item => (item.hasLinksWithScope ? 1 : 0) },
        { "ItemsWithAnyone", item => (CommonUtil.CompareAndItemsLinkScope(item, SpodEnums.LinkScope.anyone))},
        { "ItemsWithOrganisation", item => (CommonUtil.CompareAndItemsLinkScope(item, SpodEnums.LinkScope.organization))},
        { "ItemsWithSpecificPeople", item => (CommonUtil.CompareAndItemsLinkScope(item, SpodEnums.LinkScope.specificPeople))},
        { "ItemsWithExistingAccessViewingOnly", item => (CommonUtil.CompareAndItemsLinkScope(item, SpodEnums.LinkType.view))},
        { "ItemsWithExistingAccessEditing", item => (CommonUtil.CompareAndItemsLinkScope(item, SpodEnums.LinkType.edit))},
        { "ItemsWithViewingOnly", item => (CommonUtil.CompareItemsLinkType(item, SpodEnums.LinkType.view)) },
        { "ItemsWithEditing", item => (CommonUtil.CompareItemsLinkType(item, SpodEnums.LinkType.edit)) },
        { "ItemsWithOptionsDisabled", item => ((item.preventsDownload == 1 )? 1 : 0) },
        { "ItemsWithNoAccess", item => ((item.NoAccess)? 1 : 0) },
        { "ItemsWithReadAccess", item => ((item.GotReadAccess)? 1 : 0) },
        { "ItemsWithItemWriteAccess", item => ((item.GotItemWriteAccess)? 1 : 0) },
        { "ItemsWithContributeAccess", item => ((item.GotContributeAccess)? 1 : 0) },
        { "ItemsWithEditAccess", item => ((item.GotEditAccess)? 1 : 0) },
        { "ItemsWithFullAccess", item => ((item.GotFullAccess)? 1 : 0) },
        { "ItemsWithinSPGroups", item => ((item.sharedSources?.SharingLinks>0)? 1 : 0) },
        { "ItemsWithinInheritedGroups", item => ((item.sharedSources?.DirectPermissions>0)? 1 : 0) },
        { "ItemsWithinO365Groups", item => ((item.sharedSources?.O365Groups > 0)? 1 : 0) },
        { "ItemsWithinTeams", item => ((item.sharedSources?.Teams > 0)? 1 : 0) },
        { "ItemsWithinSecurityGroups", item => ((item.sharedSources?.SecurityGroups > 0)? 1 : 0) },
        { "ItemsWithinDistributionGroups", item => ((item.sharedSources?.DistributionGroups > 0)? 1 : 0) },
        { "ItemsWithinGrpForPrivateSites", item => ((item.sharedSources?.MembersOfGroup > 0)? 1 : 0) },
        { "ItemsWithinGrpForSharedSites", item => ((item.sharedSources?.VisitorsOfGroup > 0)? 1 : 0) },
        { "ItemsWithinGrpForPublicSites", item => ((item.sharedSources?.EveryoneExceptExternalUsers > 0)? 1 : 0) },
        { "ItemsCreatedByInternal", item => ((item.createdByFlag == 0)? 1 : 0) },
        { "ItemsCreatedByExternal", item => ((item.createdByFlag != 0)? 1 : 0) },
        { "ItemsModifiedByInternal", item => ((item.lastModifiedByFlag == 0)? 1 : 0) },
        { "ItemsModifiedByExternal", item => ((item.lastModifiedByFlag != 0)? 1 : 0) },
        { "ItemsWithOnlyLinksWithScope", item => ((item.onlyHasLinkWithScope == 1)? 1 : 0) },
        { "ItemsCreatedAndModifiedByExternal", item => ((item.IsExternal(item.createdByFlag, item.createdBy) > 0 && item.IsExternal(item.lastModifiedByFlag, item.lastModifiedBy) > 0)? 1 : 0) },
        { "ItemsCreatedAndModifiedByInternal", item => ((item.IsExternal(item.createdByFlag, item.createdBy) <= 0 && item.IsExternal(item.lastModifiedByFlag, item.lastModifiedBy) <= 0)? 1 : 0) },
        { "ItemsWithExternalOwner", item => ((item.IsExternal(item.createdByFlag, item.createdBy) > 0)? 1 : 0) },
        { "ItemsWithExternalViewer",item => ((item.IsExternal(item.lastModifiedByFlag, item.lastModifiedBy) > 0)? 1 : 0) },
        { "ItemsWithInternalOwner", item => ((item.IsExternal(item.createdByFlag, item.createdBy) <= 0)? 1 : 0) },
        { "ItemsWithInternalViewer", item => ((item.IsExternal(item.lastModifiedByFlag, item.lastModifiedBy) <= 0)? 1 : 0) }
      };
      return map;
    }
    /// <summary>
    /// Unlike the incremental table, these selectors return an item property as is rather than a
    /// 0/1 count. Several keys share one source: all eight link-scope keys return
    /// hasLinksWithScope, the six access-level keys return permissionClassification, and the nine
    /// group keys return assignedRoles.
    /// </summary>
    private static Dictionary<string, Func<DriveItem, object>> GetUpdateFields()
    {
      // Only the two viewer entries compute anything, calling SpodUtil.IsExternal with tenantIdPk
      // and the email and display name of createdBy or lastModifiedBy; when that person or its
      // user is null, the ?. chain passes null instead.
      var map = new Dictionary<string, Func<DriveItem, object>>
      {
        { "ItemsWithExternalAccess", item => item.hasLinksWithScope },
        { "ItemsWithAnyone", item => item.hasLinksWithScope },
        { "ItemsWithOrganisation", item => item.hasLinksWithScope },
        { "ItemsWithSpecificPeople", item => item.hasLinksWithScope },
        { "ItemsWithExistingAccessViewingOnly", item => item.hasLinksWithScope },
        { "ItemsWithExistingAccessEditing", item => item.hasLinksWithScope },
        { "ItemsWithViewingOnly", item => item.hasLinksWithScope },
        { "ItemsWithEditing", item => item.hasLinksWithScope },
        { "ItemsWithNoAccess", item => item.permissionClassification },
        { "ItemsWithReadAccess", item => item.permissionClassification },
        { "ItemsWithItemWriteAccess", item => item.permissionClassification },
        { "ItemsWithContributeAccess", item => item.permissionClassification },
        { "ItemsWithEditAccess", item => item.permissionClassification },
        { "ItemsWithFullAccess", item => item.permissionClassification },
        { "ItemsWithinSPGroups", item => item.assignedRoles },
        { "ItemsWithinInheritedGroups", item => item.assignedRoles },
        { "ItemsWithinO365Groups", item => item.assignedRoles },
        { "ItemsWithinTeams", item => item.assignedRoles },
        { "ItemsWithinSecurityGroups", item => item.assignedRoles },
        { "ItemsWithinDistributionGroups", item => item.assignedRoles },
        { "ItemsWithinGrpForPrivateSites", item => item.assignedRoles },
        { "ItemsWithinGrpForSharedSites", item => item.assignedRoles },
        { "ItemsWithinGrpForPublicSites", item => item.assignedRoles },
        { "ItemsWithOnlyLinksWithScope", item => item.sharedSources },
        { "ItemsCreatedByInternal", item => item.createdByFlag },
        { "ItemsCreatedByExternal", item => item.createdByFlag },
        { "ItemsModifiedByInternal", item => item.lastModifiedByFlag },
        { "ItemsModifiedByExternal", item => item.lastModifiedByFlag },
        { "ItemsCreatedAndModifiedByExternal", item => item.onlyHasLinkWithScope },
        { "ItemsCreatedAndModifiedByInternal", item => item.onlyHasLinkWithScope },
        { "ItemsWithExternalOwner", item => item.onlyHasLinkWithScope },
        { "ItemsWithExternalViewer", item => SpodUtil.IsExternal(item.tenantIdPk, item.createdBy?.user?.email, item.createdBy?.user?.displayName) },
        { "ItemsWithInternalOwner", item => item.createdByFlag },
        { "ItemsWithInternalViewer", item => SpodUtil.IsExternal(item.tenantIdPk, item.lastModifiedBy?.user?.email, item.lastModifiedBy?.user?.displayName) }
      };
      return map;
    }
  }
}
