/*
 * Exposes GET maintenance endpoints under api/test, each limited to super admins calling from
 * localhost. They trigger the analytics sync job, log mailbox entities, start the folder
 * statistics sync, recreate database views and copy delegation audit data onto stored messages.
 * Separately, clearExchangeData first empties the caches and queue through clearCache. It then
 * calls one of the deleteTableData overloads, which delete rows from a fixed sequence of entity
 * tables through deleteEmailDIDataHelper and then from every table whose name matches the
 * dynamic-model prefix followed by "email". Progress and failures go to
 * ExchAnalyticsLogger.ExchLog.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.ExchangeAnalytics.DataControllingUnit;
using Zalmevan.Office365.ExchangeAnalytics.StatsPersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.Operations.Activity.Schema;
using Microsoft.AspNetCore.Mvc;
using NHibernate;
using NHibernate.Criterion;
using Newtonsoft.Json;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    [Route("api/test")]
    [ApiController]
    public class ExchController : ControllerBase
    {
        public static int pageSize = 250;


        [AcceptVerbs("GET")]
        [Route("runsyncjob")]
        [AllowSuperAdminOnly]
        [AllowLocalhostOnly]
        public object runsyncjob(int tenantid = 0, string? MailboxId = null, bool doResync = false)
        {
            // With doResync false this value is replaced by the result of TaskManager.Run. With
            // doResync true the method returns "Failure" and never runs the job.
            TaskResult taskResult = new TaskResult();
            if (doResync)
            {
                return "Failure";
            }
            else
            {
                // Trigger a manual sync job.
                taskResult = TaskManager.Run<EmailAnalyticsSyncJob>(tenantid, DelegationContext.GetCurrentContext().userId);

                // An empty failure message is reported as the sync possibly already being in
                // progress, and a non-empty one is passed through as the reason.
                if (taskResult.isSuccess)
                {
                    ExchAnalyticsLogger.ExchLog.Info("Exchange Analytics Sync Triggered Manually");
                    return "Triggered successfully";
                }
                else
                    return "Failed to Trigger, Reason:" + (taskResult.message.IsNullOrEmpty() ? "Sync might be already in progress" : taskResult.message);
            }
        }

        /// <summary>
        /// A mailboxId of "*" clears data for the whole tenant. Any other non-empty value is
        /// treated as a mailbox GUID, and a null or empty value returns false. Any exception is
        /// logged and returns false.
        /// </summary>
        public object clearExchangeData(int tenantId, string mailboxId)
        {
            try
            {
                if (mailboxId.IsNullOrEmpty())
                {
                    return false;
                }

                if (mailboxId == "*")
                {
                    ExchAnalyticsLogger.ExchLog.Info($"FullSyncTriggered for Tenant : {tenantId} ");
                    // The caches and queue are emptied before any rows are deleted, so no cached
                    // or queued entry outlives the rows removed next.
                    clearCache();
                    return deleteTableData(tenantId);
                }
                else
                {
                    ExchAnalyticsLogger.ExchLog.Info("FullSyncTriggered for mailbox : " + mailboxId + " ");
                    clearCache();
                    return deleteTableData(tenantId, mailboxId);
                }
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Error($"Exception {ex} while clearing data in full sync.");
                return false;
            }
        }

        /// <summary>
        /// Empties the DataHandlingMediator queue, the TableCache entries for MailboxStats,
        /// MailboxFolders and FolderStats, and FlagDateCache. It always returns "Success".
        /// </summary>
        public object clearCache()
        {
            ExchAnalyticsLogger.ExchLog.Info("Clearing Exchange Analytics Cache...");
            DataHandlingMediator.clearQueue();
            TableCache.ClearType<MailboxStats>();
            TableCache.ClearType<MailboxFolders>();
            TableCache.ClearType<FolderStats>();
            FlagDateCache.ClearCache();

            return "Success";
        }

        /// <summary>
        /// A return of -1 from DBService.DeleteTableData is the only result treated as failure. Any
        /// other count, including zero rows, counts as success.
        /// </summary>
        private static bool deleteEmailDIDataHelper(Type classType, string criterion)
        {
            if (DBService.DeleteTableData(classType, criterion) == -1)
            {
                ExchAnalyticsLogger.ExchLog.Error("Failed to clear " + classType.Name + " while clearing data in full sync.");
                return false;
            }
            else
            {
                ExchAnalyticsLogger.ExchLog.Info("Cleared Data for " + classType.Name + ".");
                return true;
            }
        }

        /// <summary>
        /// Deletes tables in a fixed order, and the first failure returns false. Tables deleted
        /// before that failure stay deleted, and tables after it are not touched. The tenant
        /// criterion compares tenantId as a quoted string, for example "tenantId = '5'".
        /// </summary>
        public object deleteTableData(int tenantId, bool deletePsTableData = true)
        {
            try
            {
                ExchAnalyticsLogger.ExchLog.Info("Clearing Exchange Analytics Database...");

                if (!deleteEmailDIDataHelper(typeof(MailboxFolders), $"{nameof(MailboxFolders.tenantId)} = '{tenantId}'"))
                    return false;

                // When deletePsTableData is false, MailboxFolderStatistics rows are kept.
                // clearExchangeData relies on the default of true.
                if (deletePsTableData)
                {
                    if (!deleteEmailDIDataHelper(typeof(MailboxFolderStatistics), $"{nameof(MailboxFolderStatistics.TenantId)} = '{tenantId}'"))
                        return false;
                }

                if (!deleteEmailDIDataHelper(typeof(MailboxMessages), $"{nameof(MailboxMessages.tenantId)} = '{tenantId}'"))
                    return false;

                if (!deleteEmailDIDataHelper(typeof(MessageAttachements), $"{nameof(MessageAttachements.tenantId)} = '{tenantId}'"))
                    return false;

                if (!deleteEmailDIDataHelper(typeof(FolderStats), $"{nameof(FolderStats.tenantId)} = '{tenantId}'"))
                    return false;

                if (!deleteEmailDIDataHelper(typeof(MailboxStats), $"{nameof(MailboxStats.tenantId)} = '{tenantId}'"))
                    return false;

                if (!deleteEmailDIDataHelper(typeof(EmailFlagDateTime), $"{nameof(EmailFlagDateTime.tenantId)} = '{tenantId}'"))
                    return false;

                if (!deleteEmailDIDataHelper(typeof(ConversationStats), $"{nameof(ConversationStats.tenantId)} = '{tenantId}'"))
                    return false;

                using (ISession session = DBService.GetSession(false))
                {
                    // The database generates one DELETE statement per matching table by querying
                    // INFORMATION_SCHEMA, and ILIKE makes the name match case-insensitive. A
                    // tenantId of 0 produces unfiltered statements that empty each table
                    // completely. For tenant 5 and a matching table t, the generated statement is
                    // "DELETE FROM t WHERE tenant_id = 5".
                    string getFunctionDbCommand = tenantId == 0 ? $"SELECT CONCAT('DELETE FROM ', TABLE_NAME) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME ILIKE '{DynamicPersistentModelManager.DPM_TABLE_NAME_PREFIX}email%';" : 
                        $"SELECT CONCAT('DELETE FROM ', TABLE_NAME, ' WHERE tenant_id = {tenantId}') FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME ILIKE '{DynamicPersistentModelManager.DPM_TABLE_NAME_PREFIX}email%';";
                    var results = session.CreateSQLQuery(getFunctionDbCommand).List<Object>();

                    foreach (var result in results)
                    {
                        string dropTableQuery = result.ToString();
                        // Any generated statement containing "permission" is skipped, which keeps
                        // tables with that word in their name.
                        if (dropTableQuery.Contains("permission"))
                        {
                            continue;
                        }
                        Log.PuruleInfo("DropTableQuery: " + dropTableQuery + " with exch analytics full Sync");
                        // Each statement runs in the same session, and the affected row count is
                        // only used for logging.
                        int rowsAffected = session.CreateSQLQuery(dropTableQuery).ExecuteUpdate();
                        Log.PuruleInfo($"Deleted all {dropTableQuery} table Rows:{rowsAffected} with exch analytics full Sync");
                        ExchAnalyticsLogger.ExchLog.Info("Cleared " + dropTableQuery);
                    }
                }
                // This is reached only after every fixed table and every generated statement
                // succeeded. Any exception on the way goes to the catch below and returns false.
                return true;
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Error($"Exception {ex} while clearing data in full sync.");
                return false;
            }

        }

        

        /// <summary>
        /// This overload is mailbox-scoped and runs the same sequence as the tenant-wide one.
        /// mailboxId must parse as a GUID, otherwise the method logs and returns false before
        /// anything is deleted. Here tenantId is compared unquoted, and the parsed GUID is written
        /// in its default hyphenated form inside quotes.
        /// </summary>
        public object deleteTableData(int tenantId, string mailboxId, bool deletePsTableData = true)
        {
            try
            {
                Guid mailboxGuid;
                if (!Guid.TryParse(mailboxId, out mailboxGuid))
                {
                    ExchAnalyticsLogger.ExchLog.Error("Invalid mailboxId '" + mailboxId + "' while clearing data in full sync.");
                    return false;
                }

                if (!deleteEmailDIDataHelper(typeof(MailboxFolders),
                        $"{nameof(MailboxFolders.tenantId)} = {tenantId} and {nameof(MailboxFolders.mailboxId)} = '{mailboxGuid}'"))
                    return false;

                if (deletePsTableData)
                {
                    if (!deleteEmailDIDataHelper(typeof(MailboxFolderStatistics),
                            $"{nameof(MailboxFolderStatistics.TenantId)} = {tenantId} and {nameof(MailboxFolderStatistics.MailboxId)} = '{mailboxGuid}'"))
                        return false;
                }

                if (!deleteEmailDIDataHelper(typeof(MailboxMessages),
                        $"{nameof(MailboxMessages.tenantId)} = {tenantId} and {nameof(MailboxMessages.mailboxId)} = '{mailboxGuid}'"))
                    return false;

                if (!deleteEmailDIDataHelper(typeof(MessageAttachements),
                        $"{nameof(MessageAttachements.tenantId)} = {tenantId} and {nameof(MessageAttachements.mailboxId)} = '{mailboxGuid}'"))
                    return false;

                if (!deleteEmailDIDataHelper(typeof(FolderStats),
                        $"{nameof(FolderStats.tenantId)} = {tenantId} and {nameof(FolderStats.mailboxId)} = '{mailboxGuid}'"))
                    return false;

                if (!deleteEmailDIDataHelper(typeof(MailboxStats),
                        $"{nameof(MailboxStats.tenantId)} = {tenantId} and {nameof(MailboxStats.mailboxId)} = '{mailboxGuid}'"))
                    return false;

                if (!deleteEmailDIDataHelper(typeof(EmailFlagDateTime),
                        $"{nameof(EmailFlagDateTime.tenantId)} = {tenantId} and {nameof(EmailFlagDateTime.mailboxId)} = '{mailboxGuid}'"))
                    return false;

                if (!deleteEmailDIDataHelper(typeof(ConversationStats),
                        $"{nameof(ConversationStats.tenantId)} = {tenantId} and {nameof(ConversationStats.mailboxId)} = '{mailboxGuid}'"))
                    return false;

                using (ISession session = DBService.GetSession(false))
                {
                    // The doubled quotes produce literal single quotes in the generated text, and
                    // the raw mailboxId string is used rather than the parsed GUID. For tenant 5,
                    // table t and mailbox g, the generated statement is "DELETE FROM t WHERE
                    // tenant_id = 5 and mailbox_id ='g'".
                    string getFunctionDbCommand = $"SELECT CONCAT('DELETE FROM ', TABLE_NAME, ' WHERE tenant_id = {tenantId} and mailbox_id =''','{mailboxId}''') FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME ILIKE '{DynamicPersistentModelManager.DPM_TABLE_NAME_PREFIX}email%';";
                    var results = session.CreateSQLQuery(getFunctionDbCommand).List<Object>();

                    foreach (var result in results)
                    {
                        string dropTableQuery = result.ToString();
                        // As in the tenant-wide overload, statements for tables whose names
                        // contain "permission" are skipped.
                        if (dropTableQuery.Contains("permission"))
                        {
                            continue;
                        }
                        Log.PuruleInfo("DropTableQuery: " + dropTableQuery + " with exch analytics full Sync for mailbox " + mailboxId);
                        int rowsAffected = session.CreateSQLQuery(dropTableQuery).ExecuteUpdate();
                        Log.PuruleInfo($"Deleted all {dropTableQuery} table Rows:{rowsAffected} with exch analytics full Sync for mailbox {mailboxId}");
                        ExchAnalyticsLogger.ExchLog.Info("Cleared " + dropTableQuery);
                    }
                }
                // Returns true only when all the fixed-table deletions and all the generated
                // statements have finished without error.
                return true;
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Error($"Exception {ex} while clearing data in full sync.");
                return false;
            }

        }

        [AcceptVerbs("GET")]
        [Route("logExchangeEntityInfo")]
        [AllowSuperAdminOnly]
        [AllowLocalhostOnly]
        public void logExchangeEntityInfo(int tenantId)
        {
            // Selects the tenant's mailbox entities whose CostingStatus equals 1. The fetched list
            // is serialized to single-line JSON and written to ExchLog as one entry.
            var criterion = Restrictions.Conjunction().Add(Restrictions.Eq("TenantId", tenantId))
                .Add(Restrictions.Eq("CostingStatus", 1));

            var mailboxEntities = DBService.FetchDatabaseItems<ExchangeMailboxEntity>(criterion, null, 1000);

            var mailboxEntitiesJson = JsonConvert.SerializeObject(mailboxEntities, Formatting.None);

            ExchAnalyticsLogger.ExchLog.Info(mailboxEntitiesJson);
        }

        [AcceptVerbs("GET")]
        [Route("psfolder")]
        [AllowSuperAdminOnly]
        [AllowLocalhostOnly]
        public ApiResponse psfolder()
        {
            // The response "End" is returned once StartSync itself returns.
            FolderStatisticsSync.StartSync();

            return ApiResponse.Success("End");
        }

        [AcceptVerbs("GET")]
        [Route("createview")]
        [AllowSuperAdminOnly]
        [AllowLocalhostOnly]
        public ApiResponse createview()
        {
            MailFolderViewMap.CreateView();

            return ApiResponse.Success("End");
        }

        [AcceptVerbs("GET")]
        [Route("recreateexchview")]
        [AllowSuperAdminOnly]
        [AllowLocalhostOnly]
        public ApiResponse recreateexchview()
        {
            // The four CreateView calls run left to right in the order of the interpolation. Each
            // result is labelled with its view name, and every entry, including the last, ends
            // with a comma.
            string result =
                $"MailboxPermissionView : {MailboxPermissionViewMap.CreateView()}," +
                $"MailFolderView : {MailFolderViewMap.CreateView()}," +
                $"MailboxUnusedPermissionView : {MailboxUnusedPermissionViewMap.CreateView()}," +
                $"MailboxPermissionExplorerView : {MailboxPermissionExplorerViewMap.CreateView()},";

            return ApiResponse.Success(result);
        }

        [AcceptVerbs("GET")]
        [Route("syncaudit")]
        [AllowSuperAdminOnly]
        [AllowLocalhostOnly]
        public ApiResponse syncaudit()
        {
            var criterion = Restrictions.Conjunction();
            // Restrictions.Between is inclusive, so this fetches audit items whose OperationId is
            // 5007 or 5008.
            criterion.Add(Restrictions.Between("OperationId", 5007, 5008));
            var mailboxEntities = DBService.FetchDatabaseItems<ExchangeItem>(criterion, null, 1000);
            // The fetched collection is enumerated again here to count it, and again in the loop
            // and in the response.
            Log.Info(mailboxEntities.ToList().Count().ToString());
            foreach (var item in mailboxEntities)
            {
                var identifier = Restrictions.Conjunction();
                // A message is matched on both its internet message id and its mailbox GUID. The
                // audit id, operation name and user id are then copied onto that message's
                // delegation fields before it is updated.
                identifier.Add(Restrictions.Eq("internetMessageId", item.ItemInternetMessageId));
                identifier.Add(Restrictions.Eq("exchangeGuid", item.MailboxGuid));
                try
                {
                    var obj = DBService.FetchDatabaseFirstItem<MailboxMessages>(identifier, null);
                    obj.delegationEventAuditId = item.Id;
                    obj.delegateType = item.Operation;
                    if (item.OperationId == 5007)
                    {
                        obj.delegateUpn = item.UserId;
                    }
                    else if (item.OperationId == 5008)
                    {
                        obj.delegateUpn = item.UserId;
                        
                    }

                    DBService.Update(obj);

                    Log.Info($"Message Updated --> {item.ItemInternetMessageId} - {item.MailboxGuid} - {item.MailboxOwnerUPN} - {item.SendAsUserSmtp} - {item.SendOnBehalfOfUserSmtp} "); 

                }
                catch
                {
                    // Any exception from the lookup, the field assignments or the update lands
                    // here and is logged as not found. The loop then continues with the next item.
                    Log.Info($"Message Not Found...{item.ItemInternetMessageId} - {item.MailboxGuid} - {item.MailboxOwnerUPN} - {item.SendAsUserSmtp} - {item.SendOnBehalfOfUserSmtp} ");
                }
            }


                // The count in the response is the number of audit items fetched, not the number
                // of messages that were updated.
                return ApiResponse.Success(mailboxEntities.ToList().Count.ToString() + " Delegation Data Found");
        }


    }
}
