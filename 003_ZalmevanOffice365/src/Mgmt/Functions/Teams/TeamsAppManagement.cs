/*
 * Manages one Teams app installation in a team, a chat or a user's personal scope through
 * Microsoft Graph. The constructor fixes the installedApps URL for that scope, and, when an
 * installation id is given, the URLs for that single installation and its upgrade. AddApp,
 * UpgradeApp, DeleteApp, Get and GetAppUsingExternalId each only record an action in the shared
 * action field; Execute then sends the matching request and keeps any returned app in
 * OutputObject. The two lookups call Execute themselves, so call Execute directly after a mutating
 * setter, before any lookup overwrites the action.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Mgmt.ManagementEnums;
using Zalmevan.Office365.Mgmt.ManagementObjects;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Mgmt.Functions.Teams
{
    public class TeamsAppManagement : IManagementFunction<TeamsApp>
    {
        private string AppEndpointFormat;
        private string AppCatalogAppEndpointFormat;
        private int tenantId;
        private string teamId;
        private string chatId;
        private string userId;
        /// <summary>
        /// appEndpoint is the installedApps collection for the chosen scope and addAppEndpoint is
        /// the same URL; lookups by external id filter this collection and new installs are posted
        /// to it.
        /// </summary>
        private string appEndpoint;
        private string addAppEndpoint;
        private string appCatalogAppEndpoint;
        /// <summary>
        /// Left null unless the constructor received an installation id, so Get, UpgradeApp and
        /// DeleteApp depend on that constructor.
        /// </summary>
        private string installedAppEndpoint;
        private string upgradeAppEndpoint;
        private string getAppWithAppDefinitionEndpoint;
        /// <summary>
        /// Selects the branch Execute takes; each setter overwrites it, so only the most recent
        /// call counts.
        /// </summary>
        private string action;
        public TeamsApp objectToUpdate { get; set; }
        public TeamsApp targetObject { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public TeamsApp OutputObject { get; set; }
        public Dictionary<string, string> outputParams { get; set; }
        public string errorMessage;

        public TeamsAppManagement(int tenantId, string id, TeamsAppScope teamsAppScope)
        {
            Initialize(tenantId, id, teamsAppScope);
        }

        public TeamsAppManagement(int tenantId, string id, TeamsAppScope teamsAppScope, string appInstallationId)
        {
            Initialize(tenantId, id, teamsAppScope, appInstallationId);
        }

        private void Initialize(int tenantId, string id, TeamsAppScope teamsAppScope, string appInstallationId = null)
        {
            this.tenantId = tenantId;
            // For a team with id "t1", the three placeholders become "Teams", "t1" and
            // "installedApps", giving the Graph v1.0 base followed by "Teams/t1/installedApps".
            AppEndpointFormat = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "{0}/{1}/{2}";
            AppCatalogAppEndpointFormat = MicrosoftEndpointUtil.GetTeamApps(tenantId) + "/{0}";
            objectToUpdate = new TeamsApp();

            if (teamsAppScope == TeamsAppScope.Team)
            {
                teamId = id;
                appEndpoint = AppEndpointFormat.FormatWith("Teams", teamId, "installedApps");
            }
            else if (teamsAppScope == TeamsAppScope.Chat)
            {
                chatId = id;
                appEndpoint = AppEndpointFormat.FormatWith("Chats", chatId, "installedApps");
            }
            else
            {
                // Any scope other than Team or Chat is taken as a user, whose apps live under the
                // extra "teamwork" segment.
                userId = id;
                appEndpoint = AppEndpointFormat.FormatWith("Users", userId, "teamwork/installedApps");
            }

            addAppEndpoint = appEndpoint;

            if (appInstallationId != null)
            {
                // The installation id is appended to the scope collection, and "/upgrade" is
                // appended to that for the upgrade call.
                installedAppEndpoint = addAppEndpoint + "/" + appInstallationId;
                upgradeAppEndpoint = installedAppEndpoint + "/upgrade";
            }
        }

        public bool IsAppAvailable()
        {
            return Get() != null;
        }

        public bool IsAppAvailableUsingExternalId(string externalId)
        {
            return GetAppUsingExternalId(externalId) != null;
        }

        public void AddApp(string teamsAppId)
        {
            AddApp(teamsAppId, null);
        }

        public void AddApp(string teamsAppId, ResourceSpecificPermission[] resourceSpecificPermissions)
        {
            action = "AddApp";
            appCatalogAppEndpoint = AppCatalogAppEndpointFormat.FormatWith(teamsAppId);
            // The request body carries the catalog app URL in Data; Execute posts objectToUpdate
            // to the scope collection.
            objectToUpdate.Data = appCatalogAppEndpoint;

            // Permissions are stored only when supplied; passing null leaves whatever
            // objectToUpdate already holds.
            if(resourceSpecificPermissions != null)
            objectToUpdate.ConsentedPermissionSet.ResourceSpecificPermissions = resourceSpecificPermissions;
        }

        public void UpgradeApp()
        {
            UpgradeApp(null);
        }

        public void UpgradeApp(ResourceSpecificPermission[] resourceSpecificPermissions)
        {
            action = "UpgradeApp";
            if(resourceSpecificPermissions != null)
            objectToUpdate.ConsentedPermissionSet.ResourceSpecificPermissions = resourceSpecificPermissions;
        }

        public void DeleteApp()
        {
            action = "DeleteApp";
        }

        public void UpdateOutputProps()
        {
            ManagementTaskContext.GetCurrentContext()?.setOutputValues(OutputObject, outputParams);
        }

        public TeamsApp Get()
        {
            try
            {
                action = "GetById";
                // Get reuses Execute, which swallows errors and returns false, so a failed request
                // returns null.
                getAppWithAppDefinitionEndpoint = installedAppEndpoint + "?$expand=teamsAppDefinition";
                if (!Execute())
                    return null;
                return OutputObject;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        public TeamsApp GetAppUsingExternalId(string appExternalId)
        {
            try
            {
                action = "Get";
                // Single quotes are doubled, following OData string-literal quoting, so an
                // external id such as O'Neil is sent as 'O''Neil'; the expand adds each app's
                // definition to the result.
                getAppWithAppDefinitionEndpoint = appEndpoint + "?$expand=teamsAppDefinition&$filter=teamsApp/externalId eq '" + appExternalId?.Replace("'", "''") + "'";
                Execute();
                // Execute's result is not checked; on a successful request with no match,
                // OutputObject is null because the "Get" branch takes the first item or none.
                return OutputObject;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        public bool Execute()
        {
            try
            {
                switch (action)
                {
                    case "Get":
                        // The filtered list response is unwrapped and only its first entry is
                        // kept.
                        OutputObject = HttpClientUtil.Get<GraphResponse<TeamsApp>>
                            (getAppWithAppDefinitionEndpoint, tenantId).value.FirstOrDefault();
                        break;
                    case "GetById":
                        OutputObject = HttpClientUtil.Get<TeamsApp>(getAppWithAppDefinitionEndpoint, tenantId);
                        break;
                    case "AddApp":
                        OutputObject = HttpClientUtil.Post<TeamsApp>(addAppEndpoint, tenantId, objectToUpdate);
                        break;
                    case "UpgradeApp":
                        // Upgrade and delete discard the response and leave OutputObject
                        // unchanged.
                        HttpClientUtil.Post<String>(upgradeAppEndpoint, tenantId, requestBody: null);
                        break;
                    case "DeleteApp":
                        HttpClientUtil.Delete<String>(installedAppEndpoint, tenantId);
                        break;
                    // An unknown or unset action sends nothing and still reports success.
                    default:
                        break;
                }
                return true;
            }
            catch (Exception e)
            {
                // errorMessage keeps the text of the latest failure, and Log receives the failing
                // action name.
                errorMessage = e.Message;
                Log.Exception(e, "Error occurred while executing the " + action + " action");
                return false;
            }
        }
    }
}
