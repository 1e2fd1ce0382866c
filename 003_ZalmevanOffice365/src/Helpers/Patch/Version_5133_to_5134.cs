/*
 * Runs one-off upgrade steps for the installed product version through a shared
 * BatchExecutionTracker, which is keyed by a patch id built from
 * InstallationConfig.productVersion. Several steps read the last 16 days of stored usage reports
 * through NHibernate criteria. They reduce those reports per tenant with max or distinct-count
 * projections, then publish each tenant's figure and a total under tenant key "0" as app events
 * through Tracker. Other steps change a OneDrive report table's columns, update service app
 * permissions for all tenants, and reuse steps from earlier patch classes. DoPreLoadPatch and
 * DoPatch act only while the tracker reports pending tasks. DoPatch runs its steps in a fixed
 * order and finally marks the batch done and records the tracker's serialized state.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Extensions;
using Zalmevan.Office365.Operations;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.JoinedSubClassMapping;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Helpers.Patch
{
    /// <summary>
    /// This patch is for update version 5.133 to 5.134
    /// if new patching implementation add in this class
    /// </summary>
    public class Version_5133_to_5134
    {
        /// <summary>
        /// Shared by every entry point of this class and created once in the static constructor, so
        /// all pending-task checks and Execute calls go through this one instance.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;
        /// <summary>
        /// The prefix "Patch-" plus the product version; it keys the tracker and is embedded in the
        /// name of each error event written below.
        /// </summary>
        static readonly string patchId;

        /// <summary>
        /// Runs once before the first member access; patchId is assigned first because the tracker
        /// is constructed from it.
        /// </summary>
        static Version_5133_to_5134()
        {
            patchId = "Patch-" + InstallationConfig.productVersion;
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
        }

        /// <summary>
        /// This method use for except patching
        /// </summary>
        public static void NoPatch()
        {
            // Delegates straight to the shared tracker; no patch step runs on this path.
            _batchExecutionTracker.NoPatch();
        }

        /// <summary>
        /// This method use for preloading patch
        /// </summary>
        public static void DoPreLoadPatch()
        {
            // The body runs only while the tracker has pending work. Unlike DoPatch, this path
            // neither calls Done nor records the tracker state as an app event.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    // Only the sample step runs during preload; the discard drops Execute's return
                    // value.
                    _ = _batchExecutionTracker.Execute(nameof(SamplePatchFunction), SamplePatchFunction);
                }
                catch (Exception exception)
                {
                    Log.Exception(exception, " ");
                }
            }
        }

        /// <summary>
        /// This method use for patching
        /// </summary>
        public static void DoPatch()
        {
            // Same guard as preload: with no pending task the whole block, including the finally,
            // is skipped.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");
                    // Steps run one after another in this order. An exception escaping any Execute
                    // call jumps to the catch and skips every later step. The tracker steps in
                    // this class catch their own errors and return true, so a failure inside one
                    // of them does not stop the rest.
                    _ = _batchExecutionTracker.Execute(nameof(SamplePatchFunction), SamplePatchFunction);
                    _ = _batchExecutionTracker.Execute(nameof(ComputeMailboxTypeStats), ComputeMailboxTypeStats);
                    // Reuses the previous patch class's stat-tracker step under the key
                    // "UpdateO365StatTracker2", which differs from the name nameof would give.
                    _ = _batchExecutionTracker.Execute("UpdateO365StatTracker" + 2.ToString(), Version_5132_to_5133.UpdateO365StatTracker);
                    _ = _batchExecutionTracker.Execute(nameof(UsageDataTrackerPatch), UsageDataTrackerPatch);
                    _ = _batchExecutionTracker.Execute(nameof(UserActivityTrackerPatch), UserActivityTrackerPatch);
                    _ = _batchExecutionTracker.Execute(nameof(OneDriveTrackerPatch), OneDriveTrackerPatch);
                    // Runs after OneDriveTrackerPatch, which has already read
                    // OneDriveUsageAccountDetail by the time this step changes that table's
                    // columns.
                    _ = _batchExecutionTracker.Execute(nameof(RenameOneDriveUsageTableColumn), RenameOneDriveUsageTableColumn);
                    _ = _batchExecutionTracker.Execute(nameof(FilesTrackerPatch), FilesTrackerPatch);
                    _ = _batchExecutionTracker.Execute(nameof(TeamsActivityTrackerPatch), TeamsActivityTrackerPatch);
                    _ = _batchExecutionTracker.Execute(nameof(UpdateServiceAppPermission), UpdateServiceAppPermission);
                    // A step from another earlier patch class, keyed by its own method name
                    // through nameof.
                    _ = _batchExecutionTracker.Execute(nameof(Version_5131_to_5132.ChangeAuditTablesColumnTypeVarcharToText), Version_5131_to_5132.ChangeAuditTablesColumnTypeVarcharToText);
                }
                catch (Exception exception)
                {
                    Log.Exception(exception);
                }
                finally
                {
                    // Runs whether the steps finished or one threw, so the batch is marked done
                    // and its serialized state is stored under the version's "-UpdateStatus-Batch"
                    // event.
                    _batchExecutionTracker.Done(true);
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        /// <summary>
        /// Reads active-user counts from the 16-day window and takes, for each tenant, the largest
        /// count per service. It writes one event per service and tenant, then the sum over tenants
        /// under tenant key "0". Example: tenant 4 peaks at 30 Office 365 users and tenant 9 at 12,
        /// so that event gets 30 for "4", 12 for "9" and 42 for "0".
        /// </summary>
        public static bool UserActivityTrackerPatch()
        {
            try
            {
                DateTime reportDate;
                var current = DateTime.Now;
                current = current.Date;
                // Window start is midnight of the day 16 days before today; because the
                // restriction below is Ge, that day itself is included.
                reportDate = current.AddDays(-1 * 16);
                using (var session = DBService.GetSession())
                {
                    var criteria = session.CreateCriteria(typeof(Office365ActiveUserCounts));
                    criteria.Add(Restrictions.Ge("reportDate", reportDate));
                    ProjectionList projList = Projections.ProjectionList();
                    // Result rows are object arrays in projection order: tenantId, then the
                    // office365, sharePoint, teams, oneDrive and yammer maxima. The indexes read
                    // in the loop follow this order.
                    projList.Add(Projections.GroupProperty("tenantId"));
                    projList.Add(Projections.Max("office365"));
                    projList.Add(Projections.Max("sharePoint"));
                    projList.Add(Projections.Max("teams"));
                    projList.Add(Projections.Max("oneDrive"));
                    projList.Add(Projections.Max("yammer"));

                    criteria.SetProjection(projList);
                    IList<object> result = criteria.List<object>();

                    int total_O365_AU = 0;
                    int total_SPO_AU = 0;
                    int total_ODB_AU = 0;
                    int total_Teams_AU = 0;
                    int total_Yammer_AU = 0;

                    foreach (var item in result)
                    {
                        var temp = item as object[];
                        // int.Parse on each value's text needs an integral value inside int range.
                        // Anything else throws to the outer catch after earlier tenants' events
                        // were written and before any total is written.
                        int tenantId = int.Parse(temp[0].ToString());
                        int O365_AU = int.Parse(temp[1].ToString());
                        int SPO_AU = int.Parse(temp[2].ToString());
                        int Teams_AU = int.Parse(temp[3].ToString());
                        int ODB_AU = int.Parse(temp[4].ToString());
                        int Yammer_AU = int.Parse(temp[5].ToString());

                        // These totals are sums of per-tenant maxima, not a maximum of combined
                        // daily counts.
                        total_O365_AU += O365_AU;
                        total_SPO_AU += SPO_AU;
                        total_ODB_AU += ODB_AU;
                        total_Teams_AU += Teams_AU;
                        total_Yammer_AU += Yammer_AU;

                        Tracker.UpdateAppEvent("Office365_Active_Users_" + InstallationConfig.productVersion, tenantId.ToString(), O365_AU);
                        Tracker.UpdateAppEvent("SharePoint_Active_Users_" + InstallationConfig.productVersion, tenantId.ToString(), SPO_AU);
                        Tracker.UpdateAppEvent("Teams_Active_Users_" + InstallationConfig.productVersion, tenantId.ToString(), Teams_AU);
                        Tracker.UpdateAppEvent("OneDrive_Active_Users_" + InstallationConfig.productVersion, tenantId.ToString(), ODB_AU);
                        Tracker.UpdateAppEvent("Yammer_Active_Users_" + InstallationConfig.productVersion, tenantId.ToString(), Yammer_AU);
                    }

                    // Tenant key "0" carries the totals; with no rows, each total is written as 0.
                    Tracker.UpdateAppEvent("Office365_Active_Users_" + InstallationConfig.productVersion, "0", total_O365_AU);
                    Tracker.UpdateAppEvent("SharePoint_Active_Users_" + InstallationConfig.productVersion, "0", total_SPO_AU);
                    Tracker.UpdateAppEvent("Teams_Active_Users_" + InstallationConfig.productVersion, "0", total_Teams_AU);
                    Tracker.UpdateAppEvent("OneDrive_Active_Users_" + InstallationConfig.productVersion, "0", total_ODB_AU);
                    Tracker.UpdateAppEvent("Yammer_Active_Users_" + InstallationConfig.productVersion, "0", total_Yammer_AU);
                }
            }
            catch (Exception exception)
            {
                // The error goes into an app event that carries patchId and into the log; the
                // method returns true either way.
                Tracker.UpdateAppEvent("Tracker-UserActivity-Patch-" + patchId + "-Error", exception.Message);
                Log.Exception(exception);
            }
            return true;
        }

        /// <summary>
        /// Handles three report types in turn, each with its own session and try block. A failure
        /// in one type records an error event naming that type, and the remaining types still run.
        /// Per-tenant values are written at once, while totals are collected per event name and
        /// written under tenant "0" after all types finish.
        /// </summary>
        public static bool UsageDataTrackerPatch()
        {
            try
            {
                List<Type> modulesToProceed = new List<Type>()
                {
                    typeof(SharePointSiteUsageSiteCounts),
                    typeof(TeamsTeamActivityDetail),
                    typeof(Office365GroupsActivityGroupCounts),
                };

                // Keyed by event name, so each report type keeps its own running total; a type
                // that fails midway keeps the partial sum of the rows it already processed.
                Dictionary<string, int> totalDictionary = new Dictionary<string, int>();
                foreach (var module in modulesToProceed)
                {
                    try
                    {
                        DateTime reportDate;
                        var current = DateTime.Now;
                        current = current.Date;
                        reportDate = current.AddDays(-1 * 16);
                        using (var session = DBService.GetSession())
                        {
                            var criteria = session.CreateCriteria(module);
                            ProjectionList projList = Projections.ProjectionList();
                            projList.Add(Projections.GroupProperty("tenantId"));

                            List<object> result = new List<object>();
                            string activeUsersRowName = null;

                            // SharePoint site counts and group counts take each tenant's largest
                            // active value over the window on reportDate. Teams instead counts
                            // distinct teamId values, filtered on reportRefreshDate.
                            if (module == typeof(SharePointSiteUsageSiteCounts))
                            {
                                criteria.Add(Restrictions.Ge("reportDate", reportDate));
                                projList.Add(Projections.Max("active"));
                                criteria.SetProjection(projList);

                                result = criteria.List<object>().ToList();
                                activeUsersRowName = "SharePoint_Active_Sites_" + InstallationConfig.productVersion;
                            }
                            else if (module == typeof(TeamsTeamActivityDetail))
                            {
                                criteria.Add(Restrictions.Ge("reportRefreshDate", reportDate));
                                projList.Add(Projections.CountDistinct("teamId"));
                                criteria.SetProjection(projList);

                                result = criteria.List<object>().ToList();
                                activeUsersRowName = "Active_Teams_" + InstallationConfig.productVersion;
                            }
                            else if (module == typeof(Office365GroupsActivityGroupCounts))
                            {
                                criteria.Add(Restrictions.Ge("reportDate", reportDate));
                                projList.Add(Projections.Max("active"));
                                criteria.SetProjection(projList);

                                result = criteria.List<object>().ToList();
                                activeUsersRowName = "Office365_Active_Groups_" + InstallationConfig.productVersion;
                            }
                            else
                                continue;

                            foreach (var item in result)
                            {
                                // Each row is tenantId followed by the single aggregate. Text that
                                // is not an integer in int range makes int.Parse throw into the
                                // per-type catch.
                                var temp = item as object[];
                                int tenantId = int.Parse(temp[0].ToString());
                                int value = int.Parse(temp[1].ToString());

                                Tracker.UpdateAppEvent(activeUsersRowName, tenantId.ToString(), value);

                                // Creates the entry at 0 the first time an event name is seen, so
                                // the addition below has a value to add to.
                                if (totalDictionary.NotContainsKey(activeUsersRowName))
                                    totalDictionary.Add(activeUsersRowName, 0);
                                totalDictionary[activeUsersRowName] += value;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Tracker.UpdateAppEvent($"Tracker-{module.FullName}-Patch-{patchId}-Error", exception.Message);
                        Log.Exception(exception);
                    }
                }

                // Only event names that produced at least one row get a total; a type with no rows
                // writes no "0" event.
                foreach (var item in totalDictionary)
                {
                    Tracker.UpdateAppEvent(item.Key, "0", item.Value);
                }
            }
            catch (Exception exception)
            {
                // Reached only for errors outside the per-type try blocks; the method still
                // returns true.
                Tracker.UpdateAppEvent(patchId + "-UpdateUsageData-Err", exception.Message);
                Log.Exception(exception);
            }
            return true;
        }

        public static bool ComputeMailboxTypeStats()
        {
            return true;
        }

        /// <summary>
        /// Drops the column named by the underscore form of "siteId" from
        /// OneDriveUsageAccountDetail's table, then renames owner_id to that same name. The drop
        /// comes first so the target name is free for the rename. Only the rename's result is
        /// returned as the step result.
        /// </summary>
        public static bool RenameOneDriveUsageTableColumn()
        {
            DbPatchHelper.DropColumn(typeof(OneDriveUsageAccountDetail), StringUtil.CamelCaseToUnderscroreCase("siteId"));
            return DbPatchHelper.RenameColumnName(typeof(OneDriveUsageAccountDetail), "owner_id", StringUtil.CamelCaseToUnderscroreCase("siteId"));
        }

        /// <summary>
        /// For SharePoint files, OneDrive files and Yammer groups, takes each tenant's largest
        /// total and active counts over the 16-day window and hands each result set to
        /// UpdateCommonData. The three sources share one session but each has its own try block, so
        /// a failing query is logged and the next source still runs.
        /// </summary>
        public static bool FilesTrackerPatch()
        {
            try
            {
                DateTime reportDate;
                var current = DateTime.Now;
                current = current.Date;
                reportDate = current.AddDays(-1 * 16);
                using (var session = DBService.GetSession())
                {
                    var criteria = session.CreateCriteria(typeof(SharePointSiteUsageFileCounts));
                    criteria.Add(Restrictions.Ge("reportDate", reportDate));
                    ProjectionList projList = Projections.ProjectionList();
                    List<object> resultData = new List<object>();
                    int total_SPO_Files = 0;
                    int total_SPO_Active_Files = 0;
                    try
                    {
                        projList.Add(Projections.GroupProperty("tenantId"));
                        projList.Add(Projections.Max("total"));
                        projList.Add(Projections.Max("active"));

                        criteria.SetProjection(projList);
                        // The null-conditional pairs with UpdateCommonData's null check, which
                        // returns before writing any event.
                        resultData = criteria.List<object>()?.ToList();
                        UpdateCommonData("SPO_Total_Files_" + InstallationConfig.productVersion, "SPO_Active_Files_" + InstallationConfig.productVersion, resultData);
                    }
                    catch (Exception exception)
                    {
                        Log.Exception(exception);
                    }

                    //ODB
                    try
                    {
                        // criteria and projList are replaced rather than extended, so the
                        // SharePoint restriction and projections do not carry over to this query.
                        criteria = session.CreateCriteria(typeof(OneDriveUsageFileCounts));
                        criteria.Add(Restrictions.Ge("reportDate", reportDate));
                        projList = Projections.ProjectionList();
                        projList.Add(Projections.GroupProperty("tenantId"));
                        projList.Add(Projections.Max("total"));
                        projList.Add(Projections.Max("active"));

                        criteria.SetProjection(projList);
                        resultData = criteria.List<object>().ToList();
                        UpdateCommonData("OneDrive_Total_Files_" + InstallationConfig.productVersion, "OneDrive_Active_Files_" + InstallationConfig.productVersion, resultData);
                    }
                    catch (Exception exception)
                    {
                        Log.Exception(exception);
                    }

                    //Yammer
                    try
                    {
                        // Same shape as the two queries above: tenantId, then the total and active
                        // maxima, in the order UpdateCommonData reads them.
                        criteria = session.CreateCriteria(typeof(YammerGroupsActivityGroupCounts));
                        criteria.Add(Restrictions.Ge("reportDate", reportDate));
                        projList = Projections.ProjectionList();
                        projList.Add(Projections.GroupProperty("tenantId"));
                        projList.Add(Projections.Max("total"));
                        projList.Add(Projections.Max("active"));

                        criteria.SetProjection(projList);
                        resultData = criteria.List<object>().ToList();
                        UpdateCommonData("Yammer_Total_Groups_" + InstallationConfig.productVersion, "Yammer_Active_Groups_" + InstallationConfig.productVersion, resultData);
                    }
                    catch (Exception exception)
                    {
                        Log.Exception(exception);
                    }
                }
            }
            catch (Exception exception)
            {
                // Catches errors outside the three inner blocks, such as failure to open the
                // session; the method returns true regardless.
                Tracker.UpdateAppEvent("Tracker-Files-Patch-" + patchId + "-Error", exception.Message);
                Log.Exception(exception);
            }
            return true;
        }

        /// <summary>
        /// Expects each row as an object array of tenantId, total and active. It writes per-tenant
        /// events, then the sums under tenant "0". Example: rows (5, 100, 40) and (7, 20, 5) give
        /// total events 100 and 20 and active events 40 and 5, then 120 and 45 for "0". A null list
        /// writes nothing, and an empty list writes 0 for both totals.
        /// </summary>
        public static void UpdateCommonData(string totalString, string activeString, List<object> resultData)
        {
            int total_Active_Files = 0;
            int total_Files = 0;
            if (resultData == null)
                return;

            foreach (var item in resultData)
            {
                var temp = item as object[];
                // Text that is not an integer in int range makes int.Parse throw. The exception
                // leaves this method for the caller's per-source catch, after earlier rows' events
                // are already written and with no totals written.
                int tenantId = int.Parse(temp[0].ToString());
                int totalFiles = int.Parse(temp[1].ToString());
                int activeFiles = int.Parse(temp[2].ToString().ToString());

                total_Files += totalFiles;
                total_Active_Files += activeFiles;

                Tracker.UpdateAppEvent(totalString, tenantId.ToString(), totalFiles);
                Tracker.UpdateAppEvent(activeString, tenantId.ToString(), activeFiles);
            }
            Tracker.UpdateAppEvent(totalString, "0", total_Files);
            Tracker.UpdateAppEvent(activeString, "0", total_Active_Files);
        }

        /// <summary>
        /// Computes the average OneDrive storage per owner, both per tenant and overall, from rows
        /// whose reportRefreshDate falls in the 16-day window.
        /// </summary>
        public static bool OneDriveTrackerPatch()
        {
            try
            {
                DateTime reportDate;
                var current = DateTime.Now;
                current = current.Date;
                reportDate = current.AddDays(-1 * 16);
                using (var session = DBService.GetSession())
                {
                    var criteria = session.CreateCriteria(typeof(OneDriveUsageAccountDetail));
                    Conjunction conjunction = new Conjunction();
                    conjunction.Add(Restrictions.Ge("reportRefreshDate", reportDate));
                    criteria.Add(conjunction);
                    ProjectionList projList = Projections.ProjectionList();
                    projList.Add(Projections.GroupProperty("tenantId"));
                    // Grouping by tenant and owner display name gives one row per owner in each
                    // tenant; owners sharing a display name within a tenant fall into one row.
                    projList.Add(Projections.GroupProperty("ownerDisplayName"));
                    projList.Add(Projections.Max("reportRefreshDate"));
                    // Storage is the largest daily snapshot for that owner inside the window, so
                    // the daily rows are not added together.
                    projList.Add(Projections.Max("storageUsedInBytes"));

                    criteria.SetProjection(projList);
                    IList<object> result = criteria.List<object>();

                    // user_Count counts rows across all tenants and divides the overall average.
                    // The two dictionaries hold per-tenant byte sums and row counts.
                    int user_Count = 0;
                    Dictionary<int, long> tenantIdUsedSize = new Dictionary<int, long>();
                    Dictionary<int, int> tenantIdUserCount = new Dictionary<int, int>();
                    foreach (var item in result)
                    {
                        var temp = item as object[];
                        int tenantId = int.Parse(temp[0].ToString());
                        long usedSize = long.Parse(temp[3].ToString());

                        // Both dictionaries get their first entry for a tenant together, so
                        // checking one of them covers both.
                        if (tenantIdUserCount.NotContainsKey(tenantId))
                        {
                            tenantIdUsedSize[tenantId] = 0;
                            tenantIdUserCount[tenantId] = 0;
                        }
                        user_Count++;
                        tenantIdUserCount[tenantId]++;
                        tenantIdUsedSize[tenantId] += usedSize;
                    }

                    foreach (var tenantIdUser in tenantIdUserCount)
                    {
                        // Per-tenant average rounded to whole bytes, with Math.Round rounding
                        // halves to even by default. Example: owners at 1000 and 2001 bytes give
                        // 3001 / 2 = 1500.5, which rounds to 1500. The byte count is then turned
                        // into a unit and value pair.
                        long used_size = long.Parse(Math.Round(Convert.ToDouble(tenantIdUsedSize[tenantIdUser.Key]) / tenantIdUser.Value, 0).ToString());
                        var converted_byte = used_size.ConvertByteToMemoryUnitAndValue();

                        // The event key joins the tenant id and the unit, such as "3_In_" followed
                        // by the unit, and the value is cast to int.
                        Tracker.UpdateAppEvent("OneDrive_Average_Used_Size_" + InstallationConfig.productVersion, $"{tenantIdUser.Key}_In_{converted_byte.Key}", (int)converted_byte.Value);
                    }

                    // The overall average divides all owners' bytes by all owners, so tenants with
                    // more owners weigh more than in an average of tenant averages. Example: 1000
                    // and 2001 bytes in one tenant plus 999 in another gives 4000 / 3 = 1333.33,
                    // rounded to 1333. With no rows the divisor is 0, the result is NaN,
                    // long.Parse of its text throws, and the catch writes the error event.
                    long total_used_size = long.Parse(Math.Round(Convert.ToDouble(tenantIdUsedSize.Sum(x => x.Value)) / user_Count, 0).ToString());
                    var converted_total_byte = total_used_size.ConvertByteToMemoryUnitAndValue();

                    // The interpolated {0} writes a literal 0, so the overall figure uses tenant
                    // key 0 like the other trackers.
                    Tracker.UpdateAppEvent("OneDrive_Average_Used_Size_" + InstallationConfig.productVersion, $"{0}_In_{converted_total_byte.Key}", (int)converted_total_byte.Value);
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
                Tracker.UpdateAppEvent("Tracker-OneDriveUsage-Patch-" + patchId + "-Error", exception.Message);
            }

            return true;
        }

        /// <summary>
        /// Follows the UserActivityTrackerPatch pattern over Teams user activity counts. It takes
        /// each tenant's largest value over the 16-day window for seven activity kinds, writes them
        /// per tenant, and then writes their sums under tenant "0".
        /// </summary>
        public static bool TeamsActivityTrackerPatch()
        {
            try
            {
                DateTime reportDate;
                var current = DateTime.Now;
                current = current.Date;
                reportDate = current.AddDays(-1 * 16);
                using (var session = DBService.GetSession())
                {
                    var criteria = session.CreateCriteria(typeof(TeamsUserActivityCounts));
                    criteria.Add(Restrictions.Ge("reportDate", reportDate));
                    ProjectionList projList = Projections.ProjectionList();
                    // Row indexes follow this order: 1 team chats, 2 private chats, 3 calls, 4
                    // posts, 5 replies, 6 meetings organized, 7 meetings attended; the loop reads
                    // organized before attended.
                    projList.Add(Projections.GroupProperty("tenantId"));
                    projList.Add(Projections.Max("teamChatMessages"));
                    projList.Add(Projections.Max("privateChatMessages"));
                    projList.Add(Projections.Max("calls"));
                    projList.Add(Projections.Max("postMessages"));
                    projList.Add(Projections.Max("replyMessages"));
                    projList.Add(Projections.Max("meetingsOrganized"));
                    projList.Add(Projections.Max("meetingsAttended"));

                    criteria.SetProjection(projList);
                    IList<object> result = criteria.List<object>();

                    int total_Chats = 0;
                    int total_PvtChats = 0;
                    int total_Calls = 0;
                    int total_PostMessages = 0;
                    int total_ReplyMessages = 0;
                    int total_Meeting_Attended = 0;
                    int total_Meeting_Organized = 0;

                    foreach (var item in result)
                    {
                        var temp = item as object[];
                        // As elsewhere, int.Parse throws on text that is not an integer in int
                        // range, and the outer catch then skips the remaining tenants and all
                        // totals.
                        int tenantId = int.Parse(temp[0].ToString());
                        int chats = int.Parse(temp[1].ToString());
                        int pvtChats = int.Parse(temp[2].ToString());
                        int calls = int.Parse(temp[3].ToString()); ;
                        int postMessages = int.Parse(temp[4].ToString());
                        int replyMessages = int.Parse(temp[5].ToString());
                        int meetingOrg = int.Parse(temp[6].ToString());
                        int meetingAttd = int.Parse(temp[7].ToString());

                        total_Chats += chats;
                        total_PvtChats += pvtChats;
                        total_Calls += calls;
                        total_PostMessages += postMessages;
                        total_ReplyMessages += replyMessages;
                        total_Meeting_Attended += meetingAttd;
                        total_Meeting_Organized += meetingOrg;


                        Tracker.UpdateAppEvent("Teams_Teams_Chats_" + InstallationConfig.productVersion, tenantId.ToString(), chats);
                        Tracker.UpdateAppEvent("Teams_Private_Chats_" + InstallationConfig.productVersion, tenantId.ToString(), pvtChats);
                        Tracker.UpdateAppEvent("Teams_Calls_" + InstallationConfig.productVersion, tenantId.ToString(), calls);
                        Tracker.UpdateAppEvent("Teams_Post_Messages_" + InstallationConfig.productVersion, tenantId.ToString(), postMessages);
                        Tracker.UpdateAppEvent("Teams_Reply_Messages_" + InstallationConfig.productVersion, tenantId.ToString(), replyMessages);
                        Tracker.UpdateAppEvent("Teams_Meeting_Attended_" + InstallationConfig.productVersion, tenantId.ToString(), meetingAttd);
                        Tracker.UpdateAppEvent("Teams_Meeting_Organized_" + InstallationConfig.productVersion, tenantId.ToString(), meetingOrg);

                    }
                    Tracker.UpdateAppEvent("Teams_Teams_Chats_" + InstallationConfig.productVersion, "0", total_Chats);
                    Tracker.UpdateAppEvent("Teams_Private_Chats_" + InstallationConfig.productVersion, "0", total_PvtChats);
                    Tracker.UpdateAppEvent("Teams_Calls_" + InstallationConfig.productVersion, "0", total_Calls);
                    Tracker.UpdateAppEvent("Teams_Post_Messages_" + InstallationConfig.productVersion, "0", total_PostMessages);
                    Tracker.UpdateAppEvent("Teams_Reply_Messages_" + InstallationConfig.productVersion, "0", total_ReplyMessages);
                    Tracker.UpdateAppEvent("Teams_Meeting_Attended_" + InstallationConfig.productVersion, "0", total_Meeting_Attended);
                    Tracker.UpdateAppEvent("Teams_Meeting_Organized_" + InstallationConfig.productVersion, "0", total_Meeting_Organized);
                }
            }
            catch (Exception exception)
            {
                // Logs and records an error event containing patchId; the method still returns
                // true.
                Log.Exception(exception);
                Tracker.UpdateAppEvent("Tracker-TeamsActivity-Patch-" + patchId + "-Error", exception.Message);
            }
            return true;
        }

        /// <summary>
        /// Passes ServiceApplicationType.ZalmevanServiceApplication to ServiceAppManagement for all
        /// tenants, and that call's boolean becomes the step result. Being private, it is reached
        /// only through DoPatch within this class.
        /// </summary>
        static bool UpdateServiceAppPermission() => ServiceAppManagement.UpdateServiceAppPermissionForAllTenants(ServiceApplicationType.ZalmevanServiceApplication);

        /// <summary>
        /// This method use for test
        /// </summary>
        /// <returns></returns>
        public static bool SamplePatchFunction()
        {
            // Does no work and returns true; it is the one step run in both preload and the main
            // patch.
            return true;
        }

        /// <summary>
        /// Generates views for all joined subclasses, then calls
        /// DynamicPersistentModelHelper.RecomputingDPMs, in that order. Unlike the tracker steps,
        /// it returns false when an exception is caught, so a caller can tell failure from success.
        /// </summary>
        public static bool RecreateJoinedSubclassAndDpmViews()
        {
            try
            {
                var joinedSubClassMappingSqlGenerator = new JoinedSubClassMappingSqlGenerator();
                joinedSubClassMappingSqlGenerator.CreateViewsForAllJoinedSubClasses();
                DynamicPersistentModelHelper.RecomputingDPMs();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            return true;
        }
    }
}
