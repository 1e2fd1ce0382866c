/*
 * Loads each plugin's microservice configuration spreadsheet into static lookup tables, then
 * answers queries about services, sync job names, sidebar role ids and default products, and
 * builds report filter rules that limit delegation to allowed product ids. Initialize reads the
 * "Meta" sheet, whose rows name a persistent type and a sheet, and then reads each named sheet row
 * by row. Rows of four known types go to dedicated handlers, and rows of any other type are kept
 * in a raw per-plugin store. The lookups, Persist and InsertDefaultRolesMap read these tables, so
 * they only see plugins whose Initialize has already run. The delegation helpers combine the
 * current DelegationContext, MicroserviceContext and the user's allowedProducts into IN rules on
 * the microservice id attribute.
 */
using NHibernate.Criterion;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.Configurations;
using System.IO;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.ExcelToTable;

namespace Zalmevan.ProductCore.MicroserviceManagement
{
	public class MicroserviceConfigCache
	{
		/// <summary>
		/// Set once by the static constructor, either from the JSON config file or with product id
		/// 1 when that file is absent.
		/// </summary>
		public static readonly DefaultProductInstallationInfo defaultProductInstallationInfo;
		/// <summary>
		/// Keyed by ServiceId. A later row with the same ServiceId, even one from another plugin,
		/// replaces the earlier entry.
		/// </summary>
		static Dictionary<int, MicroserviceInfo> MicroServiceInfoCacheById = new Dictionary<int, MicroserviceInfo>();
		/// <summary>
		/// Filled by SyncSource. A job name repeated for the same service collapses into one set
		/// entry.
		/// </summary>
		static Dictionary<int, HashSet<string>> syncJobNamesByServiceId = new Dictionary<int, HashSet<string>>();
		/// <summary>
		/// Filled by SideBarConfig with DelegationRoleId values for each ServiceId.
		/// </summary>
		static Dictionary<int, HashSet<int>> sideBarRoleIdsByServiceId = new Dictionary<int, HashSet<int>>();
		/// <summary>
		/// Replaced with an empty set for a plugin each time that plugin is initialized.
		/// </summary>
		static Dictionary<string, HashSet<int>> serviceIdsByPluginName = new Dictionary<string, HashSet<int>>();
		/// <summary>
		/// Holds rows of types that have no dedicated handler, keyed first by plugin name and then
		/// by persistent type.
		/// </summary>
		static Dictionary<string, Dictionary<Type, List<object>>> raw = new Dictionary<string, Dictionary<Type, List<object>>>();
		/// <summary>
		/// Copied from raw at the end of each Initialize. Only the outer dictionary is new; the
		/// per-plugin inner dictionaries are the same objects as in raw.
		/// </summary>
		static IReadOnlyDictionary<string, Dictionary<Type, List<object>>> rawConfigForPlugin;
		/// <summary>
		/// Only Initialize takes this lock.
		/// </summary>
		static readonly object lockObject = new object();
		public static int defaultInstallationProductId => defaultProductInstallationInfo.DefaultInstallationProductId;
		/// <summary>
		/// Looked up again on every access, and null when no plugin loaded a service with the
		/// default id.
		/// </summary>
		public static MicroserviceInfo defaultProductInstallationServiceInfo => GetMicroserviceById(defaultInstallationProductId);


		/// <summary>
		/// Runs once, before the class is first used, so the default product id is fixed for the
		/// life of the process.
		/// </summary>
		static MicroserviceConfigCache()
		{
			if(File.Exists(ProductFolder.configRoot + "/defaultProductInfo.config")) 
			{
				defaultProductInstallationInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<DefaultProductInstallationInfo>(File.ReadAllText(ProductFolder.configRoot + "/defaultProductInfo.config"));
			} else 
			{
				defaultProductInstallationInfo=new DefaultProductInstallationInfo(){DefaultInstallationProductId=1};
			}
		}

		internal static IReadOnlyDictionary<string, Dictionary<Type, List<object>>> GetRawConfig() => rawConfigForPlugin;

		/// <summary>
		/// Returns without changes when the plugin has no MicroserviceConfig.xls. Running it again
		/// for the same plugin resets that plugin's raw and serviceIds entries, while the service,
		/// sync and sidebar dictionaries keep their earlier entries.
		/// </summary>
		public static void Initialize(Plugin plugin, string assemblyFilter)
		{
			lock (lockObject)
			{
				var fileLocation = plugin.configDirectory + "/MicroserviceConfig.xls";
				
				if (!ExcelLoader.FileExists(fileLocation))
					return;
				Log.Info("Plugin :" + plugin.name + ":Initializing MicroservicesConfigCache..");
				raw[plugin.name] = new Dictionary<Type, List<object>>();
				serviceIdsByPluginName[plugin.name] = new HashSet<int>();

				// Captured by the row callbacks below so every row is tagged with the plugin being
				// loaded.
				string loadingPluginName = plugin.name;

				// For each Meta row, the callback loads the whole sheet named in that row as its
				// PersistentType.
				ExcelLoader.LoadExcelSheet1<AttributesMeta>(fileLocation, "Meta", (AttributesMeta attributesMeta) =>
				{
					// An exception from one sheet is logged and the Meta loop moves on to its next
					// row. Rows already handled from the failing sheet stay in the tables.
					try
					{
						Type schemaType = attributesMeta.PersistentType;
						// Created before the sheet is read, so a type that has a dedicated handler
						// ends up with an empty list here.
						raw[loadingPluginName][schemaType] = new List<object>();
						Func<object, bool> processor = (x) =>
						{
							// Dispatch compares types exactly, so a subclass of a handled type
							// falls through to the raw list.
							if (schemaType == typeof(MicroserviceInfo))
								MetaConfig(loadingPluginName, (MicroserviceInfo)x);
							else if (schemaType == typeof(MicroserviceSyncScourceConfig))
								SyncSource(loadingPluginName, (MicroserviceSyncScourceConfig)x);
							else if (schemaType == typeof(MicroserviceSidebarConfig))
								SideBarConfig(loadingPluginName, (MicroserviceSidebarConfig)x);
							else if (schemaType == typeof(MicroserviceCacheLoaderConfig))
								MicroserviceCacheLoaderConfig.ProcessConfig(loadingPluginName, (MicroserviceCacheLoaderConfig)x);
							else
								raw[loadingPluginName][schemaType].Add(x);
							return true;
						};
						ExcelLoader.LoadExcelSheet1ForType(schemaType, fileLocation, attributesMeta.SheetName, 
							processor,null,null,null, null,false, null);
					}
					catch (Exception ex)
					{
						Log.Exception(ex);
					}
					return true;
				},null,null,null,null, false, null);

				// Publishes a snapshot that includes the plugin just loaded, for GetRawConfig
				// callers.
				rawConfigForPlugin = new Dictionary<string, Dictionary<Type, List<object>>>(raw);
			}
		}

		/// <summary>
		/// Tags the service with its plugin. It relies on Initialize having already created the
		/// plugin's set in serviceIdsByPluginName.
		/// </summary>
		static bool MetaConfig(string loadingPluginName, MicroserviceInfo microserviceInfo){
			microserviceInfo.pluginName = loadingPluginName;
			MicroServiceInfoCacheById[microserviceInfo.ServiceId] = microserviceInfo;
			serviceIdsByPluginName[loadingPluginName].Add(microserviceInfo.ServiceId);
			return true;
		}

		/// <summary>
		/// Creates the set on the first job name for a service, then adds to it.
		/// </summary>
		static bool SyncSource(string loadingPluginName,  MicroserviceSyncScourceConfig syncSourceConfig){
			if (!syncJobNamesByServiceId.ContainsKey(syncSourceConfig.ServiceId))
				syncJobNamesByServiceId[syncSourceConfig.ServiceId] = new HashSet<string>();
			syncJobNamesByServiceId[syncSourceConfig.ServiceId].Add(syncSourceConfig.SyncJobName);
			return true;
		}

		static bool SideBarConfig(string loadingPluginName,  MicroserviceSidebarConfig microserviceSidebarConfig){
			if (!sideBarRoleIdsByServiceId.ContainsKey(microserviceSidebarConfig.ServiceId))
				sideBarRoleIdsByServiceId[microserviceSidebarConfig.ServiceId] = new HashSet<int>();
			sideBarRoleIdsByServiceId[microserviceSidebarConfig.ServiceId].Add(microserviceSidebarConfig.DelegationRoleId);
			return true;
		}

		/// <summary>
		/// Returns null instead of throwing when the id has not been loaded.
		/// </summary>
		public static MicroserviceInfo GetMicroserviceById(int serviceId)
		{
			try
			{
				return MicroServiceInfoCacheById[serviceId];
			}
			catch (KeyNotFoundException)
			{
			}
			return null;
		}

		internal static List<int> GetAllMicroserviceIds()
		{
			return MicroServiceInfoCacheById.Keys.ToList();
		}

		internal static List<MicroserviceInfo> GetAllMicroservices()
		{
			return MicroServiceInfoCacheById.Values.ToList();
		}

		/// <summary>
		/// Returns the first match in dictionary value order, or null when no service has that
		/// ShortName.
		/// </summary>
		public static MicroserviceInfo GetMicroserviceByShortName(string shortName)
		{
			return GetAllMicroservices().FirstOrDefault(x => x.ShortName == shortName);
		}

		/// <summary>
		/// On a miss it returns a new empty set. On a hit it returns the stored set itself, so any
		/// change a caller makes alters the cache.
		/// </summary>
		internal static HashSet<int> GetSideBarDelegationRoleIdsByServiceItemId(int serviceItemId)
		{
			if (sideBarRoleIdsByServiceId.ContainsKey(serviceItemId))
				return sideBarRoleIdsByServiceId[serviceItemId];
			return new HashSet<int>();
		}

		internal static HashSet<string> GetSyncJobNamesByServiceItemId(int serviceItemId)
		{
			if (syncJobNamesByServiceId.ContainsKey(serviceItemId))
				return syncJobNamesByServiceId[serviceItemId];
			return new HashSet<string>();
		}

		internal static HashSet<int> GetServiceIdsByPlugin(string plugin)
		{
			if (serviceIdsByPluginName.ContainsKey(plugin))
				return serviceIdsByPluginName[plugin];
			return new HashSet<int>();
		}

		/// <summary>
		/// Deletes every database row marked isConfigFromXls, then re-inserts each
		/// ConfigurationProfileServiceIdMap row found in raw across all plugins, flagging it as a
		/// default role from the spreadsheet.
		/// </summary>
		internal static void InsertDefaultRolesMap()
		{
			Log.Info("InsertDefaultRolesMap");
			DBService.DeleteDatabaseItems<ConfigurationProfileServiceIdMap>(Restrictions.Eq("isConfigFromXls", true));
			foreach(var pluginScheamType in raw.Values)
			{
				if (pluginScheamType.ContainsKey(typeof(ConfigurationProfileServiceIdMap)))
				{
					List<object> profileServiceIdMaps = pluginScheamType[typeof(ConfigurationProfileServiceIdMap)];
					if(profileServiceIdMaps != null)
					{
						foreach (object profileServiceIdMaps1 in profileServiceIdMaps)
						{
                            ConfigurationProfileServiceIdMap configurationProfileServiceIdMap = (ConfigurationProfileServiceIdMap)profileServiceIdMaps1;
                            configurationProfileServiceIdMap.isDefaultRole = true;
                            configurationProfileServiceIdMap.isConfigFromXls = true;
                            ConfigurationProfileServiceIdMap.Put(configurationProfileServiceIdMap, true);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns -1 and logs the error whenever the context is unset or holds zero or several
		/// product ids, not only when it holds several.
		/// </summary>
		public static int SingleProductIdFromHeader()
		{
			var mContext = MicroserviceContext.GetCurrentContext();
			if (mContext.IsSet && mContext.productIds.Count == 1)
			{
				return mContext.productIds[0];
			}
			Log.Error("Multiple ProductIds found in header");
			return -1;
		}

		/// <summary>
		/// Upserts each cached service, then deletes database services whose ServiceId is not in
		/// the cache. Exceptions are logged and not rethrown, so a failure can leave some upserts
		/// done and the delete not run.
		/// </summary>
		public static void Persist()
		{
			try
			{
				foreach (MicroserviceInfo microserviceInfo in MicroServiceInfoCacheById.Values)
				{
					DBService.TryInsertOrUpdate(microserviceInfo);
				}
				DBService.DeleteDatabaseItems<MicroserviceInfo>(Restrictions.Not(
							Restrictions.In("ServiceId", MicroServiceInfoCacheById.Keys.ToArray())));
			}
			catch (Exception e)
			{
				Log.Exception(e);
			}	
		}

		/// <summary>
		/// Accepts only the Microservice and CPIMicroservice delegation ids. For a non-super-admin
		/// user who is not impersonating, or who is impersonating an account, the services are
		/// narrowed to that user's allowed products. Outside dev mode, services under development
		/// are also dropped. For example, services {3,7} with allowed products {7} give a rule on
		/// {7}.
		/// </summary>
		public static ManagementProfileDetail GetDefaultRuleForMicroserviceDelegation(List<int> services, int delegationId)
		{
			if(delegationId != EssentialsDelegationControl.Microservice.id && delegationId != EssentialsDelegationControl.CPIMicroservice.id)
				throw new NotSupportedException($"parameter DelegationId = {delegationId}");
			var dcontext = DelegationContext.GetCurrentContext();
			if(dcontext.isUserScope && (!dcontext.impersonation.isSet || dcontext.impersonation.impersonationType == Essentials.Delegation.Impersonation.ImpersonationType.Account) && 
				!AccountManager.GetTechnicianById(dcontext.impersonation.isSet ? dcontext.impersonation.accountId : dcontext.userId).isSuperAdmin )
			{
				var allowedProducts = AccountManager.GetTechnicianById(dcontext.impersonation.isSet ? dcontext.impersonation.accountId : dcontext.userId).allowedProducts ?? new List<int>();
				services = services.Where(x=> allowedProducts.Contains(x) && (AppConfig.IsDevMode || !GetMicroserviceById(x).isUnderDevelopment)).ToList();
				
			}
			// An empty result becomes {-1}, so the IN list passed to the rule is never empty.
			if(services.Count == 0)
				services = new List<Int32>(){-1};
			var rrule = new ReportRule
			{
				id = GlobalAttributeReference.GetAttributeId(DelegationManager.GetDelegationControl(delegationId).dataSource.FullName,
					EssentialsDelegationControl.Microservice.name + ":id"),
				condition = (int)Zalmevan.Common.Constants.ComparisonOperator.IN,
				value = services.ToJsonString()
			};

			return new ManagementProfileDetail(){delegationId = delegationId, _filterObj = new List<ReportRule>(){rrule}, toInclude = true};
		}
		/// <summary>
		/// Searches only root products for a matching ServiceId, and falls back to the default
		/// installation service when none matches.
		/// </summary>
		public static MicroserviceInfo GetMicroserviceByNameIdentyName(int shortName)
        {
            var services = GetAllMicroservices().FindAll(x=> x.isRootProduct);
			if(services != null){
				foreach(var service in services){
					if(service.ServiceId == shortName)
						return service;		
				}
			}
			return defaultProductInstallationServiceInfo;
        }

		/// <summary>
		/// Gives the default installation service for system scope, for no user and for super
		/// admins. A user with exactly one allowed product gets that product's service, which is
		/// null if it is not cached.
		/// </summary>
		public static MicroserviceInfo GetDefaultProductForUser()
		{
			var dcontext = DelegationContext.GetCurrentContext();
			if (dcontext.isSystemScope)
			{
				return defaultProductInstallationServiceInfo;
			}
			if (dcontext.user == null)
			{
				return defaultProductInstallationServiceInfo;
			}
			var user = dcontext.GetImpersonatedOrLoggedInAccountObject();
			if (user.isSuperAdmin)
				return defaultProductInstallationServiceInfo;
			var allowedProducts = user.allowedProducts;
			if (allowedProducts?.Count == 1)
				return GetMicroserviceById(allowedProducts[0]);
			return defaultProductInstallationServiceInfo;
		}

		/// <summary>
		/// First adds rules from the allowed products or from the provider, then adds a rule for
		/// the current product. It returns null when neither step produced a rule.
		/// </summary>
		public static ManagementProfileDetail GetSingletonManagementProfileDetail(int delegationId, DelegationProfileDetailServiceProvider rulesProvider)
		{
			var rulesByDelegationId = rulesProvider.GetRulesByDelegationId();
			var allMicroserviceRules = new List<ReportRule>();
			ApplyAllowedProductsRules(delegationId, ref allMicroserviceRules, rulesProvider);
			ApplyProductRulesFromCurrentMicroserviceContext(delegationId, rulesProvider, ref allMicroserviceRules);
			
			if(allMicroserviceRules.Any())
				return new ManagementProfileDetail(){delegationId = delegationId, _filterObj = allMicroserviceRules, toInclude = true};
			return null;
		}

		/// <summary>
		/// Adds a rule only when the provider asks for current-microservice roles and the
		/// microservice context is set.
		/// </summary>
		private static void ApplyProductRulesFromCurrentMicroserviceContext(int delegationId, DelegationProfileDetailServiceProvider rulesProvider, ref List<ReportRule> allMicroserviceRules)
		{
			var mContext = MicroserviceContext.GetCurrentContext();
			if (rulesProvider.includeOnlyCurrentMicroserviceRoles && mContext.IsSet)
			{
				allMicroserviceRules.Add(GetMicroserviceFilter(delegationId, new List<int>(){mContext.GetCurrentProductId()}));
			}
		}

		/// <summary>
		/// Appends the filters of each include entry for this delegation id, and throws as soon as
		/// it meets an exclude entry.
		/// </summary>
		private static void ApplyProductRulesFromRulesProvider(int delegationId,
			Dictionary<int, List<ManagementProfileDetail>> rulesByDelegationId, ref List<ReportRule> allMicroserviceRules)
		{
			if(rulesByDelegationId.ContainsKey(delegationId))
			{
				foreach (var fromValue in rulesByDelegationId[delegationId])
				{
					if(!fromValue.toInclude)
						throw new NotImplementedException("exclude type delegation for microservice is not implemented yet.");
					allMicroserviceRules.AddRange(fromValue._filterObj);
				}	
			}
		}

		/// <summary>
		/// For a non-super-admin user with a user id, it keeps only allowed products that are
		/// cached and, outside dev mode, not under development. If none remain it throws. System
		/// scope, a missing user id and super admins instead take the provider's stored rules.
		/// </summary>
		private static void ApplyAllowedProductsRules(int delegationId, ref List<ReportRule> allMicroserviceRules, DelegationProfileDetailServiceProvider rulesProvider)
		{
			var dcontext = DelegationContext.GetCurrentContext();
			var finalProductIds = new HashSet<int>();
			var user = dcontext.GetImpersonatedOrLoggedInAccountObject();
			if (dcontext.isUserScope && dcontext.userId != default && !user.isSuperAdmin)
			{
				var allowedProducts = dcontext.GetImpersonatedOrLoggedInAccountObject().allowedProducts ?? new List<int>();
				foreach (var productId in allowedProducts)
				{
					var service = GetMicroserviceById(productId);
					if(service != null && (!service.isUnderDevelopment || AppConfig.IsDevMode))
						finalProductIds.Add(productId);
				}
				
				if (finalProductIds.Any())
				{
					allMicroserviceRules.Add(GetMicroserviceFilter(delegationId, finalProductIds.ToList()));
				}
				else if(!user.isSuperAdmin)
				{
					throw new NotSupportedException("Unexpected call, No microservice delegation found");
				}
			}
			else
			{
				ApplyProductRulesFromRulesProvider(delegationId,
					rulesProvider.GetRulesByDelegationId(), ref allMicroserviceRules);
			}
		}

		/// <summary>
		/// Builds an IN rule on the "&lt;Microservice name&gt;:id" attribute of the delegation
		/// control's data source, with the product ids serialised by ToJsonString.
		/// </summary>
		public static ReportRule GetMicroserviceFilter(int delegationId, List<int> productIds)
		{
			return ReportRule.CreateReportRule(GlobalAttributeReference.GetAttributeId(DelegationManager.GetDelegationControl(delegationId).dataSource.FullName,
				EssentialsDelegationControl.Microservice.name + ":id"),
				(int)Zalmevan.Common.Constants.ComparisonOperator.IN, productIds.ToJsonString());
		}

		/// <summary>
		/// Returns 0 when no cached service has that productNameIdentifier.
		/// </summary>
		public static int GetMicroserviceIdByProductNameIdentifier(string productNameIdentifier)
		{
			return GetAllMicroservices().FirstOrDefault(x => x.productNameIdentifier == productNameIdentifier)?.ServiceId ?? 0; 
		}

		/// <summary>
		/// Returns the ServiceId of the first service whose scopeId equals scopeType, or 0 when
		/// none does.
		/// </summary>
		public static int GetMicroserviceIdByScopeType(int? scopeType)
		{
			return GetAllMicroservices().FirstOrDefault(x => x.scopeId == scopeType)?.ServiceId ?? 0; 
		}
	}
}
