/*
 * Turns rows from supported audit logs into AdvancedDroidAuditData records, holds them in shared
 * static collections, and writes them to the database in batches. Process checks the data source.
 * LogParser then copies source properties onto a new record by position, using the per-source
 * attribute table built in DroidAuditDataProcess's static constructor. The record is then either
 * handed to PuRulesCache for aggregation or parked per rule table and identifier. AddToProcess and
 * MoveToPermanent fill the pending insert list, and CheckAndDump swaps that list and the
 * aggregation caches for empty ones under named locks. It then bulk inserts the list and passes
 * the caches to PuRuleExecution.CheckAndDumpCommon, while the NHibernate mapping stores each
 * record under a five-column composite identity.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.AdvancedZalmeVanAuditData
{
    /// <summary>Represents the Advanced Zalmevan Audit Data details for a changed event</summary>
    public class AdvancedDroidAuditData
    {
        /// <summary>Gets or sets a Guid representing a unique ID of the event on which the change was performed (eventId)</summary>
        public virtual Guid eventId { get; set; }

        /// <summary>Gets or sets a zalmevan-specific classification code of data source based audit data source is defined (dataSource)</summary>
        public virtual int dataSource { get; set; }

        /// <summary>Gets or sets a Zalmevan-specific Tenant primary key. (tenantId)</summary>
        public virtual int tenantId { get; set; }

        /// <summary>Gets or sets a Zalmevan-specific Zalmevan classification</summary>
        public virtual int zalmeVanClassification { get; set; }

        /// <summary>Gets or sets a Zalmevan-specific module classification, Like User, Group, etc. for which the modification was made.(module)</summary>
        public virtual int module { get; set; }

        /// <summary>Gets or sets a Zalmevan-specific sub module</summary>
        public virtual string subModule { get; set; }

        /// <summary>Gets or sets DateTime, Local DateTime in which the modification is made.(eventTime)</summary>
        public virtual DateTime eventTime { get; set; }

        /// <summary>Gets or sets a int, the operation performed (operationId)</summary>
        public virtual int operationId { get; set; }

        /// <summary>Gets or sets a string, who performed the action  (whoName)</summary>
        public virtual string whoName { get; set; }

        /// <summary>Gets or sets a string, name of the member or user in which modification is performed. (targetName)</summary>
        public virtual string targetName { get; set; }

        /// <summary>Gets or sets a string, whether it is succeeded or failed </summary>
        public virtual string resultStatus { get; set; }

        /// <summary>Gets or sets a string, a name of the properties name or comma saperated property name  </summary>
        public virtual string scopePropertyName { get; set; }

        /// <summary>Gets or sets the scope value </summary>
        public virtual string scopePropertyValue { get; set; }

        /// <summary>Gets or sets a int, whether it is succeeded or failed </summary>
        public virtual int resultStatusId { get; set; }

        /// <summary>Gets or sets a referenceId that correlates the user entry</summary>
        public virtual Guid referenceId { get; set; }

        /// <summary>
        /// Two records are equal when eventId, dataSource and tenantId all match. A null argument
        /// yields false, because other?.eventId is then a null Guid? that never equals this
        /// eventId.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = ((AdvancedDroidAuditData)obj);

            if (other?.eventId == eventId && other.dataSource == dataSource && other.tenantId == tenantId)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Joins the same three fields Equals compares with "|" (for example "&lt;guid&gt;|1|42")
        /// and hashes that string, so records that Equals treats as the same get the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return String.Join("|", new List<object>() {
                eventId,
                dataSource,
                tenantId
            }).GetHashCode();
        }
    }

    /// <summary>Maps the AdvancedDroidAuditData.</summary>
    public class AdvancedZalmeVanAuditDataMap : ClassMapping<AdvancedDroidAuditData>
    {
        /// <summary>
        /// NHibernate mapping by code. The properties are virtual on the entity so NHibernate can
        /// proxy them.
        /// </summary>
        public AdvancedZalmeVanAuditDataMap()
        {
            // eventId, dataSource, tenantId, scopePropertyName and scopePropertyValue together
            // form the stored identity, so one event can be stored once per scope name and value
            // pair.
            ComposedId(map =>
            {
                map.Property(x => x.eventId);
                map.Property(x => x.dataSource);
                map.Property(x => x.tenantId);
                map.Property(x => x.scopePropertyName);
                map.Property(x => x.scopePropertyValue);
            });
            // The remaining fields are plain columns outside the identity.
            Property(x => x.zalmeVanClassification);
            Property(x => x.module);
            Property(x => x.subModule);
            Property(x => x.eventTime);
            Property(x => x.whoName);
            Property(x => x.operationId);
            Property(x => x.targetName);
            Property(x => x.resultStatus);
            Property(x => x.resultStatusId);
            Property(x => x.referenceId);
        }
    }

}

//! AzureSignInsLogParser.cs
namespace Zalmevan.ProductCore.Essentials.AdvancedZalmeVanAuditData
{
    /// <summary>AzureSignInsLogParser</summary>
    public class AzureSignInsLogParser
    {
        public AzureSignInsLogParser() { }
    }
}

//! DroidAuditDataProcess.cs
namespace Zalmevan.ProductCore.Essentials.AdvancedZalmeVanAuditData
{
    /// <summary>
    /// All state here is static and shared across threads. Additions to and swaps of the pending
    /// collections in this class happen under LockUtil named locks ("executedTime", "processed",
    /// "DroidAuditDataProcess").
    /// </summary>
    public class DroidAuditDataProcess
    {
        /// <summary>
        /// Collection to gather advance audit data which need to be inserted
        /// </summary>
        public static List<AdvancedDroidAuditData> forInsertionAdvancedZalmeVanAuditData = new List<AdvancedDroidAuditData>();

        /// <summary>
        /// Keyed by table name and then identifier. CheckAndDump swaps it for an empty instance
        /// under the "processed" lock and hands the old one to CheckAndDumpCommon.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> advanceDroidAuditDataCache = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>();

        /// <summary>
        /// Collection to capture puruleCaches to seek for grouping based on PU Rule
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>> advanceDroidAuditDataPuRulesCache = new ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>();

        /// <summary>
        /// Collection to capture data which need to be inserted into respective tables temporarily
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, List<AdvancedDroidAuditData>>> tempDroidAuditDataForInsertion = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<AdvancedDroidAuditData>>>();

        /// <summary>
        /// Read by MoveToPermanent, keyed by rule table name and then entry key. A table's inner
        /// dictionary is replaced with an empty one once any of its entries has been moved.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, List<AdvancedDroidAuditData>>> localTempDroidAuditDataForInsertion = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<AdvancedDroidAuditData>>>();

        /// <summary>
        /// Attributes to map
        /// </summary>
        public static Dictionary<AuditDataSource, string[]> attributesToMapConfig = new Dictionary<AuditDataSource, string[]>();

        /// <summary>
        /// Expects Datetime, the time that this class initialised.
        /// </summary>
        public static DateTime executedTime = DateTime.UtcNow;

        public static Dictionary<AuditDataSource, List<string>> keyAttributes = new Dictionary<AuditDataSource, List<string>>();

        /// <summary>
        /// Replaced in the static constructor with descriptors for five AdvancedDroidAuditData
        /// properties. Process passes it to GetIdentifiersValue to build an identifier joined by
        /// "_".
        /// </summary>
        public static Dictionary<string, System.ComponentModel.PropertyDescriptor> primaryKeyRefference = new Dictionary<string, System.ComponentModel.PropertyDescriptor>();

        /// <summary>
        /// Temp variables to avoid reinitialising locks
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>> tempProcessed = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>();
        /// <summary>
        /// Holds the swapped-out rule cache during a dump and is reset to empty in CheckAndDump's
        /// finally block.
        /// </summary>
        public static ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>> tempExecutedRules = new ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>();

        /// <summary>
        /// Indicating for an identifier
        /// </summary>           
        public static Dictionary<string, Dictionary<DBOperation, bool>> tableDumpStatus = new Dictionary<string, Dictionary<DBOperation, bool>>();

        /// <summary>
        /// Gathers objects for bulk insert and update
        /// </summary>        
        public static List<object> updateList = new List<object>();
        /// <summary>
        /// Passed by ref into CheckAndDumpCommon together with updateList and tableDumpStatus, so
        /// that call may fill or replace them.
        /// </summary>
        public static List<object> insertList = new List<object>();

        /// <summary>
        /// Set under the "DroidAuditDataProcess" lock at the start of CheckAndDump, so a second
        /// concurrent call returns without doing work. It is cleared in that method's finally
        /// block.
        /// </summary>
        public static bool dumpOnProgress = false;
        /// <summary>
        /// Runs once, before the class is first used, and fills the lookup tables that Process and
        /// LogParser depend on.
        /// </summary>
        static DroidAuditDataProcess()
        {
            // Property descriptors of AdvancedDroidAuditData, used below to look up key properties
            // by name with case ignored.
            var prCollection = Essentials.Reporting.Configuration.PropertyDescriptorCollectionCache.Get(typeof(AdvancedDroidAuditData));
            // Each array lines up by position with LogParser.droidAttributeNames: the source
            // property at index i feeds the target property at index i. For this source UserId
            // fills whoName and ObjectId fills targetName. Each array holds eight entries to match
            // the eight target names.
            attributesToMapConfig.Add(AuditDataSource.UnifiedAuditLog, new string[] {
                "Id",
                "CreationTime",
                "OperationId",
                "UserId",
                "ObjectId",
                "ResultStatus",
                "ResultStatusId",
                "TenantId"
            });
            // The "-" at index 2 tells LogParser to skip operationId for sign-in rows, leaving it
            // at 0. signinStatus_Success fills resultStatus and errorCode fills resultStatusId.
            attributesToMapConfig.Add(AuditDataSource.AzureSignIns, new string[] {
                "id",
                "createdDateTime",
                "-",
                "userId",
                "appDisplayName",
                "signinStatus_Success",
                "errorCode",
                "TenantId"//CanBeEmpty
            });
            keyAttributes.Add(AuditDataSource.UnifiedAuditLog, new List<string>() {
                "tenantId",
                "userId",
                "operationId",
                " scopePropertyName",
                "scopePropertyValue"
            });
            keyAttributes.Add(AuditDataSource.AzureSignIns, new List<string>() {
                "tenantId",
                "userId",
                " scopePropertyName",
                "scopePropertyValue"
            });
            // All five names exist on AdvancedDroidAuditData, so each Find call, with case
            // ignored, yields a descriptor.
            primaryKeyRefference = new Dictionary<string, System.ComponentModel.PropertyDescriptor>() {
                { "tenantId", prCollection.Find("tenantId", true) },
                { "whoName", prCollection.Find("whoName", true) },
                { "operationId", prCollection.Find("operationId", true) },
                { "scopePropertyName", prCollection.Find("scopePropertyName", true) },
                { "scopePropertyValue", prCollection.Find("scopePropertyValue", true) }
            };
        }


        /// <summary>
        /// Check the supported purule datasource, parse the log properties to AdvancedDroidAuditData class data using the attributes mentioned in the config and the LogParser
        /// </summary>        
        public static AdvancedDroidAuditData Process(PuRuleTriggerParams Params, PuRule puRule, bool addTemporarily = false, string identifiersValue = "")
        {
            // Stays null when the source is unsupported, parsing returns null, or an exception is
            // caught, so callers receive null in each of those cases.
            AdvancedDroidAuditData processedLog = null;
            try
            {
                // Only UnifiedAuditLog and AzureSignIns pass. This check also guarantees that
                // attributesToMapConfig has an entry for the indexer on the next line.
                if (SupportedLogParsing(Params.AuditDataSource))
                {
                    var parsedLog = LogParser.ParseForAdvancedZalmeVanAuditData(Params, puRule, attributesToMapConfig[Params.AuditDataSource], identifiersValue);
                    if (parsedLog != null)
                    {
                        processedLog = parsedLog;
                        // Without addTemporarily the record goes to PuRulesCache for aggregation,
                        // keyed by an identifier built from primaryKeyRefference. With
                        // addTemporarily it is parked in tempDroidAuditDataForInsertion under the
                        // rule table and identifiersValue instead.
                        if (!addTemporarily)
                        {
                            var primaryKeyValueIdentifier = Essentials.PropertyUpdateRules.PuRuleExecution.GetIdentifiersValue(primaryKeyRefference, parsedLog, "_");
                            //Add to process temporarily for doing aggregation. If there is no matching values for any puRule after trigger then the data stored will be erased upon PU Rule Execution
                            Essentials.PropertyUpdateRules.PuRulesCache.AddToProcessedData(parsedLog, puRule, PURecordingTypes.AdvanceDroidAudit, primaryKeyValueIdentifier, puRule.puRuleTableName);
                        }
                        else
                            AddToProcess(parsedLog, addTemporarily, puRule, identifiersValue, Params.AuditLogRecordType.Name, Params.AuditDataSource);
                    }
                    else
                    {
                        Log.Error("Advanced ZalmeVan Audit Data is null returned after parsing.");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged both as a rule-log message and in full, then swallowed,
                // so the caller continues with a null result.
                Log.PuruleError(ex.Message ?? "");
                Log.Exception(ex);
            }
            return processedLog;
        }

        /// <summary>
        /// Under the "executedTime" lock, either parks the record per rule table and identifier or
        /// appends it to the pending insert list that CheckAndDump drains. puRule is dereferenced
        /// only on the temporary path, so null is accepted when addTemporarily is false.
        /// sourcePersistentModel and dataSource are not read.
        /// </summary>
        public static void AddToProcess(
            AdvancedDroidAuditData advancedDroidAuditData,
            bool addTemporarily = false,
            PuRule puRule = null,
            string identifiersValue = "",
            string sourcePersistentModel = "",
            AuditDataSource dataSource = AuditDataSource.UnifiedAuditLog)
        {
            try
            {
                // CheckAndDump uses the same lock name when it swaps the pending list. An add
                // therefore lands either in the list about to be copied or in the fresh one, never
                // during the swap.
                lock (Zalmevan.Common.Utils.LockUtil.GetLockObject("executedTime"))
                {
                    if (addTemporarily)
                    {
                        // The surrounding lock serializes this ContainsKey/TryAdd pair, so two
                        // callers cannot both create the table's inner dictionary.
                        if (!tempDroidAuditDataForInsertion.ContainsKey(puRule.puRuleTableName))
                        {
                            tempDroidAuditDataForInsertion.TryAdd(puRule.puRuleTableName, new ConcurrentDictionary<string, List<AdvancedDroidAuditData>>());
                        }
                        if (!tempDroidAuditDataForInsertion[puRule.puRuleTableName].ContainsKey(identifiersValue))
                        {
                            tempDroidAuditDataForInsertion[puRule.puRuleTableName].TryAdd(identifiersValue, new List<AdvancedDroidAuditData>());
                            tempDroidAuditDataForInsertion[puRule.puRuleTableName][identifiersValue].Add(advancedDroidAuditData);
                        }
                    }
                    else
                    {
                        forInsertionAdvancedZalmeVanAuditData.Add(advancedDroidAuditData);
                    }
                }
            }
            catch(Exception ex)
            {
                // Failures are logged with the exception serialized to JSON and are not rethrown.
                Log.Error("edho nadaluthu but en nadakuthu " + ex.ToJsonString());
            }
            
        }

        /// <summary>
        /// For each key in newEntryList found under tableName, moves its records into the pending
        /// insert list by calling AddToProcess with default arguments. oldEntryList is not read.
        /// </summary>
        public static void MoveToPermanent(string tableName, List<string> newEntryList, List<string> oldEntryList)
        {
            lock (LockUtil.GetLockObject("executedTime"))
            {
                var isAnyMatchingEntryFound = false;
                foreach (var entryKeyName in newEntryList)
                {
                    if (localTempDroidAuditDataForInsertion.ContainsKey(tableName) && localTempDroidAuditDataForInsertion[tableName].ContainsKey(entryKeyName))
                    {
                        foreach (var recVal in localTempDroidAuditDataForInsertion[tableName][entryKeyName])
                        {
                            AddToProcess(recVal);
                        }
                        isAnyMatchingEntryFound = true;
                    }
                }
                // The clear happens only when something matched. It replaces the table's whole
                // inner dictionary, so entries whose keys were not in newEntryList are dropped as
                // well.
                if (isAnyMatchingEntryFound)
                    localTempDroidAuditDataForInsertion[tableName] = new ConcurrentDictionary<string, List<AdvancedDroidAuditData>>();
            }
        }

        /// <summary>
        /// Insert and/or update the DroidAuditData entries
        /// </summary>
        public static Task CheckAndDump()
        {
            // The flag is checked and set under one lock, so only one dump runs at a time. A call
            // made during a dump gets a completed task back immediately.
            lock (Zalmevan.Common.Utils.LockUtil.GetLockObject("DroidAuditDataProcess"))
            {
                if (dumpOnProgress)
                    return Task.CompletedTask;
                else
                    dumpOnProgress = true;
            }
            try
            {
                Log.PuruleInfo("Started");
                //Insert DroidAuditData                
                var forInsertionAdvancedZalmeVanAuditDataCopy = new List<AdvancedDroidAuditData>();
                // Swapping the reference under the "executedTime" lock lets AddToProcess keep
                // appending to a fresh list while the old list is inserted without the lock held.
                lock (LockUtil.GetLockObject("executedTime"))
                {
                    forInsertionAdvancedZalmeVanAuditDataCopy = forInsertionAdvancedZalmeVanAuditData;
                    forInsertionAdvancedZalmeVanAuditData = new List<AdvancedDroidAuditData>();
                }
                if (forInsertionAdvancedZalmeVanAuditDataCopy.Count > 0)
                {
                    try
                    {
                        // A failed bulk insert is logged and those copied records are not retried.
                        // The method still goes on to the aggregation step.
                        DBService.BulkInsert(forInsertionAdvancedZalmeVanAuditDataCopy);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }
                // Aggregation runs only when the cache holds at least one table entry.
                if (advanceDroidAuditDataCache.Count > 0)
                {
                    //Got the data from cache and clear it
                    //avoiding further chance for any changes
                    lock (LockUtil.GetLockObject("processed"))
                    {
                        // Both caches are swapped together under the "processed" lock, so the rows
                        // and rule ids handed to CheckAndDumpCommon come from the same snapshot.
                        tempProcessed = advanceDroidAuditDataCache;
                        advanceDroidAuditDataCache = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>();
                        tempExecutedRules = advanceDroidAuditDataPuRulesCache;
                        advanceDroidAuditDataPuRulesCache = new ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>();
                    }
                    // Resets the shared aggregation row counter under its own lock name before the
                    // snapshot is processed.
                    LockUtil.LockStatements(() => Essentials.PropertyUpdateRules.PuRulesCache.aggregationRowCount = 0, "aggregationRowCount");

                    Dictionary<string, List<string>> identifierListBasedOnEntryKeyName = new Dictionary<string, List<string>>();
                    Dictionary<string, Dictionary<string, List<Tuple<object, List<int>>>>> aggregatedRows = new Dictionary<string, Dictionary<string, List<Tuple<object, List<int>>>>>();

                    // The call fills identifierListBasedOnEntryKeyName and aggregatedRows, but
                    // this method does not read them afterwards.
                    Essentials.PropertyUpdateRules.PuRuleExecution.CheckAndDumpCommon(tempProcessed, tempExecutedRules, out identifierListBasedOnEntryKeyName, ref tableDumpStatus, ref insertList, ref updateList, ref aggregatedRows, true);
                }
                Log.PuruleInfo("End");
            }
            catch (Exception ex)
            {
                Log.PuruleError(ex.Message ?? "");
                Log.Exception(ex);
            }
            finally
            {
                // Runs even after an exception, so a failed dump does not block later calls. The
                // snapshots are dropped and the task registered under "DroidAuditDataProcess" is
                // removed.
                dumpOnProgress = false;
                PuRuleOrganizer.RemovePuRuleTasks("DroidAuditDataProcess");
                tempProcessed = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<object>>>();
                tempExecutedRules = new ConcurrentDictionary<string, ConcurrentDictionary<string, HashSet<int>>>();
            }
            // All the work above is synchronous, so the returned task is already complete.
            return Task.CompletedTask;
        }
        /// <summary>
        /// Restarts the timing window and discards any records still waiting in the pending insert
        /// list, both under the "executedTime" lock.
        /// </summary>
        public static void ResetDumpProcess()
        {
            LockUtil.LockStatements(() =>
            {
                executedTime = DateTime.UtcNow;
                forInsertionAdvancedZalmeVanAuditData = new List<AdvancedDroidAuditData>();
                Log.PuruleDev("Done");
            }, "executedTime");
        }

        /// <summary>
        /// Returns true for the two sources that have entries in attributesToMapConfig. Any other
        /// source is logged as an error and Process skips it.
        /// </summary>
        private static bool SupportedLogParsing(AuditDataSource auditDataSource)
        {
            if (auditDataSource == AuditDataSource.UnifiedAuditLog || auditDataSource == AuditDataSource.AzureSignIns)
            {
                //This method will parse and create object of AdvancedDroidAuditData
                return true;
            }
            else
            {
                Log.PuruleError($"Define LogParser for mapping attributes to create DroidAuditData object: {auditDataSource}");
                return false;
            }
        }
    }
}

//! LogParser.cs
namespace Zalmevan.ProductCore.Essentials.AdvancedZalmeVanAuditData
{
    public class LogParser
    {
        /// <summary>
        /// Target property names in fixed order. Index i pairs with index i of the source array
        /// passed in, so a shorter source array makes the indexer throw, and the catch turns that
        /// into a null result.
        /// </summary>
        public static string[] droidAttributeNames = new string[] {
            nameof(AdvancedDroidAuditData.eventId),
            nameof(AdvancedDroidAuditData.eventTime),
            nameof(AdvancedDroidAuditData.operationId),
            nameof(AdvancedDroidAuditData.whoName),
            nameof(AdvancedDroidAuditData.targetName),
            nameof(AdvancedDroidAuditData.resultStatus),
            nameof(AdvancedDroidAuditData.resultStatusId),
            nameof(AdvancedDroidAuditData.tenantId),
        };

        /// <summary>
        /// Copies mapped values from Params.AuditRowObject onto a new record, then sets the scope
        /// name and value from the rule or from identifierValue, then stamps source, module and
        /// sub-module. If anything throws, it logs the exception and returns null.
        /// </summary>
        public static AdvancedDroidAuditData ParseForAdvancedZalmeVanAuditData(PuRuleTriggerParams Params, PuRule puRule, string[] mappedAttributes, string identifierValue)
        {
            try
            {
                var droidAuditData = new AdvancedDroidAuditData();
                // Descriptors of the source row type. Find below matches source names with case
                // ignored.
                var prCollection = PropertyDescriptorCollectionCache.Get(Params.AuditLogRecordType);

                var droidAttributeType = typeof(AdvancedDroidAuditData);

                var i = 0;
                foreach (var droidAttributeName in droidAttributeNames)
                {
                    var sourceAttributeName = mappedAttributes[i];
                    var currentProperty = droidAttributeType.GetProperty(droidAttributeName);
                    // A "-" entry leaves the target property at its default.
                    if (!sourceAttributeName.Equals("-"))//Check if any default value present like config not defined or no source attribute for field
                    {
                        var propertyDescriptor = prCollection.Find(sourceAttributeName, true);
                        if (propertyDescriptor != null)
                        {
                            var newValue = propertyDescriptor.GetValue(Params.AuditRowObject);
                            if (currentProperty != default)
                            {
                                var originalValue = newValue;
                                newValue = Zalmevan.Common.Utils.ExceptionUtil.JustTry(() =>
                                {
                                    object retValue = null;
                                    // Guid targets turn a null source into Guid.Empty and
                                    // otherwise parse the value's string form. Other targets go
                                    // through Convert.ChangeType, so a string "7" becomes int 7
                                    // for operationId.
                                    if (currentProperty.PropertyType.IsGuidOrNullableGuid())
                                    {
                                        retValue = newValue == null ? Guid.Empty : new Guid(newValue.ToString());
                                    }
                                    else
                                    {
                                        retValue = Convert.ChangeType(newValue, currentProperty.PropertyType);
                                    }
                                    return retValue;
                                }, originalValue);
                                currentProperty.SetValue(droidAuditData, newValue);
                            }
                            else
                            {
                                Log.Error($"ConfigERROR - {droidAttributeType.Name} Type does not have attributeName:" + droidAttributeName);
                                continue;
                            }
                        }
                        else
                        {
                            // A source property missing from the row type is logged at info level
                            // and the target keeps its default; the index still advances.
                            Log.Info("ConfigERROR - Type: " + Params.AuditLogRecordType.Name + " does not contain attributeName:" + droidAttributeName);
                        }
                    }
                    i++;
                }
                // Scope values from the rule's attribute list are joined with "_" in list order.
                // For example, attributes Workload and RecordType with values Exchange and 1 give
                // scopePropertyValue "Exchange_1".
                string? scopePropValue = null;

                if (puRule.advancedAuditDataScopeAttributes != null)
                {
                    foreach (var scopePropName in puRule?.advancedAuditDataScopeAttributes ?? null)
                    {
                        // GetProperty matches the attribute name exactly, unlike the case-ignoring
                        // Find lookups above.
                        var propertyInfo = Params.AuditLogRecordType.GetProperty(scopePropName);
                        var propVal = propertyInfo.GetValue(Params.AuditRowObject)?.ToString();
                        scopePropValue = scopePropValue == null ? propVal : (scopePropValue + "_" + propVal);
                    }
                    droidAuditData.scopePropertyName = puRule?.advancedAuditDataScopeAttributes.Join("_");
                    droidAuditData.scopePropertyValue = scopePropValue;
                }
                // A non-empty identifierValue overrides any scope value built from the rule
                // attributes.
                if (!identifierValue.IsNullOrEmpty())
                {
                    droidAuditData.scopePropertyValue = identifierValue;
                    var primaryKeysReference = Essentials.PropertyUpdateRules.PuRuleExecution.GetPrimaryKeysReference(puRule.puRuleTableName, ReportConfigCache.GetPersistentModelTypeForFullName(puRule.puRuleTableName));
                    primaryKeysReference.ForEach(pk =>
                    {
                        // When scope name is null the first primary key name becomes the scope
                        // name; later keys are appended.
                        if (droidAuditData.scopePropertyName == null)
                            droidAuditData.scopePropertyName = pk.Key;
                        else
                            droidAuditData.scopePropertyName = $"{droidAuditData.scopePropertyName}_{pk.Value}";
                    });
                }

                // Source, module and sub-module come from the trigger params rather than the row,
                // and the enums are stored as their integer values.
                droidAuditData.dataSource = (int)Params.AuditDataSource;
                droidAuditData.module = (int)Params.AuditDataModule;
                droidAuditData.subModule = Params.AuditDataSubModule;
                return droidAuditData;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }
    }
}

//! UnifiedAuditLogParser.cs
namespace Zalmevan.ProductCore.Essentials.AdvancedZalmeVanAuditData
{
    /// <summary>UnifiedAuditLogParser</summary>
    public class UnifiedAuditLogParser
    {
        public static string[] attributesToMap = new string[] {
            nameof(AdvancedDroidAuditData.eventId),
            nameof(AdvancedDroidAuditData.eventTime),
            nameof(AdvancedDroidAuditData.operationId),
            nameof(AdvancedDroidAuditData.whoName),
            nameof(AdvancedDroidAuditData.targetName),
            nameof(AdvancedDroidAuditData.resultStatus),
            nameof(AdvancedDroidAuditData.resultStatusId),
            "subDataSource"
        };


        /// <summary>ParseForAdvancedZalmeVanAuditData</summary>
        public static AdvancedDroidAuditData ParseForAdvancedZalmeVanAuditData(PuRuleTriggerParams Params)
        {
            // Returns a new record with every property at its default; Params is not read.
            return new AdvancedDroidAuditData();
        }
    }
}
