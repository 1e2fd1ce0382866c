/*
 * Maintenance and test endpoints on the partial TestController, most of them limited by attribute
 * to localhost or super-admin callers. RemoveDuplicateAdmin merges Account rows that share an
 * objectId. For each group it keeps the lowest id, uses replaceDuplicateId to point eight tables
 * at it, deletes the other rows with deleteRowFromTable, records the removed ids through
 * storeRemovedDuplicateAdminId, then rebuilds caches and permissions. ToggleReportBoard reads the
 * cached board flag before changing it, and DeleteRequiredReportBoardId then clears the data of
 * whichever board was current. The remaining endpoints each wrap one call, log any exception and
 * return a fallback value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.Operations.Mailing;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Alerting.Delegation;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Essentials.Mgmt.Template;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.TableSync;
using Zalmevan.ProductCore.HeadlessChrome;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Criterion;

namespace Zalmevan.Office365.Controllers
{
    public partial class TestController : ControllerBase
    {
        /// <summary>
        /// Both attributes are applied, so a caller has to satisfy the localhost check and the
        /// super-admin check.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("RemoveDuplicateAdmin")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public string RemoveDuplicateAdmin()
        {

            try
            {
                Log.Info($" RemoveDuplicateAdmin called..");
                // Maps each entity type to the column that holds an Account id, so duplicate ids
                // in that column can be replaced with the surviving id.
                var typeTabledictionary = new Dictionary<Type, string>();
                var tables = new List<Type>()
                {
                     typeof(AlertPolicy),
                     typeof(Account),
                     typeof(ScheduledReportInfo),
                     typeof(ReportsFilter),
                     typeof(TaskDetail),
                     typeof(TaskInfo),
                     typeof(AccountAudit),
                     typeof(ManagementObjectTemplate)
                };
                // Each entry pairs by position with the tables list above: tables[i] gets
                // appProfile[i]. Both lists must stay the same length and order. If this list is
                // shorter, the indexer throws inside the try block and the error text is returned.
                var appProfile = new List<string> { "addedBy", "addedByAccountId", "addedBy", "addedBy", "executor", "executedBy", "whoDidAccountId", "createdBy" };
                // Dictionary.Add throws if the same type appears twice in tables, but repeating a
                // column name such as addedBy for different types is allowed.
                for (int i = 0; i < tables.Count; i++)
                {
                    typeTabledictionary.Add(tables[i], appProfile[i]);
                }

                using (var session = DBService.GetSession())
                {
                    // Groups Account rows by objectId and keeps only groups whose row count is
                    // greater than one, so the result holds only objectIds that have duplicates.
                    var projectionList = Projections.ProjectionList().Add(Projections.GroupProperty("objectId"));
                    var expression = Restrictions.Gt(Projections.RowCount(), 1);
                    var objectResult = DBService.FetchDatabaseItemsByProjection<Account>(expression, projectionList).ToList();
                    var dict = new Dictionary<Guid, List<long>>();
                    // Each projected value is an objectId, cast to Guid by the foreach.
                    foreach (Guid userObjectId in objectResult)
                    {
                        // Sorting by id ascending makes element 0 the lowest id, which becomes the
                        // surviving account. Every row after it is a duplicate. Because the group
                        // count is above one, at least one duplicate always remains after
                        // RemoveAt.
                        List<Account> dbResult = DBService.GetSession().QueryOver<Account>().Where(x => x.objectId == userObjectId).OrderBy(x => x.id).Asc.List().ToList();
                        var originalAccount = dbResult[0];
                        dbResult.RemoveAt(0);
                        // When the kept row is disabled but any duplicate is enabled, the kept row
                        // is switched on. For example, with ids 10 (disabled) and 25 (enabled),
                        // row 10 is enabled and 25 is merged into it.
                        if (!originalAccount.accountStatus && dbResult.Exists(x => x.accountStatus == true))
                        {
                            session.CreateQuery("update Account set accountStatus = :accountStatusValue where id = :originalAdminId")
                                     .SetParameter("accountStatusValue", true)
                                     .SetParameter("originalAdminId", originalAccount.id)
                                     .ExecuteUpdate();
                            Log.Info($" Enabled originalAdmin {originalAccount.id}");
                        }
                        // Records objectId to removed ids, for example g -> [25, 31], for the
                        // cache entry written after the loop.
                        var duplicateIds = dbResult.Select(x => x.id).ToList();
                        dict.Add(key: userObjectId, value: duplicateIds);
                        // References are rewritten before the duplicate Account rows are deleted,
                        // so rows in the mapped tables end up pointing at the surviving id.
                        // replaceDuplicateId catches its own errors, so a failing table does not
                        // stop the loop.
                        foreach (var keyValue in typeTabledictionary)
                        {
                            replaceDuplicateId(originalAccount.id, duplicateIds, keyValue.Key, keyValue.Value);
                        }
                        // The returned row count is used only in the tracking event text.
                        var duplicateAdminAccountDeletedCount = deleteRowFromTable(typeof(Account),"id", duplicateIds);
                        Zalmevan.ProductCore.Essentials.Tracking.Tracker.UpdateAppEvent("Patch-RemoveDuplicateAdmin", $"RemoveDuplicateAdmin- Admin Id {originalAccount.id} - {duplicateAdminAccountDeletedCount} duplicates ");
                        // Delegation settings are keyed by userProfileId, so the settings rows of
                        // removed accounts are deleted rather than re-pointed.
                        deleteRowFromTable(typeof(UserDelegationSettings), "userProfileId", duplicateIds);
                    }
                    // Runs only when at least one duplicate group was found. The caches are
                    // reloaded from the changed tables and permissions are recomputed under the
                    // app delegation context.
                    if (dict.Count() != 0)
                    {
                        storeRemovedDuplicateAdminId(dict);
                        using (DelegationContext.App)
                        {
                            TableCache.Initialize<Account>();
                            TableCache.Initialize<AlertPolicy>();
                            //Reports
                            ScheduleReportPermissionManager.Recompute(0, null);
                            AlertPolicyPermissionManager.Recompute(0, null);
                        }
                    }
                }

                // The same message comes back when there were no duplicates at all.
                return "Removed duplicate admin successfully";
            }
            catch (Exception ex)
            {
                // An exception from a query or from deleteRowFromTable ends the loop, so any
                // groups after it are not processed.
                Log.Exception(ex);
                return "Error while remove duplicate admin";
            }
        }

        [AcceptVerbs("POST")]
        [Route("triggerLocalToCloudTableSync")]
        [AllowLocalhostOnly]
        public string TriggerLocalToCloudTableSync()
        {
            // The reply text is returned once Sync returns without throwing. Its result is not
            // checked.
            SyncClient.Sync();
            return "Trigger sync successfully";
        }

        /// <summary>
        /// Runs a bulk HQL delete. The entity type and column name are interpolated into the query
        /// text, and the ids are bound as a parameter list. It returns the number of affected rows.
        /// It has no catch, so exceptions reach the caller.
        /// </summary>
        private int deleteRowFromTable(Type table, string column, List<long> duplicateIdList)
        {
            using var session = DBService.GetSession();
            var updateCount = session.CreateQuery($"DELETE FROM {table} WHERE {column} IN (:ids)")
                                    .SetParameterList("ids", duplicateIdList)
                                    .ExecuteUpdate();
            Log.Info($"Removed {updateCount} duplicate admin entry from {table} successfully." +
                                                $"Duplicate admin Ids {duplicateIdList.ToJsonString()}");
            return updateCount;
        }

        /// <summary>
        /// Bulk HQL update that sets the column to originalId wherever it holds any duplicate id.
        /// For example, with original 10 and duplicates [25, 31], rows with 25 or 31 become 10.
        /// Errors are logged and reported only through the returned string, which the caller
        /// ignores.
        /// </summary>
        private string replaceDuplicateId(long originalId, List<long> duplicateIdList, Type table, string columnn)
        {
            try
            {
                using var session = DBService.GetSession();

                var updateCount = session.CreateQuery($"update {table} set {columnn} = :adminId where {columnn} in (:duplicateList)")
                                        .SetParameter("adminId", originalId)
                                        .SetParameterList("duplicateList", duplicateIdList)
                                        .ExecuteUpdate();
                Log.Info($"Replaced {updateCount}  duplicate admin id by original admin id '{originalId}' from {table} successfully." +
                                       $"Duplicate admin Ids {duplicateIdList.ToJsonString()}");
                return "Replaced duplicate admin id successfully";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return "Error while replace duplicate admin id";
            }
        }

        /// <summary>
        /// Merges newly removed ids into the RemovedDuplicateAdminIds cache entry. Returns false if
        /// anything throws.
        /// </summary>
        public bool storeRemovedDuplicateAdminId(Dictionary<Guid, List<long>> value)
        {
            try
            {
                var cacheValue = CacheManager.Get("RemovedDuplicateAdminIds");
                // With no existing entry, the new dictionary is stored as it is.
                if (cacheValue == null)
                {
                    Log.Info("Added entry for RemovedDuplicateAdminIds in cache");
                    CacheManager.Put("RemovedDuplicateAdminIds", value);
                }
                else
                {
                    // Round-tripping the cached object through JSON turns it into a
                    // Dictionary<Guid, List<long>>, whatever form the cache returns it in.
                    var deserializedValue = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<Guid, List<long>>>(cacheValue.ToJsonString());
                    foreach (var item in value)
                    {
                        var key = item.Key;
                        if (deserializedValue.ContainsKey(key))
                        {
                            // Appends ids to the existing key and then removes repeats. For
                            // example, cached g:[25] merged with g:[25, 31] gives g:[25, 31].
                            deserializedValue[key].AddRange(item.Value);
                            deserializedValue[key] = deserializedValue[key].Distinct().ToList();
                        }

                        else deserializedValue.Add(key, item.Value);
                    }
                    CacheManager.Put("RemovedDuplicateAdminIds", deserializedValue);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Redirects the caller to the delegated-app authorization endpoint for the tenant.
        /// includeGraph decides which of the two numeric arguments is passed. Returns null if
        /// building the endpoint throws.
        /// </summary>
        [AcceptVerbs("GET")]
        [AllowSuperAdminOnly]
        [Route("msp/authorize/{tenantId}/")]
        public object mspauthorize(int tenantId, bool includeGraph = false, string returnUrl = "/")
        {
            try
            {
                var endpoint = "";
                if (includeGraph)
                    endpoint = new AuthorizeController().GetDelegatedServiceAppAuthorizationEndpoint(tenantId, 7);
                else
                    endpoint = new AuthorizeController().GetDelegatedServiceAppAuthorizationEndpoint(tenantId, 6);
                return Redirect(endpoint);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// userId defaults to 0 when not supplied. Returns null if the helper throws.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("mailAppTransition")]
        public object GetMailAppTransition(int userId = 0)
        {
            try
            {
                return MailAppSettingsHelper.IsMailAppTransition(userId);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Clears the product mail account only in dev mode. Otherwise, or on an exception, it
        /// returns false.
        /// </summary>
        [AcceptVerbs("POST")]
        [Route("clearProductEmail")]
        public object ClearProductEmail()
        {
            try
            {
                if (AppConfig.IsDevMode)
                {
                    return MailAppSettings.ClearProductAccount();
                }
                else
                {
                    // ClearProductEmail disallowed on Production
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// The module number is cast straight to the enum type. Returns true once SyncModules
        /// returns without throwing.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("TeamsAnalytics/Sync")]
        [AllowSuperAdminOnly]
        public object TeamsAnalyticsSync(int tenantId, int module, bool isFullSync)
        {


            try
            {
                MicrosoftTeam.TeamsAnalyticsCPanel.SyncModules(tenantId, (MicrosoftTeam.TeamsAnalyticsModuleType)module, isFullSync);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }


        /// <summary>
        /// Reloads the default report filters from the reportsFilter.xls of three plugins. Keys are
        /// file paths and values are the module labels used in the reply.
        /// </summary>
        [AcceptVerbs("GET")]
        [AllowLocalhostOnly]
        [Route("updateReportFilter")]
        public string updateReportFilter()
        {

            try
            {
                var list = new Dictionary<string, string>();
                list.Add(Plugin.ActiveDirectory.configDirectory + "/reportsFilter.xls","ActiveDirectory");
                list.Add(Plugin.Office365.configDirectory + "/reportsFilter.xls","Office365");
                list.Add(Plugin.Essentials.configDirectory + "/reportsFilter.xls", "ProductCore");
                var successModules = new List<string>();
                var failedModules = new List<string>();
                // Existing defaults are deleted once, before any file is loaded, so each file's
                // load starts from an empty set.
                CustomFilterFormatFromJson.DeleteDefaultFilters();
                foreach (var filepath in list)
                {
                    bool isSuccessfull = CustomFilterFormatFromJson.LoadDeafultFilters(filepath.Key);
                    if (isSuccessfull)
                        successModules.Add(filepath.Value);
                    else
                        failedModules.Add(filepath.Value);
                }
                // The reply has two lines, for example "sucess Mosules = Office365" and "Failed
                // modules = ActiveDirectory, ProductCore".
                var sucess = "sucess Mosules = " + string.Join(", ", successModules);
                var failed = "Failed modules = " + string.Join(", ", failedModules);


                var ss = sucess + Environment.NewLine + failed;
                return ss;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the result of PartnerCenterController.Authorize. If that call throws, the
        /// exception is logged and "ok" is returned.
        /// </summary>
        [AcceptVerbs("GET")]
        [AllowSuperAdminOnly]
        [Route("msp/setasmsptenant/{tenantId}/")]
        public object SetMspTenant(int tenantId)
        {

            try
            {
                return new PartnerCenterController().Authorize(tenantId, null);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return "ok";
        }

        /// <summary>
        /// Renders a source through the headless Chrome engine. This works only in dev mode.
        /// </summary>
        [AcceptVerbs("GET")]
        [AllowLocalhostOnly]
        [Route("generateInstantPdf")]
        public string generateInstantPdf(string source, string output, string arguments = "", string fileType = "PNG", string windowSize = "1920,1080")
        {
            if(!AppConfig.IsDevMode)
            {
                return "Action Not Allowed";
            }    
            try
            {
                // With the defaults and arguments "--x", the result is "--window-size=1920,1080
                // --x". A null arguments value becomes an empty string after the space.
                arguments = "--window-size=" + windowSize.Trim() + " " + arguments?.Trim();
                return ChromeEngine.GenerateInstant(source, output, fileType, arguments);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // The error reply includes the exception's stack trace.
                return "Error while starting Instant ExportEngine " + e.StackTrace;
            }
        }

        [AcceptVerbs("GET")]
        [AllowLocalhostOnly]
        [Route("UpdateSidebarNode")]
        public string UpdateSidebarNode()
        {
            try
            {
                var b = ReportBoard.O365BoardId;
                // Reports success unless PrepareBoardData throws.
                ReportBoard.PrepareBoardData();
                return "success";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return "Failure";
        }

        [AcceptVerbs("GET")]
        [AllowLocalhostOnly]
        [Route("UpdateReportBoardFileModifiedTime")]
        public string UpdateReportBoardFileModifiedTime()
        {
            try
            {
                // For each plugin, resets the modified time of up to three config files. Files
                // that do not exist are skipped without error.
                foreach (var plugin in Plugin.GetPlugin.Values)
                {
                    string boardFilePath = plugin.configDirectory + "/reportBoard.xls";
                    if (ExcelLoader.FileExists(boardFilePath))
                    {
                        LocalUtil.HardResetFileModifiedTime(boardFilePath);
                    }
                    boardFilePath = plugin.configDirectory + "/detailedViewConfig.xls";
                    if (ExcelLoader.FileExists(boardFilePath))
                    {
                        LocalUtil.HardResetFileModifiedTime(boardFilePath);
                    }
                    boardFilePath = plugin.configDirectory + "/management/managementFunctions.xls";
                    if (ExcelLoader.FileExists(boardFilePath))
                    {
                        LocalUtil.HardResetFileModifiedTime(boardFilePath);
                    }
                }
                return "success";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return "Failure";
        }

        [AcceptVerbs("GET")]
        [AllowLocalhostOnly]
        [Route("ToggleReportBoard")]
        public string ToggleReportBoard(string value)
        {
            try
            {
                // The flag is read before it is overwritten, so the delete step receives the board
                // that was current before the switch. A true value means the old board.
                var old = CacheManager.Get<bool>(ReportBoard.boardConfigKey);
                var loggedInUser = AppAuthenticator.GetLoggedInUserId();
                // Matching is exact and case-sensitive. Any value other than "NEW" or "OLD"
                // returns early, before the cache or any board data is touched.
                if (value == "NEW")
                {
                    CacheManager.Put(ReportBoard.boardConfigKey, false);
                }
                else if (value == "OLD")
                {
                    CacheManager.Put(ReportBoard.boardConfigKey, true);
                }
                else return "give correct Value";
                // Clears the stored data of the board that was current before this call.
                DeleteRequiredReportBoardId(old);
                return "Loaded";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return "Failure";
        }

        [AcceptVerbs("GET")]
        [Route("createTeamsAnalyticsViews")]
        [AllowLocalhostOnly]
        public object CreateTeamsAnalyticsViews(bool dropViewIfExist = true)
        {
            // Passes dropViewIfExist straight through. It defaults to true.
            return MicrosoftTeam.TeamsAnalyticsCPanel.CreateViews(dropViewIfExist);
        }

        [AcceptVerbs("GET")]
        [Route("createAllViews")]
        [AllowLocalhostOnly]
        public string CreateAllViews(bool softCreationMode)
        {
            // Returns the text produced by ViewHelper.CreateAllViews.
            return new ViewHelper().CreateAllViews(softCreationMode);
        }

        [AcceptVerbs("GET")]
        [Route("RoleExpandPatch")]
        [AllowLocalhostOnly]
        public string RoleExpandPatch()
        {
            // The default roles are expanded only in dev mode. The same reply text is returned in
            // both cases.
            if (AppConfig.IsDevMode)
            {
                ManagementProfileInfo.ExpandDefaultRoles();
            }
            return "Not available in production";
        }


        [AcceptVerbs("GET")]
        [Route("FullAccessAdminRules")]
        [AllowLocalhostOnly]
        public List<Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence.ManagementProfileDetail> FullAccessAdminRules()
        {
            // In dev mode, returns the sidebar rules for the current context's product id.
            // Otherwise it returns null.
            if (AppConfig.IsDevMode)
            {
                var productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                return Zalmevan.ProductCore.Essentials.ReportBoard.SidebarLinks.GetRulesForProductId(productId, false);
            }
            return null;
        }

        /// <summary>
        /// isOldBoardWasCurrent selects which board's data is removed. Returns false on any
        /// exception, and deletions already made before the exception stay in effect.
        /// </summary>
        public static bool DeleteRequiredReportBoardId(bool isOldBoardWasCurrent)
        {
            try
            {
                var deleteBoardIds = new HashSet<int>();
                if (!isOldBoardWasCurrent)// new board was  current
                {
                    deleteBoardIds = ReportBoard.newLhsBoard;
                }
                else
                {
                    deleteBoardIds = ReportBoard.lhsBoards;
                }
                if (isOldBoardWasCurrent)
                {
                    // For the old board, each id in lhsBoards is deleted for the current product
                    // id, together with its expanded item rows. The sidebar node table is then
                    // truncated.
                    foreach (var id in deleteBoardIds)
                    {
                        var productid = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                        ReportBoard.Delete(id, productid);
                        var expression = Restrictions.Eq("boardId", id);
                        DBService.DeleteDatabaseItems<Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects.ExpandedBoardItemMap>(expression);
                    }
                    DBService.TruncateTable(Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects.SidebarNodesMap.tableName);
                }
                else
                {
                    // delete tables
                    DBService.TruncateTable(Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects.BoardMap.tableName);
                    // For the new board, the board, tab, category, item and expanded item tables
                    // are truncated outright.
                    DBService.TruncateTable(Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects.BoardTabMap.tableName);
                    DBService.TruncateTable(Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects.BoardCategoryMap.tableName);
                    DBService.TruncateTable(Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects.BoardItemMap.tableName);
                    DBService.TruncateTable(Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects.ExpandedBoardItemMap.tableName);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        [AcceptVerbs("GET")]
        [Route("getAzureAppAuthError")]
        [AllowLocalhostOnly]
        public string GetAzureAppAuthError(int tenantId, string appName)
        {
            // Reads the cached auth info for the tenant and app name.
            var result = AzureAppAuthInfoCache.GetByTenant(tenantId, appName);
            if (result != null)
            {
                // Returns the stored error message if there is one. Otherwise it returns a note
                // with the tenant, the app name and the time the entry was updated.
                return !result.errorMsg.IsNullOrEmpty() ? result.errorMsg : $"No error message found, T:{tenantId}, appName:{appName}, UpdatedTime:{result.updateTime}";
            }
            else
                return $"Auth info was empty, T:{tenantId}, appName:{appName}";
        }

        [AcceptVerbs("GET")]
        [Route("allowMgmtActionOnGlobalAdmin")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public bool AllowMgmtActionOnGlobalAdmin(int tenantId)
        {
            try
            {
                // Enables management actions on global admins for the given tenant, scoped to the
                // current delegation tenant id. Returns false if the update throws.
                ActionConfig.UpdateMgmtActionsOnGlobalAdminSetting(Office365DelegationControl.Tenant.id, tenantId, true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        [AcceptVerbs("GET")]
        [Route("restrictMgmtActionOnGlobalAdmin")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public bool RestrictMgmtActionOnGlobalAdmin(int tenantId)
        {
            try
            {
                // The counterpart of allowMgmtActionOnGlobalAdmin. It writes false for the same
                // setting.
                ActionConfig.UpdateMgmtActionsOnGlobalAdminSetting(Office365DelegationControl.Tenant.id, tenantId, false);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        [AcceptVerbs("GET")]
        [Route("allowMgmtActionOnADAdmin")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public bool AllowMgmtActionOnADAdmin(int domainId, string groupName, bool value)
        {
            try
            {
                // Passes the domain, group name and value straight to the AD admin setting.
                // Returns true once the update returns without throwing.
                ActionConfig.UpdateMgmtActionsOnADAdminSetting(50, domainId, groupName, value);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        [AcceptVerbs("GET")]
        [Route("useIdToExecute")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public bool UseIdForExecution(int tenantId)
        {

            try
            {
                // Sets the execution config for the tenant to true, scoped to the current
                // delegation tenant id.
                ActionConfig.UpdateExecutionConfig(Office365DelegationControl.Tenant.id, tenantId, true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        [AcceptVerbs("GET")]
        [Route("notUseIdToExecute")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public bool NotUseIdForExecution(int tenantId)
        {

            try
            {
                // The counterpart of useIdToExecute. It writes false to the same execution config.
                ActionConfig.UpdateExecutionConfig(Office365DelegationControl.Tenant.id, tenantId, false);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
    }
}
