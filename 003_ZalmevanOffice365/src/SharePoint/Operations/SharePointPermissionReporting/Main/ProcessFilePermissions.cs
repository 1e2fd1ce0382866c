/*
 * Turns one identity entry of a file permission into a FilePermissionUser row. As side effects it
 * updates the permission's sets, flags and counts, and, when permission.addUserToFileStat is set,
 * the file's own user, group and external statistics. Get checks four identity slots in a fixed
 * order: user, group, siteUser, siteGroup. A later slot overwrites the email, names and memberType
 * set by an earlier one, so the row ends up describing the last slot present. Rows are appended to
 * permission.UsersInPermission, and UpdateUserWiseFilePermissions saves a list of them in bulk.
 * The userSetForAItem set is passed into every call for the same item, which marks only the first
 * row per email as first seen.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

public class ProcessFilePermissions
{
    /// <summary>
    /// Hands the whole list to DBService.BulkSaveOrUpdate in a single call.
    /// </summary>
    public static void UpdateUserWiseFilePermissions(List<FilePermissionUser> usersList)
    {
        DBService.BulkSaveOrUpdate(usersList);
    }

    /// <summary>
    /// Any of userOrGroup's slots may be null, and userOrGroup itself is only ever dereferenced
    /// with ?. in the identity branches. In that case no branch runs and the row keeps only what
    /// Transform gave it.
    /// </summary>
    public static void Get(DriveItem file, FilePermissionCollection permission, IdentitySet userOrGroup,
        HashSet<string> userSetForAItem)
    {
        // Transform runs first, so the identity fields assigned below take precedence over
        // anything it sets.
        var newPermission = new FilePermissionUser();
        newPermission.Transform(file, permission);

        if (userOrGroup?.user is not null)
        {
            newPermission.email = userOrGroup.user.email;
            newPermission.displayname = userOrGroup.user.displayName;
            newPermission.loginName = userOrGroup.user.loginName;
            // A user id that is not a valid Guid is logged and skipped, and guidId then keeps
            // whatever Transform left in it.
            if (userOrGroup.user?.id is not null)
            {
                try
                {
                    newPermission.guidId = new Guid(userOrGroup.user.id);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }

            // This is true when there is no group or the user differs from it in email or display
            // name. It is false when the user entry mirrors the group: for example, user and group
            // both have email "a@x" and the same display name. A user with neither email nor
            // display name also gives false whenever a group is present.
            var aliasMatcherForGroup =
                userOrGroup.group == null ||
                (userOrGroup.user is { email: not null } &&
                 userOrGroup.user.email != userOrGroup.group.email) ||
                (userOrGroup.user is { displayName: not null } &&
                 userOrGroup.user.displayName != userOrGroup.group?.displayName);

            // The same mirror test as above, run against the SharePoint site group.
            var aliasMatcherForSPGroup =
                userOrGroup.siteGroup == null ||
                (userOrGroup.user is { email: not null } &&
                 userOrGroup.user.email != userOrGroup.siteGroup.email) ||
                (userOrGroup.user is { displayName: not null } &&
                 userOrGroup.user.displayName != userOrGroup.siteGroup?.displayName);

            // The user's key goes into permission.HashUsers before the alias tests, so a user
            // entry that mirrors a group is still listed there.
            permission.HashUsers.Add(userOrGroup?.user?.email ?? userOrGroup?.user?.displayName);
            // The entry is treated as a person, and counted in the file's user and external
            // statistics, only when it mirrors neither group.
            if (aliasMatcherForGroup && aliasMatcherForSPGroup)
            {
                newPermission.memberType = (int) SPMemberType.User;
                if (permission.addUserToFileStat)
                {
                    file.hashUsers.Add(userOrGroup?.user?.email ?? userOrGroup?.user?.displayName ?? "Unknown");
                    file.EsharedWithMemberType |= SPMemberType.User;
                }

                // External status is decided from the file's tenant together with the user's email
                // and display name.
                if (SpodUtil.IsExternal(file.tenantIdPk, userOrGroup?.user?.email, userOrGroup?.user?.displayName))
                {
                    permission.isExternal = true;
                    permission.HashExternalUsers.Add(userOrGroup?.user?.email ?? userOrGroup?.user?.displayName);
                    var domain = userOrGroup?.user?.email.GetDomainNameFromEmail();
                    permission.HashExternalDomains.Add(domain);
                    file.isSharedExternally = true;
                    if (permission.addUserToFileStat)
                    {
                        file.externalUsersCount++;
                        file.hashExternalUsers.Add(userOrGroup?.user?.email ?? userOrGroup?.user?.displayName);
                        file.hashExternalDomains.Add(domain);
                        if (domain is not null)
                        {
                            // The domain map is created on first use. Every domain is set to 1
                            // whether it is new or already present, so a value marks that the
                            // domain occurs rather than how often.
                            file.domainTypesStat ??= new();
                            if (file.domainTypesStat.ContainsKey(domain))
                                file.domainTypesStat[domain] = 1;
                            else
                                file.domainTypesStat.Add(domain, 1);
                        }
                    }
                }
                else if (permission.addUserToFileStat && (permission.isInherited || permission.isInheritedFromRoot))
                    file.hashInternalUsersInherited.Add(userOrGroup?.user?.email ?? userOrGroup?.user?.displayName ?? "Unknown");
            }
        }

        // A group overwrites the memberType and identity fields set by the user branch and adds to
        // GroupsCount. Its id must be a Guid string because new Guid is not guarded here.
        if (userOrGroup?.group is not null)
        {
            permission.GroupsCount++;
            newPermission.memberType = (int) SPMemberType.Group;
            newPermission.email = userOrGroup.group.email;
            newPermission.displayname = userOrGroup.group.displayName;
            newPermission.loginName = userOrGroup.group.loginName;
            newPermission.guidId = new Guid(userOrGroup.group.id);
            // The Group flag is set on the file even when addUserToFileStat is false, unlike the
            // User flag above.
            file.EsharedWithMemberType |= SPMemberType.Group;
            if (permission.addUserToFileStat)
            {
                if (!file.hashGroups.Contains(userOrGroup?.group?.email ?? userOrGroup?.group?.displayName ??
                                              userOrGroup?.group?.loginName ?? "Unknown")) // if group is not added to stat then only we need to add it.
                    file.hashGroups.Add(userOrGroup?.group?.email ?? userOrGroup?.group?.displayName ??
                                        userOrGroup?.group?.loginName ?? "Unknown");
            }
        }

        // This mirrors the user branch for a site user. Here the id is an int, and the site user
        // is added to permission.HashUsers later, in the permission summary below.
        if (userOrGroup?.siteUser is not null)
        {
            newPermission.email = userOrGroup.siteUser.email;
            newPermission.displayname = userOrGroup.siteUser.displayName;
            newPermission.loginName = userOrGroup.siteUser.loginName;
            // int.Parse throws on a non-numeric site user id; a null id is skipped.
            if (userOrGroup.siteUser.id is not null)
                newPermission.siteUserorGroupId = int.Parse(userOrGroup.siteUser.id);
            
            // The same mirror tests as for the user, this time comparing the site user with the
            // group and the site group.
            var aliasMatcherForGroup =
                userOrGroup.group == null ||
                (userOrGroup.siteUser is { email: not null } &&
                 userOrGroup.siteUser.email != userOrGroup.group.email) ||
                (userOrGroup.siteUser is { displayName: not null } &&
                 userOrGroup.siteUser.displayName != userOrGroup.group?.displayName);

            var aliasMatcherForSPGroup =
                userOrGroup.siteGroup == null ||
                (userOrGroup.siteUser is { email: not null } &&
                 userOrGroup.siteUser.email != userOrGroup.siteGroup.email) ||
                (userOrGroup.siteUser is { displayName: not null } &&
                 userOrGroup.siteUser.displayName != userOrGroup.siteGroup?.displayName);

            if (aliasMatcherForGroup && aliasMatcherForSPGroup)
            {
                newPermission.memberType = (int) SPMemberType.User;
                if (permission.addUserToFileStat)
                {
                    file.hashUsers.Add(userOrGroup?.siteUser?.email ?? userOrGroup?.siteUser?.displayName ?? "Unknown");
                    file.EsharedWithMemberType |= SPMemberType.User;
                }

                if (SpodUtil.IsExternal(file.tenantIdPk, userOrGroup?.siteUser?.email, userOrGroup?.siteUser?.displayName))
                {
                    permission.isExternal = true;
                    // Unlike the user branch, only the email is recorded here, with no
                    // display-name fallback.
                    permission.HashExternalUsers.Add(userOrGroup.siteUser.email);
                    var domain = userOrGroup?.siteUser?.email.GetDomainNameFromEmail();
                    permission.HashExternalDomains.Add(domain);
                    file.isSharedExternally = true;
                    if (permission.addUserToFileStat)
                    {
                        file.externalUsersCount++;
                        file.hashExternalUsers.Add(userOrGroup?.siteUser?.email ?? userOrGroup?.siteUser?.displayName ?? "Unknown");
                        file.hashExternalDomains.Add(domain);
                        if (domain is not null)
                        {
                            file.domainTypesStat ??= new();
                            if (file.domainTypesStat.ContainsKey(domain))
                                file.domainTypesStat[domain] = 1;
                            else
                                file.domainTypesStat.Add(domain, 1);
                        }
                    }
                }
                else if (permission.addUserToFileStat && (permission.isInherited || permission.isInheritedFromRoot))
                    file.hashInternalUsersInherited.Add(userOrGroup?.siteUser?.email ?? userOrGroup?.siteUser?.displayName ?? "Unknown");
            }
        }

        // The site group is checked last, so when it is present the row's memberType ends up as
        // SharepointGroup whatever the earlier branches set.
        if (userOrGroup?.siteGroup is not null)
        {
            permission.GroupsCount++;
            newPermission.memberType = (int) SPMemberType.SharepointGroup;
            file.EsharedWithMemberType |= SPMemberType.SharepointGroup;
            newPermission.email = userOrGroup.siteGroup.email;
            newPermission.displayname = userOrGroup.siteGroup.displayName;
            newPermission.loginName = userOrGroup.siteGroup.loginName;
            if (userOrGroup.siteGroup.id is not null)
                newPermission.siteUserorGroupId = int.Parse(userOrGroup.siteGroup.id);
            
            if (permission.addUserToFileStat)
            {
                if (!file.hashGroups.Contains(userOrGroup?.siteGroup?.email ?? userOrGroup?.siteGroup?.displayName ??
                                              userOrGroup?.siteGroup?.loginName ?? "Unknown")) // if group is not added to stat then only we need to add it.
                    file.hashGroups.Add(userOrGroup?.siteGroup?.email ?? userOrGroup?.siteGroup?.displayName ??
                                        userOrGroup?.siteGroup?.loginName ?? "Unknown");
            }
        }

        //set domain
        try
        {
            // The domain comes from the final email, which belongs to whichever identity branch
            // ran last.
            newPermission.domain = newPermission.email.GetDomainNameFromEmail();
        }
        catch (Exception)
        {
            //when Email is not available, the getDomainName will be failed
        }

        newPermission.isInherited = permission.isInherited;
        newPermission.isInheritedFromRoot = permission.isInheritedFromRoot;

        // This second external check looks at the row's final identity and counts
        // externalPermissionCount once per call. The branch checks above count external users
        // instead.
        if (SpodUtil.IsExternal(file.tenantIdPk, newPermission.email, newPermission.displayname))
        {
            newPermission.isExternalUser = true;

            permission.isExternal = true;
            if (permission.addUserToFileStat && permission.isExternal)
            {
                file.isSharedExternally = true;
                file.externalPermissionCount++;
            }
        }

        // For the permission summary a group takes priority: a site group is considered only when
        // there is no group.
        if (userOrGroup?.group is not null)
        {
            permission.PermissionType |= SPFilePermissionType.Group;

            var groupLoginName = userOrGroup.group.loginName;
            var groupEmail = userOrGroup.group.email;
            // Link permissions keep their own displayName; other permissions take the identity's
            // name, and the siteUser block below may overwrite it again.
            if (!permission.isLink)
                permission.displayName = userOrGroup.group.displayName;
            if (groupLoginName is not null)
            {
                permission.HashGroupLoginName.Add(groupLoginName);
            }

            permission.HashGroups.Add(groupEmail ?? userOrGroup.group.displayName ?? groupLoginName ?? "Unknown");
            if (groupEmail is null && userOrGroup.group.displayName is null)
                Log.Warn("Unknown Group was added to the driveItem - " + file.name + " - under site " +
                         file.siteName);
        }
        else if (userOrGroup?.siteGroup is not null)
        {
            permission.PermissionType |= SPFilePermissionType.Group;

            var groupLoginName = userOrGroup.siteGroup.loginName;
            var groupEmail = userOrGroup.siteGroup.email;
            var id = userOrGroup.siteGroup.id;
            if (!permission.isLink)
                permission.displayName = userOrGroup.siteGroup.displayName;
            if (groupLoginName is not null)
            {
                permission.HashGroupLoginName.Add(groupLoginName);
            }

            permission.HashGroups.Add(groupEmail ?? userOrGroup.siteGroup.displayName ?? groupLoginName ?? "Unknown");
            if (groupEmail == null && groupLoginName == null && userOrGroup.siteGroup.displayName is null)
                Log.Warn("Unknown Group was added to the driveItem - " + file.name + " - under site " +
                         file.siteName);

            // int.Parse throws when the site group id is not numeric.
            if (id is not null)
                permission.HashId.Add(int.Parse(id));
        }

        // A site user that comes with a group or site group marks the permission as Group and
        // records only its id. A site user on its own marks it User and records its login name,
        // its email or display name, and its id.
        if (userOrGroup?.siteUser is not null)
        {
            var siteLoginName = userOrGroup.siteUser.loginName;
            var siteEmail = userOrGroup.siteUser.email;
            var id = userOrGroup.siteUser.id;
            if (!permission.isLink)
                permission.displayName = userOrGroup.siteUser.displayName;
            if (userOrGroup?.group != null || userOrGroup?.siteGroup != null)
            {
                permission.PermissionType |= SPFilePermissionType.Group;
                if (id is not null)
                    permission.HashId.Add(int.Parse(id));
            }
            else
            {
                permission.PermissionType |= SPFilePermissionType.User;
                if (siteLoginName is not null)
                    permission.HashUserLoginName.Add(siteLoginName);
                if (siteEmail is not null || userOrGroup.siteUser.displayName is not null)
                    permission.HashUsers.Add(siteEmail ?? userOrGroup.siteUser.displayName);
                if (id is not null)
                    permission.HashId.Add(int.Parse(id));
            }
        }

        // The base type is 1 for a link and 2 otherwise, and then a User or Group flag is OR-ed
        // in. SharepointGroup members get the Group flag. For example, a link granted to a person
        // gives 1 | User.
        newPermission._permissionType = (SPFilePermissionType) (permission.isLink ? 1 : 2);
        if (newPermission.memberType == (int) SPMemberType.User)
        {
            newPermission._permissionType |= SPFilePermissionType.User;
        }
        else
        {
            newPermission._permissionType |= SPFilePermissionType.Group;
        }

        newPermission.permissionType = (int) newPermission._permissionType;

        // A missing email falls back to the display name, so the first-seen test below has a key
        // to work with.
        if (newPermission.email == null) newPermission.email = newPermission.displayname;//this is for all users reports in main page


        // For example, if the same email reaches one item through two permissions, the first row
        // gets isFirstSeen true and the second keeps its default.
        if (!userSetForAItem.Contains(newPermission.email)) //For shared users report in main page
        {
            userSetForAItem.Add(newPermission.email);
            newPermission.isFirstSeen = true; 
        }
       
        // The row is appended in every case, whether or not it was first seen.
        permission.UsersInPermission.Add(newPermission);
    }
}
