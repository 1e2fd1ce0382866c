/*
 * Collects directory attributes by querying a set of servers one at a time, merging the values per
 * record type and writing them to the database in one batch per type. AdNonReplicaSync builds an
 * instance, whose ADCollectionProgress reports progress, and runs ADNonReplicaCollect. That method
 * finds the servers, then for each configured record type searches each server through
 * propertyForsearch and folds the results into a dictionary keyed by object GUID, using a
 * reflected generic update method. nonReplicateDBDataCollect turns that dictionary into model
 * objects with CreateAndPopulateRecord, bulk-updates them, and passes change-tracked user columns
 * on for change tracking. Errors are logged rather than thrown, so a failing server does not stop
 * the other servers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.DirectoryServices;
using System.Dynamic;
using System.Linq.Expressions;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Operations.Statistics;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate.Linq;

namespace Zalmevan.ActiveDirectory.AD.Operations.Sync
{
    public class ActiveDirectoryNonReplicaSync
    {
        /// <summary>
        /// Static, so it is shared by all instances. HandlePostCollectActionsCall only reads it and
        /// tolerates null.
        /// </summary>
        public static global::ActiveDirectory.Operations.Statistics.ADInitialSyncStatCalculator objectSyncInfo;
        private ADCollectionProgress _ADCollectionProgress;
        /// <summary>
        /// Taken from the first progress module when collection starts. It marks that module as
        /// started and as finished.
        /// </summary>
        private ADCollectionProgress.ModuleInfo _moduleInfo;
        /// <summary>
        /// Resolved once by name, then closed over a model type known only at run time through
        /// MakeGenericMethod. If the method is not found, this holds null and fails at its first
        /// use.
        /// </summary>
        private static readonly MethodInfo GetMethodInfo =
                  typeof(ActiveDirectoryNonReplicaSync).GetMethod("nonReplicateDBDataCollect", BindingFlags.Public | BindingFlags.Static)!;
        private static readonly MethodInfo UpdateMethodInfo =
                typeof(AdUserNonReplicatedAttribute).GetMethod("UpdateNonRepliADUser", BindingFlags.Public | BindingFlags.Static)!;
        /// <summary>
        /// Maps the text of a record type to the full name of its persistent model.
        /// ADNonReplicaCollect skips any record type with no entry here.
        /// </summary>
        private static Dictionary<string, string> activeDirectoryEntities = new Dictionary<string, string>
        {
            { "user", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADUsers" },
            { "group", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADGroups" },
            { "computer", "Zalmevan.ActiveDirectory.AD.PersistentObject.ADComputers" },
            { "contact","Zalmevan.ActiveDirectory.AD.PersistentObject.ADContact"}
        };


        public ActiveDirectoryNonReplicaSync(int id)
        {
            _ADCollectionProgress = new ADCollectionProgress(id);
            _ADCollectionProgress.UpdateProgress("Fetching AD non replicated Collection detailes");
        }

        /// <summary>
        /// Returns the progress total on success and 0 when building the instance or reading the
        /// total throws. ADNonReplicaCollect catches its own errors.
        /// </summary>
        public static int AdNonReplicaSync(int id)
        {
            try
            {
                var dataClient = new ActiveDirectoryNonReplicaSync(id);
                dataClient.ADNonReplicaCollect(id);
                return dataClient._ADCollectionProgress.totalCount;
            }
            catch (Exception ex)
            {
                Log.Exception(ex,"AdNonReplicaSync_!");
            }
            return 0;
        }

        public void ADNonReplicaCollect(int id)
        {

            try
            {
                var domain = TableCache.Get<ADDomains>(id.ToString()).DeepCopy();
                var propertyAndValue = new Dictionary<string, Dictionary<string, object>>();
                ADObjectTransformer.primaryIdDictionaryMapping(domain);

                using (var rootEntry = ADCommonFunctions.rootEntry(domain))
                using (var Searcher = new DirectorySearcher(rootEntry))
                {
                    Searcher.SearchScope = SearchScope.Subtree;
                    Searcher.PageSize = 1000;
                    // The LDAP bitwise-AND matching rule matches computer objects whose
                    // userAccountControl has the 8192 bit set, whatever its other bits are. Each
                    // match's DnsHostName is then contacted on its own.
                    Searcher.Filter = "(&(objectCategory=computer)(userAccountControl:1.2.840.113556.1.4.803:=8192))";
                    Searcher.PropertiesToLoad.Add("DnsHostName");
                    var searchResults = Searcher.FindAll();

                    // Only the first module's record types are processed.
                    var moduleInfo = _ADCollectionProgress.info[0];
                    _moduleInfo = moduleInfo;
                    _moduleInfo.Started();

                    try{
                       // Servers that reported "not operational" go into this set. They are
                       // skipped for every later record type in this run.
                       var errorMagNum = new HashSet<string>();
                       foreach (var recordType in moduleInfo.recordTypes)
                        {
                            var ADRecoedType = recordType.ToString();
                            if (activeDirectoryEntities.ContainsKey(ADRecoedType))
                            {
                                // Reset for each record type, so values collected for one type
                                // never reach another type's database update.
                                propertyAndValue = new Dictionary<string, Dictionary<string, object>>() ;
                                var modelName = ReportConfigCache.GetPersistentModelType(activeDirectoryEntities[ADRecoedType]);
                                // Keys are lower-cased. This one dictionary supplies the
                                // properties to load, the update method's attribute details and
                                // the column list. Two keys that differ only in case make
                                // ToDictionary throw, which ends the whole run in the outer catch.
                                var customAttributeAndPropDetails = AttributesCache.GetNonReplicatedDateTimeAttributedDetails(activeDirectoryEntities[ADRecoedType])
                                    .ToDictionary(pair => pair.Key.ToLower(), pair => pair.Value);
                                
                                foreach (SearchResult result in searchResults)
                                {
                                    try{
                                            // A matched computer with no DnsHostName throws here
                                            // and is only logged by the surrounding catch.
                                            var ServerDNS = result.Properties["DnsHostName"][0].ToString();
                                            if (errorMagNum.Contains(ServerDNS))continue;
                                             _ADCollectionProgress.adSyncInfo.UpdateClients("Starting Sync...", $"Collecting Active Directory {ADRecoedType} Non-Replication Data from {ServerDNS} ..");

                                             // The search is bound to this one server by name, so
                                             // each server is queried separately.
                                             using (var rootEntryOfDomain = ADCommonFunctions.rootEntry(domain, ADCommonFunctions.MergeLDAPString(ServerDNS)))
                                             using (var searcher = new DirectorySearcher(rootEntryOfDomain))
                                             {
                                                searcher.SearchScope = SearchScope.Subtree;
                                                searcher.PageSize = 1000;
                                                searcher.Filter = ADCommonFunctions.SearchFilter(ADRecoedType);

                                                try
                                                {

                                                    // The update method gets the accumulated dictionary
                                                    // and returns one. The returned dictionary replaces
                                                    // the local variable, so values from earlier servers
                                                    // carry into the next server's call.
                                                    var methodInfo = UpdateMethodInfo.MakeGenericMethod(modelName);
                                                    using (var results = propertyForsearch(searcher, customAttributeAndPropDetails))
                                                    {    
                                                        object[] parameters = { results, propertyAndValue, customAttributeAndPropDetails, domain.id };
                                                        propertyAndValue = (Dictionary<string, Dictionary<string, object>>)methodInfo.Invoke(null, parameters);
                                                    }
                                                  
                                                }         
                                                catch (Exception err)
                                                {
                                                    // The exact message text decides the skip. Any other
                                                    // error leaves the server to be tried again for the
                                                    // next record type.
                                                    if(err.Message=="The server is not operational.") errorMagNum.Add(ServerDNS); 
                                                    Log.Exception(err);
                                                }
                                            }

                                    }catch (Exception ser){Log.Exception(ser);}
                            }
                            // Runs after every server has been queried for this type, so the
                            // database gets one merged batch per type. nonReplicateDBDataCollect
                            // adds columns to this list, and building a new list each time keeps
                            // those additions from piling up.
                            var modelPropertyList = customAttributeAndPropDetails.Keys.ToList();
                            var method = GetMethodInfo.MakeGenericMethod(modelName);

                            object[] param = { propertyAndValue, domain.id, modelPropertyList};
                            var modelRecordList = method.Invoke(null, param);
                        }

                       }
                       errorMagNum.Clear();
                   }finally{
                    // Disposed in finally because the server results are reused across all record
                    // types.
                    searchResults.Dispose();
                   }

                    // Reached only when no exception escaped the loops. Per-server failures are
                    // caught inside, so the domain is still marked done when some servers failed.
                    ADCommonFunctions.updateSyncCompletedTime(domain, "nonReplecatedSyncIsDone");
                    _moduleInfo.Finished();
                }
                
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }    
        /// <summary>
        /// Each key must parse as a Guid; one bad key throws, the catch logs it and nothing from
        /// this batch is written. The inner attribute dictionaries and columnNames are changed in
        /// place. The return value is always true, whether or not the update succeeded.
        /// </summary>
        public static object nonReplicateDBDataCollect<T>(Dictionary<string, Dictionary<string, object>> userObjectList, int domainId, List<string> columnNames) where T : class, new()
        {
            var modelObjectList = new List<T>();
            bool isComputerEntity = typeof(T).Name == "ADComputers";            
            try
            {
                foreach (var baseKeyValuePair in userObjectList)
                {
                    var objGuid = Guid.Parse(baseKeyValuePair.Key);
                    var attributes = baseKeyValuePair.Value;
                    // Set on every model and added to the update columns after the loop.
                    attributes["TenantId"] = domainId; 
                    attributes["ObjectGuid"] = objGuid; 

                    if (isComputerEntity)
                    {
                        // Copies the stored computer's MachineId onto the updated model.
                        attributes["MachineId"] = global::Zalmevan.ActiveDirectory.AD.PersistentObject.ADComputers.Get(domainId, baseKeyValuePair.Key).MachineId;
                    }
                    var recordModel = CreateAndPopulateRecord<T>(attributes);
                    modelObjectList.Add(recordModel);
                }
                columnNames.Add("TenantId");
                columnNames.Add("ObjectGuid");
                if (isComputerEntity)
                {
                    columnNames.Add("MachineId");
                }
                // The count of updated records is not used.
                DBService.BulkDynamicUpdate(modelObjectList, columnNames, out int recordUpdatedCount, true);

                TriggerChangeTrackForNonReplicaWrites(modelObjectList, columnNames, domainId);
            }catch(Exception ex)
            {
                Log.Exception(ex);
            }

                return true;
            

        }

        /// <summary>
        /// Only ADUsers records are tracked. Any other type, a null or empty list, or a missing
        /// attribute map returns at once.
        /// </summary>
        private static void TriggerChangeTrackForNonReplicaWrites<T>(
            List<T> records, List<string> columnNames, int domainId) where T : class
        {
            try
            {
                if (records == null || records.Count == 0) return;
                if (typeof(T) != typeof(ADUsers)) return;

                var attrs = AttributesCache.GetAttributesesByNameMap(typeof(T).FullName);
                if (attrs == null) return;


                // Case-insensitive because the column names come from lower-cased keys: a column
                // "abc" must still find an attribute registered as "Abc". Keys in attrs that
                // differ only by case make this constructor throw, which the outer catch logs.
                var attrLookup = new Dictionary<string, Attributes>(attrs, StringComparer.OrdinalIgnoreCase);

                // Keeps only columns whose attribute has changeTrack set and a matching public
                // property. A null column is looked up as "" because TryGetValue throws on a null
                // key.
                var trackableUpdateColumns = columnNames
                    .Select(c => attrLookup.TryGetValue(c ?? "", out var a) ? a : null)
                    .Where(a => a != null && a.changeTrack)
                    .Select(a => (a.attributeName, Prop: typeof(T).GetProperty(
                        a.attributeName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase)))
                    .Where(t => t.Prop != null)
                    .ToArray();

                if (trackableUpdateColumns.Length == 0) return; 

                var objectGuidProp = typeof(T).GetProperty("ObjectGuid", BindingFlags.Instance | BindingFlags.Public);
                if (objectGuidProp == null) return;

                foreach (var m in records)
                {
                    try
                    {
                 
                        // Each record is identified by tenant and GUID, and only the current
                        // values of the tracked columns are passed.
                        var dbConditions = new Dictionary<string, object>(2)
                        {
                            ["TenantId"] = domainId,
                            ["ObjectGuid"] = objectGuidProp.GetValue(m) 
                        };

                        var updateValues = new Dictionary<string, object>(trackableUpdateColumns.Length);
                        foreach (var (attrName, prop) in trackableUpdateColumns)
                            updateValues[attrName] = prop.GetValue(m);

                        ChangeTrackPuRule.AddToChangeTrack(
                            Zalmevan.ProductCore.Essentials.PropertyUpdateRules.AuditDataModule.AD,
                            typeof(T),
                            dbConditions,
                            updateValues);
                    }
                    catch (Exception exRow)
                    {
                        // A failing row is logged and the remaining rows are still tracked.
                        Log.Exception(exRow);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

    /// <summary>
    /// A '-' in a key becomes '_' and the property is matched ignoring case, so "my-attr" sets a
    /// property named My_Attr. Null values and keys with no writable property are skipped and keep
    /// their defaults. A value that is not assignable goes through Convert.ChangeType, so the
    /// string "5" into an int property becomes 5. A value that cannot be converted throws to the
    /// caller.
    /// </summary>
    public static T CreateAndPopulateRecord<T>(Dictionary<string, object> attributes) where T : class, new()
    {
        T record = new T();

        foreach (var attribute in attributes)
        {
            PropertyInfo prop = typeof(T).GetProperty(attribute.Key.Replace('-', '_'), BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);

            if (prop != null && prop.CanWrite)
            {
                if (attribute.Value != null && prop.PropertyType.IsAssignableFrom(attribute.Value.GetType()))
                {
                    prop.SetValue(record, attribute.Value);
                }
                else if (attribute.Value != null)
                {
                    var convertedValue = Convert.ChangeType(attribute.Value, prop.PropertyType);
                    prop.SetValue(record, convertedValue);
                }
            }
        }
        return record;
    } 

    /// <summary>
    /// Reverses CreateAndPopulateRecord's mapping: '_' in attribute keys becomes '-' for the LDAP
    /// names. Along with these it also loads primaryGroupID and objectguid. Tombstone makes the
    /// search also return deleted objects that match the filter. The caller owns the returned
    /// collection and must dispose it.
    /// </summary>
    public static SearchResultCollection propertyForsearch(DirectorySearcher searcher, Dictionary<string, Attributes> attributeDetails, string otherPropToload = null)
    {
        searcher.SearchScope = SearchScope.Subtree;
        searcher.PropertiesToLoad.AddRange(attributeDetails.Keys.Select(key => key.Contains('_') ? key.Replace('_', '-') : key).ToArray());
        searcher.PropertiesToLoad.Add("primaryGroupID");
        if (otherPropToload != null)
        {
           searcher.PropertiesToLoad.Add(otherPropToload.Replace('_', '-'));      
        }
        searcher.PropertiesToLoad.Add("objectguid");
        searcher.Tombstone = true;
        var results = searcher.FindAll();
        
        	return results;
       
    }
    

    public void HandlePostCollectActionsCall()
    {
        // Finalizes the calculator shared through the static field and does nothing when none is
        // set.
        objectSyncInfo?.FinalizeStat(true);
  
    }
        
    }
}
