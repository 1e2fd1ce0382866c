/*
 * Runs a weekly Quartz job that refreshes user profile photos and then organization data for each
 * tenant selected for sync. Execute calls Start, which checks the static isRunning, isPaused and
 * isStopped flags to refuse a new run while one is active, paused or stopped, and moves the work
 * onto a background Task. For each tenant with a cached service application entry, Collect asks
 * Microsoft Graph for every stored user's 48 and 96 pixel photos, writes changed values back with
 * a SQL update and to the product user profile, and records counts and duration;
 * OrganizationDataCollector.Collect then runs for the same tenant.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Constants;
using static Zalmevan.ProductCore.Essentials.Reporting.Scheduler.SchedulerUtil;
using Zalmevan.Common.Utils;

using Quartz;
using System;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Newtonsoft.Json;
using System.Collections.Generic;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Configurations.Enums;
using System.Diagnostics;
using System.Threading.Tasks;
using Zalmevan.Office365.Operations.Graph.Organization;
using Zalmevan.Office365.Util;

namespace Zalmevan.Office365.Operations.Graph.Photo
{
    public class PhotoCollector : IJob
    {
        static string scheduleName = "office365_photoCollector_job";
        static string groupName = "office365_photoCollector_group";

        /// <summary>
        /// Shared by all instances and the background task: Start sets isRunning and the task's
        /// finally block clears it; isStopped is also checked between users inside Collect.
        /// </summary>
        public static bool isRunning = false;
        public static bool isPaused = false;
        public static bool isStopped = false;
        private static ITrigger trigger;
        private static IScheduler scheduler;
        /// <summary>
        /// Quartz builds jobs with the parameterless constructor, so this stays 0 on scheduled
        /// instances; Collect runs only on instances created with a tenant id.
        /// </summary>
        private int tenantId;
   
        
        /// <summary>
        /// Any failure, including reading the next fire time for the log, is only logged.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                Log.Info("Initializing...");
                trigger = PrepareTrigger("office365_photoCollector_weeklyTrigger",null, PeriodType.Weekly, 22,30, -1, 4, 24, 0);
                scheduler = ScheduleJob<PhotoCollector>(scheduleName, groupName, null, trigger);

                Log.Info($"Schedule Time: " + QuartzUtil.GetNextFireTime(scheduler, scheduleName, groupName).ToLocalTime().ToString());
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        } 

        public PhotoCollector(int tenantId)
        {
            this.tenantId = tenantId;
        }

        public PhotoCollector()
        {

        }

        /// <summary>
        /// Returns true once the background task has started, not when it finishes; false when a
        /// flag blocks the run or setup throws.
        /// </summary>
        public static bool Start(int tenantId)
        {
            try
            {
                 Tracker.UpdateAppEvent($"T:{tenantId} PhotoCollectionSchedule", "Triggered");

                Log.Info($"T:{tenantId} Starting PhotoCollection. Requested Tenant: {tenantId}");

                // Because isRunning is cleared only in the task's finally block, a second Start
                // while the task is active returns false.
                if (isRunning || isPaused || isStopped)
                {
                    Log.Info($"T:{tenantId} Skipping photo collection as Running:{isRunning} Paused:{isPaused} Stopped:{isStopped}");
                    return false;
                }
                else
                    isRunning = true;

                Task task = new Task(() =>
                {
                    Log.Info($"T:{tenantId} Starting PhotoCollection Task for the tenant {tenantId}...");

                    try
                    {
                        List<TenantInfo> tenantList = null;
                        tenantList = TenantInfo.GetTenantsForSync(tenantId, false).ToList();

                        // All selected tenants are processed one after another on this single
                        // task; an exception escaping one tenant's work ends the loop for the
                        // rest.
                        foreach (var tenant in tenantList)
                        {
                            int currentId = tenant.TenantId;
                            // Tenants without a cached entry for this service application are
                            // skipped entirely, with neither photos nor organization data
                            // collected.
                            if (ServiceApplicationInfoCache.Get(currentId, ServiceApplicationName.ZalmeVanServiceApplication) != null)
                            {
                                Log.Info($"T:{tenantId} Starting PhotoCollection the tenant {tenant.TenantFriendlyName}({currentId})...");
                                using (DelegationContext.App)
                                {
                                    new PhotoCollector(currentId).Collect();
                                }
                                Log.Info($"T:{tenantId} Ending PhotoCollection the tenant {tenant.TenantFriendlyName}({currentId})...");

                                Log.Info($"T:{tenantId} Starting OrganizationDataCollection the tenant {tenant.TenantFriendlyName}({currentId})...");
                                using (DelegationContext.App)
                                {
                                    OrganizationDataCollector.Collect(currentId);
                                }
                                Log.Info($"T:{tenantId} Ending OrganizationDataCollection the tenant {tenant.TenantFriendlyName}({currentId})...");
                            }
                        }

                    }
                    catch (Exception ex) { Log.Exception(ex,""); }
                    finally { isRunning = false; }
                    Log.Info($"T:{tenantId} Exiting PhotoCollection Task for the tenant {tenantId}");
                });
                task.Start();
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        private void Collect()
        {
            try
            {
                // Null when no earlier collection has been stored for this tenant; this decides
                // below whether the first-run init file is written.
                var tenantData = ProfileTypeTenantManager.Get("Photo-LastDataCollection", ModulesEnum.office365, tenantId);
                Stopwatch timerTotal = Stopwatch.StartNew();

                ICriterion tenantIdCriterion = Restrictions.Eq(nameof(tenantId), tenantId);
                // {0} is the user's objectId and {1} the size, used twice; for size 48 the path
                // ends in photos/48x48/$value.
                String byPhotoApi = MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "users/{0}/photos/{1}x{1}/$value";
                int noPhoto = 0, withPhoto = 0;

                List<User> list = DBService.FetchDatabaseItems<User>(tenantIdCriterion, null, 1000).ToList();
                foreach (User user in list)
                {
                    try
                    {
                        //Check Photo Available
                        bool hasPhoto = false;
                        string imgString48 = null, imgString96 = null;
                        string photo48UrlForErrorCheck = null, photo96UrlForErrorCheck = null;
                        bool keepStored = false;

                        string photo48Url = String.Format(byPhotoApi, user.objectId, 48);
                        GraphResponse<dynamic> img48 = GraphClient.GetPhoto<dynamic>(tenantId, photo48Url);

                        // A 404 for the small size counts the user as having no photo and skips
                        // the 96 request, so both image strings stay null.
                        if (img48.status == 404)
                        {
                            hasPhoto = false;
                            noPhoto++;
                        }
                        else
                        {
                            photo48UrlForErrorCheck = img48.data;
                            string photo96Url = String.Format(byPhotoApi, user.objectId, 96);
                            photo96UrlForErrorCheck = GraphClient.GetPhoto<dynamic>(tenantId, photo96Url).data;

                            // One size is enough: the missing size copies the other. Example: 48
                            // returns data and 96 returns null, so both columns get the 48 data.
                            if (photo48UrlForErrorCheck != null || photo96UrlForErrorCheck != null)
                            {
                                hasPhoto = true;
                                withPhoto++;

                                imgString48 = photo48UrlForErrorCheck;
                                imgString96 = photo96UrlForErrorCheck;
                                if (imgString96 == null) imgString96 = imgString48;
                                if (imgString48 == null) imgString48 = imgString96;
                            }
                            else
                            {
                                // Neither request returned data, so the stored photo is kept.
                                keepStored = true;
                            }
                        }
                        //Check Photo Available

                        if (!keepStored && (user.hasPhoto != hasPhoto || user.photo48 != imgString48 || user.photo96 != imgString96))
                        {
                            // Reached only when a value differs from what was loaded, so unchanged
                            // users cost no database or profile write.
                            user.hasPhoto = hasPhoto;
                            user.photo48 = imgString48;
                            user.photo96 = imgString96;


                            using (var context = DBService.GetSession())
                            {
                                // Column names come from property names through the underscore
                                // conversion, so renaming these properties changes the SQL.
                                String tenantCriteria = StringUtil.CamelCaseToUnderscroreCase(nameof(tenantId));
                                String photo48String = "";
                                string photo96String = "";
                                String hasPhotoString = "";

                                photo48String = StringUtil.CamelCaseToUnderscroreCase(nameof(user.photo48));
                                photo96String = StringUtil.CamelCaseToUnderscroreCase(nameof(user.photo96));
                                hasPhotoString = StringUtil.CamelCaseToUnderscroreCase(nameof(user.hasPhoto));

                                string tableName = DirectoryObject.GetTableName(typeof(User));

                                // Values go in as bound parameters, and the WHERE clause limits
                                // the update to one user of this tenant.
                                string queryString = $"update {tableName} set {hasPhotoString} = :hasPhoto ," +
                                    $"{photo48String} = :photo48 ," +
                                    $"{photo96String} = :photo96 " +
                                    $"where {tenantCriteria} = :tenantId and {StringUtil.CamelCaseToUnderscroreCase(nameof(user.objectId))} = :objectId";

                                // Null images are stored as empty strings here, while ProductUser
                                // below still receives the null values.
                                var abc = context.CreateSQLQuery(queryString)
                                    .SetParameter("hasPhoto", hasPhoto)
                                    .SetParameter("photo48", imgString48 ?? "")
                                    .SetParameter("photo96", imgString96 ?? "")
                                    .SetParameter("tenantId", tenantId)
                                    .SetParameter("objectId", user.objectId)
                                    .ExecuteUpdate();

                                ProductUser.UpdateUserProfilePicture(user.objectId, tenantId, Zalmevan.Office365.Operations.Delegation.Office365DelegationControl.Tenant.id, hasPhoto, imgString48, imgString96);
                            }
                        }
                        // Checked after each user so a stop takes effect mid-list; returning here
                        // skips the metadata, so this run writes no Photo-LastDataCollection entry
                        // or init file.
                        if (isStopped)
                        {
                            Log.Info($"T:{tenantId} Skipping photo collection as Running:{isRunning} Paused:{isPaused} Stopeed:{isStopped}");
                            return;
                        }

                    }
                    catch (Exception ex)
                    {
                        // A failure for one user is logged and the loop continues with the next
                        // user.
                        Log.Exception(ex);
                    }
                }

                // Duration is whole seconds, truncated: 125.7 seconds elapsed is stored as 125.
                Dictionary<string, object> metaData = new Dictionary<string, object>()
                    { { "time",DateTime.Now },{ "withPhoto",withPhoto },{ "noPhoto",noPhoto },
                        {"duration", (int)timerTotal.Elapsed.TotalSeconds } };
                if (tenantData == null)
                {
                    string data = metaData.ToJsonString(true) ?? "";
                    // Written only when this tenant has no earlier collection entry, into a folder
                    // named by the tenant id.
                    Plugin.Office365.CreateInitFile($"{tenantId}\\initCollection-photo.info", data);
                    Log.Info(data);
                }

                Tracker.UpdateAppEvent($"T:{tenantId} PhotoCollection", metaData.ToJsonString(false));
                // Storing the metadata makes tenantData non-null on later runs, so the init file
                // is not written again.
                ProfileTypeTenantManager.Put("Photo-LastDataCollection", ModulesEnum.office365, metaData, tenantId);
            }
            catch (Exception fatalException)
            {
                // Catches failures outside the per-user loop, such as the initial user fetch or
                // the metadata writes.
                Log.Exception(fatalException);
            }
        }


        /// <summary>
        /// Passes tenant id 0 to Start and completes at once; the collection itself continues on
        /// the background task.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            Start(0);
            return Task.CompletedTask;
        }
    }
}
