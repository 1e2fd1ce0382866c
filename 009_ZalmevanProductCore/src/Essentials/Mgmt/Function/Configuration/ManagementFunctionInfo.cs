/*
 * Holds the static registries of management functions, looked up by name, id or class name, along
 * with each function's settings. Add indexes a function in all three maps, and Get resolves it by
 * lowercased name or by id. Persist saves the registered functions through DBService.
 * FindSingularPlural follows function to class to persistent model to return the model's item
 * names. Equality and hashing use moduleId and functionId only.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Mgmt.Action;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration
{
    public class ManagementFunctionInfo
    {
        public ManagementFunctionInfo() { }

        /// <summary>
        /// Keys are lowercased function names, whereas ItemsByClassName uses className exactly as
        /// given.
        /// </summary>
        private static Dictionary<string, ManagementFunctionInfo> ItemsByName = new();
        public static Dictionary<int, ManagementFunctionInfo> ItemsById = new();
        public static Dictionary<string, List<ManagementFunctionInfo>> ItemsByClassName = new();

        
        public virtual int moduleId { get; set; }
        public virtual int functionId { get; set; }
        public virtual string className { get; set; }
        public virtual string functionName { get; set; }
        public virtual bool isMultiPropertySupported { get; set; } = false;
        public virtual bool sourceRefNotRequired { get; set; } = false;
        public virtual List<string> requiredParams { get; set; }
        public virtual string dependencyToBeGenerated { get; set; }
        public virtual List<string> dependencyToBeAvoided { get; set; }
        /// <summary>
        /// methodRef as JSON, presumably for storage: its name, class, assembly and signature (the
        /// fields .NET Framework's serialization of a MethodInfo held; .NET serializes a MethodInfo
        /// as its whole reflection graph, which loops, so methodRef itself stays out of JSON).
        /// Reading it back gives null, as the deserializer makes no MethodInfo.
        /// </summary>
        public virtual string methodInfoString { get => methodRef == null ? null : new { methodRef.Name, AssemblyName = methodRef.DeclaringType?.Assembly.FullName, ClassName = methodRef.DeclaringType?.FullName, Signature = methodRef.ToString() }.ToJsonString(); set => methodRef = value.DeserializeFromJson<MethodInfo>(); }
        [Newtonsoft.Json.JsonIgnore]
        public virtual MethodInfo methodRef { get; set; }
        public virtual FunctionTypes functionType { get; set; }
        public virtual string revertFunction { get; set; }
        public virtual bool useNewValueForRevert { get; set; } = false;
        public virtual string backLinkFunction { get; set; }
        public virtual List<string> outputParams { get; set; }
        public virtual string icon { get; set; }
        public virtual string displayName { get; set; }
        public virtual string description { get; set; }
        public virtual string searchKeywords { get; set; }
        public virtual int timeSaved { get; set; }

        public virtual string functionBehavior { get; set; }

        public virtual string warningMessage { get; set; }
        public virtual string executionMessage { get; set; }

        public virtual bool hasBulkSupport { get; set; } = true;
        public virtual bool executeSynchronously { get; set; } = false;

        public virtual bool isAppFunction { get; set; } = false;

        public virtual List<string> supportedInputs { get; set; }

        public virtual string note { get; set; }

        public virtual string _defaultClassRequiredParam { get; set; }
        /// <summary>
        /// For Create functions, a non-empty list replaces the class's options as the only
        /// constructor argument list in ManagementClassInfo.PrepareObjectReference.
        /// </summary>
        public virtual List<string> defaultClassRequiredParam { get; set; }

        /// <summary>
        /// customAttributeName and clientValueGetter are filled per property by
        /// ManagementFunctionAttributes.SetManagementFunctionAttributeDetails, which needs both to
        /// exist already.
        /// </summary>
        public virtual Dictionary<string, string> customAttributeName { get; set; }

        public virtual Dictionary<string, List<string>> clientValueGetter { get; set; }

        public virtual List<string> propsToHide { get; set; }
        public virtual int boardCategoryId { get; set;}

        public virtual int defaultReport { get; set; }

        public virtual int ServiceId { get; set; }

        public virtual string descriptionFromAi { set; get; }

        public virtual List<string> synonyms { set; get; }

        public virtual bool isVerified { get; set; }
        public virtual string noteLocation { get; set; }

        public virtual string clientCallbackMethod { get; set; }
        public virtual string preActionClientCallbackMethod { get; set; }
        public virtual int seqId { get; set; }
        public virtual int formLayoutId { get; set; }
        /// <summary>
        /// Holds per-property settings merged from the attribute cache; the merge creates this on
        /// first use.
        /// </summary>
        public virtual Dictionary<string, object> attributeSettings { get; set; }
        public override bool Equals(object obj)
        {
            try
            {
                if (obj == null)
                    return false;
                // An argument that is not a ManagementFunctionInfo throws on the cast and is
                // reported as not equal.
                ManagementFunctionInfo m = (ManagementFunctionInfo)obj;
                if (m.moduleId == moduleId && m.functionId == functionId)
                    return true;
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Built from the same two ids as Equals, so equal functions hash alike: module 3 with
        /// function 12 hashes the string "3|12".
        /// </summary>
        public override int GetHashCode() => (moduleId.ToString() + "|" + functionId.ToString()).GetHashCode();

        public static void Add(ManagementFunctionInfo managementFunctionInfo)
        {
            // Dictionary.Add throws on a repeated lowercased name or id, while the class list
            // accepts repeats.
            ItemsByName.Add(managementFunctionInfo.functionName.ToLower(), managementFunctionInfo);
            ItemsById.Add(managementFunctionInfo.functionId, managementFunctionInfo);
            if (!ItemsByClassName.ContainsKey(managementFunctionInfo.className))
                ItemsByClassName[managementFunctionInfo.className] = new();
            ItemsByClassName[managementFunctionInfo.className].Add(managementFunctionInfo);
        }

        public static ManagementFunctionInfo Get(string functionName)
        {
            try
            {
                // Lowercasing makes the lookup case-insensitive; an unknown or null name is logged
                // and gives null.
                functionName = functionName.ToLower();
                return ItemsByName[functionName];
            }
            catch (Exception e)
            {
                Log.Exception(e, ("functionName: " + functionName));
                return null;
            }
        }

        public static ManagementFunctionInfo Get(int functionId)
        {
            try
            {
                // Only a missing id is caught and gives null.
                return ItemsById[functionId];
            }
            catch (KeyNotFoundException)
            {
                Log.Error($"Function with id '{functionId}' not found");
                return null;
            }
        }

        /// <summary>
        /// Lets callers check an id without the error log that Get(int) writes for a missing id.
        /// </summary>
        public static bool isFunctionPresent(int functionId)
        {
            if (ItemsById.ContainsKey(functionId))
                return true;
            else return false;
        }

        public static void Print()
        {
        }

        public static void Persist(bool persist)
        {
            try
            {
                // Saves the functions held by name; a failure is logged without the exception.
                if (persist)
                    DBService.BulkSaveOrUpdate(ItemsByName.Values.ToList());
            }
            catch (Exception)
            {
                Log.Error("error while persisting mangentFunctionInfo");
            }
        }


        //Usage: takes a function id and returns the singular and plural item names of its class's related model
        public static List<string> FindSingularPlural(int actionId)
        {
            try
            {
                // Any missing link, whether function, class or model, throws on a null and gives
                // null; otherwise the list holds the singular name and then the plural name.
                string className = Get(actionId).className;
                var model = PersistentModelInfo.Get(ManagementClassInfo.Get(className).relatedPersistentModel);
                return new List<string>() { model.itemNameSingular, model.itemNamePlural };
            }
            catch (Exception)
            {
                return null;
            }
        }

    }
}
