/*
 * Keeps, for each partitioned table, a cached PartitionRecordInfo saying which partitionId holds
 * complete rows (updatedId) and which is being filled (updatingId), so a data sync can write new
 * rows beside old ones and switch readers over only when finished. A run calls CreateNewPartition
 * to pick an id, then PrepareRecord on each record to stamp its partitionId and count progress,
 * then DeleteOldPartition to remove superseded rows and promote the new ones;
 * DeleteCurrentPartition discards an unfinished run instead. Types with a SubPartitionId property
 * can move from one shared id per run to sub-partition mode, where each sub-partition writes rows
 * under its own id and finished rows carry partitionId 0 (updatedId is then 0). Readers get the
 * matching filter from GetPartitionIdRestriction, added to NHibernate criteria or junctions. The
 * static reflection maps are built once in the static constructor, and the MethodInfo fields let
 * callers run the generic methods for a Type known only at runtime.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.ProductCore.AutomatedDataCollection;
using NHibernate;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.Reporting.Util
{
    public class PartitionRecordManager
    {
        /// <summary>
        /// Looked up by name through reflection so GenericUtil.InvokeGenericMethod can call the
        /// generic methods with a runtime Type; renaming or making a target non-public or
        /// non-static leaves the field null.
        /// </summary>
        public static MethodInfo CreateNewPartitionMethodInfo = typeof(PartitionRecordManager).GetMethod("CreateNewPartition", BindingFlags.Public | BindingFlags.Static);
        public static MethodInfo DeleteOldPartitionMethodInfo = typeof(PartitionRecordManager).GetMethod("DeleteOldPartition", BindingFlags.Public | BindingFlags.Static);
        public static MethodInfo UpdatePartitionIdInCriteriaMethodInfo = typeof(PartitionRecordManager).GetMethod("UpdatePartitionIdInCriteria", BindingFlags.Public | BindingFlags.Static);
        public static MethodInfo GetUpdatedPartitionIdMethodInfo = typeof(PartitionRecordManager).GetMethod("GetUpdatedPartitionId", BindingFlags.Public | BindingFlags.Static);
        
        /// <summary>
        /// Maps each IPartitionRecord type to its property marked SubPartitionId; having a key here
        /// is what makes PrepareRecord take a type's partitionId from its sub-partition entry
        /// instead of the table-wide id.
        /// </summary>
        private static ConcurrentDictionary<Type, PropertyInfo> subPartitionColumnInfo = new();
        /// <summary>
        /// Has the same keys as subPartitionColumnInfo, but the value is null when the type has no
        /// SubPartitionScope property.
        /// </summary>
        private static ConcurrentDictionary<Type, PropertyInfo> subPartitionScopeInfo = new();
        /// <summary>
        /// Runs once, before first use, and scans every IPartitionRecord implementation; only the
        /// first property carrying each attribute is kept, and types with no SubPartitionId
        /// property are left out of both maps.
        /// </summary>
        static PartitionRecordManager()
        {
            Log.Info("Initializing...");
            int initCount = 0;
            foreach (var type in InterfaceUtil.GetImplementedClasses(typeof(IPartitionRecord)))
            {
                Log.Info($"Analyzing {type}");
                var subpartitionProperty = type.GetProperties().FirstOrDefault(p => p.GetCustomAttributes(typeof(SubPartitionId)).Any());
                var subpartitionScopeProperty = type.GetProperties().FirstOrDefault(p => p.GetCustomAttributes(typeof(SubPartitionScope)).Any());
                if (subpartitionProperty == null)
                {
                    continue;
                }
                subPartitionColumnInfo[type] = subpartitionProperty;
                subPartitionScopeInfo[type] = subpartitionScopeProperty;
                initCount++;
            }

            Log.Info($"Initializing completed for {initCount} items");
        }

        /// <summary>
        /// Per-table partition state, cached under "PartitionRecordInfo." plus the table name;
        /// every state change in this class reads it with Get, changes fields and writes it back
        /// with Put.
        /// </summary>
        public class PartitionRecordInfo
        {
            /// <summary>
            /// Counts records prepared per key: a sub-partition id for sub-partitioned types, else
            /// the partition id being written; reset to 0 when a partition is created and removed
            /// when it is finalized.
            /// </summary>
            public ConcurrentDictionary<long, long> subPartitionProgress = new ConcurrentDictionary<long, long>();
            /// <summary>
            /// Per sub-partition, the partitionId its new rows get: 0 when rows are written
            /// directly as finished, its own id while it fills in sub-partition mode, or a
            /// time-based id during a shared single-partition run.
            /// </summary>
            public ConcurrentDictionary<long, long> subPartitionUpdatingId = new ConcurrentDictionary<long, long>();

            /// <summary>
            /// The id readers filter on; 0 once the table is in sub-partition mode, because
            /// finished rows then carry partitionId 0.
            /// </summary>
            public long updatedId;
            /// <summary>
            /// 0 means no single-partition run is in progress; when it equals updatedId the table
            /// is on its first run, with no older data to delete.
            /// </summary>
            public long updatingId;
            public PartitionType partitionType;

            /// <summary>
            /// Returns whatever the cache holds for the key; callers treat null as a table that has
            /// no partition state yet.
            /// </summary>
            public static PartitionRecordInfo Get(string key)
            {
                return CacheManager.Get<PartitionRecordInfo>($"PartitionRecordInfo.{key}");
            }

            /// <summary>
            /// Views are refreshed after every save, but RefreshDependentViewsByUpdatedPartitionId
            /// does nothing while updatingId is nonzero, so in practice only after a run ends or is
            /// reset.
            /// </summary>
            public void Put(string key)
            {
                CacheManager.Put($"PartitionRecordInfo.{key}", this);
                RefreshDependentViewsByUpdatedPartitionId(key);
            }

            /// <summary>
            /// Refresh views dependent on the updated partition.
            /// The aim is to ensure all historical records are displayed. Such views store old partitionId that is detected as outdated once generating a new one, hence removed from view, and we need them to be regenerated.
            /// </summary>
            public void RefreshDependentViewsByUpdatedPartitionId(string tableName)
            {
                // While a run is open the active partition has not changed yet, so rebuilding
                // views now would be wasted work.
                if (updatingId != 0 || tableName.IsNullOrEmpty()) return;

                // Shared with RebuildViewsOnTable so that views it handles while rebuilding a
                // failed view are skipped by this loop.
                HashSet<string> viewAccessed = new HashSet<string>();
                foreach (var view in DBService.GetNestedDependentViewsOnTable(tableName))
                {
                    if (viewAccessed.Contains(view)) continue;
                    // Only views named with the intermediate_view prefix are rebuilt in place;
                    // when that rebuild returns false the view is dropped and rebuilt through
                    // RebuildViewsOnTable, and every other view is just marked as visited.
                    if (view.StartsWith("intermediate_view")
                        && DBService.RebuildView(view, false) == false)
                    {
                        DBService.RebuildViewsOnTable(new List<string> { view }, () =>
                        {
                            if (DBService.CheckViewExists(view)) DBService.DropView(view);
                            DBService.RebuildView(view, false);
                        }, viewAccessed);
                    }
                    else
                    {
                        viewAccessed.Add(view);
                    }
                }
            }

            /// <summary>
            /// Registers only for given parent and child. To be invoked only once during startup. 
            /// </summary>
            /// <typeparam name="TParent">Table/Class of the value to be fetched, on invoking Get().</typeparam>
            /// <typeparam name="TChild">Table/Class of the value to be redirected to the parent</typeparam>
            public static void RegisterAlias<TParent, TChild>()
            {
                // Creates one instance of each type to read its table name, so both need a public
                // parameterless constructor and must implement IPartitionRecord or the cast
                // throws; the parent's key is passed first and the child's second.
                CacheManager.RegisterAlias($"PartitionRecordInfo.{((IPartitionRecord)Activator.CreateInstance(typeof(TParent))).GetTableName()}", $"PartitionRecordInfo.{((IPartitionRecord)Activator.CreateInstance(typeof(TChild))).GetTableName()}");
            }
        }

        /// <summary>
        /// A freshly constructed PartitionRecordInfo starts as Unspecified, which the conversion
        /// checks treat the same as Single.
        /// </summary>
        public enum PartitionType
        {
            Unspecified, Single, SubPartition
        }

        #region Create/Delete/Convert
        /// <summary>
        /// Builds a throwaway instance on every call, so T must be a concrete type with a
        /// parameterless constructor; an interface type here throws.
        /// </summary>
        private static string GetTableName<T>()
        {
            var type = typeof(T);
            var instance = (IPartitionRecord)Activator.CreateInstance(type);
            return instance.GetTableName();
        }

        /// <summary>
        /// Returns null for types without a SubPartitionId property; the HQL builders below
        /// interpolate the result directly.
        /// </summary>
        private static string GetSubPartitionColumnName<T>()
        {
            var type = typeof(T);
            if (subPartitionColumnInfo.ContainsKey(type))
                return subPartitionColumnInfo[type].Name;
            return null;
        }

        /// <summary>
        /// Null both for unknown types and for sub-partitioned types that have no scope property.
        /// </summary>
        private static string GetSubPartitionScopeColumnName<T>()
        {
            var type = typeof(T);
            if (subPartitionScopeInfo.ContainsKey(type))
                return subPartitionScopeInfo[type]?.Name;
            return null;
        }

        /// <summary>
        /// Any explicit sub-partition id returns 0, the id of finished sub-partition rows. With the
        /// default -1 it returns the stored updatedId, or -1 when the table has no record yet;
        /// GetPartitionIdRestriction passes Type.Missing through reflection so that this default
        /// applies.
        /// </summary>
        public static long GetUpdatedPartitionId<T>(int subPartitionId = -1)
        {
            if (subPartitionId != -1) return 0;
            return PartitionRecordInfo.Get(GetTableName<T>()) == null ? -1 : PartitionRecordInfo.Get(GetTableName<T>()).updatedId;
        }

        /// <summary>
        /// Returns the sub-partition's entry, or the table-wide updatingId for -1; the record must
        /// exist, and the ConcurrentDictionary indexer throws KeyNotFoundException for a
        /// sub-partition that is not tracked.
        /// </summary>
        public static long GetUpdatingPartitionId<T>(int subPartitionId = -1)
        {
            if (subPartitionId != -1)
            {
                return PartitionRecordInfo.Get(GetTableName<T>()).subPartitionUpdatingId[subPartitionId];
            }

            return PartitionRecordInfo.Get(GetTableName<T>()).updatingId;
        }
        /// <summary>
        /// Runtime-Type entry to CreateNewPartition&lt;T&gt; through the reflected MethodInfo,
        /// unboxing its bool result.
        /// </summary>
        public static bool CreateNewPartitionForType(Type type, int subPartitionId = -1)
        {
            return (bool)GenericUtil.InvokeGenericMethod(CreateNewPartitionMethodInfo, type, null, subPartitionId);
        }
        
        /// <summary>
        /// Rewrites a single-partition table into sub-partition form: rows of stale partitions are
        /// deleted, the completed partition's rows become partitionId 0, and rows of an unfinished
        /// run are relabelled to the sub-partition id that owns that run, so they carry on as that
        /// sub-partition's in-progress rows.
        /// </summary>
        public static bool ConvertSinglePartitionToSubPartition<T>() where T : IPartitionRecord
        {
            try
            {
                var tableName = GetTableName<T>();
                Log.Info("Converting " + typeof(T).Name + "...");
                PartitionRecordInfo partitionRecordInfo = PartitionRecordInfo.Get(tableName);
                Log.Info("PreConvert: PartitionRecord: " + partitionRecordInfo.ToJsonString());
                var saveExistingRecord = false;
                using (var session = DBService.GetSession(false))
                {
                    // Keeps rows of the completed partition, the running partition and rows
                    // already at 0; every other partitionId is removed before relabelling.
                    var sql = $"delete from {typeof(T).Name} where {"partitionId"}!={partitionRecordInfo.updatedId} and {"partitionId"}!={partitionRecordInfo.updatingId} and {"partitionId"}!=0";
                    var query = session.CreateQuery(sql);
                    var result = query.ExecuteUpdate();
                    Log.Info($"Delete resultCount:{result}");

                    try
                    {
                        sql = $"update {typeof(T).Name} set {"partitionId"} =  0 where {"partitionId"}={partitionRecordInfo.updatedId}";
                        query = session.CreateQuery(sql);
                        result = query.ExecuteUpdate();
                        Log.Info($"Update Count:{result}");

                        // Relabelling is needed only when a second run is open; on a first run
                        // updatingId equals updatedId and its rows were already moved to 0 above.
                        if (partitionRecordInfo.updatingId != 0 && partitionRecordInfo.updatingId != partitionRecordInfo.updatedId)
                        {
                            // Finds the sub-partition whose entry equals updatingId; that id
                            // becomes the rows' partitionId, matching the rule that an in-progress
                            // sub-partition's entry equals its own id.
                            var tenantForUpdatingId = ExceptionUtil.JustTry(() => partitionRecordInfo.subPartitionUpdatingId.First(item => item.Value == partitionRecordInfo.updatingId).Key);
                            sql =
                                $"update {typeof(T).Name} set {"partitionId"} =  {tenantForUpdatingId} where {"partitionId"}={partitionRecordInfo.updatingId}";
                            query = session.CreateQuery(sql);
                            result = query.ExecuteUpdate();
                            Log.Info($"Update Count:{result}");
                            saveExistingRecord = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.Message);
                        ExceptionUtil.Try(() =>
                        {
                            sql = $"delete from {typeof(T).Name} where {"partitionId"}!=0";
                            query = session.CreateQuery(sql);
                            result = query.ExecuteUpdate();
                            Log.Info($"Delete resultCount:{result}");
                        });
                    }
                }
                
                // Chooses the sub-partition that owned the kept unfinished run, or otherwise the
                // one that owned the completed partition. Example: updatedId T1, updatingId T2,
                // entries {7: T2}; rows at T2 become 7, entry 7 becomes 7 and updatingId becomes
                // 0.
                long tenantForInProgressJobs = 0;
                if(saveExistingRecord)
                    tenantForInProgressJobs = ExceptionUtil.JustTry(() => partitionRecordInfo.subPartitionUpdatingId.First(item => item.Value == partitionRecordInfo.updatingId).Key);
                else
                    tenantForInProgressJobs = ExceptionUtil.JustTry(() => partitionRecordInfo.subPartitionUpdatingId.First(item => item.Value == partitionRecordInfo.updatedId).Key);
                
                // If no owning sub-partition is found, updatingId is left as it was.
                if (tenantForInProgressJobs != 0)
                {
                    partitionRecordInfo.subPartitionUpdatingId[tenantForInProgressJobs] = saveExistingRecord ? tenantForInProgressJobs : 0;
                    partitionRecordInfo.updatingId = 0;
                }

                // From here on finished rows are read as partitionId 0, so GetUpdatedPartitionId
                // must return 0.
                partitionRecordInfo.updatedId = 0;
                partitionRecordInfo.partitionType = PartitionType.SubPartition;
                partitionRecordInfo.Put(tableName);
                Log.Info("PostConvert: PartitionRecord: " + partitionRecordInfo.ToJsonString());
                return true;
            }
            catch (Exception e)
            {
                // Any exception ends the conversion with false, and the changed record is not
                // saved.
                Log.Exception(e);
                return false;
            }
        }
        
        /// <summary>
        /// The first Datasync run may happen with single partition setup. Hence the conversion is delayed until partition creation, to avoid unnecessary conversion of single partition.
        /// </summary>
        private static bool IsSubPartition<T>(PartitionRecordInfo partitionRecordInfo, int subPartitionId, bool hasSubPartition) where T : IPartitionRecord
        {
            // True only for a sub-partitionable type whose record already tracks a sub-partition
            // other than the caller's. Examples: entries {} gives false; {5} with caller 5 gives
            // false (still single); {5} with caller 8, or {5, 8} with caller 5, gives true.
            bool isSubpartition = hasSubPartition && partitionRecordInfo != null && partitionRecordInfo.subPartitionUpdatingId.Count > 0 &&
                                  (partitionRecordInfo.subPartitionUpdatingId.Count != 1 || partitionRecordInfo.subPartitionUpdatingId.ContainsKey(subPartitionId) == false);
            Log.Info($"{typeof(T).Name}: IsSubPartition={isSubpartition} {partitionRecordInfo.ToJsonString()}");
            return isSubpartition;
        }
        
        /// <summary>
        /// Starts a new partition for one sub-partition. In single mode it allocates a time-based
        /// id for updatingId; in sub-partition mode it gets the table into SubPartition form,
        /// converting a single record when that is possible, and points the caller's entry at its
        /// own id. Returns false only when a single-mode run could not be cleared.
        /// </summary>
        public static bool CreateNewPartition<T>(int subPartitionId, bool hasSubPartition = false) where T : IPartitionRecord
        {
            var tableName = GetTableName<T>();
            PartitionRecordInfo partitionRecordInfo = PartitionRecordInfo.Get(tableName);

            bool isSubpartition = IsSubPartition<T>(partitionRecordInfo, subPartitionId, hasSubPartition);

            if (!isSubpartition)
            {
                // A half-filled partition from an interrupted run is discarded first; the
                // following check expects updatingId to read 0 afterwards, otherwise nothing is
                // created and false is returned.
                if (partitionRecordInfo != null && partitionRecordInfo.updatingId != 0)
                {
                    Log.Info($"Deleting Partially Populated Partition for {typeof(T).Name} with id:{partitionRecordInfo.updatingId}");
                    DeleteCurrentPartition<T>(subPartitionId, hasSubPartition);
                }

                if (partitionRecordInfo == null || partitionRecordInfo.updatingId == 0)
                {
                    // The run's new partition id, taken from the clock.
                    var ticks = ComputationUtil.GetLongValueByTime(); 
                    
                    // With no completed partition the same value becomes updatedId too, making
                    // updatingId equal updatedId, the sign of a first run that the delete methods
                    // look for; this builds a new record, so existing sub-partition entries are
                    // dropped.
                    if (partitionRecordInfo == null || partitionRecordInfo.updatedId == 0)
                    {
                        partitionRecordInfo = new PartitionRecordInfo();
                        //This implicitly also handles partition record new creation i.e to handle first sync case
                        partitionRecordInfo.updatedId = ticks;
                        partitionRecordInfo.partitionType = PartitionType.Single;
                    }

                    // Sub-partitioned types get their partitionId from this entry in
                    // PrepareRecord, so this caller's rows are stamped with the new id.
                    partitionRecordInfo.subPartitionUpdatingId[subPartitionId] = ticks;
                    partitionRecordInfo.subPartitionProgress[subPartitionId] = 0;
                    partitionRecordInfo.updatingId = ticks;
                    partitionRecordInfo.Put(tableName);
                    return true;
                }
                Log.Info("Error while creating partition " + typeof(T).Name);
            }
            else
            {
                if (partitionRecordInfo == null)
                {
                    partitionRecordInfo = new PartitionRecordInfo();
                    //This implicitly also handles partition record new creation i.e to handle first sync case
                    partitionRecordInfo.updatedId = 0;
                    partitionRecordInfo.subPartitionUpdatingId[subPartitionId] = 0;
                    partitionRecordInfo.partitionType = PartitionType.SubPartition;
                }
                else
                {
                    //this will happen only for first datasync 
                    if (partitionRecordInfo.partitionType.EqualsAnyOf(new[] { PartitionType.Unspecified, PartitionType.Single }))
                    {
                        var tenantForUpdatedPartition = ExceptionUtil.JustTry(() => partitionRecordInfo.subPartitionUpdatingId.First(item => item.Value == partitionRecordInfo.updatedId).Key);
                        if (partitionRecordInfo.subPartitionUpdatingId.ContainsKey(subPartitionId) 
                            && partitionRecordInfo.subPartitionUpdatingId[subPartitionId] == partitionRecordInfo.updatingId)
                            DeleteCurrentPartition<T>(subPartitionId, hasSubPartition);
                        Log.Info($"{partitionRecordInfo.updatingId == 0} {tenantForUpdatedPartition} {tenantForUpdatedPartition != 0 && partitionRecordInfo.subPartitionProgress.ContainsKey(tenantForUpdatedPartition) && partitionRecordInfo.subPartitionProgress[tenantForUpdatedPartition]==0} {partitionRecordInfo.updatingId != partitionRecordInfo.updatedId}");
                        // Conversion is held back only while a first run is still open (updatingId
                        // nonzero and equal to updatedId) and the owner of that run is unknown or
                        // has already prepared records. Example: ids both T1, entries {5: T1},
                        // progress {5: 40} defers; progress {5: 0} converts.
                        if (!(partitionRecordInfo.updatingId != 0 && 
                            (tenantForUpdatedPartition == 0 || !partitionRecordInfo.subPartitionProgress.ContainsKey(tenantForUpdatedPartition) || partitionRecordInfo.subPartitionProgress[tenantForUpdatedPartition] != 0)) ||
                            partitionRecordInfo.updatingId != partitionRecordInfo.updatedId)
                            ConvertSinglePartitionToSubPartition<T>();
                        else
                            Log.Info(
                                $"{typeof(T).Name}: PartitionRecord will be upgraded to subPartition once the ongoing sync of singlePartition is finished. {partitionRecordInfo.updatingId} {partitionRecordInfo.subPartitionUpdatingId.ToJsonString()}");
                    }

                    // A new sub-partition starts at 0, so its first rows are written directly as
                    // finished rows; an existing one has any unfinished rows deleted and is
                    // switched to its own id, which DeleteOldPartition later turns into 0.
                    if (partitionRecordInfo.subPartitionUpdatingId.NotContainsKey(subPartitionId))
                    {
                        partitionRecordInfo.subPartitionUpdatingId[subPartitionId] = 0;
                    }
                    else if (partitionRecordInfo.subPartitionUpdatingId[subPartitionId] != 0)
                    {
                        DeleteCurrentPartition<T>(subPartitionId, hasSubPartition);
                        partitionRecordInfo.subPartitionUpdatingId[subPartitionId] = (long) subPartitionId;
                    }
                    else
                    {
                        partitionRecordInfo.subPartitionUpdatingId[subPartitionId] = (long) subPartitionId;
                    }
                }

                partitionRecordInfo.subPartitionProgress[subPartitionId] = 0;
                partitionRecordInfo.Put(tableName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runtime-Type entry to DeleteOldPartition&lt;T&gt; through the reflected MethodInfo.
        /// </summary>
        public static bool DeleteOldPartitionForType(Type type, int subPartitionId = -1)
        {
            return (bool) GenericUtil.InvokeGenericMethod(DeleteOldPartitionMethodInfo, type, null, subPartitionId);
        }

        /// <summary>
        /// Finalizes one sub-partition's finished run in one of three ways: converting a
        /// single-form table to sub-partition form; promoting a single-mode partition by deleting
        /// older ids and moving updatedId forward; or, in sub-partition mode, replacing the
        /// sub-partition's previous rows with its new ones.
        /// </summary>
        public static bool DeleteOldPartition<T>(int subPartitionId, bool hasSubPartition = false) where T : IPartitionRecord
        {
            var tableName = GetTableName<T>();
            PartitionRecordInfo partitionRecordInfo = PartitionRecordInfo.Get(tableName);
            string conditionForDelete = null;
            Log.Info($"{typeof(T).Name} {subPartitionId} {partitionRecordInfo.ToJsonString()}");
            // True when the caller's entry is its own id or 0, the sub-partition convention; the
            // indexer throws if the caller has no entry.
            bool invokeUpdate = partitionRecordInfo.subPartitionUpdatingId[subPartitionId].EqualsAnyOf(new[] {subPartitionId, 0L});
            bool shouldConvertSingleToSub = false;
            // The id the caller's new rows were stamped with; it is relabelled to 0 in the update
            // below.
            var oldPartitionId = partitionRecordInfo.subPartitionUpdatingId[subPartitionId];
            // The entry holds a time-based id but the type is sub-partitionable: either the table
            // is ready to convert now, or it is already in SubPartition form and is finalized like
            // any sub-partition.
            if (invokeUpdate==false && hasSubPartition==true)
            {
                shouldConvertSingleToSub = IsSubPartition<T>(partitionRecordInfo, subPartitionId, hasSubPartition) && partitionRecordInfo.partitionType.EqualsAnyOf(new []{PartitionType.Unspecified, PartitionType.Single});
                Log.Info($"Checking whether to be upgraded: {shouldConvertSingleToSub}");
                if (partitionRecordInfo.partitionType == PartitionType.SubPartition) 
                    invokeUpdate = true;
            }

            if (shouldConvertSingleToSub)
            {
                // On a first run there are no older rows, so an always-false condition deletes
                // nothing; otherwise only the previous completed partition is removed. The
                // conversion keeps the rows stamped with updatingId, relabelling them to 0 for
                // this sub-partition's column value.
                if (partitionRecordInfo.updatingId == partitionRecordInfo.updatedId)
                    conditionForDelete = $"1!=1"; //nothing to delete for the first sync
                else
                    conditionForDelete = $"{"partitionId"}={partitionRecordInfo.updatedId}"; //delete only old records for the second sync
                partitionRecordInfo.updatedId = 0;
                partitionRecordInfo.partitionType = PartitionType.SubPartition;
                partitionRecordInfo.Put(tableName);
                invokeUpdate = true;
                oldPartitionId = partitionRecordInfo.updatingId;
            }
            else if (!invokeUpdate)
            {
                if (partitionRecordInfo == null || partitionRecordInfo.updatingId == 0)
                    return false;

                // When both ids are equal no rows are deleted: updatingId and the caller's entry
                // are cleared, and updatedId keeps pointing at the rows written in this run.
                if (partitionRecordInfo.updatingId == partitionRecordInfo.updatedId)
                {
                    //  Interrupted first partition. reset only the current updating sub-partition
                    partitionRecordInfo.subPartitionProgress.TryRemove(subPartitionId, out _);
                    partitionRecordInfo.updatingId = 0;
                    partitionRecordInfo.subPartitionUpdatingId[subPartitionId] = 0;
                    partitionRecordInfo.Put(tableName);
                    return true;
                }

                // Removes every partition up to the previous completed one, including 0, relying
                // on ids growing over time; example: updatedId 100, updatingId 250 deletes
                // partitionId <= 100 and makes 250 the active id.
                conditionForDelete = $"{"partitionId"}<={partitionRecordInfo.updatedId}";
                partitionRecordInfo.updatedId = partitionRecordInfo.updatingId;
                partitionRecordInfo.Put(tableName);
            }
            else
            {
                // An entry of 0 means this run wrote its rows directly as finished, so there is
                // nothing to delete or relabel.
                if (partitionRecordInfo.subPartitionUpdatingId[subPartitionId] == 0)
                {
                    //delete in in-progress batch already done here
                    partitionRecordInfo.subPartitionProgress.TryRemove(subPartitionId, out _);
                    partitionRecordInfo.Put(tableName);
                    return true;
                }
                // updatedId is 0 in sub-partition mode, so this deletes the sub-partition's
                // previous finished rows; it must run before the update, or the newly relabelled
                // rows would be deleted too.
                conditionForDelete = $"{GetSubPartitionColumnName<T>()}={subPartitionId} and {"partitionId"} = {partitionRecordInfo.updatedId}";
            }
            using (var session = DBService.GetSession(false))
            {
                var sql = "delete from " + typeof(T).Name + " where " + conditionForDelete;
                var query = session.CreateQuery(sql);
                var result = query.ExecuteUpdate();
                Log.Enabled($"Delete Count:{result}");

                if (invokeUpdate)
                {
                    sql =
                        $"update {typeof(T).Name} set {"partitionId"} =  0 where {GetSubPartitionColumnName<T>()}={subPartitionId} and {"partitionId"} = {oldPartitionId}";
                    query = session.CreateQuery(sql);
                    result = query.ExecuteUpdate();
                    Log.Enabled($"Update Count:{result}");
                }

                // Clears the table-wide run as well when this sub-partition owned it.
                if (partitionRecordInfo.subPartitionUpdatingId.ContainsKey(subPartitionId))
                {
                    if (partitionRecordInfo.subPartitionUpdatingId[subPartitionId] == partitionRecordInfo.updatingId)
                        partitionRecordInfo.updatingId = 0;
                    partitionRecordInfo.subPartitionUpdatingId[subPartitionId] = 0;
                }

                partitionRecordInfo.subPartitionProgress.TryRemove(subPartitionId, out _);
                // In single mode, promotion ends the run, so updatingId must be 0 for the view
                // refresh in Put.
                if (!invokeUpdate) partitionRecordInfo.updatingId = 0;
                partitionRecordInfo.Put(tableName);
                return true;
            }
        }

        /// <summary>
        /// This method is used to conver the single partition records to sub partition for each scope/tenant.
        /// Need to call for single time while board creation on those record which is not passed with partition id    
        /// </summary>
        public static bool PartitionConvertionForScopebasedRecord<T>(int TenantId, object scopeValue) where T : IPartitionRecord
        {
            try
            {
                var conditionForDelete = $"{GetSubPartitionColumnName<T>()}={TenantId} and {"partitionId"} = {0}";
                // The scope value is bound as a string parameter rather than written into the HQL
                // text.
                if (scopeValue != null)
                    conditionForDelete += $" and {GetSubPartitionScopeColumnName<T>()}=:scopeValue";

                using (var session = DBService.GetSession(false))
                {
                    var sql = "delete from " + typeof(T).Name + " where " + conditionForDelete;
                    var query = session.CreateQuery(sql);
                    if (scopeValue != null)
                        query.SetParameter("scopeValue", Convert.ToString(scopeValue));
                    var result = query.ExecuteUpdate();
                    Log.Enabled($"Delete Count:{result}");
                    sql =
                        $"update {typeof(T).Name} set {"partitionId"} =  0 where {GetSubPartitionColumnName<T>()}={TenantId} and {"partitionId"} = {TenantId}"
                        + (scopeValue != null ? $" and {GetSubPartitionScopeColumnName<T>()}=:scopeValue" : "");
                    query = session.CreateQuery(sql);
                    if (scopeValue != null)
                        query.SetParameter("scopeValue", Convert.ToString(scopeValue));
                    result = query.ExecuteUpdate();
                    Log.Enabled($"Update Count:{result}");
                }
                var partition = PartitionRecordInfo.Get(GetTableName<T>());
                if (partition != null)
                {
                    if (!partition.subPartitionUpdatingId.ContainsKey(TenantId))
                    {
                        partition.subPartitionUpdatingId.TryAdd(TenantId, 0);
                    }
                }
                else
                {
                    partition = new PartitionRecordInfo();
                    partition.updatedId = 0;
                    partition.updatingId = 0;
                    partition.subPartitionProgress = new ConcurrentDictionary<long, long>();
                    partition.subPartitionUpdatingId = new ConcurrentDictionary<long, long>();
                    partition.subPartitionUpdatingId[TenantId] = 0;
                    partition.partitionType = PartitionType.SubPartition;
                }
                partition.Put(GetTableName<T>());
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        
        /// <summary>
        /// Checks outside the lock, then locks the cached instance, re-reads the record and checks
        /// again, so that a conversion finished by another caller holding the same lock is not run
        /// a second time; exceptions are only logged.
        /// </summary>
        public static void CheckAndConvertSinglePartitionToSubPartition<T>() where T : IPartitionRecord
        {
            try
            {
                var tableName = GetTableName<T>();
                PartitionRecordInfo partitionRecordInfo = PartitionRecordInfo.Get(tableName);
                if (partitionRecordInfo != null && partitionRecordInfo.partitionType.EqualsAnyOf(new[] { PartitionType.Unspecified, PartitionType.Single }))
                {
                    lock (partitionRecordInfo)
                    {
                        partitionRecordInfo = PartitionRecordInfo.Get(tableName);
                        if(partitionRecordInfo.partitionType.EqualsAnyOf(new[] { PartitionType.Unspecified, PartitionType.Single }))
                            ConvertSinglePartitionToSubPartition<T>();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        
        /// <summary>
        /// Discards an unfinished run. In sub-partition mode (entry equals its own id) it deletes
        /// rows carrying that id; in single mode it deletes rows carrying updatingId and clears it,
        /// unless this is a first run.
        /// </summary>
        public static bool DeleteCurrentPartition<T>(int subPartitionId, bool hasSubPartition = false) where T : IPartitionRecord
        {
            var tableName = GetTableName<T>();
            PartitionRecordInfo partitionRecordInfo = PartitionRecordInfo.Get(tableName);
            long partitionIdToDelete = -1;
            bool isSubPartition = partitionRecordInfo != null && partitionRecordInfo.subPartitionUpdatingId.ContainsKey(subPartitionId) && partitionRecordInfo.subPartitionUpdatingId[subPartitionId] == subPartitionId;
            
            if (!isSubPartition)
            {
                if (partitionRecordInfo == null || partitionRecordInfo.updatingId == 0)
                    return false;
                // On a first run nothing is deleted: updatingId is cleared, updatedId is also
                // cleared when the caller is not tracked, and the caller's progress and entry are
                // left as they were.
                if (partitionRecordInfo.updatingId == partitionRecordInfo.updatedId)
                {
                    if (partitionRecordInfo.subPartitionUpdatingId.NotContainsKey(subPartitionId))
                    {
                        partitionRecordInfo.updatedId = 0;
                    }
                    Log.Info($"Skipping as the first sync was interrupted for {typeof(T).Name} {subPartitionId} {hasSubPartition}");
                    partitionRecordInfo.updatingId = 0;
                    partitionRecordInfo.Put(tableName);
                    return true;
                }
                partitionIdToDelete = partitionRecordInfo.updatingId;
                partitionRecordInfo.updatingId = 0;
            }
            else
            {
                if (partitionRecordInfo == null)
                    return false;
                partitionIdToDelete = subPartitionId;
            }

            using (var session = DBService.GetSession(false))
            {
                try
                {
                    var sql = $"delete from {typeof(T).Name} where {"partitionId"}={partitionIdToDelete}";
                    var query = session.CreateQuery(sql);
                    var result = query.ExecuteUpdate();
                    Log.Enabled($"resultCount:{result}");
                }
                catch (Exception e)
                {
                    // A failed delete is only logged; the state below is still reset, so the stale
                    // rows stay in the table under an id that is no longer tracked.
                    Log.Exception(e, "Exception while deleting records from DB. Other operations will continue.");
                }

                partitionRecordInfo.subPartitionProgress[subPartitionId] = 0;
                partitionRecordInfo.subPartitionUpdatingId[subPartitionId] = 0;
                partitionRecordInfo.Put(tableName);
                return true;
            }
        }

        /// <summary>
        /// Called for each record before it is stored: converts the table to sub-partition form
        /// when a record arrives from a sub-partition that is still mid-run while several
        /// sub-partitions are tracked, then stamps partitionId and counts progress.
        /// </summary>
        public static void PrepareRecord<T>(T partitionRecord) where T : IPartitionRecord
        {
            PartitionRecordInfo partitionRecordInfo = PartitionRecordInfo.Get(partitionRecord.GetTableName());

            if ((partitionRecordInfo.updatedId != 0 || partitionRecordInfo.updatingId != 0) && partitionRecordInfo.subPartitionUpdatingId.Count > 1)
            {
                // Reads the record's sub-partition value through the reflected property; the
                // record's runtime type must be in subPartitionColumnInfo and its value must be
                // tracked, or the indexers throw.
                var subPartitionValue = subPartitionColumnInfo[partitionRecord.GetType()].GetValue(partitionRecord);
                long recordSubPartitionId = Convert.ToInt64(subPartitionValue);
                if (partitionRecordInfo.subPartitionUpdatingId[recordSubPartitionId] != 0)
                {
                    lock (partitionRecordInfo)
                    {
                        partitionRecordInfo = PartitionRecordInfo.Get(partitionRecord.GetTableName());
                        if (partitionRecordInfo.subPartitionUpdatingId[recordSubPartitionId] != 0)
                        {
                            // When T is the interface itself, GetTableName<T> would try to
                            // instantiate an interface, so the conversion is called through
                            // reflection on the record's runtime type.
                            if (typeof(T) == typeof(IPartitionRecord)) //for smart updates
                            {
                                Type type = partitionRecord.GetType();
                                MethodInfo method = typeof(PartitionRecordManager).GetMethod("ConvertSinglePartitionToSubPartition", BindingFlags.Public | BindingFlags.Static);
                                MethodInfo genericMethod = method.MakeGenericMethod(type);
                                genericMethod.Invoke(null, null);
                            }
                            else
                                ConvertSinglePartitionToSubPartition<T>();
                            partitionRecordInfo = PartitionRecordInfo.Get(partitionRecord.GetTableName());
                        }
                    }
                }
            }
            
            var updatingId = partitionRecordInfo.updatingId;
            long subPartitionId = -1;
            // Types without a sub-partition column take updatingId, or updatedId when no run is
            // open; sub-partitioned types take their sub-partition's entry, which is a time-based
            // id, their own id, or 0.
            if (subPartitionColumnInfo.NotContainsKey(partitionRecord.GetType()))
            {
                subPartitionId = updatingId == 0 ? PartitionRecordInfo.Get(partitionRecord.GetTableName()).updatedId : updatingId;
                partitionRecord.partitionId = subPartitionId;
            }
            else
            {
                var subPartitionValue = subPartitionColumnInfo[partitionRecord.GetType()].GetValue(partitionRecord);
                subPartitionId = Convert.ToInt64(subPartitionValue);
                partitionRecord.partitionId = partitionRecordInfo.subPartitionUpdatingId[subPartitionId];
            }

            // For types without a sub-partition column the progress key is the partition id
            // itself; an untracked key makes the increment throw, and the exception is only
            // logged, with partitionId already set.
            try
            {
                partitionRecordInfo.subPartitionProgress[subPartitionId]++;
                // Saves less often as the count grows: every count from 1 to 4, then only
                // multiples of 10 below 100, then only multiples of 100; example: 3, 40 and 200
                // are saved, while 37 and 150 are not.
                if (!(partitionRecordInfo.subPartitionProgress[subPartitionId] >= 5 && (partitionRecordInfo.subPartitionProgress[subPartitionId] >= 100 || partitionRecordInfo.subPartitionProgress[subPartitionId] % 10 != 0)) || partitionRecordInfo.subPartitionProgress[subPartitionId] % 100 == 0)
                    partitionRecordInfo.Put(partitionRecord.GetTableName());
            }
            catch (Exception e)
            {
                Log.Info(partitionRecord.ToJsonString() ?? "");
                Log.Error($"{e.Message} - {subPartitionId} - {partitionRecord.GetTableName()}");
            }
        }

        /// <summary>
        /// Get Simple(Eq) restriction filter for active(updated) partition id for an entity.
        /// This filter is used in HQL to filter only the correct partition of data(where records have been fully populated).
        /// </summary>
        public static SimpleExpression GetPartitionRestriction<T>()
        {
            // The value is -1 when the table has no record, and 0 in sub-partition mode.
            return Restrictions.Eq("partitionId", GetUpdatedPartitionId<T>());
        }

        /// <summary>
        /// Resolves the criteria's root entity type and runs UpdatePartitionIdInCriteria&lt;T&gt;
        /// for it; exceptions are logged under the type name and the criteria are left unfiltered.
        /// </summary>
        public static void UpdatePartitionId(ICriteria criteria)
        {
            var entityType = criteria.GetRootEntityTypeIfAvailable();
            try
            {
                GenericUtil.InvokeGenericMethod(UpdatePartitionIdInCriteriaMethodInfo, entityType, null, criteria);
            }
            catch (Exception e)
            {
                Log.Exception(e, entityType.Name);
            }
        }

        /// <summary>
        /// Types that are neither partition records nor dynamically created models get no
        /// restriction.
        /// </summary>
        public static void UpdatePartitionIdInCriteria<T>(ICriteria criteria)
        {
            var partitionIdRestriction = GetPartitionIdRestriction<T>();
            if (partitionIdRestriction != null)
                criteria.Add(partitionIdRestriction);
        }

        public static void UpdatePartitionIdInJunction<T>(Junction junction)
        {
            var partitionIdRestriction = GetPartitionIdRestriction<T>();
            if (partitionIdRestriction != null)
                junction.Add(partitionIdRestriction);
        }

        /// <summary>
        /// Dynamically created models carry one partitionId_&lt;report class&gt; column per parent
        /// report type; each column must equal that report's active id or be null. The result is an
        /// empty conjunction when no parent qualifies, and null, meaning no filter, for other types
        /// or after a logged exception.
        /// </summary>
        public static ICriterion GetPartitionIdRestriction<T>()
        {
            try
            {
                var className = typeof(T).FullName;
                if (AutomatedDataCollection.PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(className))
                {
                    var reports = AutomatedDataCollection.PersistentModelRelationCache.GetParentPersistentModels(className);
                    var reportpartitionIdRestriction = new Conjunction();
                    foreach (var report in reports)
                    {
                        var reportType = ReportConfigCache.persistentModelTypes[report];
                        if (typeof(IPartitionRecord).IsAssignableFrom(reportType))
                        {
                            var columnName = "partitionId_" + PersistentModelInfo.GetClassNameFromPersistentModelFullName(report);
                            var reportCondition = Restrictions.Or(
                                Restrictions.Eq(columnName, GenericUtil.InvokeGenericMethod(GetUpdatedPartitionIdMethodInfo, reportType, null, Type.Missing)),
                                Restrictions.Eq(columnName, null)
                            );
                            reportpartitionIdRestriction.Add(reportCondition);
                        }
                    }
                    return reportpartitionIdRestriction;
                }
                else if (typeof(IPartitionRecord).IsAssignableFrom(typeof(T)))
                {
                    return GetPartitionRestriction<T>();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, typeof(T).Name);
            }
            return null;
        }
        
        #endregion
        
        /// <summary>
        /// Requires the table to have a record; a nonzero updatingId means a run is open.
        /// </summary>
        public static bool IsPartitionJobInProgress<T>() where T : IPartitionRecord
        {
            PartitionRecordInfo partitionRecordInfo = PartitionRecordInfo.Get(GetTableName<T>());
            return partitionRecordInfo.updatingId != 0;
        }

        /// <summary>
        /// Opens a run over the current active partition by copying updatedId into updatingId, so
        /// later PrepareRecord calls stamp rows with the id readers already use, and the delete
        /// methods treat it like a first run because both ids are equal. Returns false when a run
        /// is already open.
        /// </summary>
        public static bool MakeActivePartition<T>() where T : IPartitionRecord
        {
            if (!IsPartitionJobInProgress<T>())
            {
                PartitionRecordInfo partitionRecordInfo = PartitionRecordInfo.Get(GetTableName<T>());
                if (partitionRecordInfo.updatingId == 0)
                {
                    partitionRecordInfo.updatingId = partitionRecordInfo.updatedId;
                    partitionRecordInfo.Put(GetTableName<T>());
                    return true;
                }
            }
            Log.Info($"Already the partition is active for : {typeof(T)}");
            return false;
        }
    }
}
