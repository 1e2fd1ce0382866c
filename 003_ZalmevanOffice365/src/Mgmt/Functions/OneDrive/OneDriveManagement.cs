/*
 * Manages a user's OneDrive as a site: it finds the site URL, wraps a
 * SiteLevelSharePointManagement for it, and queues site-admin grants or revokes to run later. Each
 * grant or revoke records an action name, links it to sequence IDs and stages the admin change on
 * siteMgmt. Execute then walks the recorded actions, checks management mode for each one and runs
 * siteMgmt.Execute. Get reads the site straight away and does not touch the queue. If a
 * constructor could not find the user's OneDrive, it stores userErrorMsg, and every later Execute
 * action fails with that message.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Mgmt.Functions.SharePoint;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Utils;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using Zalmevan.Office365.SharePoint.Util;

namespace Zalmevan.Office365.Mgmt.Functions.OneDrive
{
    public class OneDriveManagement : IManagementFunction<Web>
    {
        public int tenantId;
        public string siteUrl;
        public string action;
        public ClientContext clientContext; 
        public ClientContext getterClientContext;
        public Tenant tenant;
        public SPOClientContext spoClientContext;
        public  Web objectToUpdate { get; set; }
        public  Web targetObject { get; set; }
        public  bool isObjectToBeAdded { get; set; }
        public  Dictionary<string, object> propertiesToBeUpdated { get; set; } 
        public  Dictionary<string, string> outputParams { get; set; }
        public  SiteLevelSharePointManagement siteMgmt { get; set; }
        public string userErrorMsg = null;

        private Dictionary<string, object> actionToExecute;
        private Dictionary<string, List<string>> actionSequenceIdLink;

        public OneDriveManagement(int tenantId, string oneDriveUrl)
        {
            InitializeSite(tenantId, oneDriveUrl);
        }
        public OneDriveManagement(TenantMgmt tenantMgmt, string oneDriveUrl)
        {
            InitializeSite(tenantMgmt.tenantId, oneDriveUrl);
        }
        public OneDriveManagement(UserManagement userMgmt)
		{
            try
            {
                // Blocks on the asynchronous Graph call so the constructor finishes synchronously;
                // any failure, including a user without a drive, lands in the catch.
                Microsoft.Graph.Models.Drive drive = AsyncContext.Run(() => userMgmt.graphClient.Users[userMgmt.userId].Drive.GetAsync());
                Uri uri = new Uri(drive.WebUrl);
                string oneDriveUrl = uri.Scheme + "://" + uri.Host + "/" + uri.Segments[1] + uri.Segments[2];
                InitializeSite(userMgmt.tenantId, oneDriveUrl);
            }
			catch(Exception e)
			{
                Log.Exception(e);
                userErrorMsg = "Unable to retrieve Onedrive URL for the user " + userMgmt.userId + ". Please verify whether the user own an Onedrive and try again";
                // No siteMgmt is created here, so the null-conditional grant and revoke calls
                // stage nothing, and Get returns null after its try catches the failure.
                GeneralInitialize(userMgmt.tenantId);
            }               
        }

        private void InitializeSite(int tenantId, string oneDriveUrl)
        {
            this.siteUrl = oneDriveUrl;
            siteMgmt = new SiteLevelSharePointManagement(tenantId, oneDriveUrl);
            GeneralInitialize(tenantId);
        }

        private void GeneralInitialize(int tenantId)
        {
            this.tenantId = tenantId; 
            actionSequenceIdLink = new Dictionary<string, List<string>>();
            actionToExecute = new Dictionary<string, object>();
        }

        public Web Get()
        {
            int functionId = ManagementFunctionInfo.Get("OneDriveManagement.Get").functionId;
            try
            {
                siteMgmt.targetObject = siteMgmt.Getsite(functionId);
                return siteMgmt.targetObject;
            }
            catch(Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        public void GrantAccessToOnedrive(List<string> users)
        {
            action = "GrantAccessToOnedrive";
            // Only the key matters, so a repeated grant adds no second entry while its users still
            // go to siteMgmt; with both grant and revoke queued, siteMgmt.Execute runs once per
            // key.
            actionToExecute[action] = null;
            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            siteMgmt?.AddSiteAdmin(users);
        }

        public void RevokeAccessToOnedrive(List<string> users)
        {
            action = "RevokeAccessToOnedrive";
            actionToExecute[action] = null;
            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            siteMgmt?.RemoveSiteAdmin(users);
        }
                
        public  bool Execute()
        {
            bool result = true;
            foreach (string action in actionToExecute.Keys)
            {
                bool isExecutionError = false;
                try
                {
                    // A linked action whose sequence IDs are not in management mode counts as
                    // failed and is skipped, with no error recorded for it here.
                    if (actionSequenceIdLink.ContainsKey(action) && !GeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[action]))
                    {
                        result = false;
                        isExecutionError = true;
                        continue;
                    }
                    // Thrown inside the try so that the catch records the constructor's error
                    // against this action's sequence IDs.
                    if (userErrorMsg != null) throw new Exception(userErrorMsg);
                    switch (action)
                    {
                        
                        case "GrantAccessToOnedrive":
                        case "RevokeAccessToOnedrive":
                            // Skips the generic success update below for site-admin changes, while
                            // exceptions from siteMgmt.Execute still reach the catch.
                            isExecutionError = true;
                            siteMgmt.Execute();
                            break;

                    }
                    if(!isExecutionError) ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(actionSequenceIdLink[action], null);
                }
                catch (Exception e)
                {
                    // The error is recorded against the action's sequence IDs, result turns false,
                    // and the loop goes on to the remaining actions.
                    GeneralHelpers.UpdateExectutionError(e, actionSequenceIdLink[action], "csom");
                    result = false;
                }
            }
            return result;
        }
        /// <summary>
        /// Disposes the context after running its queries, so the caller must not reuse it; an
        /// exception from ExecuteQuery propagates and skips the disposal.
        /// </summary>
        public  bool ExecuteClientContext(ClientContext clientContext)
        {
            clientContext.ExecuteQuery();
            clientContext.Dispose();
            return true;
        }

    }
}
