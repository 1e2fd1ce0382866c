/*
 * Builds change-track table rows for property update rules, and saves or restores rule engine
 * state to files in the rule cache backup folder. PreparePuTableRowForChangeTrack walks the rule's
 * configured columns and fills each one from the identifier dictionary, the tracked value,
 * generated bookkeeping values or the audit row, and it writes some values back into that
 * dictionary for the caller. On backup, QueueAndProcessedDataCacheBackup sets the engine-off flag,
 * writes the context cache, waits for running rule tasks, and then saves the trigger queue and
 * each rule type's cache. ReadFromFile reads a saved file once and then deletes it.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Aggregation;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.UniqueAggregation;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using MessagePack;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public partial class PuRuleExecution
    {
        /// <summary>
        /// Returns a new instance of puTableType, or null if the instance cannot be created. Any
        /// exception is logged and swallowed, so the caller may get a row with only some columns
        /// set. identifiersValueDict belongs to the caller and is changed here: the snapshot time
        /// is added to it, and in ChangeTrack mode primary column values are stored in it.
        /// </summary>
        public static object PreparePuTableRowForChangeTrack(Type puTableType, Type auditLogRecordType, object auditRowObject, PuRule puRule, PURecordingTypes puRuleDataRecordingType, Dictionary<string, object> identifiersValueDict, string attributeName, object value, Type objectType)
        {
            object objRow = null;
            try
            {
                // Needs a public parameterless constructor on the generated table type. If
                // creation fails, the catch block runs and objRow stays null.
                objRow = Activator.CreateInstance(puTableType);
                var puRuleTableName = puRule.puRuleTableName;
                // Primary columns of this rule's table. They are used only at the end of the loop,
                // to decide which values go back into identifiersValueDict.
                var primaryAttributes = PuRuleTableCreator.primaryColumns[puRuleTableName].Values.ToList();
                List<PuRuleTableAttributes> configuredAttributes = null;
                configuredAttributes = PuRulesCache.puRuleIdByRuleTableAttribute[puRule.id].Values.ToList();
                // Metadata about the tracked attribute on the audit record type. It is used only
                // for the global identifier column and may be null.
                var attributeInfo = AttributesCache.GetAttributeInfoByName(auditLogRecordType.FullName, attributeName);
                foreach (var attribute in configuredAttributes)
                {
                    // Columns in this skip list are left at their default value.
                    if (CHANGETRACK_ATTRIBUTES_TO_CONTINUE.Contains(attribute.attributeName))
                    {
                        continue;
                    }
                    var attributeToBeSaved = attribute.attributeName;
                    // Columns are matched to properties of the generated table type by exact name.
                    // A configured column with no property is logged as a configuration error and
                    // skipped rather than failing the whole row.
                    var prop = puTableType.GetProperty(attributeToBeSaved);
                    if (prop == null)
                    {
                        Log.PuruleError($"ConfigERROR - PuRuleTableName {puRuleTableName} PuRuleId:{puRule.id} not created with this attributeName:{attributeToBeSaved}");
                        continue;
                    }
                    // A non-null identifier value takes priority over every other source for any
                    // column except the attribute-name column. That column always receives the
                    // tracked attribute's name.
                    if (attributeToBeSaved.Equals(SnapshotConfig.ATTRIBUTE_NAME) == false && identifiersValueDict.ContainsKey(attributeToBeSaved) && identifiersValueDict[attributeToBeSaved] != null)
                    {
                        prop.SetValue(objRow, identifiersValueDict[attributeToBeSaved]);
                        continue;
                    }
                    else
                    {
                        // The lookup uses the tracked attribute's name, not the column name.
                        // canonicalPropertyType is the CLR short type name, so an int property
                        // gives Int32. It is null when objectType is null or has no such property.
                        var objectProperty = objectType?.GetProperty(attributeName);
                        var canonicalPropertyType = objectProperty != null ? objectProperty.PropertyType.Name : null;
                        if (attribute.attributeName.Equals(SnapshotConfig.ATTRIBUTE_NAME, StringComparison.OrdinalIgnoreCase))
                        {
                            var attribNameProp = puTableType.GetProperty(SnapshotConfig.ATTRIBUTE_NAME);
                            attribNameProp.SetValue(objRow, attributeName);
                        }
                        else if (SnapshotConfig.dataTypeValueColumns.Contains(attribute.attributeName) || attribute.attributeName == SnapshotConfig.ATTRIBUTE_VALUE)
                        {
                            object valueToSet;
                            // The generic value column stores a string. A BitArray becomes a bit
                            // string. A property whose direct base type is BitArrayX is unwrapped
                            // through its bitArray property. A string, DateTime or bool property
                            // uses ToString. Anything else, including a value whose property was
                            // not found, becomes JSON.
                            if (attribute.attributeName == SnapshotConfig.ATTRIBUTE_VALUE && value != null)
                            {
                                if (value.GetType() == typeof(BitArray))
                                {
                                    BitArray bitArray = (BitArray)value;
                                    valueToSet = bitArray?.ToBitString();
                                }
                                else if (objectProperty?.PropertyType.BaseType == typeof(BitArrayX) && value != null)
                                {
                                    // If BitArrayX has no public bitArray property, or the
                                    // property holds null, the column gets null.
                                    var bitArrayValue = typeof(BitArrayX).GetProperty("bitArray")?.GetValue(value);
                                    valueToSet = bitArrayValue != null ? ((BitArray)bitArrayValue).ToBitString() : null; 
                                }
                                else
                                {
                                    if (objectProperty?.PropertyType == typeof(string) || typeof(DateTime) == objectProperty?.PropertyType || typeof(bool) == objectProperty?.PropertyType)
                                    {
                                        valueToSet = value.ToString();
                                    }
                                    else
                                    {
                                        valueToSet = value.ToJsonString();
                                    }
                                }
                            }
                            else if (attribute.attributeName.Equals(SnapshotConfig.ATTRIBUTE_VALUE + canonicalPropertyType) && value != null)
                                valueToSet = value;
                            else 
                                continue; 
                            prop.SetValue(objRow, valueToSet);
                            continue;
                        }
                        else if (PuRuleTableCreator.PURULE_COMMON_ATTRIBUTES.Equals(attribute.mappedSourceDataModelIdentifier, StringComparison.OrdinalIgnoreCase))
                        {
                            if (PuRuleTableCreator.TABLE_INSERTION_TIME.Equals(attribute.sourceAttributeName, StringComparison.Ordinal))
                            {
                                prop.SetValue(objRow, DateTime.UtcNow);
                                continue;
                            }
                            if (SnapshotConfig.SNAPSHOT_TIME_COLUMN_NAME.Equals(attribute.sourceAttributeName, StringComparison.Ordinal))
                            {
                                var currentUtcTime = DateTime.UtcNow;
                                prop.SetValue(objRow, currentUtcTime);
                                // Dictionary.Add throws if this column name is already in the
                                // dictionary. The outer catch then logs the error and returns the
                                // row with the later columns unset.
                                identifiersValueDict.Add(attribute.attributeName, currentUtcTime);// need at object level also
                                continue;
                            }
                            if (SnapshotConfig.PERSISTENT.Equals(attribute.sourceAttributeName, StringComparison.Ordinal))
                            {
                                prop.SetValue(objRow, auditLogRecordType.FullName);
                                continue;
                            }
                            if (SnapshotConfig.VERSION_ID.Equals(attribute.sourceAttributeName, StringComparison.Ordinal))
                            {
                                // A new row always starts at version 1.
                                prop.SetValue(objRow, 1);
                                continue;
                            }
                            if (SnapshotConfig.SOURCE_LINK.Equals(attribute.sourceAttributeName, StringComparison.Ordinal))
                            {
                                prop.SetValue(objRow, string.Empty);
                                continue;
                            }
                            if (SnapshotConfig.GLOBAL_IDENTIFIER.Equals(attribute.sourceAttributeName))
                            {
                                if (attributeInfo != null)
                                {
                                    // Prefers the management identifier. Otherwise it takes the
                                    // first global identifier in lower case. If there is no
                                    // attribute info, the column keeps its default.
                                    prop.SetValue(objRow, attributeInfo.managementGlobalIdentifier ?? attributeInfo.globalIdentifier?.FirstOrDefault()?.ToLower());
                                }
                                continue;
                            }
                            Log.PuruleError("ConfigERROR - Unknown PuRuleCommonAttributes is included!" + attribute.attributeName);
                            continue;
                        }
                        else
                        {
                            object valueToSet;
                            if (auditRowObject != null)
                            {
                                // With an audit row, the value comes from that row. Without one,
                                // only identifier values can fill the column, and a column with
                                // neither source is logged and skipped.
                                valueToSet = RetrieveAttributeValue(puTableType, auditLogRecordType, auditRowObject, attribute, prop, false);
                            }
                            else if(identifiersValueDict.ContainsKey(attribute.attributeName))
                            {
                                valueToSet = identifiersValueDict[attribute.attributeName];
                            }
                            else
                            {
                                Log.PuruleError("Hello Dev it important primary attributes is missing for attribute " + attribute.attributeName + " from persistent " + auditLogRecordType.Name);
                                continue;
                            }
                            prop.SetValue(objRow, valueToSet);
                            // Only in ChangeTrack mode, a value whose column matches a primary
                            // column by column name or source name, ignoring case, is copied into
                            // identifiersValueDict. Later uses of the same dictionary then see the
                            // row's key values.
                            if(puRuleDataRecordingType == PURecordingTypes.ChangeTrack && primaryAttributes?.Find(item => item.attributeName.Equals(attribute.attributeName, StringComparison.OrdinalIgnoreCase) || item.attributeName.Equals(attribute.sourceAttributeName, StringComparison.OrdinalIgnoreCase)) != null)
                            {
                                identifiersValueDict[attribute.attributeName] = valueToSet;
                            }
                        }
                    }
                }
            }
            catch (Exception exeption)
            {
                Log.PuruleError(exeption.ToString());
                Log.Exception(exeption);
            }
            return objRow;
        }
        public static List<string> IntersectModifiedAndTrackedAttributes(List<string> trakedAttributes, List<string> modifiedProperties)
        {
            // Keeps the order of trakedAttributes, removes duplicates and compares
            // case-sensitively. For example, [A, B, A] and [A, C] give [A]. A null list throws
            // ArgumentNullException.
            return trakedAttributes.Intersect(modifiedProperties).ToList();
        }

#region BackUP
        public static void ProcessedDataBackupToFile(string dictionaryName, dynamic data, string filePath)
        {
            // The lock key joins the folder and the dictionary name. Only calls that back up the
            // same file wait for each other.
            lock (LockUtil.GetLockObject(filePath + dictionaryName))
            {
                // dont write data if it is null
                // it was causing problem upon retrieval on restart
                if (data == null)
                {
                    return;
                }
                // Because data is dynamic, the generic Serialize call is bound at run time to
                // data's actual type. The MessagePack output is binary even though the file name
                // ends in .txt.
                dynamic processedDataToBeWritten = data;
                var messagePackOptions = MessagePackSerializerOptions.Standard.WithResolver(CustomMessagePackResolver.Instance);
                filePath = filePath + "/" + dictionaryName + ".txt";
                dynamic fileByteData = MessagePackSerializer.Serialize(processedDataToBeWritten, messagePackOptions);
                // Replaces any earlier file with the same name.
                File.WriteAllBytes(filePath, fileByteData);
            }
        }

        public static T ReadFromFile<T>(string dictionaryName, bool deserializeToType = false, bool isChangeTrack = false, bool isEntityLevel = false) where T: new()
        {
            // Always reads from the fixed backup folder. The folder argument used when writing is
            // not used here. A missing file gives a fresh T, such as an empty dictionary.
            var filePath = AutomatedDataCollection.Constants.PuRuleCacheBackupPath + "/" + dictionaryName + ".txt";
            if (!File.Exists(filePath))
            {
                return new();
            }
            byte[] fileByteData = File.ReadAllBytes(filePath);
            var messagePackOptions = MessagePackSerializerOptions.Standard.WithResolver(CustomMessagePackResolver.Instance);
            T dataDictionary = MessagePackSerializer.Deserialize<T>(fileByteData, messagePackOptions);
            // The file is deleted right after a successful read, so each backup is restored only
            // once. If deserialization throws, the file stays and the exception reaches the
            // caller.
            FileUtil.DeleteFile(filePath);
            // When asked, the raw result goes through ProcessData with the change-track and
            // entity-level flags before it is returned.
            if (deserializeToType)
                return ProcessData(dataDictionary, isChangeTrack, isEntityLevel);
            return dataDictionary;
        }

        public async static Task QueueAndProcessedDataCacheBackup()
        {
            try
            {
                CacheManager.Put("TrendUniqueKey", TrendPuRule.TREND_UNIQUE_KEY, true);
                // Setting engineOff before the waits below is part of the backup sequence. Running
                // rule tasks are awaited before the queue and rule caches are saved.
                PuRuleOrganizer.engineOff = true;
                #region ProcessedData / Only In Process Data Needs to be stored
                // store as dictionaries
                ProcessedDataBackupToFile("contextCache", (PuRulesCache.contextCache.Count > 1 ? PuRulesCache.contextCache : null), AutomatedDataCollection.Constants.PuRuleCacheBackupPath);
                await Task.WhenAll(PuRuleOrganizer.puRuleTasks.Values.ToArray());
                #endregion

                // This path joins the folder with a backslash, while other backup files join it
                // with a forward slash.
                var queueFile = AutomatedDataCollection.Constants.PuRuleCacheBackupPath + "\\PuRuleQueue.txt";

                PuRuleUtil.DoBackUp();
                var directory = Path.GetDirectoryName(queueFile);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                var queue = PuRuleOrganizer.processingPuRuleTriggerParams.Values.ToList();
                Log.PuruleDebug($"PuRUle Queue count {PuRuleOrganizer.GetQueue(false).Count}.....{queue.Count}");

                // The file format depends on the queue state. If the organizer queue has items,
                // the in-process parameters, the queue and the file-bound parameters are merged
                // into one MessagePack file. If only in-process parameters exist, they are written
                // as indented JSON. If both are empty, no queue file is written.
                if (PuRuleOrganizer.GetQueue(false).Count > 0)
                {
                    #region queueData
                    var puRuleQueue = PuRuleOrganizer.GetQueue(false);
                    var combinedQueue = new List<PuRuleTriggerParams>();
                    if (queue.Count > 0)
                    {
                        // Union drops duplicates using the default equality of
                        // PuRuleTriggerParams. In-process items come first.
                        combinedQueue = queue.ToList().Union(puRuleQueue.ToList()).ToList();
                    }
                    else
                    {
                        combinedQueue = puRuleQueue.ToList();
                    }
                    if (PuRuleOrganizer.puRuleParamsForFile.Count > 0)
                    {
                        combinedQueue = combinedQueue.ToList().Union(PuRuleOrganizer.puRuleParamsForFile.ToList()).ToList();
                    }
                    var messagePackOptions = MessagePackSerializerOptions.Standard.WithResolver(CustomMessagePackResolver.Instance);
                    var fileByteData = MessagePackSerializer.Serialize(combinedQueue, messagePackOptions);
                    File.WriteAllBytes(queueFile, fileByteData);
                    #endregion
                }
                else if (queue.Count > 0)
                {
                    var QueueAsJson = JsonConvert.SerializeObject(queue, Formatting.Indented);
                    FileUtil.WriteText(queueFile, QueueAsJson);
                }

                UpdateStatsInfo statsInfo = new UpdateStatsInfo();
                // Each rule type then saves its own cache data, one after another. An exception in
                // any step skips all later steps.
                statsInfo.BackUpPuRuleCacheData();

                ChangeTrackPuRule changeTrack = new ChangeTrackPuRule();
                changeTrack.BackUpPuRuleCacheData();

                AggregationPuRule agg = new AggregationPuRule();
                agg.BackUpPuRuleCacheData();

                TrendPuRule trend = new TrendPuRule();
                trend.BackUpPuRuleCacheData();

                UniqueAggregationPuRule ua = new UniqueAggregationPuRule();
                ua.BackUpPuRuleCacheData();
                #region NoNeedToStoreThatData
                // cache will be rebuild on restart if its value is null
                Dictionary<int, string> puRuleFileTracker = PuRuleOrganizer.puRuleQueueFileTracker.ToDictionary(kv => kv.Key, kv => kv.Value);
                ProcessedDataBackupToFile("puRuleQueueFileTracker", (puRuleFileTracker.Count > 0 ? puRuleFileTracker : null), AutomatedDataCollection.Constants.PuRuleCacheBackupPath);
                // The add-to-cache queue is saved as a list snapshot, and only when it has items.
                ProcessedDataBackupToFile("AddToCache", PuRulesCache.addToCacheQueue.Count > 0 ? PuRulesCache.addToCacheQueue.ToList() : null, AutomatedDataCollection.Constants.PuRuleCacheBackupPath);
                #endregion
                Log.PuruleDebug("Backup Ended");
            }
            catch (Exception ex)
            {
                // Errors are logged as JSON and swallowed. engineOff stays true, and any files
                // already written stay in place.
                Log.PuruleError("Exception occured while backUp PuRule Data" + ex.ToJsonString());
            }
        }
#endregion
    }
}
