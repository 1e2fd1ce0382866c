/*
 * Collects discovered key/data pairs for each product, feature and purpose, counts how often each
 * occurs and writes them in batches to the tracker table. SaveDiscoveredDataAsCache keeps records
 * in the current task context's DiscoveredDatas list and merges repeats in memory. Once that list
 * holds 5000 entries, a JSON clone of it goes to a background task; without a task context each
 * record is saved at once. SaveCachedDataToDB groups a batch by product, feature and purpose,
 * reads the stored rows for each group, merges counts into rows already stored and bulk inserts
 * the rest. The class also holds the JSON deserializer, whose missing-member errors are reported
 * back as discovered data.
 */
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.TableSync.Config;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects
{
    public class DataDiscovery : DataDiscoveryHandler
    {
        /// <summary>
        /// With MissingMemberHandling set to Error, a JSON member with no matching property raises
        /// an error. HandleDeserializationErrors then records it and marks it handled, so reading
        /// goes on.
        /// </summary>
        private static JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Error,
            Error = HandleDeserializationErrors
        };

        /// <summary>
        /// Looked up by name once, so DeserializationFromJsonUsingType can reach the generic
        /// DeserializationFromJson with a type known only at run time. Renaming that method or
        /// making it non-public would leave this null.
        /// </summary>
        private static MethodInfo DeserializerMethodInfo = typeof(DataDiscovery)
                .GetMethod("DeserializationFromJson",
                    BindingFlags.Static | BindingFlags.Public);

        /// <summary>
        /// The five Distinct columns are the same five fields that form the composed id in the
        /// mapping and the duplicate check in memory; TotalCxCount is the only summed column.
        /// </summary>
        [PeriodicAggregation(ProjectionType.Distinct, "ProductName")]
        public virtual string ProductName { get; set; }
        [PeriodicAggregation(ProjectionType.Distinct, "FeatureName")]
        public virtual string FeatureName { get; set; }
        [PeriodicAggregation(ProjectionType.Distinct, "Purpose")]
        public virtual string Purpose { get; set; }
        [PeriodicAggregation(ProjectionType.Distinct, "Key")]
        public virtual string Key { get; set; }
        [PeriodicAggregation(ProjectionType.Distinct, "Data")]
        public virtual string Data { get; set; }
        public virtual DateTime AddedDateTime { get; set; }
        public virtual int TotalOccurrenceCount { get; set; }
        public virtual DateTime LatestOccurrenceTime { get; set; }
        public virtual bool IsGlobalData { get; set; }
        public virtual string InstallationId { get; set; }
        [PeriodicAggregation(ProjectionType.Sum, "TotalCxCount")]
        public virtual int TotalCxCount { get; set; }

        public DataDiscovery() { }

        /// <summary>
        /// Sets only the identifying fields; counts, times and the installation id keep their
        /// defaults until SetValuesForNewData runs. Purpose is stored as the enum's name, which
        /// every later comparison and query matches on.
        /// </summary>
        public DataDiscovery(string key, string data, Purpose purpose, string productName, string featureName)
        {
            this.Key = key;
            this.Data = data;
            this.Purpose = purpose.ToString();
            this.ProductName = productName;
            this.FeatureName = featureName;
        }

        /// <summary>
        /// Fills in a record seen for the first time: one occurrence, both times set to now in UTC,
        /// and IsGlobalData true so GetSyncCriterion picks it up. The installation id is null if
        /// reading it failed.
        /// </summary>
        private void SetValuesForNewData()
        {
            TotalCxCount = 1;
            TotalOccurrenceCount = 1;
            AddedDateTime = DateTime.UtcNow;
            LatestOccurrenceTime = DateTime.UtcNow;
            InstallationId = GetInstallationId();
            IsGlobalData = true;
        }

        /// <summary>
        /// Compares all five identifying fields with ordinal string equality. On the first match it
        /// merges the stored row into this record before returning true, so a true result also
        /// means the counts were updated.
        /// </summary>
        private bool IsExistsInTable(List<DataDiscovery> existingDatas)
        {
            foreach (DataDiscovery existingData in existingDatas)
            {
                if (existingData.ProductName.Equals(this.ProductName) &&
                            existingData.FeatureName.Equals(this.FeatureName) &&
                            existingData.Purpose.Equals(this.Purpose) &&
                            existingData.Key.Equals(this.Key) &&
                            existingData.Data.Equals(this.Data))
                {
                    MergeData(existingData);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps the stored row's first-seen time and adds its count to the in-memory one. A batch
        /// count of 3 against a stored 10 gives 13, which BulkInsertOrUpdate then writes over the
        /// stored row.
        /// </summary>
        private void MergeData(DataDiscovery existingData)
        {
            this.AddedDateTime = existingData.AddedDateTime;
            this.LatestOccurrenceTime = DateTime.UtcNow;
            this.TotalOccurrenceCount += existingData.TotalOccurrenceCount;
        }

        /// <summary>
        /// An empty list starts no task. Otherwise the save runs without being awaited, so its
        /// failures reach only the log.
        /// </summary>
        public static void StartSaveCachedDataToDBTask(List<DataDiscovery> DiscoveredDatas)
        {
            if (DiscoveredDatas.Count != 0)
                SaveDiscoveredDataToDBTask(DiscoveredDatas).Start();
        }

        /// <summary>
        /// Returns a task that has not been started, so the caller has to call Start, as each
        /// caller in this class does.
        /// </summary>
        public static Task SaveDiscoveredDataToDBTask(List<DataDiscovery> DiscoveredDatas)
        {
            Task task = new Task(() =>
            {
                SaveCachedDataToDB(DiscoveredDatas);
            });
            return task;
        }

        public override void SaveDiscoveredDataAsCache(string key, string data, Purpose purpose, string productName, string featureName)
        {
            try
            {
                var discoveredData = new DataDiscovery(key, data, purpose, productName, featureName);
                var taskInfo = TaskContext.GetCurrent();
                if (taskInfo != null)
                {
                    // A repeat within the same task context is counted in memory instead of being
                    // added again, so the list holds one entry per distinct five-field key.
                    var existingDatas = taskInfo.DiscoveredDatas.FirstOrDefault(obj => obj.Key == discoveredData.Key
                                                                    && obj.Data == discoveredData.Data
                                                                    && obj.Purpose == discoveredData.Purpose
                                                                    && obj.ProductName == discoveredData.ProductName
                                                                    && obj.FeatureName == discoveredData.FeatureName);
                    if (existingDatas != null)
                    {
                        existingDatas.TotalOccurrenceCount += 1;
                        existingDatas.LatestOccurrenceTime = DateTime.UtcNow;
                    }
                    else
                    {
                        discoveredData.SetValuesForNewData();
                        taskInfo.DiscoveredDatas.Add(discoveredData);
                    }

                    // Flushing at 5000 entries bounds the size of the in-memory list. The
                    // background task gets the JSON clone because the original list is cleared
                    // right after and keeps being filled by later calls.
                    if (taskInfo.DiscoveredDatas.Count >= 5000)
                    {
                        Log.Info($"Clearing... Discovered data cache and saving it to DB.");
                        var clonedRecords = taskInfo.DiscoveredDatas.CloneByJson();
                        taskInfo.DiscoveredDatas.Clear();
                        SaveDiscoveredDataToDBTask(clonedRecords).Start();
                    }
                }
                else
                {
                    Log.Info($"Task info not found so saving discovered data directly to DB.");
                    discoveredData.SetValuesForNewData();
                    // With no task context to gather into, each call starts one save task for a
                    // single record.
                    SaveDiscoveredDataToDBTask(new List<DataDiscovery> { discoveredData }).Start();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the caller never sees an error from recording data.
                Log.Exception(ex, "Error occur while saving the discovered data in cache.");
            }
        }

        /// <summary>
        /// Synchronized on a static method locks on the type, so concurrent background saves in
        /// this process run one after another, and each sees the rows the previous one wrote.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void SaveCachedDataToDB(List<DataDiscovery> dataDiscoveries)
        {
            try
            {
                // The task context can be null here and is used only in the log lines.
                var taskInfo = TaskContext.GetCurrent();
                if (dataDiscoveries.Count > 0)
                {
                    Log.Info($"Proceed to saving discovered data in DB, Task Id:{taskInfo?.id}, DiscoveredDataCount:{dataDiscoveries.Count}");
                    var sameProductFeatures = new Dictionary<string, List<DataDiscovery>>();

                    foreach (var dataDiscovery in dataDiscoveries)
                    {
                        List<DataDiscovery> tempList;
                        // Groups the batch by product, feature and purpose joined into one string,
                        // so each group costs one table read below.
                        if (sameProductFeatures.TryGetValue((dataDiscovery.ProductName + dataDiscovery.FeatureName + dataDiscovery.Purpose), out tempList))
                        {
                            tempList.Add(dataDiscovery);
                        }
                        else
                        {
                            tempList = new List<DataDiscovery>();
                            tempList.Add(dataDiscovery);
                            sameProductFeatures.Add((dataDiscovery.ProductName + dataDiscovery.FeatureName + dataDiscovery.Purpose), tempList);
                        }
                    }

                    foreach (var item in sameProductFeatures)
                    {
                        var firstRecord = item.Value.FirstOrDefault();
                        var dataDiscoveryList = item.Value;
                        // Fetches at most 1000 rows; when that limit is reached, a record with no
                        // match among them is looked up by its composed id.
                        var existingDatas = GetDataDiscoveryByPurpose(firstRecord.Purpose, firstRecord.ProductName, firstRecord.FeatureName);
                        // A failed read returns null and an empty read finds nothing; in both
                        // cases the whole group goes to BulkInsert as new rows.
                        if (existingDatas != null && existingDatas.Count > 0)
                        {
                            var alreadyExistingList = new List<DataDiscovery>();
                            var notExistingList = new List<DataDiscovery>();
                            foreach (var data in dataDiscoveryList)
                            {
                                // Matched records carry merged counts and go through
                                // BulkInsertOrUpdate; unmatched ones are plain inserts.
                                if (data.IsExistsInTable(existingDatas)
                                    || (existingDatas.Count >= 1000 && data.IsExistsInTable(GetStoredMatch(data))))
                                    alreadyExistingList.Add(data);
                                else
                                    notExistingList.Add(data);
                            }
                            if (notExistingList.Count > 0)
                                DBService.BulkInsert(notExistingList);
                            if (alreadyExistingList.Count > 0)
                                DBService.BulkInsertOrUpdate(alreadyExistingList, true, true);
                        }
                        else
                        {
                            DBService.BulkInsert(dataDiscoveryList);
                        }
                    }

                    Log.Info($"Successfully saved the cached discovered data to DB.");
                }
                else
                    Log.Info($"No discovered data found, Task Id:{taskInfo?.id}");
            }
            catch (Exception ex)
            {
                // An exception ends the save for the rest of the batch and is only logged.
                Log.Exception(ex, "Error occur while saving the discovered data to DB.");
            }
        }

        /// <summary>
        /// Reads at most one stored row whose five identifying fields equal this record's; an empty
        /// list means no match.
        /// </summary>
        private static List<DataDiscovery> GetStoredMatch(DataDiscovery data)
        {
            return DBService.FetchDatabaseItems<DataDiscovery>(Restrictions.Eq("Purpose", data.Purpose) &
                    Restrictions.Eq("ProductName", data.ProductName) & Restrictions.Eq("FeatureName", data.FeatureName) &
                    Restrictions.Eq("Key", data.Key) & Restrictions.Eq("Data", data.Data), top: 1).ToList();
        }

        /// <summary>
        /// Returns null on a failed read, which the caller treats like an empty table.
        /// </summary>
        private static List<DataDiscovery> GetDataDiscoveryByPurpose(string purpose, string productName, string featureName)
        {
            try
            {
                return DBService.FetchDatabaseItems<DataDiscovery>(Restrictions.Eq("Purpose", purpose) &
                        Restrictions.Eq("ProductName", productName) & Restrictions.Eq("FeatureName", featureName), top: 1000).ToList();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        private static string GetInstallationId()
        {
            try
            {
                string installationId = CacheManager.Get<AppEnvironment.ProductSettings>(AppEnvironment.ProductSettings.productSettingsKey).
                    installationId;
                return installationId;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Selects global rows added from the start of the last sync day up to, but not including,
        /// the start of the current UTC day. For example, a last sync at 15:30 starts the range at
        /// midnight of that day, so rows added earlier that day are taken again, and today's rows
        /// wait until the next day. Returns null if reading the last sync time fails.
        /// </summary>
        public static ICriterion GetSyncCriterion()
        {
            try
            {
                var trackerLastSyncedTime = TableSync.Config.TableSyncConfiguration.GetLastSyncedTime(typeof(DataDiscovery));

                return Restrictions.Eq("IsGlobalData", true) &
                    Restrictions.Ge("AddedDateTime", trackerLastSyncedTime.Date) &
                    Restrictions.Lt("AddedDateTime", DateTime.UtcNow.Date);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Handles each error raised while deserializing with jsonSerializerSettings; errors with
        /// no current object are simply marked handled. A missing member is passed to
        /// DataDiscoveryHandler.SaveDiscoveredData with the object's text and the member name,
        /// unless SkippedProperties lists that class and member; a skipped member falls through to
        /// the error log. Setting Handled lets deserialization continue past the bad member. If
        /// this handler itself throws, Handled stays false and the original error reaches
        /// DeserializationFromJson's catch.
        /// </summary>
        public static void HandleDeserializationErrors(object sender, Newtonsoft.Json.Serialization.ErrorEventArgs errorArgs)
        {
            try
            {
                if (errorArgs.CurrentObject == null)
                {
                    errorArgs.ErrorContext.Handled = true;
                    return;
                };
                var jsonMember = errorArgs.ErrorContext.Member.ToString();
                var serializedObject = errorArgs.ErrorContext.OriginalObject;
                if (errorArgs.ErrorContext.Error.Message.Contains("Could not find member")
                    && !SkippedProperties.Has(serializedObject.GetType().Name, jsonMember))
                    DataDiscoveryHandler.SaveDiscoveredData($"{serializedObject}", jsonMember, Zalmevan.Common.Utils.Purpose.DeserializedToFailed,
                        Zalmevan.Common.Utils.ProductName.ZalmeVan.ToString(), Zalmevan.Common.Utils.FeatureName.DeserializerFailureFeature.ToString());
                else if (errorArgs.ErrorContext.Error.GetType().FullName == typeof(JsonReaderException).FullName)
                    Log.Enabled($"Error ---> {errorArgs.ErrorContext.Error.Message} and Prop ---> {jsonMember} and Class ---> {serializedObject.GetType().FullName}. Take Priority resolve the issues....");
                else
                    Log.Error($"Unexcepted error occured, Property --> {jsonMember}, Error MSG --> {errorArgs.ErrorContext.Error.Message} and Class ---> {serializedObject.GetType().FullName}");

                errorArgs.ErrorContext.Handled = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Null or empty input gives default(T) without parsing. Any exception, including one the
        /// error handler left unhandled, is logged with the calling frame and the input text and
        /// also yields default(T).
        /// </summary>
        public static T DeserializationFromJson<T>(string str)
        {
            try
            {
                return str.IsNullOrEmpty() ? default(T) : JsonConvert.DeserializeObject<T>(str, jsonSerializerSettings);
            }
            catch (Exception e)
            {
                Log.Exception(e, $"{Zalmevan.Common.Utils.Log.GetMethodInfo(1)} : {new System.Diagnostics.StackTrace().GetFrame(1)} {str}", false);
                return default(T);
            }
        }

        public static object DeserializationFromJsonUsingType(string str, Type serializedType)
        {
            return GenericUtil.InvokeGenericMethod(DeserializerMethodInfo, serializedType, null, new object[] { str });
        }

        /// <summary>
        /// Equality uses the same five fields as the composed id, which NHibernate relies on to
        /// tell composite-keyed objects apart; GetHashCode hashes the same fields, so equal records
        /// hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = (DataDiscovery)obj;
            if (other.Key == Key && other.Data == Data && other.Purpose == Purpose && other.ProductName == ProductName && other.FeatureName == FeatureName)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Joins the five fields with '|' before hashing, and a null field joins as empty text.
        /// </summary>
        public override int GetHashCode()
        {
            var hashables = new List<dynamic>();
            hashables.Add(Key);
            hashables.Add(Data);
            hashables.Add(Purpose);
            hashables.Add(ProductName);
            hashables.Add(FeatureName);
            var hashingValue = string.Join("|", hashables).GetHashCode();
            return hashingValue;
        }
    }
}
