/*
 * Serves the api/entity HTTP endpoints for entity-tracking rules, sync queues, tracking statistics
 * and add-on token licensing. Create, update and validate requests parse the JSON body into an
 * EntityTrackingProfileInfo and a list of ManagementProfileDetail. Create and update then go
 * through the public static Upsert. It checks demo mode, running executions, the caller's access
 * and the rule itself, then finds any stored profile for the same scope and config. The private
 * Upsert then runs, either on a background thread under a new temporary task or inline in the
 * caller's task. It persists the profile, audits it, rebuilds the delegation managers, updates
 * add-on licensing and runs tracking. The remaining endpoints mostly forward to static managers.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Configurations;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Sync;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.AddonInfoCards;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Filters.Encode;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using NHibernate.Criterion;
using ConfigurationProfileType = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile.ConfigurationProfileType;
using ConfigurationProfile = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;

#endregion

namespace Zalmevan.ProductCore.Entity.Tracking;
using SyncQueue = Zalmevan.ProductCore.Entity.Sync.SyncQueue;

/// <summary>
/// Each action route is appended to api/entity, so tracker/createRule is served at
/// api/entity/tracker/createRule.
/// </summary>
[ApiController]
[SkipResponseTransform]
[Route("api/entity")]
public class EntityTrackerController : ControllerBase
{
	/// <summary>
	/// Reads the body keys configurationProfileInfo and managementProfiles and rejects models not
	/// registered in BuiltInTemplateClasses.MonitoringEntity.Types. It then calls Upsert with
	/// byDiffTask true, so success only means the background task was started, and the response
	/// data is either a failure message or the TaskInfo. Any exception, including a missing body
	/// key, is logged and becomes the generic error.
	/// </summary>
	[AcceptVerbs("POST")]
	[Route("tracker/createRule")]
	public ApiResponse CreateRule([FromBody] JObject paramsObject)
	{
		try
		{
			// Each body token is written back to JSON and deserialized into its typed form.
			var profileInfo          = paramsObject["configurationProfileInfo"].ToJsonString().DeserializeFromJson<EntityTrackingProfileInfo>();

			// The extra spelling hint is added to the message only in dev mode.
			if (!BuiltInTemplateClasses.MonitoringEntity.Types.ContainsKey(profileInfo.CostableEntityModel))
				throw new KeyNotFoundException($@"{profileInfo.CostableEntityModel} not found as Monitoring Entity.{(AppConfig.IsDevMode ? " Hey Dev, Please check the spelling or ensure that the given model configured as MonitoringEntity." : "")}");

			var managementProfileLst = paramsObject["managementProfiles"].ToJsonString().DeserializeFromJson<List<ManagementProfileDetail>>();

			var (isUpsert, data) = Upsert(profileInfo, managementProfileLst, null, true);
			return new ApiResponse(isUpsert, isUpsert ? "Rule Created and Executed Successfully!" : "Rule Creation Failed!", data);
		}
		catch (Exception e)
		{
			Log.Exception(e);
		}

		return ApiResponse.Error("Rule Creation Failed.");
	}

	/// <summary>
	/// Takes the same path as CreateRule but skips the MonitoringEntity model check. Insert versus
	/// update is decided inside Upsert by looking up a stored profile, so an update for a scope
	/// with no stored profile inserts one.
	/// </summary>
	[AcceptVerbs("POST")]
	[Route("tracker/updateRule")]
	public ApiResponse UpdateRule([FromBody] JObject paramsObject)
	{
		try
		{
			var profileInfo          = paramsObject["configurationProfileInfo"].ToJsonString().DeserializeFromJson<EntityTrackingProfileInfo>();
			var managementProfileLst = paramsObject["managementProfiles"].ToJsonString().DeserializeFromJson<List<ManagementProfileDetail>>();

			var (isUpdated, data) = Upsert(profileInfo, managementProfileLst, null, true);
			return new ApiResponse(isUpdated, isUpdated ? "Rule Updated and Executed Successfully!" : "Rule Updation Failed!", data);
		}
		catch (Exception e)
		{
			Log.Exception(e);
		}

		return ApiResponse.Error("Rule Updation Failed.");
	}

	/// <summary>
	/// Only costable entity types without an active trial can be restricted. For those, the active
	/// edition of the product pack that owns the add-on is compared with the config's
	/// AdvancedRuleSupportedEdition. The reason text is built whenever that comparison runs, but
	/// callers use it only when isRestricted is true.
	/// </summary>
	private static (bool isRestricted, string reason) IsAdvancedRuleRestricted(int configId)
	{
		var     entityConfig     = MonitoringEntityConfig.Get(configId);
		var     entityType       = entityConfig.MonitoringEntityType;
		var     isCostableEntity = typeof(ICostableEntity).IsAssignableFrom(entityType);
		// addon stays null for non-costable types; the && below stops it from being read in that
		// case.
		var     addon            = isCostableEntity ? CostableEntityLicenser.GetAddOn(entityConfig.MonitoringEntityModel) : null;

		if (isCostableEntity && !addon.hasActiveTrial)
		{
			// The Essentials product is looked up under an empty product name; any other product
			// under its own name.
			var     activeProductName = addon.productName == EssentialsLicenseComponents.ProductName ? "" : addon.productName;
			var     activeProductEdition = LicenseManagement.GetActiveProductPack(activeProductName).edition;
			// Strictly less-than: an active edition equal to the supported edition is allowed. The
			// reason shows the required edition's enum name passed through
			// CamelCaseToSpaceSeparated.
			var res              = (isRestricted: activeProductEdition < entityConfig.AdvancedRuleSupportedEdition, reason: $"Upgrade '{StringUtil.CamelCaseToSpaceSeparated(((LicenseEdition) entityConfig.AdvancedRuleSupportedEdition).ToString())}' to unlock advanced rules");

			return res;
		}

		return (false, "");
	}

	/// <summary>
	/// Checks a rule without saving or running anything. The licence check runs first unless the
	/// body has skipLicenseValidation set to true, then the model check, then
	/// EntityTracker.Validate, whose flag and message become the response.
	/// </summary>
	[AcceptVerbs("POST")]
	[Route("tracker/validateRule")]
	public ApiResponse ValidateRule([FromBody] JObject paramsObject)
	{
		try
		{
			var profileInfo            = paramsObject["configurationProfileInfo"].ToJsonString().DeserializeFromJson<EntityTrackingProfileInfo>();
			// A missing key means false; a present key that is not a boolean throws and ends in
			// the generic error below.
			var isSkipLicenseValidation = paramsObject.ContainsKey("skipLicenseValidation") && (paramsObject["skipLicenseValidation"].ToJsonString().DeserializeFromJson<bool>());

			if (!isSkipLicenseValidation)
			{
				var (isRestricted, reason) = IsAdvancedRuleRestricted(profileInfo.monitoringEntityConfigId);
				if (isRestricted)
					return ApiResponse.Error(reason);
			}

			if (!BuiltInTemplateClasses.MonitoringEntity.Types.ContainsKey(profileInfo.CostableEntityModel))
				throw new KeyNotFoundException($@"{profileInfo.CostableEntityModel} not found as Monitoring Entity.{(AppConfig.IsDevMode ? " Hey Dev, Please check the spelling or ensure that the given model configured as MonitoringEntity." : "")}");

			var managementProfileLst = paramsObject["managementProfiles"].ToJsonString().DeserializeFromJson<List<ManagementProfileDetail>>();

			var (isValidated, msg) = EntityTracker.Validate(profileInfo, managementProfileLst);
			return new ApiResponse(isValidated, msg);
		}
		catch (Exception e)
		{
			Log.Exception(e);
		}

		return ApiResponse.Error("Rule Validation Failed.");
	}

	/// <summary>
	/// The gates run in a fixed order: demo mode, an execution already running, access, then rule
	/// validation. Each failure returns false with a message. On success it returns true with the
	/// TaskInfo, which may be null in the inline branch. preparer is passed through unchanged to
	/// EntityTracker.ExecuteByProfile.
	/// </summary>
	public static (bool operationSuccess, object preparer) Upsert(EntityTrackingProfileInfo profileInfo, List<ManagementProfileDetail> managementProfiles, object preparer = null, bool byDiffTask = false)
	{
		//when demo, not allowed to create/update tracking profile as it is heavy operation which runs in a timer worker
		// it may effect performance in demo.
		if (AppConfig.IsDemoMode)
			return (false, "This functionality is restricted in demo!");

		// This is checked before access, so a denied caller can still receive the already-running
		// message.
		if (EntityTracker.IsAlreadyRunning(profileInfo))
			return (false, "Please wait. Already there was an execution running for tracking.");

		var context = DelegationContext.GetCurrentContext();
		// Allowed in system scope, or in user scope when the user is a super admin; all other
		// cases are logged with the payload and denied.
		if (!context.isSystemScope && (!context.isUserScope || !context.user.isSuperAdmin))
		{
			Log.Info("Non super-admin can't create/update entity tracking profile: " + profileInfo.ToJsonString() + " " + managementProfiles.ToJsonString());
			return (false, "Access Denied.");
		}

		var (isSuccess, failedRule) = EntityTracker.Validate(profileInfo, managementProfiles);
		if (!isSuccess)
			return (false, failedRule);

		// A stored profile is identified by ScopeType, ScopeId and monitoringEntityConfigId
		// together; the first match makes this an update, and no match makes it an insert.
		var filter                 = Restrictions.Where<EntityTrackingProfileInfo>(info => info.ScopeType == profileInfo.ScopeType && info.ScopeId == profileInfo.ScopeId && info.monitoringEntityConfigId == profileInfo.monitoringEntityConfigId);
		var oldConfigProfileInfo   = DBService.FetchDatabaseFirstItem<EntityTrackingProfileInfo>(filter);
		var isNew                  = oldConfigProfileInfo == null;
		TaskInfo taskInfo          = null;

		// When true, a new temporary ManagementActionTask is created so the heavy work runs off
		// the request thread.
		if (byDiffTask)
		{
			// The task is prepared and started inside its own task context, named after the
			// entity's display name, with the singular and plural item names. isPausable is
			// cleared only after Start.
			taskInfo = TaskInfo.CreateTempTask<ManagementActionTask>();
			using (TaskContext.SetTaskContext(taskInfo))
			{
				var modelInfo = PersistentModelInfo.Get(profileInfo.Config.EntityType.FullName);
				taskInfo.PrepareNew(DelegationContext.GetCurrentContext().userId, "Update " + modelInfo.displayName, 0, true, false, new List<string> {modelInfo.itemNameSingular, modelInfo.itemNamePlural});
				taskInfo.Start();
				taskInfo.taskDetail.isPausable = false;

				// A new execution (named argument): the overload of three ints resumes a stored one.
				var mgmtContext = new ManagementTaskContext(0, taskInfo.taskDetail.executionId, parentExecutionId: 0);
				// Tags the execution with the current product and user, and with the entity
				// tracking profile type and profileInfo.profileId.
				mgmtContext.SetAuditDetails(MicroserviceContext.GetCurrentContext().GetCurrentProductId(), 0, DelegationContext.GetCurrentContext().userId);
				mgmtContext.SetCpiDetails(0, ConfigurationProfileType.EntityTrackingProfile, profileInfo.profileId);

				// Task.Run returns at once, so the response is sent before the profile is saved or
				// executed. Exceptions inside are only logged. The finally block completes the
				// execution and the task progress whether or not Upsert threw.
				Task.Run(() =>
				{
					// Disposing mgmtContext here happens after the finally block has completed it.
					using (mgmtContext)
					{
						try
						{
							// byMgmt is false on this path because the work is already wrapped in
							// its own management execution.
							Upsert(oldConfigProfileInfo, profileInfo, isNew, managementProfiles, preparer, false);
						}
						catch (Exception e)
						{
							Log.Exception(e);
						}
						finally
						{
							mgmtContext?.CompleteExecution();
							ManagementTaskProgress.CompleteTask();
						}
					}
				});
			}
		}
		else
		{
			// this time we will be in a task off course, just updated some property of the task to make it show
			taskInfo = TaskContext.GetCurrent();
			// The caller's current task is reused and made visible in activity history; with no
			// current task, null is returned as the data.
			if (taskInfo?.taskData != null) taskInfo.taskDetail.hideInActivityHistory = false;

			var mgmtContext = ManagementTaskContext.GetCurrentContext();

			// byMgmt is true here and is passed on to ExecuteByProfile.
			Upsert(oldConfigProfileInfo, profileInfo, isNew, managementProfiles, preparer, true);
		}


		// Returns true once the work is started or done; on the background path, later failures
		// show only in the log.
		return (true, taskInfo);
	}

	/// <summary>
	/// Writes the profile and its management details, then records an audit entry and a user event.
	/// It then rebuilds the delegation managers, updates add-on licensing and runs tracking. On
	/// update, only name, description, updateTime and version are copied onto the stored record, so
	/// version 3 becomes 4. Execution then uses that stored record, not the incoming object.
	/// </summary>
	private static void Upsert(EntityTrackingProfileInfo oldConfigProfileInfo, EntityTrackingProfileInfo profileInfo, bool isNew, List<ManagementProfileDetail> managementProfiles, object preparer, bool byMgmt)
	{
		if (isNew)
		{
			// PrepareNew runs before Insert; the profileId passed to
			// PersistManagementProfileDetail is read from the prepared object.
			profileInfo.PrepareNew<EntityTrackingProfileInfo>(ConfigurationProfileType.EntityTrackingProfile);
			DBService.Insert(profileInfo);
			DelegationProfileManager.PersistManagementProfileDetail(ConfigurationProfileType.EntityTrackingProfile, profileInfo.profileId, managementProfiles);
		}
		else
		{
			oldConfigProfileInfo.name        = profileInfo.name;
			oldConfigProfileInfo.description = profileInfo.description;
			oldConfigProfileInfo.updateTime  = DateTime.UtcNow;
			oldConfigProfileInfo.version++;

			DBService.Update(oldConfigProfileInfo);
			DelegationProfileManager.UpdatePersistedManagementProfileDetail(ConfigurationProfileType.EntityTrackingProfile, oldConfigProfileInfo.profileId, managementProfiles);
		}

		// Both paths audit using the incoming profile's name and profileId, and attach the
		// incoming objects under the same keys the request body used.
		var auditTrack = AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId, ModulesEnum.ConfigurationManagement, SubModulesEnum.ConfigurationEntityTracking, isNew ? ActionName.Create : ActionName.Update,
		                                                          profileInfo.name, profileInfo.profileId, new Dictionary<string, object>() {{"configurationProfileInfo", profileInfo}, {"managementProfiles", managementProfiles}},
		                                                          "Entity Tracking Rule " + (isNew ? "Creation" : "Updation"));

		// The user event carries the number of management profiles, for example 3 for three
		// submitted profiles.
		Tracker.UpdateUserEvent(auditTrack.actionName, auditTrack.targetName, managementProfiles.Count);

		//reinitialize if delegation restrictions done for the configuration
		DelegationProfileManager.Initialize();
		// Both managers are rebuilt before the licensing update and the execution, so those later
		// steps run against the rebuilt managers.
		DelegationRuleManager.Initialize(true);

		CostableEntityLicenser.UpdateAddOn(profileInfo);

		// Executes the inserted object for a new rule, or the updated stored record otherwise.
		EntityTracker.ExecuteByProfile(isNew ? profileInfo : oldConfigProfileInfo, preparer, byMgmt);
	}

	/// <summary>
	/// Maps each registered monitoring entity model key to the names of its costable properties and
	/// returns that map as a JSON string. Any exception is logged and the result is null.
	/// </summary>
	[AcceptVerbs("GET")]
	[Route("tracker/getSettingPropertiesForAllMonitoringEntities")]
	public object GetSettingPropertiesForAllMonitoringEntities()
	{
		try
		{
			return (BuiltInTemplateClasses.MonitoringEntity.Types.ToDictionary(m => m.Key,
			                                                                   m => CostableEntityManager.GetCostableProperties(m.Value)
			                                                                                             .Select(prop => prop.Name)
			                                                                                             .ToList())).ToJsonString();
		}
		catch (Exception e)
		{
			Log.Exception(e);
		}

		return null;
	}

	/// <summary>
	/// Looks up the profile by the same three keys Upsert uses. It returns only its
	/// ManagementProfileDetail rows, and returns null when there is no profile or no rows.
	/// </summary>
	[AcceptVerbs("GET")]
	[Route("tracker/getRule")]
	public object GetRule(int scopeType, int scopeId, int monitoringEntityConfigId)
	{
		var filter = Restrictions.Where<EntityTrackingProfileInfo>(p => p.ScopeType == scopeType && p.ScopeId == scopeId && p.monitoringEntityConfigId == monitoringEntityConfigId);
		var profileInfo = DBService.FetchDatabaseFirstItem<EntityTrackingProfileInfo>(filter);

		if (profileInfo != null)
		{
			var filterManagementProfileDetail = Restrictions.Where<ManagementProfileDetail>(mpd => mpd.profileType == (int) ConfigurationProfileType.EntityTrackingProfile && mpd.profileId == profileInfo.profileId);
			var profileResult = DBService.FetchDatabaseItems<ManagementProfileDetail>(filterManagementProfileDetail).ToList();
			// An empty list is turned into null, so callers see null for both "no profile" and "no
			// details".
			return profileResult.Count() > 0 ? profileResult : null;
		}
		Log.Info($"There is no rule found for monitoring entity config : {monitoringEntityConfigId}");

		return null;
	}

	[AcceptVerbs("GET")]
	[Route("template")]
	public object EntityTemplate()
	{
		// Returns the cached entity tracking template held by TemplateLoader.
		return TemplateLoader.Get(TemplateType.EntityTracking).templateCache;
	}

	[AcceptVerbs("GET")]
	[Route("config")]
	public object Config()
	{
		return MonitoringEntityConfig.GetAll();
	}

	[AcceptVerbs("GET")]
	[Route("dependentPersistentModelsWithConfigIds")]
	public object DependentPersistentModelsWithConfigIds()
	{
		return MonitoringEntityConfig.GetDependentPersistentModelsWithConfigIds();
	}

	[AcceptVerbs("GET")]
	[Route("sync/getQueueObjects")]
	public object GetQueueObjects(Guid syncId)
	{
		// Forwards the syncId; the queue contents come from SyncQueue as compact items.
		return SyncQueue.GetObjectsAsCompactItems(syncId);
	}

	[AcceptVerbs("GET")]
	[Route("sync/getQueueObjectsId")]
	public object GetQueueObjectsId(Guid syncId)
	{
		return SyncQueue.GetObjectsId(syncId);
	}

	[AcceptVerbs("POST")]
	[Route("sync/recreateQueue")]
	public ApiResponse RecreateQueue([FromBody] JObject paramsObjects)
	{
		// syncId and the list of object ids both come from the body; the ids are strings.
		var syncId           = paramsObjects["syncId"].ToJsonString().DeserializeFromJson<Guid>();
		var queueObjectsIdes = paramsObjects["queueObjects"].ToJsonString().DeserializeFromJson<string[]>();

		// When no queue exists for the syncId, nothing is fetched and an error response is
		// returned.
		if (SyncQueue.Has(syncId))
		{
			var type    = SyncQueue.GetMonitoringEntityType(syncId);
			var objects = new List<Object>();
			// Each id is fetched as the queue's monitoring entity type; ids that fetch null are
			// dropped and order is kept, so ids a, b, c with b missing rebuild the queue as a, c.
			foreach (string id in queueObjectsIdes)
			{
				var obj = EntityHelper.Fetch(type, id);
				if (obj != null)
					objects.Add(obj);
			}

			SyncQueue.Recreate(syncId, objects);
			return new ApiResponse(ApiResponse.SUCCESS, $@"monitoring entity queue recreated for sync id:{syncId}");
		}

		return new ApiResponse(ApiResponse.ERROR, $@"No monitoring entities are syncing with sync id:{syncId}");
	}

	[AcceptVerbs("GET")]
	[Route("stats/compute")]
	public bool ComputeDetailedStats()
	{
		// Returns whatever flag EntityTrackingStatistics.Compute reports.
		return EntityTrackingStatistics.Compute(false, true);
	}

	[AcceptVerbs("GET")]
	[Route("stats/push")]
	public bool Push(int id = 0, bool compute = false)
	{
		// id defaults to 0 and compute to false when the query string omits them.
		return EntityTrackingStatistics.Push(id, compute);
	}

	[AcceptVerbs("GET")]
	[Route("stats/get")]
	public List<AddOn> GetEntityTrackingStats()
	{
		// Returns null when no statistics are available, otherwise the AddOn values.
		return EntityTrackingStatistics.Get()?.Values.ToList();
	}

	[AcceptVerbs("GET")]
	[Route("forceReInitializeEntityTrackingLicensing")]
	public bool ForceReInitializeEntityTrackingLicensing()
	{
		return CostableEntityLicenser.Initialize(true);
	}

	[AcceptVerbs("GET")]
	[Route("getTotalTokensRequiredToEnableTrialEntities")]
	public float GetTotalTokensRequiredToEnableTrialEntities(int edition)
	{
		// Adds up, over add-on cards that are not hidden and have statistics for their entityId,
		// the tokens each needs to enable trial entities at the given edition. For example,
		// visible cards needing 5 and 2.5 give 7.5.
		float tokensRequired      = 0;
		var   entitiesCurrentCount = EntityTrackingStatistics.Get();

		foreach (var addOnInfo in AddonInfoCardsConfig.AddOnInfoCardsCache.Values)
			if (!addOnInfo.pricingInfo.isHidden && entitiesCurrentCount.ContainsKey(addOnInfo.entityId))
				tokensRequired += entitiesCurrentCount[addOnInfo.entityId].GetTotalRequiredTokensToEnableTrialEntities(edition);

		return tokensRequired;
	}

	/// <summary>
	/// An empty or missing selection returns success without any check. Otherwise
	/// AddOn.CanAutoEnableAddOns decides against the purchased tokens, and its flag, message and
	/// recommendations form the response.
	/// </summary>
	[AcceptVerbs("POST")]
	[Route("canAutoEnableAddOns")]
	public ApiResponse CanAutoEnableAddOns([FromBody] JObject paramsObj)
	{
		float    currentlyPurchasedTokens = (float) paramsObj["currentlyPurchasedTokens"];
		string[] selectedAddOnLst         = paramsObj["selectedAddOns"].ToJsonString().DeserializeFromJson<string[]>();

		if (selectedAddOnLst == null || selectedAddOnLst.Count() == 0)
			return ApiResponse.Success("Null or empty list passed");

		var (canAutoEnable, remainingTokens, response, recommendations) = AddOn.CanAutoEnableAddOns(selectedAddOnLst, currentlyPurchasedTokens);

		Log.Info(nameof(canAutoEnable) + " => " + canAutoEnable + " | " +
		         nameof(remainingTokens) + " => " + remainingTokens + " | " +
		         nameof(response) + " => " + response);

		return new ApiResponse(canAutoEnable, response, recommendations);
	}

	/// <summary>
	/// Marks every known identifier to auto-enable on purchase. Unknown identifiers are logged and
	/// skipped, and the response is success either way.
	/// </summary>
	[AcceptVerbs("POST")]
	[Route("markAddOnsToAutoEnable")]
	public ApiResponse MarkAddOnsToAutoEnable([FromBody] JObject paramsObj)
	{
		string[] selectedAddOnLst = paramsObj["selectedAddOns"].ToJsonString().DeserializeFromJson<string[]>();
		// The selection is logged before the empty check, so a null list is also logged.
		Log.Info("selectedAddOns: " + selectedAddOnLst.ToJsonString(true));


		if (selectedAddOnLst == null || selectedAddOnLst.Count() == 0)
			return ApiResponse.Success("Null or empty list passed!");

		var addOnLst = CostableEntityLicenser.GetAddOns();
		foreach (string identifier in selectedAddOnLst)
		{
			if (addOnLst.ContainsKey(identifier))
			{
				addOnLst[identifier].SetAutoEnableOnPurchase();
			}
			else
			{
				Log.Error("AddOn: " + identifier + " not available!");
			}
		}

		return ApiResponse.Success();
	}

	/// <summary>
	/// Uses the same check as CanAutoEnableAddOns, limited to entities that are free units or on
	/// hold for not having enough tokens, with an optional edition filter.
	/// </summary>
	[AcceptVerbs("POST")]
	[Route("canTryEnableAddOnsOnRenew")]
	public ApiResponse CanTryEnableAddOnsOnRenew([FromBody] JObject paramsObj)
	{
		float    currentlyPurchasedTokens = (float) paramsObj["currentlyPurchasedTokens"];
		string[] selectedAddOnLst         = paramsObj["selectedAddOns"].ToJsonString().DeserializeFromJson<string[]>();

		if (selectedAddOnLst == null || selectedAddOnLst.Count() == 0)
			return ApiResponse.Success("Null or empty list passed");

		int? edition    = paramsObj["edition"]?.ToObject<int?>();
		// A missing edition stays null because a null comparison is false; 0 or a negative value
		// also becomes null, while 2 stays 2.
		if(edition <= 0) // if edition <= 0 then entity doesn't have option to filter with edition
			edition = null;
		
		var (canTryEnable, remainingTokens, response, recommendations) = AddOn.CanAutoEnableAddOns(selectedAddOnLst, currentlyPurchasedTokens, Restrictions.Where<ICostableEntity>(e => e.IsFreeUnit || e.CostingOnHoldReason == (int)CostingOnHoldReason.HasNotEnoughTokensToEnable), edition);

		Log.Info("canAutoEnable" + " => " + canTryEnable + " | " +
		         nameof(remainingTokens) + " => " + remainingTokens + " | " +
		         nameof(response) + " => " + response);

		return new ApiResponse(canTryEnable, response, recommendations);
	}

	/// <summary>
	/// Marks every known identifier to try enabling on renew, logs and skips unknown ones, and
	/// always reports success.
	/// </summary>
	[AcceptVerbs("POST")]
	[Route("markAddOnsToTryEnableOnRenew")]
	public ApiResponse MarkAddOnsToTryEnableOnRenew([FromBody] JObject paramsObj)
	{
		string[] selectedAddOnLst = paramsObj["selectedAddOns"].ToJsonString().DeserializeFromJson<string[]>();
		Log.Info("selectedAddOns: " + selectedAddOnLst.ToJsonString(true));

		if (selectedAddOnLst == null || selectedAddOnLst.Count() == 0)
			return ApiResponse.Success("Null or empty list passed!");

		var addOnLst = CostableEntityLicenser.GetAddOns();
		foreach (string identifier in selectedAddOnLst)
		{
			if (addOnLst.ContainsKey(identifier))
				addOnLst[identifier].SetCanTryEnableOnRenew();
			else
				Log.Error("AddOn: " + identifier + " not available!");
		}

		return ApiResponse.Success();
	}
}
