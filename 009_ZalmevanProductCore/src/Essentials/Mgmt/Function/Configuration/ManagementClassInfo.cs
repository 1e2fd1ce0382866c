/*
 * Holds the static registries of management classes and builds instances of them from request
 * data. ParseRequiredParams turns a config string into alternative constructor argument lists. Add
 * stores a class by lowercased name and under the current product id, and UpdateClassRef records
 * which classes take another class as their sole parameter. PrepareObjectReference picks the first
 * list whose keys are all present, as judged by GetMissingParams, converts or recursively builds
 * each argument and calls the matching constructor. On a lookup failure, Get and GetClassList log
 * it and return null.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration
{
    public class ManagementClassInfo
    {
        public ManagementClassInfo() { }

        /// <summary>
        /// Maps product id, read from MicroserviceContext at Add time, to lowercased class name to
        /// class; GetClassList reads the entry for the current product.
        /// </summary>
        public static Dictionary<int, Dictionary<string, ManagementClassInfo>> ItemsByService = new();
        public static Dictionary<string, ManagementClassInfo> Items = new();
        public static Dictionary<int, ManagementClassInfo> ItemsById = new();
        /// <summary>
        /// Maps a referenced class name to the lowercased names of classes that have an option made
        /// of that single reference; for example, a class Policy with option ["device"] puts
        /// "policy" under "device".
        /// </summary>
        public static Dictionary<string, HashSet<string>> ClassLinkedRef = new();

        public string className { get; set; }

        public int classId { get; set; }

        public Type classRef { get; set; }

        public string _requiredParams { get; set; }
        /// <summary>
        /// Alternative constructor argument lists as produced by ParseRequiredParams: entries
        /// without ':' name another class, and entries with ':' name a property key. Add needs this
        /// to be non-null.
        /// </summary>
        public List<List<string>> requiredParams { get; set; }

        // Reflection members stay out of JSON: .NET serializes a MethodInfo as its whole reflection
        // graph, which loops (api/staticData/enum sends ManagementClassInfo.Items).
        [Newtonsoft.Json.JsonIgnore]
        public MethodInfo executeMethod { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public MethodInfo getMethod { get; set; }

        public string relatedPersistentModel { get; set; }
        public string availableUsersId { get; set; }

        public string displayName { get; set; }
        public string icon { get; set; }


        public virtual ManagementActionExecutionType DataReflectionType { get; set; }

        public int boardTabId { get; set; }

        public int defaultReport { get; set; }

        public string clientExecutionVerifier { get; set; }

        public bool isSuperAdminOnly { get; set; }
        public bool excludeAutoSuggestion { get; set; }


        /// <summary>
        /// Lowercases the whole string, splits options on '|' and entries on ',', and trims each
        /// entry, so "A, b|c:x" gives [["a","b"],["c:x"]]. An empty option, as in the middle of
        /// "a||b", becomes an empty list, which GetMissingParams always finds complete. Null input
        /// gives null.
        /// </summary>
        public static List<List<string>> ParseRequiredParams(string _RequiredParams)
        {
            List<List<string>> parsedDetails = null;
            if (_RequiredParams != null)
            {
                _RequiredParams = _RequiredParams.ToLower();
                parsedDetails = new List<List<string>>();

                string[] paramOptions = _RequiredParams.Split('|');

                //Loop through each option
                foreach (string value in paramOptions)
                {
                    List<string> param = (value == "") ? new() : value.Split(',').ToList().ConvertAll(s => s.Trim());
                    parsedDetails.Add(param);
                }
            }
            return parsedDetails;
        }

        /// <summary>
        /// Items.Add runs first and throws on a repeated lowercased name before any other registry
        /// is touched.
        /// </summary>
        public static void Add(string className, ManagementClassInfo managementClassInfo)
        {
            Items.Add(className.ToLower(), managementClassInfo);

            UpdateClassRef(managementClassInfo);

            int serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();

            if (ItemsByService.NotContainsKey(serviceId))
                ItemsByService.Add(serviceId, new Dictionary<string, ManagementClassInfo>());

            ItemsByService[serviceId].Add(className.ToLower(), managementClassInfo);
        }

        public static void UpdateClassRef(ManagementClassInfo managementClassInfo)
        {
            foreach (var item in managementClassInfo.requiredParams)
            {
                // Only a one-entry option without ':' counts as a class link; the entry is stored
                // as it is, which is already lowercase when it came from ParseRequiredParams.
                if (item.Count == 1 && !item[0].Contains(':'))
                {
                    if (ClassLinkedRef.NotContainsKey(item[0]))
                        ClassLinkedRef.Add(item[0], new());
                    ClassLinkedRef[item[0]].Add(managementClassInfo.className.ToLower());
                }
            }
        }

        public static void AddItemById(int classId, ManagementClassInfo managementClassInfo) => ItemsById.Add(classId, managementClassInfo);

        public static List<ManagementClassInfo> GetClassList()
        {
            int serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
            try
            {
                return ItemsByService[serviceId].Values.ToList();
            }
            catch (Exception e)
            {
                Log.Exception(e, $"classList not found for serviceId : {serviceId}");
                return null;
            }
        }
        public static ManagementClassInfo Get(string className)
        {
            try
            {
                // Only the part before the first '.' is used, so "Device.Name" looks up "device";
                // a missing or null name is logged and gives null.
                className = className.Split('.')[0].ToLower();
                return Items[className];
            }
            catch (Exception e)
            {
                Log.Exception(e, ("className not found: " + className));
                return null;
            }
        }

        public static object PrepareObjectReference(ManagementClassInfo managementClassInfo, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate, Dictionary<string, object> contextParam, ManagementFunctionInfo managementFunctionInfo = null)
        {
            var ctorParams = new List<object>();
            List<string> chosenRequiredParam = null;
            //missingParams is a descriptive text intended to help developers understand what parameters are missing for creating the object reference.
            var missingParams = "";

            // This is a snapshot of the keys present on entry; options are checked against it, not
            // against entries added to sourceData later.
            HashSet<string> availableKeys = new(sourceData.Keys);

            List<List<string>> RequiredParams = new();
            // A Create function with a non-empty defaultClassRequiredParam replaces all of the
            // class's options with that one list. Nested references are built without the
            // function, so they always use their own class's options.
            if (managementFunctionInfo != null && managementFunctionInfo.functionType == FunctionTypes.Create && !managementFunctionInfo.defaultClassRequiredParam.IsNullOrEmpty())
                RequiredParams = new List<List<string>>() { managementFunctionInfo.defaultClassRequiredParam };
            else
                RequiredParams = managementClassInfo.requiredParams;

            // Options are tried in order and the first complete one wins; each incomplete one
            // before it appends a line to missingParams for the error log.
            foreach (List<string> _params in RequiredParams)
            {
                List<string> missingRequiredProperties = GetMissingParams(_params, availableKeys);

                if (!missingRequiredProperties.Any())
                {
                    chosenRequiredParam = _params;

                    for (int i = 0; i < chosenRequiredParam.Count; i++)
                    {
                        var param = chosenRequiredParam[i];
                        try
                        {
                            if (!param.Contains(":"))
                            {
                                ManagementClassInfo refmanagementClassInfo = Get(param);
                                // A class reference at position i reads its data from key param_i,
                                // such as "device_0". The value is round-tripped through JSON into
                                // a dictionary and built recursively with the same toUpdate and
                                // contextParam.
                                Dictionary<string, object> refsourceData = JsonConvert.DeserializeObject<Dictionary<string, object>>(sourceData[param + "_" + i].ToJsonString());
                                ctorParams.Add(PrepareObjectReference(refmanagementClassInfo, refsourceData, toUpdate, contextParam));
                            }
                            else
                            {
                                object property = null;
                                // sourceData and contextParam belong to the caller and are changed
                                // here: a value taken from toUpdate is copied into sourceData, and
                                // contextParam keeps the first value seen for each key.
                                if (sourceData.ContainsKey(param))
                                    property = sourceData[param];
                                else if (toUpdate.ContainsKey(param))
                                {
                                    property = toUpdate[param];
                                    sourceData.Add(param, property);
                                }
                                if (contextParam.NotContainsKey(param))
                                    contextParam.Add(param, property);
                                // The type name is the part before '/'; a param that fails is
                                // logged and no object is built.
                                ctorParams.Add(ManagementObjectManager.ConvertPropertyToType(param.Split('/')[0], property));
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e, ("param: " + param));
                            // One failing argument aborts the whole build with null, and a failing
                            // nested build does the same.
                            return null;
                        }
                    }
                    break;
                }

                missingParams += $"Missing params '{missingRequiredProperties.ToJsonString()}' for the required params '{_params.ToJsonString()}'\n";
            }

            if (chosenRequiredParam == null)
            {
                Log.Error("Missing required parameters to create object for class '" + managementClassInfo.className + "': \n" + missingParams);
                return null;
            }

            // Arguments are passed in option order, so the class needs a constructor whose
            // parameters match that order and the converted types.
            object objectOfClass = Activator.CreateInstance(managementClassInfo.classRef, ctorParams.ToArray());
            return objectOfClass;
        }


        /// <summary>
        /// A class entry at index i is satisfied by key entry_i, and a ':' entry by its own name.
        /// For example, ["device","a:b"] checked against {"device_0"} gives ["a:b"]. The same class
        /// twice in one option needs both device_0 and device_1.
        /// </summary>
        public static List<string> GetMissingParams(List<string> paramList, HashSet<string> availableKeys)
        {
            List<string> missingParams = new List<string>();

            for (int i = 0; i < paramList.Count; i++)
            {
                string param = paramList[i];
                if (!param.Contains(":"))
                {
                    if (!availableKeys.Contains(param + "_" + i))
                    {
                        missingParams.Add(param);
                    }
                }
                else if (!availableKeys.Contains(param))
                {
                    missingParams.Add(param);
                }
            }

            return missingParams;
        }

        public static void Print()
        {
        }
    }
}
