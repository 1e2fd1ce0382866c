/*
 * Keeps how-to content from spreadsheet sheets in static caches keyed first by service id and then
 * by row id. Service id 0 holds the defaults, and any other id holds overrides for that service.
 * Initialize loads steps, items and containers, while InitializeMainData loads main sheets
 * separately. GetModifyWhatsNewData copies each main sheet and walks down through
 * loadContainerInList, loadItemInList and loadStepInList, turning id lists into nested objects. At
 * each level the service's row is preferred over the default one. Every lookup reads the id 0
 * entry directly, so the defaults must be loaded before any request is served.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.AppEnvironment;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.HowTo {
    public class WhatsNewCache {
        
        /// <summary>
        /// Service id whose caches every other service falls back to.
        /// </summary>
        private const int defaultId = 0;
        
        private static Dictionary<int, Dictionary<string, Configuration.ActionItems>> actionItemCache = new Dictionary<int, Dictionary<string, Configuration.ActionItems>>();
        
        private static Dictionary<int, Dictionary<string, Configuration.ActionSteps>> actionStepCache = new Dictionary<int, Dictionary<string, Configuration.ActionSteps>>();
        
        private static Dictionary<int, Dictionary<string, Configuration.Container>> containerCache = new Dictionary<int, Dictionary<string, Configuration.Container>>();
        
        /// <summary>
        /// Public, unlike the other caches; GetModifyWhatsNewData reads it as the top level of
        /// every response.
        /// </summary>
        public static Dictionary<int, Dictionary<string, Configuration.MainSheet>> mainDataCache = new Dictionary<int, Dictionary<string, Configuration.MainSheet>>();
        
        public static void Initialize(string fileLocation, int serviceId = defaultId) {
            try {
                
                // Sheets load in this order, and an exception escaping one loader skips the sheets
                // after it, being only logged.
                ExcelLoader.LoadExcelSheet1<Configuration.ActionSteps>(fileLocation, "ActionSteps", obj => LoadToCache<Configuration.ActionSteps>(actionStepCache, obj, serviceId));
                ExcelLoader.LoadExcelSheet1<Configuration.ActionItems>(fileLocation, "ActionItems", obj => LoadToCache<Configuration.ActionItems>(actionItemCache, obj, serviceId));
                ExcelLoader.LoadExcelSheet1<Configuration.Container>(fileLocation, "Container", obj => LoadToCache<Configuration.Container>(containerCache, obj, serviceId));

            } catch (Exception e) {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Keys each row by its public "id" property, read by reflection and turned into a string.
        /// If T has no such property, or the id is null, or the id is already in the cache, the
        /// exception is logged and false is returned. With a duplicate id the first row stays
        /// cached. The service's inner dictionary is created on first use.
        /// </summary>
        public static bool LoadToCache<T>(Dictionary<int, Dictionary<string, T>> cache, T item, int serviceId = defaultId) where T : class {
            try {
                if (cache.ContainsKey(serviceId) is false) {
                    cache[serviceId] = new Dictionary<string, T>();
                }
                
                var propertyInfo = typeof(T).GetProperty("id");    
                string key = propertyInfo.GetValue(item)?.ToString();
                // Add rather than the indexer, so a repeated id is rejected instead of
                // overwriting.
                cache[serviceId].Add(key, item);
                return true;
            } catch (Exception e) {
                Log.Exception(e);
                return false;
            }
        }

        public static void InitializeMainData(string fileLocation, int serviceId = defaultId) {
            try {
                ExcelLoader.LoadExcelSheet1<Configuration.MainSheet>(fileLocation, "MainSheet", obj => LoadToCache<Configuration.MainSheet>(mainDataCache, obj, serviceId));

            } catch (Exception e) {
                Log.Exception(e);
            }
        }
        
        /// <summary>
        /// Fills item.steps from the ids in actionSteps and item.data from the ids in actionItems.
        /// It calls itself on every nested item, so nesting of any depth is resolved. An id found
        /// in neither the service cache nor the default cache is skipped with no error.
        /// </summary>
        public static void loadStepInList(Configuration.ActionItems item, int serviceId) {
            try {
                // The indexer throws when no defaults are loaded; the exception is caught below
                // and the item stays unresolved.
                Dictionary<string, Configuration.ActionSteps>  stepDefault = actionStepCache[defaultId];
                Dictionary<string, Configuration.ActionSteps>  stepService = null;

                if (actionStepCache.ContainsKey(serviceId)) {
                    stepService = actionStepCache[serviceId];
                }
                if (item.actionSteps is not null)
                {
                    foreach (string key in item.actionSteps) {
                        if (stepService is not null && stepService.ContainsKey(key)) {
                            // A JSON round trip makes a separate copy, so the product-name
                            // replacement never changes the cached step.
                            Configuration.ActionSteps step = JsonConvert.DeserializeObject<Configuration.ActionSteps>(JsonConvert.SerializeObject(stepService[key]));
                            step.content = ProductConfig.ReplaceProductName(step.content);
                            item.steps.Add(step);

                        } else if (stepDefault is not null && stepDefault.ContainsKey(key)) {
                            Configuration.ActionSteps step = JsonConvert.DeserializeObject<Configuration.ActionSteps>(JsonConvert.SerializeObject(stepDefault[key]));
                            step.content = ProductConfig.ReplaceProductName(step.content);
                            item.steps.Add(step);
                        }
                    }
                }
                
                
                if (item.actionItems is not null) {
                    foreach (string key in item.actionItems) {
                        // Looked up again on each pass, with the same result every time.
                        Dictionary<string, Configuration.ActionItems> actionItemDefault = actionItemCache[defaultId];
                        Dictionary<string, Configuration.ActionItems> actionItemService = null;
                        
                        if (actionItemCache.ContainsKey(serviceId)) {
                            actionItemService = actionItemCache[serviceId];
                        }
                        
                        if (actionItemService is not null && actionItemService.ContainsKey(key)) {
                            Configuration.ActionItems innerItem = JsonConvert.DeserializeObject<Configuration.ActionItems>(JsonConvert.SerializeObject(actionItemService[key]));
                            innerItem.description = ProductConfig.ReplaceProductName(innerItem.description);
                            item.data.Add(innerItem);
                            // Resolves the copy's own steps and nested items before moving to the
                            // next id.
                            loadStepInList(innerItem, serviceId);

                        } else if (actionItemDefault is not null  && actionItemDefault.ContainsKey(key)) {
                            Configuration.ActionItems innerItem = JsonConvert.DeserializeObject<Configuration.ActionItems>(JsonConvert.SerializeObject(actionItemDefault[key]));
                            innerItem.description = ProductConfig.ReplaceProductName(innerItem.description);
                            item.data.Add(innerItem);
                            loadStepInList(innerItem, serviceId);
                        }
                    }
                }
            } catch (Exception e) {
                Log.Exception(e);
            }
        }
        
        /// <summary>
        /// Resolves a container's item ids into data in list order, preferring service rows, and
        /// passes each copy to loadStepInList.
        /// </summary>
        public static void loadItemInList(Configuration.Container container, int serviceId) {
            try {
                Dictionary<string, Configuration.ActionItems> actionItemDefault = actionItemCache[defaultId];
                Dictionary<string, Configuration.ActionItems> actionItemService = null;
                if (actionItemCache.ContainsKey(serviceId)) {
                    actionItemService = actionItemCache[serviceId];
                }
                if (container.actionItems is not null)
                {
                    foreach (string key in container.actionItems) {
                        if (actionItemService is not null && actionItemService.ContainsKey(key)) {
                            Configuration.ActionItems item = JsonConvert.DeserializeObject<Configuration.ActionItems>(JsonConvert.SerializeObject(actionItemService[key]));
                            item.description = ProductConfig.ReplaceProductName(item.description);
                            container.data.Add(item);
                            loadStepInList(item, serviceId);

                        } else if (actionItemDefault is not null && actionItemDefault.ContainsKey(key)) {
                            Configuration.ActionItems item = JsonConvert.DeserializeObject<Configuration.ActionItems>(JsonConvert.SerializeObject(actionItemDefault[key]));
                            item.description = ProductConfig.ReplaceProductName(item.description);
                            container.data.Add(item);
                            loadStepInList(item, serviceId);
                        }
                    }
                }
            } catch (Exception e) {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Resolves a sheet's container ids into copies in data and fills each one through
        /// loadItemInList. Unlike items and steps, containers get no product-name replacement.
        /// </summary>
        public static void loadContainerInList(Configuration.MainSheet sheet, int serviceId) {
            try {
                Dictionary<string, Configuration.Container> cachedContainerDefault = containerCache[defaultId];
                Dictionary<string, Configuration.Container> cachedContainerService = null;
                
                if (containerCache.ContainsKey(serviceId)) {
                    cachedContainerService = containerCache[serviceId];
                }
                foreach (string key in sheet.container) {
                    if (cachedContainerService is not null && cachedContainerService.ContainsKey(key)) {
                        Configuration.Container container = JsonConvert.DeserializeObject<Configuration.Container>(JsonConvert.SerializeObject(cachedContainerService[key]));
                        sheet?.data?.Add(container);
                        loadItemInList(container, serviceId);

                    } else if (cachedContainerDefault is not null &&  cachedContainerDefault.ContainsKey(key)) {
                        Configuration.Container container = JsonConvert.DeserializeObject<Configuration.Container>(JsonConvert.SerializeObject(cachedContainerDefault[key]));
                        sheet?.data?.Add(container);
                        loadItemInList(container, serviceId);
                    }
                }
            } catch (Exception e) {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Builds a dictionary of main sheets keyed by id. Say defaults hold "a" and "b", and
        /// service 5 holds "b" with isExcluded and also "c". The first pass adds "a" from the
        /// defaults and drops "b", because the service row decides even when the default row is not
        /// excluded. The second pass then adds "c", giving "a" and "c". On any exception the method
        /// logs it and returns null.
        /// </summary>
        public static object GetModifyWhatsNewData(int serviceId)
        {
            try {
                Dictionary<string, Configuration.MainSheet> returnConfig = new Dictionary<string, Configuration.MainSheet>();
                // Throws when no default main sheets are loaded, so the method returns null even
                // if the service has its own sheets.
                Dictionary<string, Configuration.MainSheet> mainDataconcfig = mainDataCache[defaultId];
                Dictionary<string, Configuration.MainSheet> cachedMainData = null;
                
                if (mainDataCache.ContainsKey(serviceId)) {
                    cachedMainData = mainDataCache[serviceId];
                }
                foreach (var item in mainDataconcfig) {
                    // When the service has a sheet with this key, only that sheet is considered
                    // and the default one is ignored.
                    if (cachedMainData is not null && cachedMainData.ContainsKey(item.Key)) {
                        if (!cachedMainData[item.Key].isExcluded) {
                            Configuration.MainSheet sheet = JsonConvert.DeserializeObject<Configuration.MainSheet>(JsonConvert.SerializeObject(cachedMainData[item.Key]));
                            // Add throws if two sheets end up with the same id, which ends the
                            // whole call with null.
                            returnConfig.Add(sheet.id, sheet);
                            loadContainerInList(sheet, serviceId);
                        }
                        
                    } else 
                        if (!mainDataconcfig[item.Key].isExcluded) {
                            Configuration.MainSheet sheet = JsonConvert.DeserializeObject<Configuration.MainSheet>(JsonConvert.SerializeObject(mainDataconcfig[item.Key]));
                            returnConfig.Add(sheet.id, sheet);
                            loadContainerInList(sheet, serviceId);
                        }
                }
                
                // Second pass adds sheets that exist only for this service; keys already taken by
                // the first pass are skipped.
                if (cachedMainData is not null) {
                    foreach (var item in cachedMainData) {
                        if (cachedMainData is not null && cachedMainData.ContainsKey(item.Key) && returnConfig.ContainsKey(item.Key) is false && !cachedMainData[item.Key].isExcluded) {
                            Configuration.MainSheet sheet = JsonConvert.DeserializeObject<Configuration.MainSheet>(JsonConvert.SerializeObject(cachedMainData[item.Key]));
                            returnConfig.Add(sheet.id, sheet);
                            loadContainerInList(sheet, serviceId);
                        }
                    }
                }

                return returnConfig;
            } catch (Exception e) {
                Log.Exception(e);
            }

            // Reached only after an exception has been logged.
            return null;
        }
    }
}
