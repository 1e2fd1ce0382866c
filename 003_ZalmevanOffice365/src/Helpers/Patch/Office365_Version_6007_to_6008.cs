/*
 * Upgrades the plugin's database in two phases, DoPreLoadPatch and DoPatch, and both phases pass
 * their steps by name to one static BatchExecutionTracker. That tracker is keyed by product
 * version and plugin name. The steps rename and recreate the user MFA view, mark ignorable-folder
 * messages and back-fill mailbox resync times and full-sync flags. They also rewrite stored Graph
 * links to use mailbox ids, reload the PU rule sheets, copy extension attributes and record
 * subscriptions. Index builds run on background tasks under their own trackers. The old MFA view
 * renamed in DoPreLoadPatch is dropped only by DoPatch, so DoPreLoadPatch has to run first.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers.Patch;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.Office365.ExchangeAnalytics.Sync_Data;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using System.Threading.Tasks;
using System.Linq;
using Zalmevan.Office365.Operations.Activity.Schema;
using System.Diagnostics;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.MessageCenter;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Office365_Version_6007_to_6008
    {
        /// <summary>
        /// Shared by NoPatch, DoPreLoadPatch and DoPatch, so every step of both phases is recorded
        /// under one patch id; it is set up by the static constructor before any of them can run.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker = null;

        static string patchId;

        /// <summary>
        /// Name the current MFA view is moved to while the new definition is created;
        /// CreateNewUserMFADetailedView and RebuildViewsOnOldUserMFADetailedView must agree on it,
        /// so it is derived once here.
        /// </summary>
        static readonly string oldUserMFADetailedViewName;

        /// <summary>
        /// Id of a separate tracker for the EmailDI index builds, kept apart from patchId so that
        /// their background progress is tracked on its own.
        /// </summary>
        const string emailDiIndexPatchId = "EmailDiIndexPatchTracker";

        const string sessionIdIndexPatchId = "SessionIdIndexPatchTracker";

        /// <summary>
        /// The static constructor runs before the first use of any static member, so the view name,
        /// patch id and tracker are ready before any phase method is called.
        /// </summary>
        static Office365_Version_6007_to_6008()
        {
            oldUserMFADetailedViewName = $"{UserMFADetailedViewMap.viewName}_old";
            // The id combines the installed product version with the plugin name, so each version
            // upgrade gets its own set of tracked steps.
            patchId = $"Patch-{InstallationConfig.productVersion}-{Plugin.Office365.name}";
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }
        public static void DoPreLoadPatch()
        {
            // Skips the whole phase when the tracker reports no pending task, for example on a
            // restart after every step has been recorded.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);

                    // Renames the existing view before creating the new one; the renamed copy
                    // stays until RebuildViewsOnOldUserMFADetailedView in DoPatch rebuilds
                    // dependent views and drops it.
                    _batchExecutionTracker.Execute("CreateNewUserMFADetailedView", CreateNewUserMFADetailedView);

                    _batchExecutionTracker.Execute("IgnoreableFoldersPatch", IgnoreableFoldersPatch);

                    // Returns quickly after starting a background task, so the steps that follow
                    // are not held up by the index build.
                    _batchExecutionTracker.Execute("AlterEmailDiIndexes", AlterEmailDiIndexes);

                    _batchExecutionTracker.Execute("UpdateEmailDiDelegateResyncTime", UpdateEmailDiDelegateResyncTime);

                    _batchExecutionTracker.Execute("MigrateFullSyncIndicationforEmailDiEntities", MigrateFullSyncIndicationforEmailDiEntities);

                    _batchExecutionTracker.Execute("PatchToChangeUpnToIdInDeltaAndNextLink", PatchToChangeUpnToIdInDeltaAndNextLink);

                    _batchExecutionTracker.Execute("TrackSubscription", TrackSubscription);

                    // The PU rule sheets are reloaded only outside dev mode.
                    if (!AppConfig.IsDevMode)
                        _batchExecutionTracker.Execute("LoadPuRuleXls", LoadPuRuleXls);

                    _batchExecutionTracker.Execute("AlterSessionIdIndexes", AlterSessionIdIndexes);
                }
                catch (Exception ex)
                {
                    // An exception that escapes Execute skips every later step in this phase and
                    // is only logged here.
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

                    // Relies on the view renamed during DoPreLoadPatch.
                    _batchExecutionTracker.Execute("RebuildViewsOnOldUserMFADetailedView", RebuildViewsOnOldUserMFADetailedView);

                    _batchExecutionTracker.Execute("UpdateExtensionProps", UpdateExtensionProps);
                    _batchExecutionTracker.Execute("MessageCenterMap_CreateIndexes", MessageCenterMap.CreateIndexes);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                finally
                {
                    // Runs even when a step throws, so the tracker is closed and its serialized
                    // state is saved as an app event named after the product version.
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent($"{InstallationConfig.productVersion}-UpdateStatus-Batch",
                        JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        /// <summary>
        /// Returns true only when the rename query succeeds and UserMFADetailedViewMap.CreateView
        /// reports success; any exception is logged and turns into false.
        /// </summary>
        public static bool CreateNewUserMFADetailedView()
        {
            try
            {
                using (ISession session = DBService.GetSession())
                {
                    // IF EXISTS lets the rename pass on installs that never had the view, and the
                    // new view is still created after it.
                    session.CreateSQLQuery($"ALTER VIEW IF EXISTS {UserMFADetailedViewMap.viewName} RENAME TO {oldUserMFADetailedViewName}").ExecuteUpdate();
                }
                return UserMFADetailedViewMap.CreateView();
            }
            catch (Exception e) { 
                Log.Exception(e);
            }
            return false;
        }

        /// <summary>
        /// Passes the old view's name as the table to rebuild around, with a callback that drops
        /// the old view; flag holds the value RebuildViewsOnTable returns, or false on an
        /// exception.
        /// </summary>
        public static bool RebuildViewsOnOldUserMFADetailedView()
        {
            bool flag;
            try
            {
                flag = DBService.RebuildViewsOnTable(new List<string>(1) { oldUserMFADetailedViewName },
                    () => { DBService.DropView(oldUserMFADetailedViewName); });
            }
            catch (Exception e)
            {
                Log.Exception(e);
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// Scans users whose onPremisesExtensionAttributes is not null and updates the fifteen
        /// extension attribute columns of each user from that JSON; it returns true only when no
        /// user failed.
        /// </summary>
        public static bool UpdateExtensionProps()
        {
            try
            {
                // The projection fetches only three columns, so each item is an object array of
                // tenantId, objectId and the JSON text, in that order.
                var projection = Projections.ProjectionList().Add(Projections.Property("tenantId"))
                    .Add(Projections.Property("objectId"))
                    .Add(Projections.Property("onPremisesExtensionAttributes"));
                var filter = Restrictions.IsNotNull("onPremisesExtensionAttributes");
                var extNames = "extensionAttribute1,extensionAttribute2,extensionAttribute3,extensionAttribute4,extensionAttribute5,extensionAttribute6,extensionAttribute7,extensionAttribute8,extensionAttribute9,extensionAttribute10,extensionAttribute11,extensionAttribute12,extensionAttribute13,extensionAttribute14,extensionAttribute15".Split(',');
                int failedCount = 0;
                foreach (object[] item in DBService.FetchDatabaseItemsByProjection<User>(filter, projection))
                {
                    try
                    {
                        var extensionJson = JObject.Parse(item[2].ToString());
                        // A user is processed only if at least one of the fifteen keys exists in
                        // the JSON with a non-null value; users whose keys are all missing or null
                        // are skipped.
                        var extensionsContainsInvalidDataType = extNames.Any(name => extensionJson[name] != null && extensionJson[name].Type != JTokenType.Null);
                        if (!extensionsContainsInvalidDataType)
                        {
                            continue;
                        }
                        // The User is built from the extension JSON alone, so only the properties
                        // found in that JSON are filled in.
                        var user = JsonConvert.DeserializeObject<User>(item[2].ToString());

                        using (ISession session = DBService.GetSession())
                        {
                            var secondLevelCriteria = session.CreateCriteria<User>();
                            // tenantId plus objectId picks out the single stored user that the
                            // update is applied to.
                            secondLevelCriteria.Add(Restrictions.Eq("tenantId", item[0]));
                            secondLevelCriteria.Add(Restrictions.Eq("objectId", item[1]));
                            // The comma-separated list limits the update to the fifteen extension
                            // attribute properties; a false result is counted as a failure, not
                            // thrown.
                            if (!MyDBService.UpdateData(user, secondLevelCriteria,
                                    "extensionAttribute1,extensionAttribute2,extensionAttribute3,extensionAttribute4,extensionAttribute5,extensionAttribute6,extensionAttribute7,extensionAttribute8,extensionAttribute9,extensionAttribute10,extensionAttribute11,extensionAttribute12,extensionAttribute13,extensionAttribute14,extensionAttribute15",
                                    null, true)) failedCount++;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure for one user is counted and logged, and the loop goes on to
                        // the next user.
                        failedCount++; 
                        Log.Exception(e, $"Extension attribute back-fill failed for user {item[1]} in tenant {item[0]}.");
                    }
                }
                if (failedCount > 0) Log.Error($"Extension attribute back-fill : failed for {failedCount} users. It will be retried on the next restart.");
                return failedCount == 0;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// These getters build a new list on every read, so callers can't change a shared list.
        /// </summary>
        static List<string> auditIndexColumns { get => new List<string>() { StringUtil.CamelCaseToUnderscroreCase("MailboxGuid") }; }
        static List<string> replyTimeIndexColumns { get => new()
        {
            StringUtil.CamelCaseToUnderscroreCase(nameof(MailboxMessages.tenantId)),
            StringUtil.CamelCaseToUnderscroreCase(nameof(MailboxMessages.mailboxId)),
        }; }

        /// <summary>
        /// Starts the EmailDI index builds in the background and returns false at once; it returns
        /// true only when its own tracker shows nothing pending.
        /// </summary>
        public static bool AlterEmailDiIndexes()
        {
            try
            {
                var tracker = new BatchExecutionTracker(emailDiIndexPatchId, false);

                if (!tracker.HasAnyPendingTask())
                    return true;

                // Fire and forget: the task is not awaited, and every failure inside it is logged
                // in the task's own catch, so nothing reaches the caller.
                _ = Task.Run(() =>
                {
                    var stopwatch = Stopwatch.StartNew();

                    try
                    {
                        var freeSpacePercent = PgSqlMonitor.GetFreeSpacePercent();
                        // Building indexes needs free disk space, so the run stops when less than
                        // 20 percent is free; pending steps stay with the tracker for a later
                        // start.
                        if (freeSpacePercent < 20) {
                            Log.Error($"For EmailDI Entities : Index alteration abandoned - only {freeSpacePercent:F1}% disk free. It will be retried on the next restart.");
                            return;
                        }

                        // A new tracker with the same id is created inside the task rather than
                        // reusing the outer one, which is used only to check for pending work.
                        var liveTracker = new BatchExecutionTracker(emailDiIndexPatchId, false);

                        liveTracker.Execute("AddIndexToExchangeMailbox", AddIndexToExchangeMailbox);

                        liveTracker.Execute("AddIndexToMailboxMessages", AddIndexToMailboxMessages);

                        liveTracker.Done(false);

                        Log.Info($"For EmailDI Entities : Index alteration ran for {stopwatch.Elapsed.TotalMinutes:F1} min - pending work remaining: {liveTracker.HasAnyPendingTask()}");
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e, $"For EmailDI Entities : Index alteration failed after {stopwatch.Elapsed.TotalMinutes:F1} min. It will be retried on the next restart.");
                    }
                });

                return false;
            }
            catch (Exception e)
            {
                Log.Exception(e, "For EmailDI Entities : Could not start the index alteration.");
                return false;
            }
        }

        /// <summary>
        /// Looks up the generated name of the old BTree index on tenantId, mailboxId and
        /// isNeedToAddReplyTime and drops it.
        /// </summary>
        static bool DropConvoHelperIndex()
        {
            try
            {
                string indexName = DBService.GetGeneratedIndexName(MailboxMessagesMap.tableName.ToLower(),
                    new List<string>() { "tenantId", "mailboxId", "isNeedToAddReplyTime" }, "BTree", false, false);
                return DBService.DropIndex(indexName);
            }
            catch (Exception e)
            {
                Log.Exception(e, $"For EmailDI Entities : Exception thrown while dropping conversation processing helper index in MailboxMessages table.");
                return false;
            }
        }

        /// <summary>
        /// Creates a partial index on tenant and mailbox that covers only rows needing a reply
        /// time; the old helper index is dropped only after that succeeds, so flag is true only
        /// when both steps work.
        /// </summary>
        public static bool AddIndexToMailboxMessages()
        {
            bool flag = false;
            try
            {
                // The predicate limits the index to rows where the flag column is true, which
                // keeps the index small.
                var isNeedToAddReplyTimePredicate = $"{StringUtil.CamelCaseToUnderscroreCase(nameof(MailboxMessages.isNeedToAddReplyTime))} = true";
                flag = DBService.CreateIndex(MailboxMessagesMap.tableName, replyTimeIndexColumns, whereCondition: isNeedToAddReplyTimePredicate);
                Log.Info((flag ? "successfully added" : "failed to add") + " index for table " + MailboxMessagesMap.tableName);
                // If the create fails, the old index is kept.
                if (flag) flag = DropConvoHelperIndex();
            }
            catch (Exception e)
            {
                Log.Exception(e, $"exception on adding necessary index to {MailboxMessagesMap.tableName}");
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// Adds a plain index on the MailboxGuid column of the Exchange mailbox table and logs
        /// whether it was created.
        /// </summary>
        public static bool AddIndexToExchangeMailbox()
        {
            bool flag = false;
            try
            {
                flag = DBService.CreateIndex(ExchangeMailboxMap.tableName, auditIndexColumns);
                Log.Info((flag ? "successfully added" : "failed to add") + " index for table " + ExchangeMailboxMap.tableName);
            }
            catch (Exception e)
            {
                Log.Exception(e, $"exception on adding necessary index to {ExchangeMailboxMap.tableName}");
                flag = false;
            }
            return flag;
        }
        /// <summary>
        /// Fills in a null delegation resync time for monitored mailboxes, using the AuditSyncJob
        /// task row of their scope; rows that already have a value are left alone, so a second run
        /// changes nothing.
        /// </summary>
        public static bool UpdateEmailDiDelegateResyncTime()
        {
            try
            {
                // Only AuditSyncJob tasks with a nonzero taskId are taken.
                var filter = Restrictions.Conjunction()
                                                    .Add(Restrictions.Eq("taskType", nameof(Operations.Activity.AuditSyncJob)))
                                                    .Add(Restrictions.Not(Restrictions.Eq("taskId", 0)));

                var taskInfos = DBService.FetchDatabaseItems<TaskInfo>(filter);
                var entitiesModified = 0;

                // One session serves every task's update; the using covers the whole foreach.
                using(ISession session = DBService.GetSession())
                foreach (TaskInfo taskInfo in taskInfos)
                {
                    DateTime resyncTime = DateTime.MinValue;

                    if (taskInfo.lastSucccessTime == DateTime.MinValue)
                    {
                        // A task that never succeeded gets a resync time 30 days before now.
                        resyncTime = DateTime.UtcNow.AddDays(-30);
                    }
                    else
                    {
                        // After a successful run, the time goes back by the run's duration plus
                        // one hour: a last success at 10:00 with timeTaken 600 gives 10:00 minus
                        // 4200 seconds, which is 08:50. After a failed run it goes back one day
                        // from the last success.
                        resyncTime =  taskInfo.isLastRunSuccess
                        ? taskInfo.lastSucccessTime.AddSeconds(-(taskInfo.timeTaken + 3600))
                        : taskInfo.lastSucccessTime.AddDays(-1);
                    }

                    var resyncTimeColumn = StringUtil.CamelCaseToUnderscroreCase(nameof(ExchangeMailboxEntity.delegationResyncDateTime));
                    // The is null condition keeps the update from overwriting existing resync
                    // times, and scope_id ties each mailbox row to the task that covers it.
                    var updateSQLQuery = $@"update {MailboxMonitoringEntityMap.tableName} set {resyncTimeColumn} = :timeToSet where {StringUtil.CamelCaseToUnderscroreCase("ScopeId")} = :scopeId and {resyncTimeColumn} is null;";

                    var affectedRows = session.CreateSQLQuery(updateSQLQuery)
                        .SetParameter("timeToSet", resyncTime)
                        .SetParameter("scopeId", taskInfo.taskId)
                        .ExecuteUpdate();

                    entitiesModified += affectedRows;
                }

                Log.Info($"Successfully updated Delegation Sync Time for {entitiesModified} entities");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, "Failure in Updating null values of Delegation Sync Time for all entities");
                return false;
            }
        }

        /// <summary>
        /// One UPDATE sets doFullSync to true and syncInfo to 0 on every mailbox row whose syncInfo
        /// is 3, moving that state into the separate flag.
        /// </summary>
        public static bool MigrateFullSyncIndicationforEmailDiEntities()
        {
            try
            {
                using (ISession session = DBService.GetSession())
                {
                    var doFullSyncColumn = StringUtil.CamelCaseToUnderscroreCase(nameof(ExchangeMailboxEntity.doFullSync));
                    var syncInfoColumn = StringUtil.CamelCaseToUnderscroreCase(nameof(ExchangeMailboxEntity.syncInfo));

                    var updateSQLQuery = $@"UPDATE {MailboxMonitoringEntityMap.tableName}
                                   SET {doFullSyncColumn} = true, {syncInfoColumn} = 0
                                   WHERE {syncInfoColumn} = 3;";

                    var affectedRows = session.CreateSQLQuery(updateSQLQuery).ExecuteUpdate();

                    Log.Info($"Migrated {affectedRows} entities from syncInfo=ResyncRequired to doFullSync=true");
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Failed to migrate doFullSync flag");
                return false;
            }
        }


        /// <summary>
        /// Rewrites the user segment of stored delta and next links to each folder's mailboxId, in
        /// two UPDATE statements, and returns false if either one throws.
        /// </summary>
        public static bool PatchToChangeUpnToIdInDeltaAndNextLink()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            int deltalinkCount = 0, nextlinkCount = 0;
            try
            {
                string tableName = MailboxFoldersMap.tableName;
                string mailboxIdCol = StringUtil.CamelCaseToUnderscroreCase(nameof(MailboxFolders.mailboxId));
                string deltaCol = StringUtil.CamelCaseToUnderscroreCase(nameof(MailboxFolders.deltalink));
                string nextCol = StringUtil.CamelCaseToUnderscroreCase(nameof(MailboxFolders.nextlink));

                using (ISession session = DBService.GetSession())
                {
                    // Rows whose mailboxId is null or the empty GUID are skipped, so a link is
                    // never rewritten to point at a missing mailbox.
                    string emptyGuid = Guid.Empty.ToString();
                    // The lazy .+? matches the shortest text between /users/ and the first
                    // /mailFolders, and because no g flag is given, PostgreSQL's regexp_replace
                    // changes only the first match. So /users/someName/mailFolders/x becomes
                    // /users/ followed by the mailboxId and then /mailFolders/x.
                    string sqlQuery = $@"UPDATE {tableName} fol
                                SET {deltaCol} = regexp_replace( fol.{deltaCol}, '(/users/)(.+?)(/mailFolders)', '\1' || CAST(fol.{mailboxIdCol} AS text) || '\3')
                                  WHERE fol.{mailboxIdCol} IS NOT NULL AND CAST(fol.{mailboxIdCol} AS text) != '{emptyGuid}' AND fol.{deltaCol} IS NOT NULL;";
                    deltalinkCount = session.CreateSQLQuery(sqlQuery).ExecuteUpdate();
                    // Same rewrite for next links, run as a separate statement so each count is
                    // reported on its own.
                    sqlQuery = $@"UPDATE {tableName} fol
                              SET {nextCol}  = regexp_replace( fol.{nextCol}, '(/users/)(.+?)(/mailFolders)', '\1' || CAST(fol.{mailboxIdCol} AS text) || '\3')
                                 WHERE fol.{mailboxIdCol} IS NOT NULL AND CAST(fol.{mailboxIdCol} AS text) != '{emptyGuid}' AND fol.{nextCol} IS NOT NULL;";
                    nextlinkCount = session.CreateSQLQuery(sqlQuery).ExecuteUpdate();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"For Email DI Entities  : Exception thrown while executing patch for changing Upn to Id in deltalinks and nextlinks (after {stopwatch.Elapsed.TotalSeconds:F1}s)");
                return false;
            }
            Log.Info($"For Email DI Entities  : Patch for changing Upn to Id in delatlinks and nextlinks executed successfully - updated {deltalinkCount} deltalinks & {nextlinkCount} nextlinks in {stopwatch.Elapsed.TotalSeconds:F1}s");
            return true;
        }

        /// <summary>
        /// Deletes the existing PU rule data first and then loads every rule sheet again, so the
        /// result is the load's own success flag.
        /// </summary>
        private static bool LoadPuRuleXls()
        {
            try
            {
                PuRule.DeleteAllPuRuleStuff(false, false);
                return Office365PluginStateController.LoadAllPuRulesXls();
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Session Investigation : Could not reload the PU rule sheets.");
                return false;
            }
        }

        /// <summary>
        /// Same background pattern as AlterEmailDiIndexes, for the session id indexes, under its
        /// own tracker id; it returns false while that tracker still has work pending.
        /// </summary>
        public static bool AlterSessionIdIndexes()
        {
            try
            {
                var tracker = new BatchExecutionTracker(sessionIdIndexPatchId, false);

                if (!tracker.HasAnyPendingTask())
                    return true;

                _ = Task.Run(() =>
                {
                    var stopwatch = Stopwatch.StartNew();

                    try
                    {
                        var freeSpacePercent = PgSqlMonitor.GetFreeSpacePercent();
                        // The same 20 percent free-disk floor applies; pending steps stay with the
                        // tracker for the next start.
                        if (freeSpacePercent < 20)
                        {
                            Log.Error($"Session Investigation : Index creation abandoned - only {freeSpacePercent:F1}% disk free. It will be retried on the next restart.");
                            return;
                        }

                        var liveTracker = new BatchExecutionTracker(sessionIdIndexPatchId, false);

                        liveTracker.Execute("AddSessionIdIndexToAzureSignIns", AddSessionIdIndexToAzureSignIns);

                        liveTracker.Execute("AddSessionIdIndexToAuditRecord", AddSessionIdIndexToAuditRecord);

                        liveTracker.Done(false);

                        Log.Info($"Session Investigation : Index creation ran for {stopwatch.Elapsed.TotalMinutes:F1} min - pending work remaining: {liveTracker.HasAnyPendingTask()}");
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e, $"Session Investigation : Index creation failed after {stopwatch.Elapsed.TotalMinutes:F1} min. It will be retried on the next restart.");
                    }
                });

                return false;
            }
            catch (Exception e)
            {
                Log.Exception(e, "Session Investigation : Could not start the index creation.");
                return false;
            }
        }
        /// <summary>
        /// Creates a partial index on tenant id and session id in the sign-ins table, covering only
        /// rows that have a session id.
        /// </summary>
        public static bool AddSessionIdIndexToAzureSignIns()
        {
            try
            {
                var sessionIdColumn = StringUtil.CamelCaseToUnderscroreCase("sessionId");
                var sessionIdPredicate = $"{sessionIdColumn} IS NOT NULL";

                var flag = DBService.CreateIndex(AzureSignInsMap.tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase("TenantId"), sessionIdColumn },
                    whereCondition: sessionIdPredicate);

                Log.Info("Session Investigation : " + (flag ? "successfully added" : "failed to add") + " session index for table " + AzureSignInsMap.tableName);
                return flag;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Session Investigation : exception on adding session index to {AzureSignInsMap.tableName}");
                return false;
            }
        }
        /// <summary>
        /// Same kind of partial index for the audit record table, keyed on its AAD session id
        /// column.
        /// </summary>
        public static bool AddSessionIdIndexToAuditRecord()
        {
            try
            {
                var sessionIdColumn = StringUtil.CamelCaseToUnderscroreCase("AadSessionId");
                var sessionIdPredicate = $"{sessionIdColumn} IS NOT NULL";

                var flag = DBService.CreateIndex(AuditRecordMap.tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase("TenantId"), sessionIdColumn },
                    whereCondition: sessionIdPredicate);

                Log.Info("Session Investigation : " + (flag ? "successfully added" : "failed to add") + " session index for table " + AuditRecordMap.tableName);
                return flag;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Session Investigation : exception on adding session index to {AuditRecordMap.tableName}");
                return false;
            }
        }
        /// <summary>
        /// Clears the reply-time flag on messages in the folders listed by
        /// FolderSync.FoldersWithDuplicateEmails, which keeps those messages out of reply-time
        /// work.
        /// </summary>
        public static bool IgnoreableFoldersPatch()
        {
            try
            {
                using (ISession session = DBService.GetSession())
                {
                    var updateSQLQuery =
@$"update email_mailbox_messages mes 
                                   set is_need_to_add_reply_time = false 
                                    where mes.parent_folder_well_known_name in (:IgnoreableFolders) and mes.is_need_to_add_reply_time = true;";

                    // SetParameterList expands the folder list into the IN clause, and only rows
                    // still flagged true are counted as updated.
                    var updatedCount=    session.CreateSQLQuery(updateSQLQuery)
                        .SetParameterList("IgnoreableFolders", new List<string>(FolderSync.FoldersWithDuplicateEmails))
                        .ExecuteUpdate();
                    Log.Info($"For Email DI Entities  : Patch for Ignoreable folders executed successfully - Updated {updatedCount} messages in ignoreable folders.");
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"For Email DI Entities  : Exception thrown while executing the patch for Ignoreable folders.");
                return false;
            }
        }
        /// <summary>
        /// Updates the subscription tracker for each tenant in the cache; an exception for one
        /// tenant stops the loop and the step returns false.
        /// </summary>
        public static bool TrackSubscription()
        {
            try
            {
                foreach(var item in ScopeInfoCache<TenantInfo>.GetEnumerator()) SubscribedSku.UpdateSubscriptionTracker(item.TenantId);
                return true;
            }
            catch(Exception e)
            {
                Log.Exception(e, "Some error occurred while collecting the Subscription data...");
                return false;
            }
        }
    }
}
