namespace Zalmevan.Office365.Mgmt.Functions.SharePoint
{
    /// <summary>
    /// Action names of the SharePoint management functions. Each one keys the function's pending
    /// client contexts and its action sequence ids, so each value is the action's own name, as
    /// the other management functions name theirs.
    /// </summary>
    public static class OfficeConst
    {
        public static class O365Ops
        {
            public const string AddAllowedDomainsForSite = nameof(AddAllowedDomainsForSite);
            public const string AddBlockedDomainsForSite = nameof(AddBlockedDomainsForSite);
            public const string AddGroupMembers = nameof(AddGroupMembers);
            public const string AddGroupOwners = nameof(AddGroupOwners);
            public const string AddUserToSiteGroupInRootSite = nameof(AddUserToSiteGroupInRootSite);
            public const string ArchiveSite = nameof(ArchiveSite);
            public const string AssociateWithExistingHubsite = nameof(AssociateWithExistingHubsite);
            public const string BlockDownloadForUsers = nameof(BlockDownloadForUsers);
            public const string CreateCustomPermissionLevel = nameof(CreateCustomPermissionLevel);
            public const string CreateGroupSite = nameof(CreateGroupSite);
            public const string DeleteGroupSite = nameof(DeleteGroupSite);
            public const string DeleteRedirectSite = nameof(DeleteRedirectSite);
            public const string DeleteSiteFromRecyclebin = nameof(DeleteSiteFromRecyclebin);
            public const string DeleteSpoSite = nameof(DeleteSpoSite);
            public const string FileRequestFromAnyOneForSite = nameof(FileRequestFromAnyOneForSite);
            public const string General = nameof(General);
            public const string RegisterSiteAsHubSite = nameof(RegisterSiteAsHubSite);
            public const string RemoveCustomPermissionLevel = nameof(RemoveCustomPermissionLevel);
            public const string RemoveGroupMembers = nameof(RemoveGroupMembers);
            public const string RemoveGroupOwners = nameof(RemoveGroupOwners);
            public const string RemoveMember = nameof(RemoveMember);
            public const string RemoveOwner = nameof(RemoveOwner);
            public const string RemoveUserFromSiteGroupInRootSite = nameof(RemoveUserFromSiteGroupInRootSite);
            public const string RestoreSite = nameof(RestoreSite);
            public const string SiteSharingPermission = nameof(SiteSharingPermission);
            public const string SiteStorageConfiguration = nameof(SiteStorageConfiguration);
            public const string UnArchiveSite = nameof(UnArchiveSite);
            public const string UpdateAllowedOrBlockedDomainsForSite = nameof(UpdateAllowedOrBlockedDomainsForSite);
            public const string UpdateAnonymousLinkExpirationInDays = nameof(UpdateAnonymousLinkExpirationInDays);
            public const string UpdateCheckout = nameof(UpdateCheckout);
            public const string UpdateCompanyWideSharingLink = nameof(UpdateCompanyWideSharingLink);
            public const string UpdateCustomScriptsStatus = nameof(UpdateCustomScriptsStatus);
            public const string UpdateDefaultLinkPermission = nameof(UpdateDefaultLinkPermission);
            public const string UpdateDefaultSharingLinkType = nameof(UpdateDefaultSharingLinkType);
            public const string UpdateExternalSharingSettings = nameof(UpdateExternalSharingSettings);
            public const string UpdateGuestUserAutoExpireSetting = nameof(UpdateGuestUserAutoExpireSetting);
            public const string UpdateGuestUserExpirationDays = nameof(UpdateGuestUserExpirationDays);
            public const string UpdateHubSiteSettings = nameof(UpdateHubSiteSettings);
            public const string UpdateLimitedAccessUserPermissionLockdownMode = nameof(UpdateLimitedAccessUserPermissionLockdownMode);
            public const string UpdatePrivacy = nameof(UpdatePrivacy);
            public const string UpdateSiteLockState = nameof(UpdateSiteLockState);
            public const string UpdateUrl = nameof(UpdateUrl);
            public const string UpdateVersionHistoryLimitForSite = nameof(UpdateVersionHistoryLimitForSite);
        }

        /// <summary>
        /// Actions recorded when an update is asked for with no values to change.
        /// </summary>
        public static class O365EmptyInputParameters
        {
            public const string UpdateSiteCollectionEmptyProperties = nameof(UpdateSiteCollectionEmptyProperties);
            public const string UpdateHubSiteEmptyProperties = nameof(UpdateHubSiteEmptyProperties);
        }
    }
}
