using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using NHibernate.Criterion;
using System.Collections.Generic;
using System.Linq;
using System;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Zalmevan.ProductCore.Essentials.CallContext;
using Newtonsoft.Json;
using Attributes = Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes;
namespace Zalmevan.ProductCore.Helpers.Patch
{
    #region Patch for 6.0.0.3
    /// <summary>
    /// Patch to update essentials data of 6.0.0.3 to 6.0.0.4.
    /// </summary>
    public class Essentials_Version_6003_to_6004
    {
        /// <summary>
        /// Shared by both entry points, so their steps are tracked under one patch id; DoPatch
        /// serializes it at the end.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker = null;
        /// <summary>
        /// Made from the product version and the Essentials plugin name only; UpdateReportColumns
        /// also uses it as the prefix of its error app event name.
        /// </summary>
        private static string patchId;

        /// <summary>
        /// Runs before any static member is used, so the tracker is set before any entry point
        /// reads it.
        /// </summary>
        static Essentials_Version_6003_to_6004()//for static variables, this executes only once when the first static method is invoked
        {
            //Initializing Batch execution Tracker:
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + AppEnvironment.Plugins.Plugin.Essentials.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        public static void NoPatch()
        {
            //Called from delegation helper when there is no patch!
            _batchExecutionTracker.NoPatch();
        }


        public static void DoPreLoadPatch()   // Executes before plugins loaded
        {
            // When the tracker reports nothing pending, the whole step list and its log line are
            // skipped.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    // The no-op step and the snapshot refresh come from GeneralPatchHelper, while
                    // the other steps are defined in this class.
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);

                    // Steps run in this order inside one try block, so the snapshot refresh comes
                    // before any attribute row is deleted or rewritten, and a step that throws
                    // stops the rest of the list.
                    _batchExecutionTracker.Execute("RefreshProductCoreSnapshot", GeneralPatchHelper.RefreshProductCoreSnapshot);
                    _batchExecutionTracker.Execute("DropSkypeAttributes", DropSkypeAttributes);
                    _batchExecutionTracker.Execute("UpdateReportColumns", UpdateReportColumns);
                    // The report attribute table is rewritten first and the Attributes table next;
                    // each step saves only its own changed rows.
                    _batchExecutionTracker.Execute("UpdateClientTransformerName", UpdateClientTransformerName);
                    _batchExecutionTracker.Execute("UpdateClientTransformerName_Attributes", UpdateClientTransformerName_Attributes);
                    _batchExecutionTracker.Execute("ClearEditionPacks", ClearEditionPacks);

                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ");
                }
            }
        }
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");

                    PluginStateController.UpdateLoadProgress("Performing Patch...");

                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);

                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                finally
                {
                    // Runs whether or not a step threw, so the tracker is marked done and its
                    // serialized state is stored every time the pending check passes.
                    _batchExecutionTracker.Done(true);
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }


            }
        }

        /// <summary>
        /// Deletes every Attributes row whose persistentModel equals one of the twelve fully
        /// qualified type names below. It returns false only after an exception has been logged.
        /// </summary>
        public static bool DropSkypeAttributes() {
            try
            {
                var skypeModels = new List<string>
                {
                    "Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject.SkypeForBusinessActivityUserDetail",
                    "Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject.SkypeForBusinessDeviceUsageUserDetail",
                    "Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject.SkypeForBusinessOrganizerActivityUserCounts",
                    "Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject.SkypeForBusinessDeviceUsageDistributionUserCounts",
                    "Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject.SkypeForBusinessDeviceUsageUserCounts",
                    "Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject.SkypeForBusinessParticipantActivityUserCounts",
                    "Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject.SkypeForBusinessPeerToPeerActivityUserCounts",
                    "Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject.SkypeForBusinessActivityCounts",
                    "Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject.SkypeForBusinessActivityUserCounts",
                    "Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject.SkypeForBusinessOrganizerActivityMinuteCounts",
                    "Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject.SkypeForBusinessPeerToPeerActivityMinuteCounts",
                    "Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject.SkypeForBusinessParticipantActivityMinuteCounts"};
                // The names go into one IN condition, so a single DeleteDatabaseItems call removes
                // all matching rows and a model must match a name exactly.
                ICriterion criterion = Restrictions.In("persistentModel", skypeModels);
                DBService.DeleteDatabaseItems<Attributes>(criterion);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Clears the profiled report attribute cache for the listed report IDs under the Report
        /// config type, one Clear call per group.
        /// </summary>
        public static bool UpdateReportColumns()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");
                // Report IDs that got updated:
                ProfiledReportAttributesCache.Clear(new List<int> { 60032, 60033, 60108, 60109 }, ProfiledAttributesConfigTypes.Report, true);
                ProfiledReportAttributesCache.Clear(new List<int> { 5000101 }, ProfiledAttributesConfigTypes.Report, true);
            }

            catch (Exception ex)
            {
                // A failure is stored as an app event named patchId plus
                // "-UpdateReportColumns-Err" with the exception message, then logged, and false is
                // returned; any Clear call after the one that threw is skipped.
                Tracker.UpdateAppEvent(patchId + "-UpdateReportColumns-Err", ex.Message);
                Log.Exception(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rewrites ProfiledReportAttributes.clientTransformer by inserting ":" right after the
        /// BooleanTransformer_Type prefix. The IsNotNull criterion keeps null values out, so
        /// StartsWith below is never called on null.
        /// </summary>
        public static bool UpdateClientTransformerName()
        {
            try
            {
                AbstractCriterion criterion = Restrictions.IsNotNull("clientTransformer");

                // The rows are fetched 1000 at a time, so every report attribute is rewritten.
                List<ProfiledReportAttributes> reportAttributes = DBService
                    .FetchDatabaseItems<ProfiledReportAttributes>(criterion, pageSize: 1000).ToList();

                List<ProfiledReportAttributes> modifiedReportAttributes = new List<ProfiledReportAttributes>();
                
                foreach (var attribute in reportAttributes)
                {
                    var targetKey = "BooleanTransformer_Type";
                    // The prefix is 23 characters long, so "BooleanTransformer_TypeX" becomes
                    // "BooleanTransformer_Type:X". A value that already contains a colon anywhere
                    // is skipped, so a second run changes nothing.
                    if (attribute.clientTransformer.StartsWith(targetKey)
                        && !attribute.clientTransformer.Contains(":"))
                    {
                        attribute.clientTransformer = attribute.clientTransformer.Insert(targetKey.Length, ":");
                        modifiedReportAttributes.Add(attribute);
                    }
                }
                // Only the changed rows are passed, and the list is empty when nothing matched.
                DBService.BulkInsertOrUpdate(modifiedReportAttributes, true);
                return true;
            }

            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        public static bool ClearEditionPacks()
        {
            try
            {
                DBService.TruncateTable("license_edition_packs");
                CacheManager.Delete("global-edition-packs"); // for indirect cleaning
                CacheManager.Delete("Global-Product-Items"); 
                Log.Info("License-edition-packs and Global-Product-Items cache cleared in patch.");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Applies the same colon insertion to Attributes rows, checking clientTransformer,
        /// managementClientTransformer, defaultStaticOptionsPropertyName and
        /// managementDefaultStaticOptionsPropertyName one by one.
        /// </summary>
        public static bool UpdateClientTransformerName_Attributes()
        {
            try
            {
                // The instance is used only inside nameof, which gives the bare member name, such
                // as "managementClientTransformer", without reading any value.
                Attributes attributes = new Attributes();
                var targetKey = "BooleanTransformer_Type";

                // Four prefix LIKE conditions are joined with OR, so a row is fetched when any one
                // of the four fields starts with the key.
                AbstractCriterion criterion = Restrictions.Or(
                    Restrictions.Or(Restrictions.Or(Restrictions.Like("clientTransformer", targetKey + "%"),
                            Restrictions.Like(nameof(attributes.managementClientTransformer),   targetKey + "%")),
                            Restrictions.Like(nameof(attributes.defaultStaticOptionsPropertyName), targetKey + "%")),
                    Restrictions.Like(nameof(attributes.managementDefaultStaticOptionsPropertyName), targetKey + "%"));

                List<Attributes> modifiedAttributes = new List<Attributes>();

                foreach (var attribute in DBService.FetchDatabaseItems<Attributes>(criterion, pageSize: 1000))
                {
                    // The ?. together with == true skips null fields. Each field is checked on its
                    // own, so a row matched through one field can still be changed in another.
                    if (attribute.clientTransformer?.StartsWith(targetKey) == true && !attribute.clientTransformer.Contains(":"))
                    {
                        attribute.clientTransformer = attribute.clientTransformer.Insert(targetKey.Length, ":");
                        modifiedAttributes.Add(attribute);
                    }

                    if (attribute.managementClientTransformer?.StartsWith(targetKey) == true && !attribute.managementClientTransformer.Contains(":"))
                    {
                        attribute.managementClientTransformer = attribute.managementClientTransformer.Insert(targetKey.Length, ":");
                        // The same object is added once for each field changed, so a row can
                        // appear in modifiedAttributes up to four times.
                        modifiedAttributes.Add(attribute);
                    }


                    if (attribute.defaultStaticOptionsPropertyName?.StartsWith(targetKey) == true && !attribute.defaultStaticOptionsPropertyName.Contains(":"))
                    {
                        attribute.defaultStaticOptionsPropertyName = attribute.defaultStaticOptionsPropertyName.Insert(targetKey.Length, ":");
                        modifiedAttributes.Add(attribute);
                    }

                    if (attribute.managementDefaultStaticOptionsPropertyName?.StartsWith(targetKey) == true && 
                        !attribute.managementDefaultStaticOptionsPropertyName.Contains(":"))
                    {
                        attribute.managementDefaultStaticOptionsPropertyName = attribute.managementDefaultStaticOptionsPropertyName.Insert(targetKey.Length, ":");
                        modifiedAttributes.Add(attribute);
                    }
                }

                // The rows are updated in one session, where a duplicate entry is the same object,
                // so a row listed more than once is written once.
                DBService.BulkInsertOrUpdate(modifiedAttributes, true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }


        /// <summary>
        /// First makes delegation_id part of the management profile detail primary key, then
        /// prepares configuration delegation for each workflow profile and notifier template within
        /// its product's microservice context.
        /// </summary>
        public static bool updateManagementProfileDetailAndConfigProfileDB()
        {
            try
            {
                Log.Info("Updating ManagementProfileDetail Table PrimaryKeys.......");

                var pkList = DbPatchHelper.GetPrimaryKeyColumns("productcore_delegation_management_profile_detail", false);
                // The key is rebuilt only when delegation_id is missing, so a later run skips this
                // part.
                if (!pkList.Contains("delegation_id"))
                {
                    Log.Info("delegation_id primaryKey is not found in management_profile_detail table");
                    // The new key has these six columns in this order.
                    DbPatchHelper.UpdatePrimaryKey("productcore_delegation_management_profile_detail", 
                        new List<string> { "profile_type", "profile_id","item_id","delegation_id", "version", "draft_id" },
                        false);
                    Log.Info("Updated management_profile_detail primaryKeys successfully");
                }

                // Every fetch and delegation call below runs with no microservice context set and
                // with the app delegation context.
                using (MicroserviceContext.NotSet())
                {
                    using (DelegationContext.App)
                    {
                        foreach (var WorkflowProfile in DBService.FetchDatabaseItems<WorkflowProfile>(pageSize: 1000))
                        {
                            // The service id comes from the profile type and id, and only the
                            // PrepareConfigDelegation call is scoped to that product.
                            var serviceId = ConfigurationProfileServiceIdMap.GetProductIdForCPI(WorkflowProfile.profileType, WorkflowProfile.profileId).ServiceId;
                            using (MicroserviceContext.ForProduct(serviceId))
                            {
                                ConfigurationProfileDelegation.PrepareConfigDelegation(WorkflowProfile);
                            }
                        }

                        // Notifier templates are processed the same way as workflow profiles; each
                        // fetch reads its rows 1000 at a time.
                        foreach (var emailNotifierTemplate in DBService.FetchDatabaseItems<NotifierTemplate>(pageSize: 1000))
                        {
                            // Looks up each template's service id from its profile type and id,
                            // the same way as for workflow profiles.
                            var serviceId = ConfigurationProfileServiceIdMap.GetProductIdForCPI(emailNotifierTemplate.profileType, emailNotifierTemplate.profileId).ServiceId;
                            using (MicroserviceContext.ForProduct(serviceId))
                            {
                                ConfigurationProfileDelegation.PrepareConfigDelegation(emailNotifierTemplate);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Unlike the other steps, this logs through Log.Error with the exception's full
                // ToString text, then returns false.
                Log.Error($"{ex}");
                return false;
            }
        }
    }
    #endregion
}
