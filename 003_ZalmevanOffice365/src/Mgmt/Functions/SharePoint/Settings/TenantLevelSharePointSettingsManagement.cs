/*
 * Queues changes to tenant-wide SharePoint Online settings and applies them later as one batch.
 * Each update method records the old and new value in the current ManagementTaskContext, registers
 * its action key through GeneralHelpers.FormActionSequenceIdLink, and stores a deferred work item
 * in clientContexts under that key. Execute then walks clientContexts and picks how to apply each
 * item from its key or its type: a REST call, a CSOM property write, an Action delegate run
 * against the shared tenant object, or a ClientContext with a call already queued. Old values
 * mostly come from targetObject, so Get should fill it before the update methods run.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using Zalmevan.Office365.Mgmt.ManagementObjects;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.ProductCore.Utils;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.Online.SharePoint.TenantManagement;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Util;

namespace Zalmevan.Office365.Mgmt.Functions.SharePoint.Settings
{
    /// <summary>
    /// Implements IManagementFunction&lt;Tenant&gt;. The update methods only record and queue, and
    /// nothing reaches SharePoint until Execute runs. Queuing the same action key twice replaces
    /// the earlier item, because clientContexts is written through its indexer.
    /// </summary>
    public class TenantLevelSharePointSettingsManagement : IManagementFunction<Tenant>
    {
        /// <summary>
        /// Passed to SPOClientContext and to the REST helpers and token fetch, so every context and
        /// request targets this tenant.
        /// </summary>
        public int tenantId;
        /// <summary>
        /// Holds the key of the most recently queued action. Only the methods that assign it use it
        /// as their clientContexts key; the others use string literals directly.
        /// </summary>
        public string action;
        /// <summary>
        /// Shared context that the queued Action delegates write through, via the tenant field.
        /// Execute calls ExecuteQuery on it after each delegate and never disposes it, so later
        /// delegates can still use it.
        /// </summary>
        public ClientContext clientContext;
        /// <summary>
        /// Tenant bound to clientContext; the Action delegates set properties on this object and
        /// call Update on it.
        /// </summary>
        public Tenant tenant;
        /// <summary>
        /// Source of every ClientContext in this class, and of AdminSiteUrl, AdminSiteFullScope and
        /// HostName for the REST calls and URLs.
        /// </summary>
        public SPOClientContext spoClientContext;
        /// <summary>
        /// Context that only Get loads through. It comes from its own call to
        /// GetTenantClientContext, and Get never disposes it.
        /// </summary>
        public ClientContext getterContext;
        /// <summary>
        /// Maps an action key to its queued work item. The value can be an Action, a ClientContext
        /// with a call already queued, an SPOTenantAdminSettings, a TenantDomainNameChange, a
        /// List&lt;object&gt; holding a bool and an int, or null. Execute branches on the key
        /// before it tests the type.
        /// </summary>
        private Dictionary<string, object> clientContexts;
        /// <summary>
        /// Maps an action key to its list of sequence ids. Execute uses it to check management mode
        /// and to report success or errors for each key.
        /// </summary>
        private Dictionary<string, List<string>> actionSequenceIdLink;

        public Tenant objectToUpdate { get; set; }
        /// <summary>
        /// Baseline tenant state that the update methods read for old values and fallbacks. It is
        /// expected to be the result of Get.
        /// </summary>
        public Tenant targetObject { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }

        /// <summary>
        /// Builds the tenant contexts, the shared tenant object and empty queues for a numeric
        /// tenant id.
        /// </summary>
        public TenantLevelSharePointSettingsManagement(int tenantId)
        {
            this.tenantId = tenantId;
            spoClientContext = new SPOClientContext(tenantId);
            clientContext = spoClientContext.GetTenantClientContext();
            tenant = new Tenant(clientContext);
            actionSequenceIdLink = new Dictionary<string, List<string>>();
            clientContexts = new Dictionary<string, object>();
            getterContext = spoClientContext.GetTenantClientContext();
        }

        /// <summary>
        /// Does the same setup as the int constructor, but takes the tenant id from a TenantMgmt.
        /// </summary>
        public TenantLevelSharePointSettingsManagement(TenantMgmt tenantInfo)
        {
            tenantId = tenantInfo.tenantId;
            spoClientContext = new SPOClientContext(tenantId);
            clientContext = spoClientContext.GetTenantClientContext();
            tenant = new Tenant(clientContext);
            actionSequenceIdLink = new Dictionary<string, List<string>>();
            clientContexts = new Dictionary<string, object>();
            getterContext = spoClientContext.GetTenantClientContext();
        }

        /// <summary>
        /// Queues a new SharingCapability. The int is cast to SharingCapabilities when the delegate
        /// runs, not when it is queued.
        /// </summary>
        public void UpdateExternalSharingSettings(int sharingCapability)
        {

            action = "UpdateExternalSharingSettings";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            // The old value casts targetObject?.SharingCapability to int, so targetObject is
            // expected to be set before this call.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                        globalIdentifier: "O365.SpoTenant:SharingCapability".ToLower(),
                        oldValue: (int)targetObject?.SharingCapability,
                        newValue: (int)sharingCapability
                );

            // The delegate only sets the property and calls Update; Execute sends it with
            // clientContext.ExecuteQuery right after invoking it.
            clientContexts[action] = new Action(() =>
            {
                tenant.SharingCapability = (SharingCapabilities)sharingCapability;
                tenant.Update();

            });

        }

        /// <summary>
        /// Queues the default sharing link type; the int is cast to SharingLinkType inside the
        /// delegate.
        /// </summary>
        public void UpdateDefaultSharingLinkType(int defaultLinkType)
        {

            action = "UpdateDefaultSharingLinkType";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                        globalIdentifier: "O365.SpoTenant:DefaultSharingLinkType".ToLower(),
                        oldValue: (int)targetObject?.DefaultSharingLinkType,
                        newValue: (int)defaultLinkType
                );

            clientContexts[action] = new Action(() =>
            {

                tenant.DefaultSharingLinkType = (SharingLinkType)defaultLinkType;
                tenant.Update();

            });

        }

        /// <summary>
        /// Queues the default link permission; deafultLinkPermission is cast to
        /// SharingPermissionType inside the delegate.
        /// </summary>
        public void UpdateDefaultLinkPermission(int deafultLinkPermission)
        {

            action = "UpdateDefaultLinkPermission";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
            globalIdentifier: "O365.SpoTenant:DefaultLinkPermission".ToLower(),
            oldValue: (int)targetObject?.DefaultLinkPermission,
            newValue: (int)deafultLinkPermission
);

            clientContexts[action] = new Action(() =>
            {

                tenant.DefaultLinkPermission = (SharingPermissionType)deafultLinkPermission;
                tenant.Update();

            });

        }

        /// <summary>
        /// Queues the expiry, in days, for anonymous links. It uses -1 to mean that links do not
        /// expire.
        /// </summary>
        public void UpdateAnonymousLinkExpirationInDays(bool expire, int? expireDays = null)
        {

            action = "UpdateAnonymousLinkExpirationInDays";

            // Worked example: expire true with no day count gives 30 days, and expire false gives
            // -1 whatever day count was passed.
            if (expire && expireDays is null)
                            expireDays = 30;

                        if (!expire)
                            expireDays = -1;
                        // Records whether expiry was on before. It is true unless the baseline
                        // stores -1. Example: a baseline of -1 with expire true logs old false and
                        // new true.
                        var expireChange = true;
                        if (targetObject != null && targetObject.RequireAnonymousLinksExpireInDays == -1)
                            expireChange = false;

            // Registration happens after the day count is normalised, but before any change info
            // is added.
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                            globalIdentifier: "O365.SpoTenant:ExpireAnonymousLink".ToLower(),
                            oldValue: expireChange,
                            newValue: expire
                    );

            // expireDays is never null here, because the two branches above always give it a
            // value. That makes the int cast safe.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                        globalIdentifier: "O365.SpoTenant:RequireAnonymousLinksExpireInDays".ToLower(),
                        oldValue: (int)targetObject?.RequireAnonymousLinksExpireInDays,
                        newValue: (int)expireDays
                );

            // The delegate captures expireDays, so the value written is the normalised one.
            clientContexts[action] = new Action(() =>
            {

                tenant.RequireAnonymousLinksExpireInDays = (int)expireDays;
                tenant.Update();

            });

        }

        /// <summary>
        /// Queues the file and folder anonymous link types together and records a separate change
        /// for each.
        /// </summary>
        public void UpdateAnonymousaccesslinks(int filesLinkType, int folderLinkType)
        {

            action = "UpdateAnonymousaccesslinks";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                        globalIdentifier: "O365.SpoTenant:FileAnonymousLinkType".ToLower(),
                        oldValue: (int)targetObject?.FileAnonymousLinkType,
                        newValue: filesLinkType
                );

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                        globalIdentifier: "O365.SpoTenant:FolderAnonymousLinkType".ToLower(),
                        oldValue: (int)targetObject?.FolderAnonymousLinkType,
                        newValue: folderLinkType
                );

            // Both link types are set before the single Update, so they go out in one request when
            // Execute runs ExecuteQuery.
            clientContexts[action] = new Action(() =>
            {
                tenant.FolderAnonymousLinkType = (AnonymousLinkType)folderLinkType;
                tenant.FileAnonymousLinkType = (AnonymousLinkType)filesLinkType;
                tenant.Update();

            });

        }

        /// <summary>
        /// Switches the tenant to an allow list and appends the given domains to the allow list
        /// already in targetObject.
        /// </summary>
        public void AddAllowedDomains(string domains)
        {

            action = "AddAllowedDomains";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            // Example: an existing list "a.com" with new "b.com" becomes "a.com b.com". When there
            // is no baseline or the list is empty, only the new domains are written.
            if (targetObject != null)
            {
                if (targetObject.SharingAllowedDomainList.IsNotNullOrNonEmpty())
                    domains = targetObject?.SharingAllowedDomainList + " " + domains;
            }

            // Both a mode change and a domain change are logged. The old domain value is the allow
            // list, whatever mode was active before.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                globalIdentifier: "O365.SpoTenant:DomainRestrictionMode".ToLower(),
                oldValue: targetObject?.SharingDomainRestrictionMode,
                newValue: SharingDomainRestrictionModes.AllowList
             );
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
            globalIdentifier: "O365.SpoTenant:Domains".ToLower(),
            oldValue: targetObject?.SharingAllowedDomainList,
            newValue: domains
         );

            // The combined string replaces SharingAllowedDomainList as a whole, so the appending
            // above is what keeps the existing entries.
            clientContexts[action] = new Action(() =>
            {
                tenant.SharingDomainRestrictionMode = SharingDomainRestrictionModes.AllowList;
                tenant.SharingAllowedDomainList = domains;
                tenant.Update();

            });

        }

        /// <summary>
        /// The block list counterpart of AddAllowedDomains: it switches to BlockList mode and
        /// appends to the existing block list with a space separator.
        /// </summary>
        public void AddBlockedDomains(string domains)
        {

            action = "AddBlockedDomains";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            // Example: an existing block list "x.com" with new "y.com" is written as "x.com
            // y.com".
            if (targetObject != null)
            {
                if (targetObject.SharingBlockedDomainList.IsNotNullOrNonEmpty())
                    domains = targetObject?.SharingBlockedDomainList + " " + domains;
            }

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                globalIdentifier: "O365.SpoTenant:DomainRestrictionMode".ToLower(),
                oldValue: targetObject?.SharingDomainRestrictionMode,
                newValue: SharingDomainRestrictionModes.BlockList
             );
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
           globalIdentifier: "O365.SpoTenant:Domains".ToLower(),
           oldValue: targetObject?.SharingBlockedDomainList,
           newValue: domains
        );

            clientContexts[action] = new Action(() =>
            {
                tenant.SharingDomainRestrictionMode = SharingDomainRestrictionModes.BlockList;
                tenant.SharingBlockedDomainList = domains;
                tenant.Update();

            });

        }

        /// <summary>
        /// Sets the restriction mode and replaces the matching list with the given domains; nothing
        /// is appended, unlike the Add methods.
        /// </summary>
        public void UpdateAllowedOrBlockedDomains(SharingDomainRestrictionModes mode, string domains)
        {

            action = "UpdateAllowedOrBlockedDomains";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);


            // Null becomes an empty string, so an allow or block list can be cleared by passing
            // null.
            domains = domains ?? string.Empty;

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                       globalIdentifier: "O365.SpoTenant:DomainRestrictionMode".ToLower(),
                       oldValue: targetObject?.SharingDomainRestrictionMode,
                       newValue: mode
                    );

            clientContexts[action] = new Action(() =>
            {
                tenant.SharingDomainRestrictionMode = mode;
                // For a mode other than AllowList or BlockList, only the mode is set and neither
                // domain list is touched.
                if (mode == SharingDomainRestrictionModes.AllowList)
                    tenant.SharingAllowedDomainList = domains;
                else if (mode == SharingDomainRestrictionModes.BlockList)
                    tenant.SharingBlockedDomainList = domains;
                tenant.Update();

            });

            // Called after the delegate is queued. The domain change info therefore follows the
            // mode change info in the task context.
            DomainActionChangeInfoSetter(domains);

        }

        /// <summary>
        /// Logs the domain change in lower case against the list that matches the baseline's
        /// current mode. For example, when the baseline is BlockList, the old value is the lowered
        /// block list. When the mode is neither list, or there is no baseline, the old value is
        /// null.
        /// </summary>
        private void DomainActionChangeInfoSetter(string domains)
        {
            if (targetObject?.SharingDomainRestrictionMode == SharingDomainRestrictionModes.AllowList)
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                    globalIdentifier: "O365.SpoTenant:Domains".ToLower(),
                    oldValue: targetObject?.SharingAllowedDomainList?.ToLower(),
                    newValue: domains?.ToLower()
                 );
            else if (targetObject?.SharingDomainRestrictionMode == SharingDomainRestrictionModes.BlockList)
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                    globalIdentifier: "O365.SpoTenant:Domains".ToLower(),
                    oldValue: targetObject?.SharingBlockedDomainList?.ToLower(),
                    newValue: domains?.ToLower()
                 );
            else
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                    globalIdentifier: "O365.SpoTenant:Domains".ToLower(),
                    oldValue: null,
                    newValue: domains?.ToLower()
                 );
        }

        /// <summary>
        /// Queues the flag that stops external users from resharing, recording the baseline value
        /// as the old value.
        /// </summary>
        public void UpdatePreventExternalUsersFromResharing(bool status)
        {

            action = "UpdatePreventExternalUsersFromResharing";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                globalIdentifier: "O365.SpoTenant:PreventExternalUsersFromResharing".ToLower(),
                oldValue: targetObject?.PreventExternalUsersFromResharing,
                newValue: status
             );

            clientContexts[action] = new Action(() =>
            {

                tenant.PreventExternalUsersFromResharing = status;
                tenant.Update();

            });

        }

        /// <summary>
        /// Queues the conditional access policy for unmanaged devices. The enum value is stored
        /// directly without a cast.
        /// </summary>
        public void UpdateUnmanagedDevices(SPOConditionalAccessPolicyType accessType)
        {

            action = "UpdateUnmanagedDevices";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                        globalIdentifier: "O365.SpoTenant:ConditionalAccessPolicy".ToLower(),
                        oldValue: targetObject?.ConditionalAccessPolicy,
                        newValue: accessType
                );

            clientContexts[action] = new Action(() =>
            {
                tenant.ConditionalAccessPolicy = accessType;
                tenant.Update();

            });

        }

        /// <summary>
        /// Queues IP-based access enforcement together with its allow list. Both are written in one
        /// Update, so the list is always sent along with the flag.
        /// </summary>
        public void UpdateNetworkLocationAccess(bool accessType, string ipAddress)
        {

            action = "UpdateNetworkLocationAccess";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                        globalIdentifier: "O365.SpoTenant:IPAddressEnforcement".ToLower(),
                        oldValue: targetObject?.IPAddressEnforcement,
                        newValue: accessType
                );

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                        globalIdentifier: "O365.SpoTenant:IPAddressAllowList".ToLower(),
                        oldValue: targetObject?.IPAddressAllowList,
                        newValue: ipAddress
                );

            // ipAddress is written as given, including null, and replaces the whole existing allow
            // list.
            clientContexts[action] = new Action(() =>
            {
                tenant.IPAddressEnforcement = accessType;
                tenant.IPAddressAllowList = ipAddress;
                tenant.Update();

            });

        }

        /// <summary>
        /// Queues file requests for anyone. Unlike the other updates, it stores raw values instead
        /// of a delegate, and Execute checks the prerequisites before writing.
        /// </summary>
        public void UpdateFileRequestFromAnyOne(bool accessType, int days)
        {
            // -1 means no expiry, which this property stores as 0. Example: days -1 is queued as
            // 0.
            if (days == -1)
                days = 0;

            // Prerequisites:
            // Need to set folder level link type is View, edit and upload 
            // Tenant level external sharing must be 'Everyone'
            // CoreRequestFilesLinkEnabled(bool) & CoreRequestFilesLinkExpirationInDays(int) combination belongs to file request feature.
            // CSOM doesn't provide the explicit support to enable or disable the file requests. however it provides two properties, CoreRequestFilesLinkEnabled & CoreRequestFilesLinkExpirationInDays.
            // Enabling, When the CoreRequestFilesLinkEnabled is True & when the CoreRequestFilesLinkExpirationInDays is 0. 
            // Disable, When the CoreRequestFilesLinkEnabled is False.  & even though the user set percentage of days, as the CoreRequestFilesLinkEnabled set to 'False' (implicitly setted to use 'Never Expire' and expire links on policy), ultimately file requests disabled there.

            GeneralHelpers.FormActionSequenceIdLink("FileRequestFromAnyOne", actionSequenceIdLink);            

            // Item 0 is the enable flag and item 1 is the day count; the FileRequestFromAnyOne
            // branch in Execute reads them by these positions.
            clientContexts["FileRequestFromAnyOne"] = new List<object> { accessType, days };

            var context = ManagementTaskContext.GetCurrentContext();

            context?.AddChangeInfo(
                 "O365.SpoTenant:CoreRequestFilesLinkEnabled".ToLower(),
                 targetObject?.CoreRequestFilesLinkEnabled,
                 accessType
                );

            // The baseline -1 is mapped to 0 the same way as the new value, so "no expiry"
            // compares as equal on both sides.
            context?.AddChangeInfo(
                 "O365.SpoTenant:CoreRequestFilesLinkExpirationInDays".ToLower(),
                 targetObject?.CoreRequestFilesLinkExpirationInDays == -1 ? 0 : targetObject?.CoreRequestFilesLinkExpirationInDays,
                 days
                );

        }

        /// <summary>
        /// Queues whether the public CDN is enabled.
        /// </summary>
        public void UpdateCDNState(bool state)
        {

            action = "UpdateCDNState";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
            globalIdentifier: "O365.SpoTenant:PublicCdnEnabled".ToLower(),
            oldValue: targetObject?.PublicCdnEnabled,
            newValue: state
            );

            clientContexts[action] = new Action(() =>
                        {
                            tenant.PublicCdnEnabled = state;
                            tenant.Update();

                        });

        }

        /// <summary>
        /// Queues the automatic storage quota setting through the SharePoint admin REST endpoint
        /// instead of CSOM, because the old value is read here and is not among the properties Get
        /// loads.
        /// </summary>
        public void UpdateTenantStorageConfiguration(bool value)
        {

            GeneralHelpers.FormActionSequenceIdLink("UpdateTenantStorage", actionSequenceIdLink);

            // Reads the current TenantAdminSettings with a bearer token from a certificate-based
            // token fetch for the admin scope. The call blocks until the response arrives.
            var response = Zalmevan.ProductCore.Utils.HttpClientUtil.Get(
                                spoClientContext.AdminSiteUrl + "_api/TenantAdminSettings/",
                                tenantId,
                                headers: new Dictionary<string, object>()
                                {
                                        { "Authorization","Bearer "+ ServiceApplicationInfoCache.FetchAccessTokenByCert(tenantId, spoClientContext.AdminSiteFullScope) },
                                        { "Accept","application/json"}
                                }
                            );

            // Reads the response body synchronously through .Result and deserializes it into
            // SPOTenantAdminSettings to get the current AutoQuotaEnabled.
            var existingTenantStoragConfig = JsonConvert.DeserializeObject<SPOTenantAdminSettings>(response.Content.ReadAsStringAsync().Result);

            // Storage mode is logged as 1 for automatic quota and 0 for manual, both for the old
            // and the new value.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
            globalIdentifier: "O365.SpoTenant:StorageMode".ToLower(),
            oldValue: existingTenantStoragConfig.AutoQuotaEnabled.Value ? 1 : 0,
            newValue: value ? 1 : 0
            );

            // Only AutoQuotaEnabled is populated, so the PATCH that Execute sends carries just
            // this one setting.
            var changeSpoTenantConfig = new SPOTenantAdminSettings()
            {
                AutoQuotaEnabled = new Setting<bool>()
                {
                    Value = value
                }
            };

            // Stores the settings object under the key "UpdateTenantStorage"; Execute sends that
            // key as a PATCH to the same TenantAdminSettings URL.
            clientContexts["UpdateTenantStorage"] = changeSpoTenantConfig;

        }

        /// <summary>
        /// Queues the idle session sign-out for unmanaged devices. signOutTime and warningTime are
        /// tick counts: warningTime is how long before sign-out the warning shows, and a null value
        /// counts as zero.
        /// </summary>
        public void UpdateIdleUserSignOutSetting(bool status, long? signOutTime, long? warningTime)
        {

            GeneralHelpers.FormActionSequenceIdLink("UpdateIdleSetting", actionSequenceIdLink);

            // Uses its own context and a local tenant that hides the field, so this call is not
            // sent with the shared clientContext.
            var context = spoClientContext.GetTenantClientContext();
            var tenant = new Tenant(context);
            var clientResult = tenant.GetIdleSessionSignOutForUnmanagedDevices();
            context.ExecuteQuery();

            // The current setting comes back as a comma-separated string. Item 0 is read as a bool
            // and items 1 and 2 as seconds.
            var getresult = clientResult.Value.Split(',');

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                       globalIdentifier: "O365.SpoTenant:IdleSessionSignOut".ToLower(),
                       oldValue: Convert.ChangeType(getresult[0], typeof(bool)),
                       newValue: status
                    );

            long? curWarningTime = null;
            long? difference = null;

            // Example: "True,600,3600" gives an old sign-out time of 3600 s (36,000,000,000 ticks)
            // and an old warning of 3000 s (30,000,000,000 ticks), the gap between the two values.
            if (getresult.Length > 1)
            {
                curWarningTime = TimeSpan.FromSeconds(long.Parse(getresult[2])).Ticks;
                difference = curWarningTime - TimeSpan.FromSeconds(long.Parse(getresult[1])).Ticks;
            }

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                       globalIdentifier: "O365.SpoTenant:SignOutTime".ToLower(),
                       oldValue: curWarningTime,
                       newValue: signOutTime
                    );

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                       globalIdentifier: "O365.SpoTenant:WarningTime".ToLower(),
                       oldValue: difference,
                       newValue: warningTime
                    );

            // Takes the warning point as sign-out minus warning. Example: a sign-out of 3600 s and
            // a warning of 300 s give TimeSpans of 3300 s and 3600 s. The call is only queued on
            // the local context here.
            tenant.SetIdleSessionSignOutForUnmanagedDevices(status, TimeSpan.FromTicks(signOutTime.GetValueOrDefault() - warningTime.GetValueOrDefault()), TimeSpan.FromTicks(signOutTime.GetValueOrDefault()));

            // The context with the queued call is stored as the work item. Execute reaches it in
            // its final branch, which runs ExecuteClientContext on it and so disposes it.
            clientContexts["UpdateIdleSetting"] = context;

        }

        /// <summary>
        /// Queues the flag that allows legacy authentication protocols; the property is set to the
        /// value passed as status.
        /// </summary>
        public void BlockNonModernAuthApps(bool status)
        {

            action = "BlockNonModernAuthApps";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                        globalIdentifier: "O365.SpoTenant:LegacyAuthProtocolsEnabled".ToLower(),
                        oldValue: targetObject?.LegacyAuthProtocolsEnabled,
                        newValue: status
                );

            clientContexts[action] = new Action(() =>
            {

                tenant.LegacyAuthProtocolsEnabled = status;

                tenant.Update();

            });

        }

        /// <summary>
        /// Queues the tenant file version policy. policyType chooses between no expiration, an
        /// explicit day count and automatic expiration, and missing limits fall back to the
        /// baseline and then to fixed defaults.
        /// </summary>
        public void UpdateVersionHistoryLimit(VersionPolicyTrimMode policyType, int? versionLimit, int? limitDays)
        {

            action = "UpdateVersionHistoryLimit";

            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            // VersionPolicyTrimMode: No Expiration - 0 , Explicit - 1 , AutoExpiration - 2
            limitDays = policyType == VersionPolicyTrimMode.NoExpiration ? 0 : (limitDays ?? targetObject?.ExpireVersionsAfterDays ?? 30);
            // Example: Explicit mode with both limits null and a baseline of 100 versions and 90
            // days gives 100 and 90. With no baseline, it gives 500 and 30. NoExpiration always
            // gives 0 days.
            versionLimit = versionLimit ?? targetObject?.MajorVersionLimit ?? 500;

            // The old mode is derived: automatic trimming gives 2, otherwise 0 expiry days gives 0
            // and any other number gives 1. This reads targetObject directly.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
            globalIdentifier: "O365.SpoTenant:EnableAutoExpirationVersionTrim".ToLower(),
            oldValue: targetObject.EnableAutoExpirationVersionTrim ? 2 : (targetObject.ExpireVersionsAfterDays == 0 ? 0 : 1), // As it doesn't have any explicit flag to respond as a Explicit or NoExpiration either, so it needs to resolve with the combination of both (EnableAutoExpirationVersionTrim & ExpireVersionsAfterDays)
            newValue: (int)policyType
         );

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                       globalIdentifier: "O365.SpoTenant:MajorVersionLimit".ToLower(),
                       oldValue: targetObject?.MajorVersionLimit,
                       newValue: versionLimit
                    );

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
                       globalIdentifier: "O365.SpoTenant:ExpireVersionsAfterDays".ToLower(),
                       oldValue: targetObject?.ExpireVersionsAfterDays,
                       newValue: limitDays
                    );

            // The delegate calls SetFileVersionPolicy without tenant.Update. Execute still runs
            // clientContext.ExecuteQuery afterwards, which sends the call.
            clientContexts[action] = new Action(() =>
            {
                if (policyType == VersionPolicyTrimMode.AutoExpiration)
                    tenant.SetFileVersionPolicy(true, (int)versionLimit, (int)limitDays);
                else if (policyType == VersionPolicyTrimMode.NoExpiration)
                    tenant.SetFileVersionPolicy(false, (int)versionLimit, 0);
                else
                    tenant.SetFileVersionPolicy(false, (int)versionLimit, (int)limitDays);

            });

        }

        /// <summary>
        /// Queues a swap that makes newRootSite the tenant root and moves the current root to a
        /// timestamped archive URL under /sites.
        /// </summary>
        public void ReplaceRootSite(string newRootSite)
        {

            GeneralHelpers.FormActionSequenceIdLink("ReplaceRootSite", actionSequenceIdLink);

            var context = spoClientContext.GetTenantClientContext();

            var tenant = new Tenant(context);

            // The current root URL is built from HostName on the sharepoint.com domain and is not
            // read from the tenant.
            var oldSiteUrl = "https://" + spoClientContext.HostName + ".sharepoint.com";

            // The archive path adds the UTC time in yyyy-MM-ddTHHmmssZ form, so each call produces
            // a different archive URL.
            var archievedSiteUrl = oldSiteUrl + "/sites/archive-" + DateTime.UtcNow.ToString("yyyy-MM-ddTHHmmssZ");

            // Two entries describe the swap: the current root moves to the archive URL, and
            // newRootSite moves to the root URL.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
            globalIdentifier: "O365.SpoTenant:ExistingRootSiteUrl".ToLower(),
            oldValue: oldSiteUrl,
            newValue: archievedSiteUrl
         );

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
            globalIdentifier: "O365.SpoTenant:NewRootSiteUrl".ToLower(),
            oldValue: newRootSite,
            newValue: oldSiteUrl
         );

            // Update the default classic SPO site (in the root) with new root site URL.
            tenant.SwapSiteWithSmartGestureOptionForce(newRootSite, oldSiteUrl, archievedSiteUrl, true, true);

            // Stores the context that holds the queued swap call, so Execute runs it in its final
            // branch and disposes the context.
            clientContexts["ReplaceRootSite"] = context;

        }

        /// <summary>
        /// Queues a tenant rename job to newDomainPrefix at scheduledTime. The current HostName is
        /// recorded as the old prefix.
        /// </summary>
        public void ChangeDomainName(string newDomainPrefix, DateTime scheduledTime)
        {

            GeneralHelpers.FormActionSequenceIdLink("ChangeDomainName", actionSequenceIdLink);

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
            globalIdentifier: "O365.SpoTenant:NewDomainPrefix".ToLower(),
            oldValue: spoClientContext.HostName,
            newValue: newDomainPrefix
         );

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo(
            globalIdentifier: "O365.SpoTenant:ScheduledDateTime".ToLower(),
            oldValue: null,
            newValue: scheduledTime
         );

            // The scheduled time is converted to UTC and formatted as yyyy-MM-ddTHH:mm:ssZ for the
            // REST body.
            var changeTenantRenameJob = new TenantDomainNameChange()
            {
                TargetDomainPrefix = newDomainPrefix,
                ScheduledDateTimeInUtc = scheduledTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")
            };

            // Execute POSTs this object to the TenantRenameJobs endpoint of the admin site.
            clientContexts["ChangeDomainName"] = changeTenantRenameJob;

        }

        /// <summary>
        /// Queues cancellation of a pending tenant rename job. No change info is recorded for it.
        /// </summary>
        public void CancelDomainNameChange()
        {

            GeneralHelpers.FormActionSequenceIdLink("CancelDomainNameChange", actionSequenceIdLink);

            // The value is null on purpose. Execute matches this key before any type test and
            // sends a POST with no body.
            clientContexts["CancelDomainNameChange"] = null;
        }

        #region Getter Operation

        /// <summary>
        /// Reads SharingCapability on a fresh context, which ExecuteClientContext disposes. Any
        /// failure is logged and ExternalUserSharingOnly is returned, so callers cannot tell a
        /// failure from a real value.
        /// </summary>
        public int GetExternalSharingSetting()
        {

            try
            {
                var clientContext = spoClientContext.GetTenantClientContext();
                var tenant = new Tenant(clientContext);
                clientContext.Load(tenant);
                this.ExecuteClientContext(clientContext);
                return (int)tenant.SharingCapability;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error while getting spo tenant for TenantId - {tenantId}");
            }
            // Fallback value returned only when the read above throws.
            return (int)SharingCapabilities.ExternalUserSharingOnly;
        }

        /// <summary>
        /// Reads RequireAnonymousLinksExpireInDays on a fresh context. A failure is logged and
        /// gives -1, the same value that UpdateAnonymousLinkExpirationInDays writes for no expiry.
        /// </summary>
        public int GetAnonymousLinkExpirationInDays()
        {

            try
            {
                var clientContext = spoClientContext.GetTenantClientContext();
                var tenant = new Tenant(clientContext);
                clientContext.Load(tenant);
                ExecuteClientContext(clientContext);
                return tenant.RequireAnonymousLinksExpireInDays;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"Error while getting spo tenant for TenantId - {tenantId}");
            }
            return -1;

        }

        /// <summary>
        /// Returns the domain restriction mode and its matching list under the keys
        /// "DomainRestrictionMode" and "Domains". Exceptions are not caught here, unlike the other
        /// getters.
        /// </summary>
        public object GetExternalSharingByDomain()
        {

            var clientContext = spoClientContext.GetTenantClientContext();
            var tenant = new Tenant(clientContext);
            Dictionary<string, object> externalSharingByDomain = new Dictionary<string, object>();

            clientContext.Load(tenant);
            ExecuteClientContext(clientContext);

            // Example: with AllowList the result is the mode plus SharingAllowedDomainList;
            // BlockList gives the block list instead.
            if (tenant.SharingDomainRestrictionMode == SharingDomainRestrictionModes.AllowList)
            {
                externalSharingByDomain.Add("DomainRestrictionMode", SharingDomainRestrictionModes.AllowList);
                externalSharingByDomain.Add("Domains", tenant.SharingAllowedDomainList);
                return externalSharingByDomain;
            }
            else if (tenant.SharingDomainRestrictionMode == SharingDomainRestrictionModes.BlockList)
            {
                externalSharingByDomain.Add("DomainRestrictionMode", SharingDomainRestrictionModes.BlockList);
                externalSharingByDomain.Add("Domains", tenant.SharingBlockedDomainList);
                return externalSharingByDomain;
            }

            // Any other restriction mode gives null, not an empty dictionary.
            return null;
        }


        /// <summary>
        /// Loads the baseline tenant and reports the execution status under the function id
        /// registered for "TenantLevelSharePointSettingsManagement.Get".
        /// </summary>
        public Tenant Get()
        {

                // This lookup runs outside the try, so a failure here propagates to the caller
                // instead of being reported as a failed execution.
                int functionId = ManagementFunctionInfo.Get(nameof(TenantLevelSharePointSettingsManagement) + "." + nameof(Get)).functionId;

                try
                {
                   

                    var tenant = new Tenant(getterContext);

                    // Only these properties are loaded. An update method that reads some other
                    // targetObject property gets an unloaded value, which is why storage and idle
                    // settings fetch their own old values.
                    getterContext.Load(tenant, t => t.ConditionalAccessPolicy, t => t.SharingCapability, t => t.FolderAnonymousLinkType,
                    t => t.CoreRequestFilesLinkEnabled, t => t.CoreRequestFilesLinkExpirationInDays, t => t.IPAddressEnforcement, t => t.IPAddressAllowList,
                    t => t.DefaultSharingLinkType, t => t.DefaultLinkPermission, t => t.RequireAnonymousLinksExpireInDays, t => t.FileAnonymousLinkType,
                    t => t.SharingDomainRestrictionMode, t => t.SharingAllowedDomainList, t => t.SharingBlockedDomainList, t => t.PreventExternalUsersFromResharing,
                    t => t.PublicCdnEnabled, t => t.LegacyAuthProtocolsEnabled, t => t.EnableAutoExpirationVersionTrim, t => t.MajorVersionLimit, t => t.ExpireVersionsAfterDays);

                    // getterContext is not disposed, so it stays usable for later calls to Get.
                    getterContext.ExecuteQuery();

                    Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.updateCurrentExecutionStatus(true, functionId, null, "graphapi");
                    return tenant;
                }
                catch (Exception ex)
                {
                    Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.updateCurrentExecutionStatus(false, functionId, ex, "csom");
                }

            // Reached only after a failure has been reported, so a null baseline means the load
            // failed.
            return null;

        }

        #endregion Getter Operation

        /// <summary>
        /// Applies every queued item, one key at a time. It returns true only when no key was
        /// skipped and none threw; a failure is recorded and the loop moves on to the remaining
        /// keys.
        /// </summary>
        public bool Execute()
        {

            // Starts as true and is set to false by any skipped or failed key.
            bool validationError = true;

            foreach (string key in clientContexts.Keys)
            {                

                try
                {
                    // When the key has sequence ids and management mode is not enabled for them,
                    // the item is skipped and the batch result becomes false.
                    if (actionSequenceIdLink.ContainsKey(key) && !Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[key]))
                    {
                        validationError = false;
                        continue;
                    }

                    // REST keys are tested by name before the Action type test, so each branch
                    // knows the type of its stored object.
                    if (key == "UpdateTenantStorage")
                    {
                        var response = Zalmevan.ProductCore.Utils.HttpClientUtil.Patch<string>(
                                            spoClientContext.AdminSiteUrl + "_api/TenantAdminSettings/",
                                            tenantId,
                                            clientContexts[key],
                                            null,
                                            null,
                                            false,
                                            new Dictionary<string, object>()
                                            {
                                            { "Authorization","Bearer "+ ServiceApplicationInfoCache.FetchAccessTokenByCert(tenantId, spoClientContext.AdminSiteFullScope) },
                                            { "Accept","application/json"}
                                            },
                                            true
                                        );
                    }
                    else if (key == "FileRequestFromAnyOne")
                    {

                        // Need to set folder level link type is View, edit and upload 
                        // Tenant level external sharing must be 'Everyone'

                        var _changeFileReqStatus = clientContexts[key] as List<object>;

                        // Enabling requires the baseline to have sharing set to
                        // ExternalUserAndGuestSharing and the folder link type set to Edit.
                        // Otherwise the exception is caught below and recorded as this key's
                        // error. Disabling skips the check.
                        if ((bool)_changeFileReqStatus[0] && (targetObject.SharingCapability != SharingCapabilities.ExternalUserAndGuestSharing || targetObject.FolderAnonymousLinkType != AnonymousLinkType.Edit))
                            throw new Exception("File Requests can't be enabled due to the following issue(s): " +
                                $" External sharing setting: Not set to 'Anyone.'" +
                                $"  Folder permissions: Must be set to 'View, Edit, and Upload.'" +
                                $" Please ensure these settings are updated and try again.");

                        // File request properties are written on their own fresh context, which
                        // ExecuteClientContext executes and then disposes.
                        var clientContext = spoClientContext.GetTenantClientContext();

                        // CoreRequestFilesLinkEnabled(bool) & CoreRequestFilesLinkExpirationInDays(int) combination belongs to file request feature.
                        // CSOM doesn't provide explicit support to enable or disable the file requests. however it provides two properties.
                        // When the CoreRequestFilesLinkEnabled is True & when the CoreRequestFilesLinkExpirationInDays is 0 'Enabling'. 
                        // & when the CoreRequestFilesLinkEnabled is False  'Disable', even though the user set percentage of days, as the CoreRequestFilesLinkEnabled set to 'False' (implicitly setted to use 'Never Expire' and expire links on policy), ultimately file requests disabled there.
                        var tenant = new Tenant(clientContext);
                        // Reads the enable flag and day count back by position from the list
                        // queued by UpdateFileRequestFromAnyOne.
                        tenant.CoreRequestFilesLinkEnabled = (bool)_changeFileReqStatus[0];
                        tenant.CoreRequestFilesLinkExpirationInDays = (int)_changeFileReqStatus[1];
                        tenant.Update();

                        ExecuteClientContext(clientContext);
                    }
                    else if (key == "ChangeDomainName")
                    {

                        // Creating a tenant rename job (DomainNameChange) using SPO REST API (/TenantRenameJobs).
                        // CSOM doesn't provide direct operations like, modify the tenent name, set the tenant domain, tenant name etc.

                        var response = Zalmevan.ProductCore.Utils.HttpClientUtil.Post<string>(
                                                spoClientContext.AdminSiteUrl + $"_api/TenantRenameJobs?api-version=1.5.17",
                                                tenantId,
                                                clientContexts[key],
                                                null,
                                                null,
                                                false,
                                                new Dictionary<string, object>()
                                                {
                                            { "Authorization","Bearer "+ ServiceApplicationInfoCache.FetchAccessTokenByCert(tenantId, spoClientContext.AdminSiteFullScope) },
                                            { "Accept","application/json"}
                                                },
                                                true
                                            );
                    }
                    else if (key == "CancelDomainNameChange")
                    {

                        // Handling tenant name change using SPO REST API (/TenantRenameJobs/Cancel).

                        //Warning: Cancelling the request will be success when it meets the following criteria 
                        // When the state of the request is Created
                        // When the state of the request is Scheduled & when it comes there, previously atleast once it should be in 'Created' state
                        // Handling this only as we do create the state, not the users, May it will be in Scheduled state such by checking this.

                        var response = Zalmevan.ProductCore.Utils.HttpClientUtil.Post<string>(
                                                                            spoClientContext.AdminSiteUrl + $"_api/TenantRenameJobs/Cancel?api-version=1.5.17",
                                                                            tenantId,
                                                                            null,
                                                                            null,
                                                                            null,
                                                                            false,
                                                                            new Dictionary<string, object>()
                                                                            {
                                            { "Authorization","Bearer "+ ServiceApplicationInfoCache.FetchAccessTokenByCert(tenantId, spoClientContext.AdminSiteFullScope) },
                                            { "Accept","application/json"}
                                                                            },
                                                                            true
                                                                        );
                    }
                    else if (clientContexts[key] is Action)
                    {
                        // The delegate writes to the shared tenant object. ExecuteQuery then sends
                        // those writes at once, so each Action key is its own request.
                        var method = clientContexts[key] as Action;
                        method();
                        // The shared clientContext is executed here without being disposed, so
                        // delegates for later keys can still use it.
                        clientContext.ExecuteQuery();
                    }
                    else
                    {
                        // The remaining values are ClientContexts with calls already queued, from
                        // the idle sign-out or root site swap. Each is executed and then disposed.
                        ExecuteClientContext(((ClientContext)clientContexts[key]));
                    }

                    // Reports success for the sequence ids of this key, and only when its branch
                    // finished without throwing.
                    ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(actionSequenceIdLink[key]);
                }
                catch (Exception ex)
                {
                    // When there is no task context, the error is reported with an empty id list
                    // instead of this key's ids.
                    Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.UpdateExectutionError(ex, ManagementTaskContext.GetCurrentContext() != null ? actionSequenceIdLink[key] : new List<string>(), "csom");

                    validationError = false;
                }
            }
            // Example: three keys where one is skipped for management mode return false, even
            // though the other two were applied.
            return validationError;
        }

        /// <summary>
        /// Sends every pending request on the given context, then disposes it; the context cannot
        /// be used after this returns. It returns true whenever it completes, and exceptions from
        /// ExecuteQuery propagate to the caller.
        /// </summary>
        public bool ExecuteClientContext(ClientContext clientContext)
        {

            clientContext.ExecuteQuery();
            // Disposal follows the query, so objects loaded before it, such as the tenant in the
            // getters, can still be read afterwards.
            clientContext.Dispose();

            return true;

        }
    }
}
