/*
 * Keeps two registries of change callbacks, live and bulk, each keyed by persistent model and
 * attribute name and holding class and method names that are resolved and invoked by reflection.
 * Registration goes through AddChangeManagementCallbackService, and
 * TriggerChangeManagementCallBack is called per changed attribute: it invokes live callbacks at
 * once and only records the attribute under its task id for bulk callbacks. BulkTrigger later
 * reads the attribute history rows written since a start time for those recorded attributes,
 * groups them by item identifiers and passes each group set to the bulk callbacks. It then clears
 * the task's record.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService
{
    public class ChangeManagementCallbackService
    {
        /// <summary>
        /// Bulk registry: persistent model, then attribute name, then one small dictionary per
        /// callback holding the subscriber class name and method name.
        /// </summary>
        public static Dictionary<string, Dictionary<string, List<Dictionary<string, string>>>> bulkCMCallbackInfos =
            new Dictionary<string, Dictionary<string, List<Dictionary<string, string>>>>();

        /// <summary>
        /// Live registry, same shape as the bulk one; GetCache picks between the two by a flag.
        /// </summary>
        public static Dictionary<string, Dictionary<string, List<Dictionary<string, string>>>> liveCMCallbackInfos =
            new Dictionary<string, Dictionary<string, List<Dictionary<string, string>>>>();

        // taskId, <persistent, <attributeNames>
        private static ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<string>>>
            modifiedBulkTriggers =
                new ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<string>>>();

        /// <summary>
        /// Registers one callback in the live registry, or in the bulk one when needLiveTrigger is
        /// false, creating the model and attribute levels on first use. Registering the same class
        /// and method twice for the same model and attribute adds it only once. Any failure is
        /// logged and swallowed, so the caller is not told.
        /// </summary>
        public static void AddChangeManagementCallbackService(string persistentModel, string attributeName,
            string callbackClass, string callbackMethod, bool needLiveTrigger = true)
        {
            try
            {
                var cmCallbackInfos = GetCache(needLiveTrigger);
                if (cmCallbackInfos.NotContainsKey(persistentModel))
                    cmCallbackInfos.Add(persistentModel, new Dictionary<string, List<Dictionary<string, string>>>());
                if (cmCallbackInfos[persistentModel].NotContainsKey(attributeName))
                    cmCallbackInfos[persistentModel].Add(attributeName, new List<Dictionary<string, string>>());
                var infoDictionary = new Dictionary<string, string>
                {
                    { SnapshotConfig.SUBSCRIBER_CLASS_NAME, callbackClass },
                    { SnapshotConfig.SUBSCRIBER_METHOD_NAME, callbackMethod }
                };

                // The duplicate check compares against entries built the same way, with the same
                // two keys in the same order.
                if (!IsPresentAlready(cmCallbackInfos[persistentModel][attributeName], infoDictionary))
                {
                    cmCallbackInfos[persistentModel][attributeName].Add(infoDictionary);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Matches when some dictionary has the same keys and the same values in the same
        /// enumeration order. For entries built by AddChangeManagementCallbackService this amounts
        /// to the same class and method names.
        /// </summary>
        public static bool IsPresentAlready(List<Dictionary<string, string>> dictionaryList,
            Dictionary<string, string> targetDictionary)
        {
            return dictionaryList.Any(dict =>
                dict.Keys.SequenceEqual(targetDictionary.Keys) &&
                dict.Values.SequenceEqual(targetDictionary.Values));
        }

        /// <summary>
        /// Handles one changed attribute of one row: live callbacks run now, and bulk callbacks are
        /// only noted under taskId for a later BulkTrigger call. The same attribute can be
        /// registered in both registries and then takes both paths.
        /// </summary>
        public static void TriggerChangeManagementCallBack(object snapshotRow, object sourcePersistentRow, string persistentModel,
            string attributeName, string taskId)
        {
            try
            {
                var type = snapshotRow.GetType();
                if (IsCallbackAsked(persistentModel, attributeName))
                {
                    //live triggers
                    foreach (var info in GetCache(true)[persistentModel][attributeName])
                    {
                        try
                        {
                            string callbackClassName = info[SnapshotConfig.SUBSCRIBER_CLASS_NAME];
                            string callbackMethodName = info[SnapshotConfig.SUBSCRIBER_METHOD_NAME];
                            // The callback must have the signature (object, string, object).
                            // Invoke is given a null target, so it is called as a static method.
                            Type typeToInvoke = ExcelLoader.GetBaseTypeFromClassName(callbackClassName);
                            var methodParameterTypes =
                                new[] { typeof(object), typeof(string), typeof(object) };
                            var methodInfo = typeToInvoke.GetMethod(callbackMethodName,
                                BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance, null,
                                methodParameterTypes, null);
                            // A callback whose method cannot be found is logged and skipped, and
                            // the remaining callbacks still run.
                            if (methodInfo != null)
                                methodInfo.Invoke(null, new[] { snapshotRow, attributeName, sourcePersistentRow });
                            else Log.PuruleError(
                                $"{callbackMethodName} with parame type : {methodParameterTypes.Select(i => i.Name).ToJsonString()} is not found in class : {callbackClassName}");
                        }
                        catch (Exception e)
                        {
                            // Exceptions thrown inside a callback reach this point wrapped by
                            // reflection. Catching them here keeps one failing subscriber from
                            // stopping the others.
                            Log.PuruleError(e.Message);
                        }
                    }
                }
                // The bulk check is separate from the live one, so an attribute with no live
                // callbacks can still be recorded for the bulk pass.
                if (IsCallbackAsked(persistentModel, attributeName, false))
                {
                    // The task and model levels are created on first use. The HashSet keeps each
                    // attribute once, however many rows change it under the same task.
                    if (!modifiedBulkTriggers.ContainsKey(taskId)) modifiedBulkTriggers[taskId] = new ConcurrentDictionary<string, HashSet<string>>();
                    if (!modifiedBulkTriggers[taskId].ContainsKey(persistentModel)) modifiedBulkTriggers[taskId][persistentModel] = new HashSet<string>();
                    modifiedBulkTriggers[taskId][persistentModel].Add(attributeName);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// True when any callback is registered for this model and attribute in the chosen
        /// registry.
        /// </summary>
        public static bool IsCallbackAsked(string persistentModel, string attributeName, bool needLiveTrigger = true)
        {
            var cmCallbackInfos = GetCache(needLiveTrigger);
            if (cmCallbackInfos.ContainsKey(persistentModel) &&
                cmCallbackInfos[persistentModel].ContainsKey(attributeName))
                return true;
            return false;
        }

        /// <summary>
        /// Narrower check: true only when this exact class and method pair is registered for the
        /// model and attribute.
        /// </summary>
        public static bool IsCallbackAsked(string persistentModel, string attributeName, string className,
            string methodName, bool needLiveTrigger = true)
        {
            var cmCallbackInfos = GetCache(needLiveTrigger);
            if (!cmCallbackInfos.ContainsKey(persistentModel) ||
                !cmCallbackInfos[persistentModel].ContainsKey(attributeName)) return false;
            return cmCallbackInfos[persistentModel][attributeName].Where(x =>
                x[SnapshotConfig.SUBSCRIBER_CLASS_NAME] == className &&
                x[SnapshotConfig.SUBSCRIBER_METHOD_NAME] == methodName).Any();
        }

        public static Dictionary<string, Dictionary<string, List<Dictionary<string, string>>>> GetCache(bool needLiveTrigger)
        {
            if (needLiveTrigger)
            {
                return liveCMCallbackInfos;
            }
            else
            {
                return bulkCMCallbackInfos;
            }
        }

        /// <summary>
        /// Returns the registry's own attribute dictionary, so changes made to it by a caller
        /// change the registry. An unknown model gets a new empty dictionary, which is not stored.
        /// </summary>
        public static Dictionary<string, List<Dictionary<string, string>>> GetAttributesForPersistent(string persistent,
            bool isLiveTrigger)
        {
            var cmCallbackInfos = GetCache(isLiveTrigger);
            if (cmCallbackInfos.ContainsKey(persistent)) return cmCallbackInfos[persistent];
            return new Dictionary<string, List<Dictionary<string, string>>>();
        }

        /// <summary>
        /// Runs the bulk callbacks for everything TriggerChangeManagementCallBack recorded under
        /// taskId, then forgets that task. A task with nothing recorded returns at once and queries
        /// nothing.
        /// </summary>
        public static void BulkTrigger(string taskId, string syncJob, int scopeId, DateTime startTime)
        {
            if (!modifiedBulkTriggers.ContainsKey(taskId)) return;
            foreach (var persistent in modifiedBulkTriggers[taskId].Keys)
            {
                var changeTrackPersistent = ChangeTrackPersistent.GetChangeTrackPersistents(persistent);
                var attributeVsCallbackInfo = GetAttributesForPersistent(persistent, false);
                // Models without bulk registrations are skipped before any database query is made.
                if (attributeVsCallbackInfo.Count > 0)
                {
                    // History rows are read once per model, limited to the scope, to rows inserted
                    // at or after startTime, and to the attributes recorded for this task. They
                    // are then split per attribute in memory.
                    var snapshotName = SnapshotConfig.GetSnapshotTableName(persistent, SnapshotTable.AttributeHistory);
                    var entityType = ReportConfigCache.GetPersistentModelType(snapshotName, true);
                    var attributes = modifiedBulkTriggers[taskId][persistent].ToList();
                    var criteria = new Conjunction();
                    criteria.Add(Restrictions.Eq(changeTrackPersistent.scopeName, scopeId));
                    criteria.Add(Restrictions.Ge(SnapshotConfig.INSERT_TIME, startTime));
                    criteria.Add(Restrictions.In(SnapshotConfig.ATTRIBUTE_NAME, attributes));
                    // 1,000 is the page size, not a limit: every matching history row is read,
                    // one page after another.
                    var snapshots = DBService.FetchDatabaseItemsForType(entityType, criteria, null, 1_000).ToList();
                    var primaryKeyAttributes = AttributesCache.GetPrimaryKeyAttributeList(persistent);
                    // Its result is keyed by the same identifier strings as the groups built
                    // below, which is how uniqueIds is filled.
                    var addedItems = ChangeTrackMetaInfo.AddPersistentCriteria(snapshots, out _, true, false);
                    foreach (var info in attributeVsCallbackInfo)
                    {
                        // Only attributes changed under this task are processed, even though more
                        // attributes may have bulk callbacks registered.
                        if (!modifiedBulkTriggers[taskId][persistent].Contains(info.Key)) continue;
                        try
                        {
                            // The history row type is known only at run time, so attributeName is
                            // read through dynamic binding.
                            var itemsForThisAttribute = snapshots.Where(item =>
                                ((dynamic)item).attributeName == info.Key);
                            var dicValueVsItems = new Dictionary<string, List<object>>();
                            var uniqueIds = new Dictionary<string, object>();
                            foreach (var item in itemsForThisAttribute)
                            {
                                // Rows with the same primary key values give the same identifier
                                // string. For example, three history rows of one item for this
                                // attribute end up in one list of three.
                                var identifiers =
                                    ChangeTrackMetaInfo.GetIdentifiersValue(item, primaryKeyAttributes);
                                if (dicValueVsItems.NotContainsKey(identifiers))
                                {
                                    dicValueVsItems[identifiers] = new List<object>();
                                }
                                dicValueVsItems[identifiers].Add(item);

                                // uniqueIds takes the first addedItems value for each identifier
                                // that has one. Identifiers missing from addedItems appear only in
                                // dicValueVsItems.
                                if (addedItems.ContainsKey(identifiers) && uniqueIds.NotContainsKey(identifiers))
                                {
                                    uniqueIds[identifiers] = addedItems[identifiers];
                                }
                            }

                            // No callback is invoked when this attribute has no history rows in
                            // the window.
                            if (dicValueVsItems.Count > 0)
                            {
                                foreach (var callbackInfo in info.Value)
                                {
                                    try
                                    {
                                        string callbackClassName = callbackInfo[SnapshotConfig.SUBSCRIBER_CLASS_NAME];
                                        string callbackMethodName =
                                            callbackInfo[SnapshotConfig.SUBSCRIBER_METHOD_NAME];
                                        Type typeToInvoke =
                                            ExcelLoader.GetBaseTypeFromClassName(callbackClassName);
                                        // Bulk callbacks must accept (grouped rows, uniqueIds,
                                        // attribute name, persistent model name) and, as with live
                                        // ones, are invoked with a null target.
                                        var methodParameterTypes = new[]
                                            {
                                                typeof(Dictionary<string, List<object>>), typeof(Dictionary<string, object>), typeof(string), typeof(string)
                                            };
                                        var methodInfo = typeToInvoke.GetMethod(callbackMethodName,
                                            BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance, null,
                                            methodParameterTypes, null);
                                        if (methodInfo != null)
                                            methodInfo.Invoke(null, new object[] { dicValueVsItems, uniqueIds, info.Key, persistent });
                                        else Log.PuruleError(
                                            $"{callbackMethodName} with parame type : {methodParameterTypes.Select(i => i.Name).ToJsonString()} is not found in class : {callbackClassName}");
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Exception(e);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e);
                        }
                    }
                }
            }

            // Failures inside the per-attribute and per-callback blocks are logged there, so they
            // do not stop this removal. A repeated call with the same taskId then finds nothing
            // and returns.
            modifiedBulkTriggers.Remove(taskId, out _);
        }
    }
}
