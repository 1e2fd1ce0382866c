/*
 * Runs this version's update steps through a batch execution tracker that is keyed by a patch id
 * built from the product version. DoPreLoadPatch and DoPatch do work only when the tracker reports
 * pending tasks, and each step is handed over as a named delegate that returns bool. DoPatch first
 * reuses the view-recreation step from the previous version's class and then runs
 * customRoleDetails. Its finally block marks the batch done and records the serialized tracker as
 * an app event. customRoleDetails reads the non-internal management profiles and their detail rows
 * and classifies each custom role by the delegation id ranges it holds and whether it is assigned.
 * It then sends every tallied counter to Tracker.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Helpers.Patch
{
    /// <summary>
    ///  Helper class to perform post installation patching operations.
    ///  Sample class to be used for creating patch during version updates.
    ///  For example, while creating a patch like 3.4 -> 3.5, use Version_3_4_to_3_5 and create DoPatch() method
    /// </summary>
    public class Version_5134_to_5135
    {
        /// <summary>
        /// The tracker is shared by every method of this class and is created once, in the static
        /// constructor.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker = null;
        private static string patchId = "Patch-" + InstallationConfig.productVersion;
        /// <summary>
        /// Maps a category name to the ids of the profiles that fall in it. Because the field is
        /// static and uses HashSet, running customRoleDetails again adds each profile at most once
        /// per category.
        /// </summary>
        private static Dictionary<string, HashSet<long>> CustomRoleTypes = new Dictionary<string, HashSet<long>>();
        
        static Version_5134_to_5135()
        {
           
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
        }

        /// <summary>
        /// To mark the patch as NOT NEEDED in tracker so that it will be recognized in future executions
        /// </summary>
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        /// <summary>
        /// To be called from PreLoad step of StartupHandlerType. No exceptions raised from this method as it will lead to aborting application startup
        /// Log.Exception only raised for handling. This is used if patching needs to be done before plugins are loaded
        /// Sample code being given in DoPatch() also. You may want to move the code before plugins are loaded for patching.
        /// </summary>
        public static void DoPreLoadPatch()
        {
            // When the tracker has nothing pending, no step runs and nothing is logged.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                }
                catch (Exception exc)
                {
                    Log.Exception(exc, " ");
                }
            }
        }

        /// <summary>
        /// To be called from OnApplicationStarted of StartupHandlerType. No exceptions raised from this method as it will lead to aborting application startup
        /// Log.Exception only raised for handling.
        /// Any method that return false or raises exception should be recalled if any new task has been added after latest patch.
        /// </summary>
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                   

                    Log.Info("Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);

                    // Appending 1.ToString() gives the task name
                    // "RecreateJoinedSubclassAndDpmViews1", so the tracker records this run under
                    // its own name and not the plain method name.
                    _batchExecutionTracker.Execute("RecreateJoinedSubclassAndDpmViews" + 1.ToString(), Version_5133_to_5134.RecreateJoinedSubclassAndDpmViews);
                    // Runs after the view step, and only if that step did not throw, because an
                    // exception there jumps straight to the catch.
                    _batchExecutionTracker.Execute("customRoleDetails", customRoleDetails);
                }
                catch (Exception exc)
                {
                    Log.Exception(exc);
                }
                finally
                {
                    // If exception raised in batch, retry again for all failed methods if latest patch is loaded
                    // To handle this issue, please raise the Exception instead of Log.Exception to not to mark the patch successful
                    // In addition to this, take care of the failed tasks in new new patch.
                    _batchExecutionTracker.Done();

                    // To track batch execution log marking the live process as successful without exception use isLiveProcessSuccessful as true
                    // To track batch execution log marking the live process as successful with exception use isLiveProcessSuccessful as false
                    // Please refer other operation to learn where the event name is used.
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        /// <summary>
        /// Placeholder patch step.
        /// </summary>
        /// <returns></returns>
        public static bool SamplePatchFunction()
        {
            // Always reports success, so this step never causes a retry.
            return true;
        }

        /// <summary>
        /// Tracks usage details of custom and default delegation roles.
        /// </summary>
        /// <returns></returns>
        public static bool customRoleDetails()
        {
            try
            {
                // Internal profiles are dropped here, so they reach neither the custom nor the
                // default branch.
                List<ManagementProfileInfo> managementProfileInfos = DBService.FetchDatabaseItems<ManagementProfileInfo>(
                    top: 1000
                    ).Where(x => !x.isInternal).ToList();
                // Detail rows are fetched in one query for all profiles and matched to their
                // profile below by profileId.
                List<ManagementProfileDetail> managementProfileDetail = DBService.FetchDatabaseItems<ManagementProfileDetail>(
                    top: 1000
                    ).ToList();

                List<ManagementProfileInfo> outOfPatterns = new List<ManagementProfileInfo>();

                // Grouping by profileId means each profile's rows are found with one lookup. Every
                // list in this dictionary has at least one row.
                var managementProfileDetailDictionary = managementProfileDetail
                    .GroupBy(x => x.profileId)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // The outer key is a stat group, either "PersisitentModel_<model>", "CustomRoles"
                // or "RoleReused". The inner key is a counter name within that group.
                Dictionary<string, Dictionary<string, int>> attributeTrackerDictionary = new Dictionary<string, Dictionary<string, int>>();
                // Keyed by the same model names as the persistent-model groups. It holds the
                // distinct filter attribute ids seen for each model.
                Dictionary<string, HashSet<string>> objectAttributesTrackerDictionary = new Dictionary<string, HashSet<string>>();

                // Must run before RoleAssignmentInfo is read in the loop.
                Zalmevan.ProductCore.Essentials.Delegation.Roles.DelegationProfileManager.Initialize();
                foreach (var profile in managementProfileInfos)
                {
                    // Counts the role's assignments and falls back to 0 when the profile has no
                    // entry.
                    long usercount = Zalmevan.ProductCore.Essentials.Delegation.Roles.DelegationProfileManager.RoleAssignmentInfo.ContainsKey(profile.profileId) == true ?
                         Zalmevan.ProductCore.Essentials.Delegation.Roles.DelegationProfileManager.RoleAssignmentInfo[profile.profileId].Count : 0;

                    if(profile.isDefault == false)
                    {
                        if (!managementProfileDetailDictionary.TryGetValue(profile.profileId, out var detailsList))
                        {
                            // A custom profile with no detail rows is skipped entirely and is not
                            // counted even as Unassigned.
                            continue;
                        }
                        foreach (var detail in detailsList)
                        {
                            if (detail.delegationId >= 2 && detail.delegationId <= 6) // O365 modules
                            {
                                // An empty or null model falls back to User, so such a row is
                                // tallied under "PersisitentModel_User".
                                string filterModel = "PersisitentModel_" + (detail.filterPersistentModel.IsNullOrEmpty() ? "User" : detail.filterPersistentModel);
                                if (!attributeTrackerDictionary.ContainsKey(filterModel))
                                {
                                    attributeTrackerDictionary.Add(filterModel, new Dictionary<string, int>());
                                }

                                // This counts detail rows, not profiles, so one profile with two
                                // excluding rows adds 2.
                                if (detail.toInclude == false)
                                {
                                    if (attributeTrackerDictionary[filterModel].ContainsKey("IsNotConditionUsed"))
                                        attributeTrackerDictionary[filterModel]["IsNotConditionUsed"]++;
                                    else attributeTrackerDictionary[filterModel].Add("IsNotConditionUsed", 1);
                                }

                                // Keeps the largest number of rows in one profile that share a
                                // templateId. The count covers all of the profile's rows, not only
                                // those in the 2–6 range. Example: three rows with template 7 and
                                // one with template 9 give a count of 3 for a template-7 row, and
                                // the maximum only ever rises.
                                if (attributeTrackerDictionary[filterModel].ContainsKey("MaxRuleCount"))
                                    attributeTrackerDictionary[filterModel]["MaxRuleCount"] = attributeTrackerDictionary[filterModel]["MaxRuleCount"] > detailsList.Where(x => x.templateId == detail.templateId).Count()
                                        ? attributeTrackerDictionary[filterModel]["MaxRuleCount"] : detailsList.Where(x => x.templateId == detail.templateId).Count();
                                else attributeTrackerDictionary[filterModel].Add("MaxRuleCount", detailsList.Where(x => x.templateId == detail.templateId).Count());

                                // Parses the filter JSON into rules and collects their ids. If the
                                // filter cannot be parsed, the exception ends the whole method
                                // before any event is sent.
                                var attributeNames = new HashSet<string>(detail.filter.DeserializeFromJson<List<Zalmevan.ProductCore.Essentials.Reporting.GlobalFilterRule>>().Select(x => x.id));
                                if (objectAttributesTrackerDictionary.ContainsKey(filterModel)) objectAttributesTrackerDictionary[filterModel].UnionWith(attributeNames);
                                else objectAttributesTrackerDictionary.Add(filterModel, attributeNames);
                            }
                        }

                        // The CustomRoles group is created lazily, on the first custom profile
                        // that has detail rows.
                        if (!attributeTrackerDictionary.ContainsKey("CustomRoles"))
                        {
                            attributeTrackerDictionary.Add("CustomRoles", new Dictionary<string, int>());
                        }

                        // Chooses one of three exclusive categories: both ranges present, only
                        // 2–6, or only 101–103. Example: rows with delegation ids 3 and 102 count
                        // as Created_with-O365+LHS_role. A profile with neither range gets no
                        // Created counter.
                        if (detailsList.Any(x => x.delegationId >= 2 && x.delegationId <= 6) && detailsList.Any(x => x.delegationId >= 101 && x.delegationId <= 103))
                        {
                            if (attributeTrackerDictionary["CustomRoles"].ContainsKey("Created_with-O365+LHS_role"))
                                attributeTrackerDictionary["CustomRoles"]["Created_with-O365+LHS_role"]++;
                            else attributeTrackerDictionary["CustomRoles"].Add("Created_with-O365+LHS_role", 1);

                            // An Assigned counter is raised when the role has at least one
                            // assignment.
                            if(usercount!=0)
                            {
                                if (attributeTrackerDictionary["CustomRoles"].ContainsKey("Assigned_with-O365+LHS_role"))
                                    attributeTrackerDictionary["CustomRoles"]["Assigned_with-O365+LHS_role"]++;
                                else attributeTrackerDictionary["CustomRoles"].Add("Assigned_with-O365+LHS_role", 1);
                            }

                        }
                        else if (detailsList.Any(x => x.delegationId >= 2 && x.delegationId <= 6))// o365 only
                        {
                            if (attributeTrackerDictionary["CustomRoles"].ContainsKey("Created_with-O365_only"))
                                attributeTrackerDictionary["CustomRoles"]["Created_with-O365_only"]++;
                            else attributeTrackerDictionary["CustomRoles"].Add("Created_with-O365_only", 1);

                            if (usercount != 0)
                            {
                                if (attributeTrackerDictionary["CustomRoles"].ContainsKey("Assigned_with-O365_only"))
                                    attributeTrackerDictionary["CustomRoles"]["Assigned_with-O365_only"]++;
                                else attributeTrackerDictionary["CustomRoles"].Add("Assigned_with-O365_only", 1);
                            }
                        }
                        else if (detailsList.Any(x => x.delegationId >= 101 && x.delegationId <= 103)) //role only
                        {
                            if (attributeTrackerDictionary["CustomRoles"].ContainsKey("Created_with-LHS_role_Only"))
                                attributeTrackerDictionary["CustomRoles"]["Created_with-LHS_role_Only"]++;
                            else attributeTrackerDictionary["CustomRoles"].Add("Created_with-LHS_role_Only", 1);

                            if (usercount != 0)
                            {
                                if (attributeTrackerDictionary["CustomRoles"].ContainsKey("Assigned_with-LHS_role_Only"))
                                    attributeTrackerDictionary["CustomRoles"]["Assigned_with-LHS_role_Only"]++;
                                else attributeTrackerDictionary["CustomRoles"].Add("Assigned_with-LHS_role_Only", 1);
                            }
                        }
                        
                    
                        // Counted separately from the categories above, so it also covers profiles
                        // that matched none of them.
                        if (usercount == 0)
                        {
                            if (attributeTrackerDictionary["CustomRoles"].ContainsKey("Unassigned"))
                                attributeTrackerDictionary["CustomRoles"]["Unassigned"]++;
                            else attributeTrackerDictionary["CustomRoles"].Add("Unassigned", 1);
                        }

                        // Default usage tracking
                        if (detailsList.Any(x => x.templateId >= 10201 && x.templateId <= 10601))
                        {
                            // Template ids 10201 to 10601 inclusive mark the use of a default
                            // template. The profile id is recorded in the static map as well as
                            // counted.
                            if (CustomRoleTypes.ContainsKey("DefaultTemplateUsed")) CustomRoleTypes["DefaultTemplateUsed"].Add(profile.profileId);
                            else CustomRoleTypes.Add("DefaultTemplateUsed", new HashSet<long>() { profile.profileId });
                            if (attributeTrackerDictionary["CustomRoles"].ContainsKey("UsedDefault_VirtualScope"))
                                attributeTrackerDictionary["CustomRoles"]["UsedDefault_VirtualScope"]++;
                            else attributeTrackerDictionary["CustomRoles"].Add("UsedDefault_VirtualScope", 1);
                        }
                
                        // Every row must fall in 101–103. Because detailsList is never empty here,
                        // All cannot succeed on an empty list.
                        if (detailsList.All(x => x.delegationId >= 101 && x.delegationId <= 103))
                        {
                            if (CustomRoleTypes.ContainsKey("OnlyLHS_Role")) CustomRoleTypes["OnlyLHS_Role"].Add(profile.profileId);
                            else CustomRoleTypes.Add("OnlyLHS_Role", new HashSet<long>() { profile.profileId });
                        }

                        // More than one assignment counts the role as reused. The RoleReused group
                        // is created with its first counter already set to 1.
                        if(usercount>1)
                        {
                            if (attributeTrackerDictionary.ContainsKey("RoleReused"))
                            {
                                if (attributeTrackerDictionary["RoleReused"].ContainsKey("CustomRole"))
                                    attributeTrackerDictionary["RoleReused"]["CustomRole"]++;
                                else attributeTrackerDictionary["RoleReused"].Add("CustomRole", 1);
                            }
                            else
                            {
                                attributeTrackerDictionary.Add("RoleReused", new Dictionary<string, int>() { { "CustomRole", 1 } });
                            }
                        }
                    
                    }
                    else
                    {
                        // Default profiles feed only the DefaultRole reuse counter. Their detail
                        // rows are never read.
                        if (usercount > 1)
                        {
                            if (attributeTrackerDictionary.ContainsKey("RoleReused"))
                            {
                                if (attributeTrackerDictionary["RoleReused"].ContainsKey("DefaultRole"))
                                    attributeTrackerDictionary["RoleReused"]["DefaultRole"]++;
                                else attributeTrackerDictionary["RoleReused"].Add("DefaultRole", 1);
                            }
                            else
                            {
                                attributeTrackerDictionary.Add("RoleReused", new Dictionary<string, int>() { { "DefaultRole", 1 } });
                            }
                        }
                    }
                }

                // Events are sent only after every profile has been processed. Each counter
                // becomes one event whose label is "group-->counter" and whose value is the count.
                foreach (KeyValuePair<string, Dictionary<string, int>> dictionaryEntry in attributeTrackerDictionary)
                {
                    foreach (KeyValuePair<string, int> keyValuePair in dictionaryEntry.Value)
                    {
                        Tracker.UpdateAppEvent(InstallationConfig.productVersion + "_RoleDetails", (dictionaryEntry.Key + "-->" + keyValuePair.Key), keyValuePair.Value, keyValuePair.Key);
                        // Only persistent-model groups have an attribute set, so the CustomRoles
                        // and RoleReused groups send no attribute event.
                        if(objectAttributesTrackerDictionary.ContainsKey(dictionaryEntry.Key))
                        {
                            // Sends the model's attribute ids as a JSON string, with the number of
                            // distinct ids as the value.
                            Tracker.UpdateAppEvent(InstallationConfig.productVersion + "_AttributeUsedInO365_Delegation", dictionaryEntry.Key + "-->" + (objectAttributesTrackerDictionary[dictionaryEntry.Key].ToJsonString()), objectAttributesTrackerDictionary[dictionaryEntry.Key].Count());
                        }
                    }
                }

                // Reached only after all events have been sent.
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return true;
            }
        }
    }
}
