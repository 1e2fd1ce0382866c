/*
 * Queues license additions and removals for a user handled by a UserManagement instance and works
 * out which SKUs to remove. GetLicenseDetails pages through the user's current license details
 * over that instance's Graph client, and the two GetLicenseToRemove overloads compare a current
 * license list with a desired one. UpdateExistingLicense then stores the add and remove lists per
 * action name together with the action's sequence ids. The wrapped UserManagement supplies the
 * Graph client, the user id and whether the user is new.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nito.AsyncEx;
using Microsoft.Identity.Client;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;

using Microsoft.Graph;
using Microsoft.Kiota.Abstractions;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.LicenseDetails;
using Zalmevan.Office365.Util;
using Newtonsoft.Json.Linq;

namespace Zalmevan.Office365.Mgmt.Functions
{
    public class LicenseManagement : IManagementFunction<List<AssignedLicense>>
    {
        public List<AssignedLicense> objectToUpdate { get; set; }
        public List<AssignedLicense> targetObject { get; set; }

        private UserManagement userManagement;

        /// <summary>
        /// Always mirrors the wrapped UserManagement; assignments are ignored.
        /// </summary>
        public bool isObjectToBeAdded
        {
            get { return userManagement.isObjectToBeAdded; }
            set { }
        }

        /// <summary>
        /// Per action name, the property set built by UpdateExistingLicense, holding licenseToAdd
        /// and licenseToRemove entries.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> actionToExecute { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        private Dictionary<string, List<string>> actionSequenceIdLink { get; set; }


        public LicenseManagement(UserManagement userManagement)
        {

            this.userManagement = userManagement;
            objectToUpdate = new List<AssignedLicense>();
            actionToExecute = new Dictionary<string, Dictionary<string, object>>();

            actionSequenceIdLink = new Dictionary<string, List<string>>();

        }

        public List<AssignedLicense> Get()
        {
            return null;
        }

        public List<Microsoft.Graph.Models.LicenseDetails> GetLicenseDetails()
        {
            List<Microsoft.Graph.Models.LicenseDetails> result = new List<Microsoft.Graph.Models.LicenseDetails>();

            // A user still to be added has no licenses in the directory yet, so no request is made
            // and the list comes back empty.
            if (!userManagement.isObjectToBeAdded)
            {
                Microsoft.Graph.Models.LicenseDetailsCollectionResponse licenseDetails = AsyncContext.Run(() => userManagement.graphClient.Users[userManagement.userId].LicenseDetails.GetAsync());
                if (licenseDetails?.Value != null)
                {
                    result.AddRange(licenseDetails.Value);
                }

                // Graph returns results in pages; each OdataNextLink is requested through WithUrl
                // and its Value appended until no further link is given.
                while (licenseDetails.OdataNextLink != null)
                {
                    licenseDetails = AsyncContext.Run(() => userManagement.graphClient.Users[userManagement.userId].LicenseDetails.WithUrl(licenseDetails.OdataNextLink).GetAsync());
                    if (licenseDetails?.Value != null)
                    {
                        result.AddRange(licenseDetails.Value);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns SKU ids present in the existing details but absent from the new assignments; for
        /// example existing {A, B} and new {B, C} give [A]. Entries without a SkuId are skipped on
        /// both sides.
        /// </summary>
        public static List<Guid> GetLicenseToRemove(List<Microsoft.Graph.Models.LicenseDetails> existingLicenseInfo, List<Microsoft.Graph.Models.AssignedLicense> newLicenseInfo)
        {
            // The set holds the desired SKU ids for constant-time lookups; duplicates in the new
            // list collapse, while a SKU repeated in the existing list is added once per
            // occurrence.
            HashSet<Guid> hashset = new HashSet<Guid>();
            List<Guid> licenseToRemove = new List<Guid>();

            try
            {
                if (newLicenseInfo != null)
                {
                    foreach (AssignedLicense subs in newLicenseInfo)
                    {
                        if(subs.SkuId.HasValue)
                        hashset.Add((Guid)subs.SkuId);
                    }
                }

                if (existingLicenseInfo != null)
                {
                    foreach (Microsoft.Graph.Models.LicenseDetails subs in existingLicenseInfo)
                    {
                        if (subs.SkuId.HasValue && !hashset.Contains((Guid)subs.SkuId))
                        {
                            Log.Info("Removing Subscription: " + subs.SkuPartNumber + "|" + subs.Id);
                            licenseToRemove.Add((Guid)subs.SkuId);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and the ids collected so far are returned, so callers
                // receive a possibly partial list rather than an error.
                Log.Exception(ex);
            }

            return licenseToRemove;
        }

        /// <summary>
        /// Same comparison for two AssignedLicense lists, returning nullable ids so the result can
        /// be passed directly as licenseToRemove to UpdateExistingLicense.
        /// </summary>
        public static List<Guid?> GetLicenseToRemove(List<AssignedLicense> existingLicenseInfo, List<AssignedLicense> newLicenseInfo)
        {
            HashSet<Guid> hashset = new HashSet<Guid>();
            List<Guid?> licenseToRemove = new List<Guid?>();

            try
            {
                if (newLicenseInfo != null)
                {
                    foreach (AssignedLicense subs in newLicenseInfo)
                    {
                        if (subs.SkuId.HasValue)
                            hashset.Add((Guid)subs.SkuId);
                    }
                }

                if (existingLicenseInfo != null && existingLicenseInfo.Count()>0)
                {
                    foreach (AssignedLicense subs in existingLicenseInfo)
                    {
                        if (subs.SkuId.HasValue && !hashset.Contains((Guid)subs.SkuId))
                        {
                            Log.Info($"Removing Subscription: {subs.SkuId}");
                            licenseToRemove.Add((Guid)subs.SkuId);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return licenseToRemove;
        }

        /// <summary>
        /// Only records the change: objectToUpdate becomes licenseToAdd or an empty list, and a new
        /// property dictionary is stored under action, replacing any earlier entry for that action.
        /// </summary>
        public void UpdateExistingLicense(List<AssignedLicense> licenseToAdd, List<Guid?> licenseToRemove, String action=null)
        {
            propertiesToBeUpdated = new Dictionary<string, object>();
            objectToUpdate = licenseToAdd != null? licenseToAdd:new List<AssignedLicense>(); 
            propertiesToBeUpdated["licenseToRemove"] = licenseToRemove;
            propertiesToBeUpdated["licenseToAdd"] = licenseToAdd;
            if (!actionToExecute.ContainsKey(action))actionToExecute[action]= new Dictionary<string, object>();
            actionToExecute[action] = propertiesToBeUpdated;
            // Links the action name to its sequence ids in actionSequenceIdLink, as InviteGuest
            // does for invitations.
            GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
        
        }
        public bool Execute()
        {
            bool result = true;

            return result;
        }
    }
}
