/*
 * Builds "dynamic persistent models" (DPMs): database views that join a primary parent model with
 * other parent models on predicted column constraints, plus generated C# types compiled for them.
 * MergePersistentModel runs under a shared named lock and follows a fixed path: resolve the
 * primary parent, predict constraints per other parent, reuse a cached DPM when one matches,
 * otherwise run the view query, compile the source, then record relations, metadata, audit and
 * caches through PersistDynamicPersistentModelCaches. The other helpers drop, recreate or
 * recompute these views from stored DynamicTableMetaDataInfo rows, and move DPM-keyed entries out
 * of and back into a nested cache dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using Type = System.Type;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    /// <summary>
    /// Stateless static helpers; all coordination between calls goes through the database, the
    /// static caches and the "columnMergingCorePartLockKey" lock shared by both
    /// MergePersistentModel overloads.
    /// </summary>
    public class DynamicPersistentModelHelper
    {
        /// <summary>
        /// Element 0 of allParentPersistentModels is the primary parent and the rest are merged
        /// into it; the caller's list is modified in place when an intermediate model replaces
        /// element 0. Returns the DPM name, or null on any rejection or exception.
        /// </summary>
        public static string MergePersistentModel(List<string> allParentPersistentModels, int reportId,
            List<ReportRule> allReportRule = null, bool doNotCompile = false, string persistentModelName = null, string currentContextPersistentModel = null)
        {
            // Both overloads take the same named lock, so a cache lookup and the creation that may
            // follow it cannot interleave with another merge.
            lock (LockUtil.GetLockObject("columnMergingCorePartLockKey"))
            {
                // Every exception below, including an empty list failing at index 0, is caught by
                // the outer handler and turned into a null result.
                try
                {
                    // Stays empty unless an intermediate model is found or made; it is later
                    // passed as proxyViewName so usage of that intermediate view can be recorded.
                    var intermediatePersistentModel = string.Empty;
                    var primaryParent = allParentPersistentModels[0];
                    var reportConfig = ReportConfigCache.Get(reportId);
                    // A grouped report needs its primary parent replaced by an intermediate model;
                    // the check on primaryParent keeps an already-intermediate parent from being
                    // wrapped twice.
                    if (reportConfig.groupBy!=null && !IntermediateViewTrackerCache.IsIntermediatePersistentModel(primaryParent))
                    {
                        // A cached intermediate model is reused; only when the lookup gives null
                        // or empty is a new one generated, and in both cases element 0 of the
                        // caller's list and primaryParent are switched to it.
                        intermediatePersistentModel = IntermediateViewTrackerCache.GetIntermediatePersistentModel(new List<int>{reportConfig.reportId}, allReportRule,false,true,allParentPersistentModels);
                        if (intermediatePersistentModel.IsNullOrEmpty())
                            allParentPersistentModels[0] = primaryParent = intermediatePersistentModel = IntermediateViewGenerator.GenerateIntermediatePersistentModel(new List<int> {reportConfig.reportId}, allReportRule);
                        else  
                            allParentPersistentModels[0] = primaryParent = intermediatePersistentModel;
                    }
                    else if(IntermediateViewTrackerCache.IsIntermediatePersistentModel(primaryParent))
                        intermediatePersistentModel = primaryParent;

                // Everything after the primary parent; for a list of three names this holds the
                // last two.
                var parentModels = allParentPersistentModels.GetRange(1, allParentPersistentModels.Count - 1);
                // Too many sources rejects the whole merge rather than truncating the list.
                if (parentModels.Count > Constants.MaxAllowedDataSources)
                    return null;

                // With only the primary parent left there is nothing to join, so null tells the
                // caller to fall back to the unmerged model.
                if (parentModels.Count == 0)
                {
                    Log.Info("removed all added sources hence back to default");
                    return null;
                }

                // Keyed by each non-primary parent; each value is the column-pair map predicted
                // between the primary parent and that parent.
                var constraints = new Dictionary<string, Dictionary<string, string>>();
                foreach (var persistentModel in parentModels)
                {
                    // currentContextPersistentModel is passed through only in this overload; the
                    // other overload predicts without it.
                    constraints[persistentModel] = LocalUtil.PredictIntelligentComparissionConstraint(primaryParent, persistentModel, currentContextPersistentModel);
                    
                    // A constraint map with zero or one key is treated as too weak to join on, and
                    // a single such parent aborts the merge for all parents.
                    if (constraints[persistentModel].Keys.Count <= 1)
                    {
                        Log.Warn("Not enough constraints to compare " + primaryParent + " and " + persistentModel);
                        return null;
                    }
                }

                // This primary-parent-plus-constraints pair is the key used to look up an existing
                // DPM and is later stored with the new DPM name.
                var dynamicTableInputInfo = new DynamicTableInputInfo
                {
                    primaryParent = primaryParent,
                    constraints = constraints
                };

                // An explicit persistentModelName skips the cache lookup and forces this name to
                // be reused or rebuilt.
                var persistentModel1 = persistentModelName ?? PersistentModelRelationCache.GetPersistentModelIfExists(dynamicTableInputInfo);
                if (persistentModel1 != null)
                {
                    var  dynamicTableMetaDataInfo = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", persistentModel1));
                    // The existing DPM is reused only if its metadata row exists and its type can
                    // be resolved; then a missing view is recreated from stored metadata without
                    // the rebuild path.
                    if (dynamicTableMetaDataInfo!=null && ReportConfigCache.GetPersistentModelTypeForFullName(persistentModel1)!=null)
                    {
                        if (!DBService.CheckViewExists(dynamicTableMetaDataInfo.viewInfo.tableName))
                            RecreateViewOfMergePersistentModel(persistentModel1, allowRebuild:false);
                        return persistentModel1;
                    }

                    // Otherwise the DPM is treated as stale: its view, named from the class name
                    // in underscore case, is dropped and its ready-to-use flag removed, and the
                    // code falls through to rebuild it under the same name.
                    if (DBService.CheckViewExists(PersistentModelInfo.GetClassNameFromPersistentModelFullName(persistentModel1).CamelCaseToUnderscroreCase()))
                        DBService.DropView(PersistentModelInfo.GetClassNameFromPersistentModelFullName(persistentModel1).CamelCaseToUnderscroreCase());
                    DynamicTableMetaDataInfo.RemoveReadyToUseCache(persistentModel1);
                }

                // Passing persistentModel1 keeps the stale DPM's name so existing references stay
                // valid; with no name a new one is assigned by DynamicTableInfo.
                var dynamicTableInfo = persistentModel1.IsNullOrEmpty() ? 
                                       new DynamicTableInfo(primaryParent, constraints) : 
                                       new DynamicTableInfo(primaryParent, constraints, persistentModel1);

                // Both generators work from the same viewInfo, so the compiled type and the view
                // describe the same columns.
                var persistentModelSourceGenerator = new PersistentModelSourceGenerator(dynamicTableInfo.viewInfo);
                var viewQueryGenerator = new ViewQueryGenerator(dynamicTableInfo.viewInfo);

                if (Constants.LogSourceCreatedByADC)
                {
                    Log.Info("current source " + persistentModelSourceGenerator.GenerateCurrentSourceCode());
                    Log.Info("current view query " + viewQueryGenerator.ConstructSQLQuery());
                }

                    try
                    {
                        // The view query runs in its own session; a failure returns null before
                        // anything is compiled or cached.
                        using (var session = DBService.GetSession())
                        {
                            session.CreateSQLQuery(viewQueryGenerator.ConstructSQLQuery()).ExecuteUpdate();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, "error while executing view creation query");
                        return null;
                    }

                    // When compilation is skipped, doNotCompile is also passed as
                    // doNotAddCachesOfType below, so type-level caches are not filled for a type
                    // that was never compiled.
                    if (!doNotCompile)
                    {
                        var compilerHelper = new CompilerHelper();

                        try
                        {
                            // A compile failure returns null after the view already exists; no
                            // metadata or relation rows have been written at that point.
                            compilerHelper.Compile(dynamicTableInfo.viewInfo.GetLatestAssemblyName(),persistentModelSourceGenerator.GenerateCurrentSourceCode());
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex, "error while compiling in generatepersistenmodel source code");
                            return null;
                        }
                    }
                    var reportUpdationModel = new ReportUpdationModel();

                    reportUpdationModel.newPersitentModel = dynamicTableInfo.viewInfo.persistentModelName;
                    reportUpdationModel.parentPersitentModels = allParentPersistentModels;
                    // The lookup key now carries the new name so later calls with the same inputs
                    // find this DPM in PersistentModelRelationCache.
                    dynamicTableInputInfo.persistentModel = reportUpdationModel.newPersitentModel;
                    
                    // Receives the possibly replaced list, so relations are stored against the
                    // intermediate model when one was substituted at index 0.
                    PersistDynamicPersistentModelCaches(allParentPersistentModels, dynamicTableInfo.viewInfo, dynamicTableInputInfo, intermediatePersistentModel, doNotCompile);
                    
                    Tracker.UpdateUserEvent("ColumnMerge-New-DPM-Created", "succesfully created a new dpm with combination => " + dynamicTableInputInfo.ToJsonString());
                    
                    return reportUpdationModel.newPersitentModel;
                }
                catch (Exception e)
                {
                    Log.Exception(e, "DynamicPersistentModelHelper.MergePersistentModel() failed ");
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Runs the stored view query for an existing DPM. Metadata can be passed in to skip the
        /// database fetch; returns false when none is found or the query throws.
        /// </summary>
        public static bool CreateViewofMergePersistentModel(string mergePersistentModelName, DynamicTableMetaDataInfo mergePersistentModelMetaData = null, SqlJoinsEnum joinType = SqlJoinsEnum.leftOuterJoin)
        {
            // Metadata passed by the caller is used as given, so
            // RecreateViewOfMergePersistentModel fetches once and reuses it for both attempts.
            mergePersistentModelMetaData = mergePersistentModelMetaData ?? DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(new Conjunction().Add(Restrictions.Eq("persistentModel", mergePersistentModelName)));
            
            if (mergePersistentModelMetaData==null)
                return false;

            try
            {
                var viewQueryGenerator = new ViewQueryGenerator(mergePersistentModelMetaData.viewInfo);
                using (var session = DBService.GetSession())
                {
                    session.CreateSQLQuery(viewQueryGenerator.ConstructSQLQuery()).ExecuteUpdate();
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
        /// Tries a plain view creation first; only when that fails, allowRebuild is set and a view
        /// with the stored table name exists does it fall back to RebuildViewsOnTable.
        /// </summary>
        public static bool RecreateViewOfMergePersistentModel(string mergePersistentModelName, SqlJoinsEnum joinType = SqlJoinsEnum.leftOuterJoin, bool allowRebuild=false)
        {
            // Returns false without attempting anything when no metadata row exists for the name.
            var mergePersistentModelMetaData = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(new Conjunction().Add(Restrictions.Eq("persistentModel", mergePersistentModelName)));
            
            if (mergePersistentModelMetaData==null)
                return false;

            var result = false;

            try
            {
                result = CreateViewofMergePersistentModel(mergePersistentModelName, mergePersistentModelMetaData, joinType);
                if (!result && allowRebuild && DBService.CheckViewExists(mergePersistentModelMetaData.viewInfo.tableName))
                {
                    // The callback drops the existing view before recreating it; result is
                    // assigned inside the lambda, so the returned value reflects the callback only
                    // if RebuildViewsOnTable runs it before returning.
                    DBService.RebuildViewsOnTable(new List<string>{mergePersistentModelMetaData.viewInfo.tableName},
                        () =>
                        {
                            if(DBService.CheckViewExists(mergePersistentModelMetaData.viewInfo.tableName))
                                DBService.DropView(mergePersistentModelMetaData.viewInfo.tableName);
                            result = CreateViewofMergePersistentModel(mergePersistentModelName, mergePersistentModelMetaData, joinType);
                        });
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return result;
        }
        
        /// <summary>
        /// Simpler merge without report or intermediate-model handling: it checks access first,
        /// reuses a cached DPM without checking its view, and creates the view and type through
        /// CreateTypeAndView.
        /// </summary>
        public static string MergePersistentModel(List<string> allParentPersistentModels)
        {
            lock (LockUtil.GetLockObject("columnMergingCorePartLockKey"))
            {
                try
                {
                    // Only the non-primary parents are access-checked; the primary parent is not
                    // passed to the verifier.
                    var permissibleToAccess = VerifyAccessToPersistentModels(allParentPersistentModels.GetRange(1, allParentPersistentModels.Count - 1));
                    if (!permissibleToAccess)
                        return null;

                    var primaryParent = allParentPersistentModels[0];
                    var parentModels = allParentPersistentModels.GetRange(1, allParentPersistentModels.Count - 1);
                    // Same source limits as the other overload: above MaxAllowedDataSources or
                    // with no extra parents the result is null.
                    if (parentModels.Count > Constants.MaxAllowedDataSources)
                        return null;

                    if (parentModels.Count == 0)
                    {
                        Log.Info("removed all added sources hence back to default");
                        return null;
                    }

                    var constraints = new Dictionary<string, Dictionary<string, string>>();
                    foreach (var persistentModel in parentModels)
                    {
                        constraints[persistentModel] = LocalUtil.PredictIntelligentComparissionConstraint(primaryParent, persistentModel);
                        // A single weak constraint map, zero or one key, aborts the whole merge.
                        if (constraints[persistentModel].Keys.Count <= 1)
                        {
                            Log.Warn("Not enough constraints to compare " + primaryParent + " and " + persistentModel);
                            return null;
                        }
                    }

                    var dynamicTableInputInfo = new DynamicTableInputInfo
                    {
                        primaryParent = primaryParent,
                        constraints = constraints
                    };

                    // A cached match is returned as is, with no metadata or view existence check,
                    // unlike the reporting overload.
                    var dynamicPersistentModel = PersistentModelRelationCache.GetPersistentModelIfExists(dynamicTableInputInfo);
                    if (dynamicPersistentModel != null)
                        return dynamicPersistentModel;

                    var dynamicTableInfo = new DynamicTableInfo(primaryParent, constraints);
                    // View creation and compilation are done together; false from either stops
                    // before any cache or metadata is written.
                    var viewCreted = CreateTypeAndView(dynamicTableInfo.viewInfo);

                    if (!viewCreted)
                    {
                        return null;
                    }

                    dynamicTableInputInfo.persistentModel = dynamicTableInfo.viewInfo.persistentModelName;
                    // Default arguments: no proxy view, type-level caches added, MergedView
                    // category, no dummy usage.
                    PersistDynamicPersistentModelCaches(allParentPersistentModels, dynamicTableInfo.viewInfo, dynamicTableInputInfo);
                    
                    Tracker.UpdateUserEvent("ColumnMerge-New-DPM-Created", "succesfully created a new dpm with combination => " + dynamicTableInputInfo.ToJsonString());
                    
                    return dynamicTableInfo.viewInfo.persistentModelName;
                }
                catch (Exception e)
                {
                    Log.Exception(e, "DynamicPersistentModelHelper.MergePersistentModel() failed ");
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Records a newly created DPM: relation and input-hash caches first, optional
        /// intermediate-view usage, then an audit entry and the metadata row, then type-level
        /// caches. The ready-to-use flag is set true only after every step succeeds.
        /// </summary>
        public static void PersistDynamicPersistentModelCaches(List<string> parentPersistentModels, ViewInfo viewInfo, DynamicTableInputInfo dynamicTableInputInfo, string proxyViewName=null,bool doNotAddCachesOfType=false, 
                                                                DynamicPersistentModelCategory dynamicPersistentModelCategory = DynamicPersistentModelCategory.MergedView, bool addDummyUsageINfo = false)
        {
            Log.Info("inside reports update route");
            try
            {
                // Stores the child-to-parent relations in list order, so element 0 is recorded as
                // the primary parent.
                PersistentModelRelationCache.InsertAll(viewInfo.persistentModelName, parentPersistentModels);
                PersistentModelRelationCache.UpdateInputInfoHash(dynamicTableInputInfo);
                // Usage is recorded only when a proxy view name is given and the first parent is
                // not one of the values in intermediateViewNames; the usage entry is tagged with a
                // "dpm:" prefix.
                if(!proxyViewName.IsNullOrEmpty() && !IntermediateViewTrackerCache.intermediateViewNames.ContainsValue(parentPersistentModels.First()))
                    IntermediateViewTrackerCache.InsertUsageInfo(proxyViewName, "dpm:" + viewInfo.persistentModelName);

                // createdTime is taken in UTC; showSourceSeparation is copied from viewInfo and
                // also pushed to the relation cache below.
                var dynamicTableMetaDataInfo = new DynamicTableMetaDataInfo
                {
                    persistentModel = viewInfo.persistentModelName,
                    createdTime = DateTime.UtcNow,
                    inputInfo = dynamicTableInputInfo,
                    viewInfo = viewInfo,
                    dynamicPersistentModelCategory = dynamicPersistentModelCategory,
                    showSourceSeparation = viewInfo.showSourceSeparation
                };

                // The audit entry is inserted before the metadata row is saved, so an audit can
                // exist even if the save that follows throws.
                DynamicPersistentModelAudit.InsertDynamicPersistentModelAudit(dynamicTableMetaDataInfo);

                // Dummy usage is attached before saving so it is written as part of the same row.
                if (addDummyUsageINfo)
                    dynamicTableMetaDataInfo.AddDummyUsageInfo();
                DBService.TryInsertOrUpdate(dynamicTableMetaDataInfo);

                // Skipped for DPMs whose type was not compiled; in that case the ready-to-use flag
                // is never set true here.
                if (!doNotAddCachesOfType)
                {
                    PersistentModelRelationCache.AddShowSourceSeparationForPersistentModel(viewInfo.persistentModelName, viewInfo.showSourceSeparation);
                    LocalUtil.AddGlobalAttributeReferenceForDynamicPersistentModels(viewInfo.persistentModelName);
                    AttributesCache.UpdateOtherCachesForDynamicPersistentModel(viewInfo.persistentModelName, dynamicTableInputInfo.primaryParent);
                    DynamicTableMetaDataInfo.AddDpmReadyToUseCache(dynamicTableMetaDataInfo.persistentModel, true);
                }
                    
            }
            catch (Exception e)
            {
                // Any failure marks the DPM as not ready to use; caches and rows written before
                // the exception are not rolled back.
                DynamicTableMetaDataInfo.AddDpmReadyToUseCache(viewInfo.persistentModelName, false);
                Log.Exception(e);
            }
        }
        
        /// <summary>
        /// Moves every entry keyed by a known DPM name out of the five listed sub-dictionaries of
        /// enumO365Data into a new nested map keyed by sub-dictionary name, then by DPM name. Every
        /// listed key must be present in enumO365Data or the indexer throws.
        /// </summary>
        public static Dictionary<string, Dictionary<string, object>> RemoveCachesForDynamicPersistentModel(
            Dictionary<string, object> enumO365Data)
        {
            var tempEnumO365Data = new Dictionary<string, Dictionary<string, object>>();
            var O365Keys = new List<string> {"attributes", "globaIdentifiers", "geoAttributesList","propGroupSelection","propGroupList"};
            // Every DPM metadata row is fetched once and reused for all five keys.
            var dynamicTableMetaDataList = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>();
                
            foreach (var o365Key in O365Keys)
            {
                // ChangeType to the value's own runtime type gives back the same object for a
                // non-IConvertible value such as a dictionary, so Remove below mutates the
                // caller's enumO365Data in place.
                dynamic temp = Convert.ChangeType(enumO365Data[o365Key], enumO365Data[o365Key].GetType());

                foreach(var dpmMetaData in dynamicTableMetaDataList)
                {
                    // dynamic dispatch means ContainsKey, the indexer and Remove resolve against
                    // whatever runtime type the stored value has.
                    if (temp != null && temp.ContainsKey(dpmMetaData.persistentModel))
                    {
                        // An outer entry is created only for keys that actually held a DPM entry,
                        // so keys with no DPM entries are absent from the result.
                        if (!tempEnumO365Data.ContainsKey(o365Key))
                            tempEnumO365Data.Add(o365Key, new Dictionary<string, object>());
                                        
                        // Copies the value first and then removes it; for example a DPM name found
                        // under "attributes" ends up only in tempEnumO365Data["attributes"].
                        tempEnumO365Data[o365Key].Add(dpmMetaData.persistentModel, temp[dpmMetaData.persistentModel]);
                        temp.Remove(dpmMetaData.persistentModel);
                    }
                }
            }

            return tempEnumO365Data;
        }

        /// <summary>
        /// Reverse of RemoveCachesForDynamicPersistentModel: puts the saved DPM entries back into
        /// the same sub-dictionaries of enumO365Data, converting each value to the dictionary's
        /// value type.
        /// </summary>
        public static void UpdateCachesForDynamicPersistentModel(Dictionary<string, Dictionary<string, object>> tempEnumO365Data,
            Dictionary<string, object> enumO365Data)
        {
            var O365Keys = new List<string> {"attributes", "globaIdentifiers", "geoAttributesList","propGroupSelection","propGroupList"};
            var dynamicTableMetaDataList = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>();
                
            foreach (var o365Key in O365Keys)
            {
                // Keys that had no saved DPM entries are skipped, so their sub-dictionary in
                // enumO365Data is never read.
                if (tempEnumO365Data.ContainsKey(o365Key))
                {
                    dynamic temp = Convert.ChangeType(enumO365Data[o365Key], enumO365Data[o365Key].GetType());

                    // Only DPMs that still have a metadata row are restored; saved entries for
                    // names no longer in the table are left out.
                    foreach (var dpmMetaData in dynamicTableMetaDataList)
                    {
                        if (tempEnumO365Data[o365Key].ContainsKey(dpmMetaData.persistentModel))
                        {
                            // GetGenericArguments()[1] is the value type of a two-argument generic
                            // dictionary; a key already present again makes Add throw if temp is a
                            // Dictionary.
                            temp.Add(dpmMetaData.persistentModel, Convert.ChangeType(tempEnumO365Data[o365Key][dpmMetaData.persistentModel], temp.GetType().GetGenericArguments()[1]));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false at the first model that is unknown or whose main report fails the access
        /// check; an empty list returns true.
        /// </summary>
        public static bool VerifyAccessToPersistentModels(List<string> persistentModels)
        {
            foreach (var persistentModel in persistentModels)
            {
                // Unknown models are rejected without logging; only access failures are logged.
                if (!PersistentModelInfo.Items.ContainsKey(persistentModel))
                {
                    return false;
                }

                int reportId = PersistentModelInfo.Items[persistentModel].mainReport;
                if (!ReportAccessVerifier.Verify(reportId))
                {
                    Log.Info("Column Merge can't occur as the user doesn't have access to {0} persistentModel which is involved in merging".FormatWith(persistentModel));
                    return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Drops the views of stored DPMs. With a list, only MergedView DPMs whose relation rows
        /// name one of the listed models as parent are affected; with null, no filter is built and
        /// a null criterion is passed.
        /// </summary>
        public static bool DeleteViewsRelatedToDPMs(List<string> basePersistentModelList = null)
        {
            try
            {
                List<object> persistentModlList = null;
                ICriterion filterExpression = null;

                if (basePersistentModelList != null)
                {
                    var persistentModelRelationFilter = Restrictions.In("parentPersistentModel", basePersistentModelList);
                    var projectionList = Projections.ProjectionList().Add(Projections.Property("persistentModel"));

                    // The projection yields just the child DPM names, which feed the In
                    // restriction on the metadata table.
                    persistentModlList = DBService.FetchDatabaseItemsByProjection<PersistentModelRelation>(persistentModelRelationFilter, projectionList).ToList();
                    filterExpression = new Conjunction().Add(Restrictions.In("persistentModel", persistentModlList))
                        .Add(Restrictions.Eq("dynamicPersistentModelCategory", DynamicPersistentModelCategory.MergedView));
                }

                var dynamicTableMetaDataList = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(filterExpression);

                foreach (var item in dynamicTableMetaDataList)
                {
                    Log.Info($"Dropping view: {item.viewInfo.tableName}");
                    // Views are dropped one by one; an exception stops the loop, leaves earlier
                    // views dropped, and returns false.
                    DBService.DropView(item.viewInfo.tableName);
                }
                Log.Info("DeleteViewsRelatedToDPMs executed succesfully");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error while DeleteViewsRelatedToDPMs during patch");
                return false;
            }
        }

        /// <summary>
        /// Drops and then recomputes the MergedView DPM views of the given base models; a null or
        /// empty list is rejected up front instead of meaning every DPM.
        /// </summary>
        public static bool CompleteRecomputationDpmViews(List<string> basePersistentModelList)
        {
            try
            {
                if (basePersistentModelList == null || basePersistentModelList.Count == 0)
                {
                    Log.Error("CompleteRecomputationDpmViews invoked without any base persistent model name");
                    return false;
                }
                
                Log.Info("CompleteRecomputationDpmViews invoked for: " + string.Join(", ", basePersistentModelList));
                // Both helpers catch their own exceptions and return false; their results are not
                // checked here, so true only means both were called without throwing.
                DeleteViewsRelatedToDPMs(basePersistentModelList);
                RecomputingDPMs(basePersistentModelList);
                
                Log.Info("CompleteRecomputationDpmViews completed");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error while CompleteRecomputationDpmViews");
                return false;
            }
        }
        
        /// <summary>
        /// Drops DPM views for the given models, then every joined-subclass view held in the cached
        /// name-to-view map.
        /// </summary>
        public static bool DeleteViewsRelatedToDynamicPersistentModels(List<string> persistentModelList = null)
        {
            try
            {
                DeleteViewsRelatedToDPMs(persistentModelList);
                var persistentModelNameToViewName = CacheManager.Get<Dictionary<string, string>>("JoinedSubClassPersistentNameToViewName");
                
                foreach(var viewName in persistentModelNameToViewName.Values)
                {
                    // This view is skipped inside the loop and dropped once after it, so it is
                    // dropped even when the map does not contain it.
                    if("JoinedSubClass_ExchangeMailbox_AuditRecord_view" != viewName)
                        DBService.DropView(viewName);
                }

                DBService.DropView("JoinedSubClass_ExchangeMailbox_AuditRecord_view");
                Log.Info("DeleteViewsRelatedToDynamicPersistentModels executed succesfully");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error while DeleteViewsRelatedToDynamicPersistentModels during patch");
                return false;
            }
        }
        
        /// <summary>
        /// Rebuilds the joined-subclass views for base models in the list, then recomputes the
        /// dependent DPM views through RecomputingDPMs.
        /// </summary>
        public static bool RecomputingDynamicPersistentModels(List<string> basePersistentModelList = null)
        {
            try
            {                
                var joinedSubClassMappingSqlGenerator = new JoinedSubClassMapping.JoinedSubClassMappingSqlGenerator();

                // Initialize fills joinedSubClassMappingPersistentModel, which the loop below
                // reads.
                joinedSubClassMappingSqlGenerator.Initialize();

                foreach (var persistentModel in joinedSubClassMappingSqlGenerator.joinedSubClassMappingPersistentModel)
                    if (basePersistentModelList.Contains(persistentModel))
                        joinedSubClassMappingSqlGenerator.CreateView(ReportConfigCache.GetPersistentModelTypeForFullName(persistentModel, true));

                // The joined-subclass views are recreated before the DPM views are rebuilt.
                RecomputingDPMs(basePersistentModelList);
                Log.Info("RecomputingDynamicPersistentModels executed succesfully");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error while RecomputingDynamicPersistentModels during patch");
                return false;
            }
        }

        /// <summary>
        /// Rebuilds MergedView DPM views selected as in DeleteViewsRelatedToDPMs. With recompute
        /// true the constraints and viewInfo are rebuilt and the metadata saved and audited; with
        /// false the stored viewInfo query is simply re-run.
        /// </summary>
        public static bool RecomputingDPMs(List<string> basePersistentModelList = null, bool recompute = true)
        {
            try
            {
                List<object> persistentModlList = null;
                ICriterion filterExpression = null;
                var dpmList = new List<string>();

                if (basePersistentModelList != null)
                {
                    var persistentModelRelationFilter = Restrictions.In("parentPersistentModel", basePersistentModelList);
                    var projectionList = Projections.ProjectionList().Add(Projections.Property("persistentModel"));
                    persistentModlList = DBService.FetchDatabaseItemsByProjection<PersistentModelRelation>(persistentModelRelationFilter, projectionList).ToList();
                    filterExpression = new Conjunction().Add(Restrictions.In("persistentModel", persistentModlList))
                        .Add(Restrictions.Eq("dynamicPersistentModelCategory", DynamicPersistentModelCategory.MergedView));
                }

                var dynamicTableMetaDataList = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(filterExpression);
                
                // Each DPM is handled in its own try, so one failure is logged and the remaining
                // DPMs are still processed.
                foreach (var item in dynamicTableMetaDataList)
                {
                    try
                    {
                        if (recompute)
                        {
                            Log.Info("Recomputing view : " + item.viewInfo.tableName);
                            var input = new Dictionary<string, Dictionary<string, string>>();
                            var filter = Restrictions.Eq("persistentModel",
                                item.persistentModel);
                            // Relations are read in ascending parentOrder so input is filled in
                            // the parent order the DPM was created with.
                            var dataSourceList = DBService.FetchDatabaseItems<PersistentModelRelation>(filter,new List<Order>{Order.Asc("parentOrder")});
                            foreach (var dataSource in dataSourceList)
                            {
                                // The primary parent is skipped; constraints are predicted afresh
                                // for every other parent and also written back into the stored
                                // inputInfo.
                                if (dataSource.parentPersistentModel !=
                                    item.inputInfo.primaryParent)
                                {
                                    item.inputInfo.constraints[dataSource.parentPersistentModel] =
                                        LocalUtil.PredictIntelligentComparissionConstraint(
                                            item.inputInfo.primaryParent, dataSource.parentPersistentModel);
                                    input.Add(dataSource.parentPersistentModel, item.inputInfo.constraints[dataSource.parentPersistentModel]);
                                }
                            }

                            // Passing the existing DPM name keeps the name unchanged while the
                            // columns and joins come from the fresh constraints.
                            var dynamicTableInfoRecompute =
                                new DynamicTableInfo(item.inputInfo.primaryParent, input, item.persistentModel);
                            item.viewInfo = dynamicTableInfoRecompute.viewInfo;
                        }

                        var viewQueryGenerator = new ViewQueryGenerator(item.viewInfo);
                        // The view query runs in both modes; with recompute false this just
                        // replays the stored definition.
                        DBService.GetSession().CreateSQLQuery(viewQueryGenerator.ConstructSQLQuery()).ExecuteUpdate();
                        
                        if (recompute)
                        {
                            DBService.Update(item, true);
                            DynamicPersistentModelAudit.InsertDynamicPersistentModelAudit(item);
                            // Only DPMs whose view query and update both succeeded are collected
                            // for assembly creation.
                            dpmList.Add(item.persistentModel);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex, item.persistentModel + " got failed to recompute");
                    }
                }

                // Runs after the loop even when dpmList is empty, which is always the case when
                // recompute is false.
                LocalUtil.DynamicAssemblyForBulkCreation(dpmList, "recomputedDPMs");
                Log.Info("RecomputingDPMs executed succesfully");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error while RecomputingDPMs during patch");
                return false;
            }
        }
        
        /// <summary>
        /// Creates the view through DynamicPersistentModelConfigs.CreateView, then compiles the
        /// generated type; returns false if either step fails.
        /// </summary>
        public static bool CreateTypeAndView(ViewInfo viewInfo)
        {
            var persistentModelSourceGenerator = new PersistentModelSourceGenerator(viewInfo);
            var viewQueryGenerator = new ViewQueryGenerator(viewInfo);

            if (Constants.LogSourceCreatedByADC)
            {
                Log.Info("current source " + persistentModelSourceGenerator.GenerateCurrentSourceCode());
                Log.Info("current view query " + viewQueryGenerator.ConstructSQLQuery());
            }

            // A false response returns before compiling, so no type is built for a view that was
            // not created.
            var response = DynamicPersistentModelConfigs.CreateView(viewQueryGenerator.ConstructSQLQuery(), viewInfo.tableName, viewInfo.persistentModelName);

            if (!response)
            {
                return false;
            }

            var compilerHelper = new CompilerHelper();
            try
            {
                // A compile failure returns false after the view has already been created; the
                // view is not dropped here.
                compilerHelper.Compile(viewInfo.GetLatestAssemblyName(), persistentModelSourceGenerator.GenerateCurrentSourceCode());
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "error while compiling in generatepersistenmodel source code");
                return false;
            }

            return true;
        }
    }
}
