using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Activity.Statistics;
using Zalmevan.Office365.Operations.Reporter.Azure;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.Office365.Helpers.Patch
{
    public static class Version_3300_to_3301
    {
        private static PerformanceTracker perfTracker;
        static BatchExecutionTracker _batchExecutionTracker;
        static Version_3300_to_3301()
        {
            _batchExecutionTracker = new BatchExecutionTracker("Patch-3301");
            // Because it is created here and not in DoPatch, HandleAuditOperationCategoryInfo can
            // use it in any order.
            perfTracker = new PerformanceTracker("Patch-3301");
        }
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }
        public static void DoPreLoadPatch()
        {
        }
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Version_3210_to_3300.DoPatch();
                    _batchExecutionTracker.Execute("O365ConfigFiles", O365ConfigFiles);
                    _batchExecutionTracker.Execute("HandleAuditOperationCategoryInfo", HandleAuditOperationCategoryInfo);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ");
                }
                finally
                {
                    // The batch is closed even when a step threw.
                    _batchExecutionTracker.Done(false, false);
                }
            }
        }

        public static bool O365ConfigFiles()
        {
            // Only records whether each file exists under the plugin's config directory. The
            // method returns true either way, so a missing file does not fail the step.
            Tracker.UpdateAppEvent("Patch-3301", $"ExoReportObjects:{File.Exists(Plugin.Office365.configDirectory + "/exoReportObjects.xls")}");
            Tracker.UpdateAppEvent("Patch-3301", $"SpoReportObjects:{File.Exists(Plugin.Office365.configDirectory + "/spoReportObjects.xls")}");
            return true;
        }
        /// <summary>
        /// Counts report filters whose defaultFilterUniqueId is 1 or more. If there are none,
        /// default filter creation and the admin reset run under this class's tracker. Returns true
        /// whenever a list comes back, whatever its count, and false if the list is null or an
        /// exception is thrown.
        /// </summary>
        public static bool Missed3300Patch()
        {
            try
            {
                var list = DBService.GetSession().CreateCriteria<ReportsFilter>()
               .Add(Restrictions.Ge("defaultFilterUniqueId", 1))?.List<ReportsFilter>();
                if(list != null)
                {
                    Tracker.UpdateAppEvent("Patch-3301", "DefaultFiltersCount", list.Count);
                    if(list.Count==0)
                    {
                        _batchExecutionTracker.Execute(
                            "SaveDefaultFilters",
                            CustomFilterFormatFromJson.SaveDefaultFilters);   
                        
                        _batchExecutionTracker.Execute(
                            "UpdateAdminInfo",
                            UpdateAdminInfo);
                    }
                    return true;
                }
                Tracker.UpdateAppEvent("Patch-3301", "DefaultFiltersCount-Err-Null");
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
                Tracker.UpdateAppEvent("Patch-3301", "DefaultFiltersCount-Err-Excep:\n\n" +ex.ToJsonString());
            }
            return false;
        }
        public static bool UpdateAdminInfo()
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    var query = $"update {DirectoryObject.GetTableName(typeof(User))} set {StringUtil.CamelCaseToUnderscroreCase("roleFlags")}=0";
                    var sqlQuery = session.CreateSQLQuery(query);
                    var result = sqlQuery.ExecuteUpdate();
                    Log.Info($"Updated Unlicensed Users : {result}");
                    Tracker.UpdateAppEvent($"Patch-3301", $"UnLicensedUsers", result);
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
        public static bool HandleAuditOperationCategoryInfo()
        {
            try
            {
                var operationIds = new List<object>();
                using (var _session = DBService.GetSession())
                {
                    var criteria = _session.CreateCriteria<AggregatedAuditOperation>();
                    var projectionList = Projections.ProjectionList();
                    projectionList.Add(Projections.GroupProperty("OperationId"));
                    criteria.SetProjection(projectionList);
                    criteria.Add(Restrictions.Eq("Period", (int)Zalmevan.Common.Constants.PeriodType.DAILY));
                    criteria.Add(Restrictions.Not(Restrictions.Eq("OperationId", 0)));
                    // The restrictions are ANDed, so an id is picked only if it has at least one
                    // uncategorized daily row. The updates that follow still overwrite every row
                    // for that id.
                    criteria.Add(Restrictions.Or(Restrictions.IsNull("CategoryId"), Restrictions.Eq("CategoryId", 0)));
                    operationIds = criteria.List<object>()?.ToList();
                }
                // The null-conditional operator makes a null list log an empty count instead of
                // throwing at this point.
                perfTracker.UpdateAction($"OperationIdRetrival-{operationIds?.Count}");
                foreach (var operationIdObject in operationIds)
                {
                    var operationId = (int)operationIdObject;

                    if (AuditOperationInfo.ItemsById.ContainsKey(operationId))
                    {
                        var operationInfo = AuditOperationInfo.ItemsById[operationId];
                        try
                        {
                            using (var session = DBService.GetSession())
                            {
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
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // Reached on both success and failure, because the catch does not return.
            return true;
        }
    }
}
