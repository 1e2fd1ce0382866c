/*
 * Folds one permission of a drive item into that item's inherited-permission counters and then
 * recomputes its unique counts. Only inherited permissions add to counters. Inherited links are
 * further split by link type (anonymous, organization, specific people), by role, and, for
 * anonymous links, by expiry, password and download blocking. The unique counts are then the
 * item's current totals minus its inherited counts. Any exception is logged and reported as false.
 */
using System;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

public class UpdateStats
{
    /// <summary>
    ///     This method is to update stats which is
    ///     related to inheritance
    /// </summary>
    /// <param name="item"></param>
    /// <param name="permission"></param>
    /// <returns></returns>
    public static bool setDriveItemStatsRelatedToInheritance(DriveItem item, FilePermissionCollection permission)
    {
        try
        {
            // A permission that is not inherited adds nothing here but still reaches the unique
            // recomputation below.
            if (permission.isInherited)
            {
                item.TotalInheritedPermissions++;
                // HashGroups is filled by ProcessFilePermissions.Get, so Get should have run for
                // each identity of this permission before this call.
                item.TotalInheritedGroups += permission.HashGroups.Count;
                if (permission.isLink)
                {
                    item.TotalInheritedLinks++;
                    // A role other than Read, Write or Review increments none of the role
                    // counters, but the link still counts in the type total and the expiry,
                    // password and download splits.
                    if (permission.linkType == (int) SPLinkType.AnonymousView)
                    {
                        //anonymous Link
                        item.totalInheritedAnonymousLinks++;
                        if (permission.linkRole ==
                            (int) FilePermissionCollection.SPLinkPermission.Read)
                        {
                            item.totalInheritedAnonymousLinksRead++;
                        }
                        else if (permission.linkRole ==
                                 (int) FilePermissionCollection.SPLinkPermission.Write)
                        {
                            item.totalInheritedAnonymousLinksWrite++;
                        }
                        else if (permission.linkRole ==
                                 (int) FilePermissionCollection.SPLinkPermission.Review)
                        {
                            item.totalInheritedAnonymousLinksReview++;
                        }

                        //links With expiry
                        if (permission.expirationDateTime.IsSet())
                        {
                            // Each anonymous link lands in exactly one expiry-and-password cell.
                            // For example, a link with an expiry and no password adds to
                            // WithExpiry and WithoutPasswordWithExpiry, and then to
                            // WithoutPassword below.
                            item.totalInheritedAnonymousLinksWithExpiry++;
                            if (permission.hasPassword) // With Expiry With Password
                                item.TotalInheritedAnonymousLinksWithPasswordWithExpiry++;
                            else
                                item.TotalInheritedAnonymousLinksWithoutPasswordWithExpiry++;
                        }
                        else
                        {
                            //Links without Expriry
                            item.totalInheritedAnonymousLinksWithoutExpiry++;
                            if (permission.hasPassword) // Without Expiry With Password
                                item.TotalInheritedAnonymousLinksWithPasswordWithoutExpiry++;
                            else
                                item.TotalInheritedAnonymousLinksWithoutPasswordWithoutExpiry++;
                        }

                        // The password split is counted again independently of expiry, so the
                        // with-password and without-password totals add up to the anonymous link
                        // count.
                        if (permission.hasPassword)
                        {
                            item.TotalInheritedAnonymousLinkWithPassword++;
                        }
                        else
                        {
                            item.TotalInheritedAnonymousLinksWithoutPassword++;
                        }

                        // The download split also covers every anonymous link, with each link
                        // going to exactly one side.
                        if (permission.link_PreventsDownload)
                        {
                            item.TotalInheritedAnonymousLinksWithBLockDownload++;
                        }
                        else
                        {
                            item.TotalInheritedAnonymousLinksWithoutBlockDownload++;
                        }
                    }
                    else if (permission.linkType ==
                             (int) SPLinkType.OrganizationView)
                    {
                        //Organization link
                        item.totalInheritedOrganizationLinks++;
                        if (permission.linkRole ==
                            (int) FilePermissionCollection.SPLinkPermission.Read)
                        {
                            item.totalInheritedOrganizationLinksRead++;
                        }
                        else if (permission.linkRole ==
                                 (int) FilePermissionCollection.SPLinkPermission.Write)
                        {
                            item.totalInheritedOrganizationLinksWrite++;
                        }
                        else if (permission.linkRole ==
                                 (int) FilePermissionCollection.SPLinkPermission.Review)
                        {
                            item.totalInheritedOrganizationLinksReview++;
                        }

                        // Organization links are split only by role and download blocking, with no
                        // expiry or password counters.
                        if (permission.link_PreventsDownload)
                        {
                            item.totalInheritedOrganizationLinksViewWithBlockDownload++;
                        }
                        else
                        {
                            item.totalInheritedOrganizationLinksViewWithoutBlockDownload++;
                        }
                    }
                    else if (permission.linkType ==
                             (int) SPLinkType.Specificpeople)
                    {
                        //Specific people link
                        item.totalInheritedSpecificPeopleLinks++;
                        if (permission.linkRole ==
                            (int) FilePermissionCollection.SPLinkPermission.Read)
                        {
                            item.totalInheritedSpecificPeopleLinksRead++;
                        }
                        else if (permission.linkRole ==
                                 (int) FilePermissionCollection.SPLinkPermission.Write)
                        {
                            item.totalInheritedSpecificPeopleLinksWrite++;
                        }
                        else if (permission.linkRole ==
                                 (int) FilePermissionCollection.SPLinkPermission.Review)
                        {
                            item.totalInheritedSpecificPeopleLinksReview++;
                        }
                        
                        // permission.isExternal is set by ProcessFilePermissions.Get when any
                        // identity of the permission is external.
                        if (permission.isExternal)
                            item.totalInheritedSpecificPeopleLinksWithExternalUsers++;
                        // When both counts are 0 the equality still holds, so a link with no users
                        // is counted as having only external users.
                        if (permission.externalUsersCount == permission.UsersCount)
                            item.totalInheritedSpecificPeopleLinksWithOnlyExternalUsers++;
                    }
                }

                #region user/group adding

                // Inherited users are added only for permissions flagged to count toward file
                // stats.
                if (permission.addUserToFileStat) item.TotalInheritedUser += permission.UsersCount;

                #endregion
            }

            // This is recomputed on every call from whatever totals the item holds at that moment;
            // for example, 5 permissions with 3 inherited give 2 unique.
            item.TotalUniquePermissions = item.totalPermissions - item.TotalInheritedPermissions;
            item.TotalUniqueSharingLinks = item.totalSharingLinks - item.TotalInheritedLinks;
            return true;
        }
        catch (Exception e)
        {
            // Counters incremented before the exception stay as they are; only the false return
            // signals the failure.
            Log.Exception(e);
            return false;
        }
    }
}
