/*
 * Finds the parent models of persistent views and recreates database views in dependency order. A
 * model is a view when it is defined in code in viewsInCode_To_Parents or is reported as
 * dynamically created by PersistentModelRelationCache. CreateStaticView recurses through the
 * parent views first, then builds the view itself from its code map or its Excel definition, and
 * collects the names that fail. CreateAllViews can drop everything first, then rebuilds
 * joined-subclass, static, intermediate and merged views in that order. It compares view counts
 * between the steps to write a summary string. Soft mode drops nothing and skips any view that
 * already exists.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.JoinedSubClassMapping;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Criterion;
using System.Linq;

namespace Zalmevan.ProductCore.Persistence
{
    public class ViewHelper
    {
        /// <summary>
        /// Names already attempted by this instance, whether they succeeded or failed. This stops a
        /// shared parent from being built twice during one CreateAllViews run.
        /// </summary>
        private List<string> processedStaticVies;
        /// <summary>
        /// Code-defined parents take priority over the relation cache. A model in neither place
        /// returns an empty list. With full expansion, parent views are replaced by their own
        /// parents, recursively, until only non-view models remain. For example, parents [V, T],
        /// where V's parents are [T2], give [T2, T].
        /// </summary>
        public static List<string> GetParentPeristentModel(string peristentModel, bool fullExpandToTableLevel = false)
        {
            List<string> parentPersistentViews = new List<string>();

            if (DynamicPersistentModelConfigs.viewsInCode_To_Parents.ContainsKey(peristentModel))
            {
                parentPersistentViews = DynamicPersistentModelConfigs.viewsInCode_To_Parents[peristentModel];
            }
            else
            {
                if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(peristentModel))
                {
                    parentPersistentViews = PersistentModelRelationCache.GetParentPersistentModels(peristentModel);
                }

            }
            if (fullExpandToTableLevel)
            {
                List<string> parentPersistentViewsInDepth = new List<string>();
                foreach (var view in parentPersistentViews)
                {
                    if (!isPersistentView(view))
                    {
                        parentPersistentViewsInDepth.Add(view);
                        continue;
                    }
                    parentPersistentViewsInDepth.AddRange(GetParentPeristentModel(view, fullExpandToTableLevel: true));
                }
                return parentPersistentViewsInDepth; 
            }
            return parentPersistentViews;
        }

        /// <summary>
        /// Uses the same two sources as GetParentPeristentModel, so a model is a view exactly when
        /// one of them knows it.
        /// </summary>
        public static bool isPersistentView(string peristentModel)
        {
            return (DynamicPersistentModelConfigs.viewsInCode_To_Parents.ContainsKey(peristentModel) || PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(peristentModel));
        }

        public ViewHelper()
        {
            this.processedStaticVies = new List<string>();
        }

        /// <summary>
        /// Created a static view recursively 
        /// </summary>
        /// <param name="softCreationMode">Skips already existing views </param>
        public List<string> CreateStaticView(string viewPersistentModelName, List<string> failedViewList, bool softCreationMode=false)
        {
            try
            {
                // Returns early without any database work, even if the earlier attempt failed.
                if (processedStaticVies.Contains(viewPersistentModelName))
                {
                    return failedViewList;
                }
                var tableName = PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType(viewPersistentModelName));
                // In soft mode an existing view of any kind stops all work for this model, its
                // parents included.
                if (softCreationMode)
                {
                    if (DBService.CheckViewExistsInAllTypesOfViews(tableName))
                    {
                        //already created
                        return failedViewList;
                    }
                }

                // Parents are processed before the view itself, so that the view's definition can
                // find the views it depends on.
                var parentPersistentViews = GetParentPeristentModel(viewPersistentModelName);
                foreach (var view in parentPersistentViews)
                {
                    if (isPersistentView(view))
                    {
                        // The recursive call receives the same list and may add to it. Union then
                        // drops duplicates, so a name appears once even if it was added twice.
                        failedViewList = failedViewList.Union(CreateStaticView(view, failedViewList, softCreationMode)).ToList();
                    }
                }
                // Code-defined views are created from the "<model>Map" definition; Excel-defined
                // ones are recreated from their input. A model in neither set has its parents
                // handled but nothing created for itself.
                if (DynamicPersistentModelConfigs.viewsInCode_To_Parents.ContainsKey(viewPersistentModelName))
                {
                    bool createViewRes = DBService.CreateViewInCode(viewPersistentModelName + "Map");
                    if(!createViewRes)
                    {
                        failedViewList.Add(viewPersistentModelName);
                    }
                }
                else if (DynamicPersistentModelConfigs.allExcelBasedDpmInputs.ContainsKey(viewPersistentModelName))
                {
                    var res = DynamicPersistentModelConfigs.RecreateViewDefinedInexcel(viewPersistentModelName);
                    if (!res)
                    {
                        failedViewList.Add(viewPersistentModelName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception marks this model as failed. The finally block still records it as
                // processed, so it is not retried in this run.
                failedViewList.Add(viewPersistentModelName);
                Log.Exception(ex, $"while creating {viewPersistentModelName}");
            }
            finally
            {
                processedStaticVies.Add(viewPersistentModelName);

            }
            return failedViewList;
        }

        /// <summary>
        /// Creates the views in the database.
        /// </summary>
        /// <param name="softMode">if true then the existing views are not dropped, if false then complete creation using drop </param>
        public string CreateAllViews(bool softMode = false)
        {
            Log.Info($"Starting {nameof(CreateAllViews)} in {nameof(softMode)}={softMode}");
            var failedViewList = new List<string>();
            var totalCountBefore = DBService.GetViewsCount();
            // Stays -1 in soft mode; otherwise it holds the view count read right after
            // DropAllViews.
            long failedCount=-1;
            //Drop all the existing views 
            if (!softMode)
            {
                DBService.DropAllViews();
                failedCount = DBService.GetViewsCount();
                // For each code-defined view model, its table name is cascade-dropped as a table,
                // a view and a materialized view. Each model's drops are wrapped in
                // ExceptionUtil.Try.
                foreach (var viewPersistentModel in DynamicPersistentModelConfigs.viewsInCode_To_Parents.Keys)
                {
                    //Added to ensure all table's views are dropped first.
                    Zalmevan.Common.Utils.ExceptionUtil.Try(() =>
                    {
                        DBService.CascadeDropTable(PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType(viewPersistentModel)));
                        DBService.CascadeDropView(PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType(viewPersistentModel)));
                        DBService.CascadDropMaterilaizedView(PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType(viewPersistentModel)));
                    });
                }
            }
            //Create all the joined sub class views.
            if (!softMode)
            {
                // Joined-subclass views are rebuilt only after a full drop.
                new JoinedSubClassMappingSqlGenerator().CreateViewsForAllJoinedSubClasses();
            }

            //Get the count of all views to check if the count is still the same.
            var failedCount2 = DBService.GetViewsCount();
            var successfullyDroppedCount = failedCount2 - failedCount;

            var allPersistentModels = new List<string>();
            // Adds the code based DPMs and Excel based DPMs to list.
            allPersistentModels.AddRange(DynamicPersistentModelConfigs.viewsInCode_To_Parents.Keys);
            allPersistentModels.AddRange(DynamicPersistentModelConfigs.allExcelBasedDpmInputs.Keys);
            //Recreate all the code based DPMs and Excel based DPMs views.
            foreach (var view in allPersistentModels)
            {
                // Each model gets a fresh list. Parents already handled in an earlier iteration
                // are skipped through processedStaticVies.
                var failedViews = new List<string>();
                failedViewList.AddRange(CreateStaticView(view, failedViews, softMode));
            }
            //Get the count of all views to check if the count is still the same.
            var failedCount3 = DBService.GetViewsCount();
            var successfullyDroppedCountStaticViews = (failedCount3 - successfullyDroppedCount) - failedCount;

            //Recreate all intermediate views from ds_intermediate_views table.
            foreach (var dataModelObject in DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.Eq("dynamicPersistentModelCategory", DynamicPersistentModelCategory.IntermediateView)))
            {
                // Intermediate and merged views use the same soft-mode skip, keyed on the view's
                // table name.
                if (softMode)
                {
                    if (DBService.CheckViewExistsInAllTypesOfViews(dataModelObject.viewInfo.tableName))
                    {
                        //already created
                        continue;
                    }
                }
                var intermediatePersistentModel = dataModelObject.persistentModel;
                string? viewName = null;
                try
                {
                    viewName = IntermediateViewGenerator.RecreateViewOfIntermediatePersistentModel(
                        intermediatePersistentModel,
                        null,
                        null,
                        false
                    );
                    // A null view name counts as a failure, the same as an exception.
                    if (viewName == null)
                    {
                        Log.Error("Failed to recreate intermediate view " + intermediatePersistentModel);
                        failedViewList.Add(intermediatePersistentModel);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Failed to recreate intermediate view " + intermediatePersistentModel);
                    failedViewList.Add(intermediatePersistentModel);
                    Log.Exception(e);
                }
            }

            //Recreate all merged views from ds_merged_persistent_model table.
            foreach (var dataModelObject in DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.Eq("dynamicPersistentModelCategory", DynamicPersistentModelCategory.MergedView)))
            {
                if (softMode)
                {
                    if (DBService.CheckViewExistsInAllTypesOfViews(dataModelObject.viewInfo.tableName))
                    {
                        //already created
                        continue;
                    }

                }
                var mergedPersistentModel = dataModelObject.persistentModel;
                try
                {
                    // A false result records the model as failed without writing a log line.
                    var isSuccess = DynamicPersistentModelHelper.RecreateViewOfMergePersistentModel(mergedPersistentModel);
                    if (!isSuccess)
                    {
                        failedViewList.Add(mergedPersistentModel);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Failed to recreate intermediate view " + mergedPersistentModel);
                    failedViewList.Add(mergedPersistentModel);
                    Log.Exception(e);
                }
            }
            //Get the count of all views to check if the count is still the same.
            var failedCountV4 = DBService.GetViewsCount();
            // Worked example: 120 views before, 3 left after the drop and 110 at the end give
            // "Failed to drop: 3, Successfully created: 107". In soft mode failedCount stays -1,
            // so 110 views at the end are reported as 111 created.
            var createdViewCount = failedCountV4 - failedCount;
            Log.Info("List of views failed to get created: " + failedViewList.ToJsonString());
            var summary = $"Failed to drop: {failedCount}, Successfully created: {createdViewCount}";
            // The longer summary, with the before count and the number of failures, is used only
            // when some view failed.
            if (failedViewList.Count != 0)
            {
                summary = $"Total views before dropping: {totalCountBefore}, Failed to drop: {failedCount}, Successfully created: {createdViewCount}, failed to create: {failedViewList.Count}. Check logs for failedViews";
            }
            return summary;
        }
    }
}
