/*
 * Resolves read-only account lookups, a user or that user's manager, for a given module. For the
 * Core module the answer comes straight from ProductUser. For other modules a registered
 * AccountManagementFunctionMapper names a management function in another module. The user is
 * converted into that module's persistent type, re-keyed by global identifiers and shaped into the
 * module's management class, and the mapped function is invoked on it by reflection. Mappers live
 * in a static dictionary filled through Put and keyed case-insensitively by module and function
 * name, so they must be registered before GetUser or GetUserManager is called.
 */
using System.Collections.Generic;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.CommonSettings;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.AccountManagement
{
    internal class AccountManagement : IManagementFunction<AccountManagement>
    {
        private ModulesEnum module;
        private Guid accountId;

        
        
        public AccountManagement objectToUpdate { get; set; }
        public AccountManagement targetObject { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        /// <summary>
        /// Evaluated for every instance, including one made by the parameterless constructor, so
        /// construction reads the current delegation context's user.
        /// </summary>
        public int tenantId { get; set; } = DelegationContext.GetCurrentContext().user.dataSourceTypeId;

        public AccountManagement()
        {
        }

        public AccountManagement(ModulesEnum module, Guid accountId)
        {
            this.module = module;
            this.accountId = accountId;
        }

        private object InvokeFunction(string functionName)
        {
            try
            {
                // The user is loaded before the module check, so non-Core modules still start from
                // the ProductUser record.
                ProductUser user = ProductUser.Get(accountId);

                if (module == ModulesEnum.Core)
                {
                    // Any function name other than GetUser falls through to the manager lookup.
                    return functionName.Equals("GetUser")
                        ? user
                        : ProductUser.GetManager(accountId);
                }

                var mapper = AccountManagementFunctionMapper.Get(module, functionName);
                if (mapper == null)
                {
                    Log.Error($"Mapper is null for module: {module}, functionName: {functionName}");
                    // Failures return a fresh object, not null; only a missing management function
                    // yields null.
                    return new object();
                }

                // Calls the generic ConvertToSourceObject closed over the persistent type named by
                // the mapper's class info, passing the user as its only argument.
                var sourceObject = GenericUtil.InvokeGenericMethod(typeof(CommonService).GetMethod(nameof(CommonService.ConvertToSourceObject)), 
                                                                    PersistentModelInfo.Get(mapper.SourceModuleClassInfo.relatedPersistentModel).PersistentTypeAsType, 
                                                                        null, new object[] { user });
                Dictionary<string, object> sourceObjectProps = PrepareSourceObjectDictionary(sourceObject);
                Dictionary<string, object> AdapterSourceObject = new Dictionary<string, object>();

                // Fills AdapterSourceObject from the identifier-keyed properties, which
                // PrepareObjectReference then turns into an instance of the target module's class.
                ManagementActionExecutor.GetCurrectSourceData(mapper.SourceModuleClassInfo, sourceObjectProps, AdapterSourceObject, mapper.SourceModuleClassInfo.className, null);
                
                object targerObject = ManagementClassInfo.PrepareObjectReference(mapper.SourceModuleClassInfo, AdapterSourceObject, new Dictionary<string, object>(), new Dictionary<string, object>(), null);
                
                ManagementFunctionInfo mgmtfunction = ManagementFunctionInfo.Get(mapper.SourceModuleFunctionName);
                // The function is invoked with no arguments on the prepared object, and its result
                // is returned as is.
                sourceObject = mgmtfunction != null ? mgmtfunction.methodRef.Invoke(targerObject, null) : null;
                return sourceObject;
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
            }

            return new object();
        }
        private Dictionary<string, object> PrepareSourceObjectDictionary(object sourceObject)
        {
            // Attribute metadata for the source type is copied into a case-insensitive map so
            // property names match regardless of casing.
            var resourceFieldMap = AttributesCache.GetAttributesesByNameMap(sourceObject.GetType().FullName)
                                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase);

            var dict = new Dictionary<string, object>();
            var properties = sourceObject.GetType().GetProperties();

            foreach (var property in properties)
            {
                var propName = property.Name;
                var propValue = property.GetValue(sourceObject);

                // Only non-null values whose attribute carries a global identifier are kept. The
                // first identifier becomes the key, and a later property sharing it overwrites the
                // earlier value.
                if (propValue != null && resourceFieldMap.TryGetValue(propName, out var attr) && !attr!.globalIdentifier.IsNullOrEmpty())
                {
                    string globalIdentifier = attr.globalIdentifier.FirstOrDefault();
                    dict[globalIdentifier] = propValue;
                }
            }

            return dict;
        }

        public object GetUser() => InvokeFunction(nameof(GetUser));

        public object GetUserManager() => InvokeFunction(nameof(GetUserManager));

        // The account functions only read (GetUser, GetUserManager): there is no object to fetch and no update to run.
        public AccountManagement Get() => null;

        public bool Execute() => false;
    }

    public class AccountManagementFunctionMapper{

        public ModulesEnum Module { get; set; }

        public string FunctionName { get; set; }  = string.Empty;

        public string SourceModuleFunctionName { get; set; }  = string.Empty;

        public ManagementClassInfo SourceModuleClassInfo { get; set; } 

        private static Dictionary<string, AccountManagementFunctionMapper> functionMappers = new Dictionary<string, AccountManagementFunctionMapper>();

        /*
         * Fetch function mapper from Dictionary
         * Cost complexity is of O(1)
         */
        public static AccountManagementFunctionMapper Get(ModulesEnum module, string functionName){

            // Keys are lowercased, so Core|GetUser and core|getuser find the same mapper.
            string key = $"{module}|{functionName}".ToLower();
            if(functionMappers.ContainsKey(key)){
                var mapper = functionMappers[key];
                // The class info is resolved again on every lookup, replacing whatever
                // SourceModuleClassInfo held before.
                mapper.LoadManagementClassInfo();
                return mapper;
            }else{
                Log.Error("AccountManagementFunctionMapper not found, key:"+key);
                return null;
            }
        }
        
        public static void Put(AccountManagementFunctionMapper functionMapper){
            
            string key = $"{functionMapper.Module}|{functionMapper.FunctionName}".ToLower();
            // The first registration for a key wins; later ones are only logged.
            if(functionMappers.NotContainsKey(key))
                functionMappers.Add(key, functionMapper);
            else
                Log.Error("AccountManagementFunctionMapper data already found, key:"+key);
        }
        
        private void LoadManagementClassInfo()
        {
            // Uses the text before the first dot of the function name as the class name, so
            // Accounts.GetUser resolves Accounts, and a name without a dot is used whole.
            SourceModuleClassInfo = ManagementClassInfo.Get(SourceModuleFunctionName.Split('.')[0]);
        }

    }
}
