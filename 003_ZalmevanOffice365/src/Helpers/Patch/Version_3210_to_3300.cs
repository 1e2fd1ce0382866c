using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Activity.Statistics;
using Zalmevan.Office365.Operations.Reporter.Azure;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using DataCollector = Zalmevan.Office365.Operations.Reporter.ReportingWebService.DataCollector;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_3210_to_3300
    {
        private static PerformanceTracker perfTracker;
        static BatchExecutionTracker _batchExecutionTracker;

        static Version_3210_to_3300()
        {
            // This tracker is built without the extra flag that the Office365 sample patch passes.
            _batchExecutionTracker = new BatchExecutionTracker("Patch-3300");
        }
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }
        public static void DoPreLoadPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                _batchExecutionTracker.Execute(
                    "ProfiledReportAttributesCache.Clear",
                    () =>
                    {
                        // Clears the cache entries for these five report ids. The boolean result
                        // is recorded as an app event and also returned as the step's result.
                        var isCleared = ProfiledReportAttributesCache.Clear(new()
                        {
                            10001,
                            10002,
                            10003,
                            10004,
                            10005
                        });
                        Tracker.UpdateAppEvent($"Patch-3300-ProfiledAttrCacheUpdate", isCleared.ToString());
                        return isCleared;
                    });
            }
        }
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                // A new performance tracker is created on each pending run, replacing any earlier
                // one.
                perfTracker = new PerformanceTracker("Patch-3300");
                // Steps run in this order inside a single try. If one throws, every later step is
                // skipped and the exception is logged. The finally block still closes the
                // performance tracker and the batch.
                try
                {
                    // This runs directly rather than through the batch tracker, so it repeats on
                    // every pending run. Its updates only touch rows whose tenant id is still 0.
                    TenantIdUpdater();
                    perfTracker.UpdateAction("UserAudiStatsView-Creation");

                    _batchExecutionTracker.Execute(
                        "UserAudiStatsView-Creation",
                        AggregatedAuditOperationWithUserDetailMap.CreateView);

                    _batchExecutionTracker.Execute(
                        "AuditRecordWithUserDetail-CreateView",
                        AuditRecordWithUserDetailMap.CreateView);

                    perfTracker.UpdateAction("Initiating:SPO-Data-Collection");

                    _batchExecutionTracker.Execute(
                        "SaveDefaultFilters",
                        CustomFilterFormatFromJson.SaveDefaultFilters);

                    _batchExecutionTracker.Execute(
                        "UpdateUserGuid",
                        () => AuditRecord.UpdateUserGuid(1));

                    _batchExecutionTracker.Execute(
                        "UpdateResultStatusId",
                        () => UpdateResultStatusId(1)); // -1 -> 1

                    _batchExecutionTracker.Execute(
                        "DoUserBasedAggregation",
                        DoUserBasedAggregation);
                    _batchExecutionTracker.Execute(
                        "UpdateIsLicensedForUsers",
                        UpdateIsLicensedForUsers);
                    _batchExecutionTracker.Execute(
                        "UpdateIsEmptyForGroups",
                        UpdateIsEmptyForGroups);
                    _batchExecutionTracker.Execute(
                        "UpdateAdminInfo",
                        UpdateAdminInfo);

                    // This also runs outside the batch tracker, so the category backfill repeats
                    // on every pending run.
                    HandleAuditOperationCategoryInfo();

                    // The step returns true immediately and does no work of its own.
                    _batchExecutionTracker.Execute(
                        "SPO-Data-Collection",
                        () => { return true; });

                    perfTracker.UpdateAction("Initiating:Rws-Data-Collection");

                    // The task is started without awaiting it, so this step returns true at once
                    // and is recorded before any collection finishes. Exceptions inside the task
                    // never reach the surrounding catch.
                    _batchExecutionTracker.Execute("Rws-Data-Collection", () =>
                    {
                        //NoAwait
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                        Task.Run(() =>
                        {
                            // Inside the task the order is fixed: Exchange data collection, then
                            // the tracker update, then Lync data collection, each waiting for the
                            // one before it.
                            Tracker.UpdateAppEvent($"Patch-3300", "Exo-Data-Collection");
                            DataCollector.Start(1, RwsCategory.Exchange);
                            ReportingWebServiceSetup.UpdateTracker();
                            Tracker.UpdateAppEvent($"Patch-3300", "Lync-Data-Collection");
                            DataCollector.Start(1, RwsCategory.Lync);
                        });
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                        return true;
                    });
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ");

                }
                finally
                {
                    perfTracker.UpdateFinal();
                    // The meaning of the two false arguments is decided inside
                    // BatchExecutionTracker.
                    _batchExecutionTracker.Done(false, false);
                }
            }
        }

        /// <summary>
        /// Sets roleFlags to zero on every user row, then calls the Azure DataCruncher's
        /// UpdateAdminInfo with argument 1. Returns false if either part throws. The SQL update may
        /// already have run when the call fails.
        /// </summary>
        public static bool UpdateAdminInfo()
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    // The column name is derived from the camel-case property name by the helper,
                    // because this is raw SQL against the table, not a mapped query.
                    var query = $"update {DirectoryObject.GetTableName(typeof(User))} set {StringUtil.CamelCaseToUnderscroreCase("roleFlags")}=0";
                    var sqlQuery = session.CreateSQLQuery(query);
                    var result = sqlQuery.ExecuteUpdate();
                    Log.Info($"Updated Unlicensed Users : {result}");
                    Tracker.UpdateAppEvent($"Patch-3300", $"UnLicensedUsers", result);
                }

                Operations.Reporter.Azure.DataCruncher.UpdateAdminInfo(1);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        public static bool DoUserBasedAggregation()
        {
            try
            {
                // UTC is used so the ten-month window does not shift with the server's time zone.
                const int toAgeInMonths = 10;
                DateTime fromDate = DateTime.UtcNow.AddMonths(-toAgeInMonths);
                // The aggregation starts ten months before now and uses argument 1 for the
                // aggregation info.
                AuditLogAggregationInfo auditLogAggregationInfo = new AuditLogAggregationInfo(1, fromDate);

                Operations.Activity.Statistics.DataCruncher.SecondaryCrunch(auditLogAggregationInfo);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        /// <summary>
        /// Sets isLicensed from licenseMask in two statements, each in its own session: a mask
        /// above zero gives true and a mask of exactly zero gives false. Rows with a negative or
        /// NULL mask match neither condition and keep their current value.
        /// </summary>
        public static bool UpdateIsLicensedForUsers()
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    var query = $"update {DirectoryObject.GetTableName(typeof(User))} set {StringUtil.CamelCaseToUnderscroreCase("isLicensed")}=true where {StringUtil.CamelCaseToUnderscroreCase("licenseMask")}>0";
                    var sqlQuery = session.CreateSQLQuery(query);
                    var result = sqlQuery.ExecuteUpdate();
                    Tracker.UpdateAppEvent($"Patch-3300", $"LicensedUsers", result);
                    Log.Info($"Updated Licensed Users : {result}");
                }

                using (var session = DBService.GetSession())
                {
                    var query = $"update {DirectoryObject.GetTableName(typeof(User))} set {StringUtil.CamelCaseToUnderscroreCase("isLicensed")}=false where {StringUtil.CamelCaseToUnderscroreCase("licenseMask")}=0";
                    var sqlQuery = session.CreateSQLQuery(query);
                    var result = sqlQuery.ExecuteUpdate();
                    Log.Info($"Updated Unlicensed Users : {result}");
                    Tracker.UpdateAppEvent($"Patch-3300", $"UnLicensedUsers", result);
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
        /// The raw SQL updates run only when Group.UpdateIsEmptyProperty(1) reports success.
        /// Otherwise, or on an exception, the method returns false.
        /// </summary>
        public static bool UpdateIsEmptyForGroups()
        {
            try
            {
                if (Group.UpdateIsEmptyProperty(1))
                {
                    using (var session = DBService.GetSession())
                    {
                        // Groups with members = 0 become empty and those with members != 0 become
                        // non-empty. Under SQL rules, rows with NULL members match neither
                        // statement.
                        var query = $"update {DirectoryObject.GetTableName(typeof(Group))} set {StringUtil.CamelCaseToUnderscroreCase("isEmpty")}=true where {StringUtil.CamelCaseToUnderscroreCase("members")}=0 ";
                        var sqlQuery = session.CreateSQLQuery(query);
                        var result = sqlQuery.ExecuteUpdate();
                        Tracker.UpdateAppEvent($"Patch-3300", $"EmptyGroups", result);
                        Log.Info($"Updated Empty Groups : {result}");
                    }

                    using (var session = DBService.GetSession())
                    {
                        var query = $"update {DirectoryObject.GetTableName(typeof(Group))} set {StringUtil.CamelCaseToUnderscroreCase("isEmpty")}=false where {StringUtil.CamelCaseToUnderscroreCase("members")}!=0";
                        var sqlQuery = session.CreateSQLQuery(query);
                        var result = sqlQuery.ExecuteUpdate();
                        Tracker.UpdateAppEvent($"Patch-3300", $"NonEmptyGroups", result);
                        Log.Info($"Updated NonEmpty Groups : {result}");
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// To deal with already set patch issue.
        /// </summary>
        public static void TenantIdUpdater()
        {
            // For example, "Group" produces the table name "office365_do_group".
            var list = new List<string>() { "User", "Group", "Contact" };
            foreach (var type in list)
            {
                // Each type has its own try inside TenantIdUpdateForType, so a failure for one
                // type does not stop the rest.
                TenantIdUpdateForType(type);
            }
        }
        public static bool UpdateResultStatusId(int tenantId)
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    // Moves every audit record with result status -1 to 1. The tenantId argument
                    // takes no part in the statement.
                    var query = $"update {AuditRecordMap.tableName} set {"ResultStatusId".CamelCaseToUnderscroreCase()} = 1 where {"ResultStatusId".CamelCaseToUnderscroreCase()} = -1;";
                    var sqlQuery = session.CreateSQLQuery(query);
                    var count = sqlQuery.ExecuteUpdate();
                    Log.Info($"count:{count}");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, " ");
            }
            return false;
        }
        private static void TenantIdUpdateForType(string type)
        {
            try
            {
                var tenantIdColumnName = "tenantId".CamelCaseToUnderscroreCase();
                using (var session = DBService.GetSession())
                {
                    // Rows still holding tenant id 0 are set to 1, so running this again changes
                    // nothing.
                    var sql = $"update office365_do_{type.ToLower()} set {tenantIdColumnName}=1 where {tenantIdColumnName}=0;";
                    var query = session.CreateSQLQuery(sql);
                    var count = query.ExecuteUpdate();
                    // Needs perfTracker from DoPatch. If it is null, the resulting exception is
                    // caught below and logged as a failure for this type.
                    perfTracker.UpdateAction($"TenantIdUpdate.{type}:{count}");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Failed for type:" + type);
            }
        }

        /// <summary>
        /// Reads the distinct operation ids from daily aggregated audit rows, then copies each
        /// known operation's categoryId into the aggregated, per-user aggregated and raw audit
        /// record tables. Errors for a single id are logged and the loop moves on.
        /// </summary>
        public static void HandleAuditOperationCategoryInfo()
        {
            try
            {
                var operationIds = new List<object>();
                using (var _session = DBService.GetSession())
                {
                    var criteria = _session.CreateCriteria<AggregatedAuditOperation>();
                    var projectionList = Projections.ProjectionList();
                    // Grouping on OperationId with a single projection makes List<object> return
                    // the distinct id values themselves, not entity rows.
                    projectionList.Add(Projections.GroupProperty("OperationId"));
                    criteria.SetProjection(projectionList);
                    criteria.Add(Restrictions.Eq("Period", (int)Zalmevan.Common.Constants.PeriodType.DAILY));
                    operationIds = criteria.List<object>().ToList();
                }
                perfTracker.UpdateAction($"OperationIdRetrival-{operationIds.Count}");
                foreach (var operationIdObject in operationIds)
                {
                    // The cast works only if OperationId is mapped as int.
                    var operationId = (int)operationIdObject;

                    if (AuditOperationInfo.ItemsById.ContainsKey(operationId))
                    {
                        var operationInfo = AuditOperationInfo.ItemsById[operationId];
                        try
                        {
                            using (var session = DBService.GetSession())
                            {
                                // CreateQuery takes HQL, so entity and property names are used
                                // here. The update is not filtered by Period, so every row for
                                // this operation receives the category.
                                string q = $"update {nameof(AggregatedAuditOperation)} set {"CategoryId"}={operationInfo.categoryId} where {"OperationId"}={operationId};";
                                var query = session.CreateQuery(q);
                                query.ExecuteUpdate();
                            }
                            using (var session = DBService.GetSession())
                            {
                                string q = $"update {nameof(AggregatedAuditOperationOfUser)} set {"CategoryId"}={operationInfo.categoryId} where {"OperationId"}={operationId};";
                                var query = session.CreateQuery(q);
                                query.ExecuteUpdate();
                            }
                            using (var session = DBService.GetSession())
                            {
                                // The raw audit table is reached through CreateSQLQuery, so the
                                // table name and underscore column names are used instead.
                                string q = $"update {AuditRecordMap.tableName} set {"CategoryId".CamelCaseToUnderscroreCase()}={operationInfo.categoryId} where {"OperationId".CamelCaseToUnderscroreCase()}={operationId};";
                                var query = session.CreateSQLQuery(q);
                                query.ExecuteUpdate();
                            }
                        }
                        catch (Exception exc)
                        {
                            // ignored
                            Tracker.UpdateAppEvent($"CategoryInfo.Loop.UpdateErr", operationId.ToString() + ":" + exc.Message);
                            Log.Exception(exc);
                        }
                        // Logged even when the updates above failed and were caught.
                        Log.Enabled($"CategoryId updated for {operationId}");
                    }
                    else
                    {
                        Tracker.UpdateAppEvent($"OperationId.NotFound", operationId.ToString());
                        Log.Error("OperationId.NotFound-" + operationId.ToString());
                    }
                }
                perfTracker.UpdateAction($"OperationIdUpdate");
            }
            catch(Exception ex)
            {
                // This catch also calls perfTracker, so it too relies on DoPatch having set it.
                perfTracker.UpdateAction($"OperationIdUpdate-Err:{ex.Message}");
                Log.Exception(ex);
            }
        }
    }
}
