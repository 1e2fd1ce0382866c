/*
 * Upgrades the Essentials plugin's database, caches and config files in two phases, each an
 * ordered list of named steps passed to one shared BatchExecutionTracker whose id is built from
 * the product version and plugin name. DoPreLoadPatch first checks that the updated schema can be
 * read and stops if it cannot; it then takes a dump and table snapshots before rewriting primary
 * keys, renaming columns, setting column defaults and rebuilding user delegation data. DoPatch
 * runs later, adds a few more steps and always ends the tracker with Done. Each step is a static
 * method returning bool, and most catch and log their own exceptions and return false. Several
 * steps depend on earlier ones, so their order in the two sequences matters.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Authentication.Models;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using Zalmevan.ProductCore.DataBase.Retention;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.Delegation.RolesExpand;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics;
using Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Mgmt.Template;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.MigrationHandler;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.ProductLabels;
using Zalmevan.ProductCore.Essentials.ProductSearch;
using Zalmevan.ProductCore.Essentials.PropertyNotifications;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.Persistence;
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using Npgsql;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Helpers.Patch
{
	/// <summary>
	/// Every member is static, so the class only groups the upgrade steps; the two fields below are
	/// set once by the static constructor before any step can run.
	/// </summary>
	public class Essentials_Version_5136_to_6000
	{
		/// <summary>
		/// One tracker shared by NoPatch, DoPreLoadPatch and DoPatch; each Execute call passes a
		/// step key string and a Func&lt;bool&gt;.
		/// </summary>
		private static BatchExecutionTracker _batchExecutionTracker;
		/// <summary>
		/// For product version V the id is "Patch-V-" followed by the Essentials plugin name; the
		/// cache key checked in DoPreLoadPatch is this same id with "BatchProgress-" in front.
		/// </summary>
		private static string patchId;

		/// <summary>
		/// Builds patchId first because the tracker is created with it.
		/// </summary>
		static Essentials_Version_5136_to_6000()
		{
			patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.Essentials.name;
			_batchExecutionTracker = new BatchExecutionTracker(patchId);
		}

		/// <summary>
		/// Hands the no-upgrade case to the tracker; the steps in this class are not called on this
		/// path.
		/// </summary>
		public static void NoPatch()
		{
			_batchExecutionTracker.NoPatch();
		}

		/// <summary>
		/// First phase of the upgrade. Steps run in the order written, and some depend on earlier
		/// ones: AdminEntityTrackingPatch fills the Account TableCache that
		/// UpdateAllowedProductsInfo reads, PatchUserDelegationSettings gives container_id the
		/// Guid.Empty default that PatchVirtualTenantFunctionality uses to find unmigrated rows,
		/// and RoleExpandPatchForCustomRolesBefore6000 skips the profiles that
		/// PatchVirtualTenantFunctionality marks deprecated.
		/// </summary>
		public static void DoPreLoadPatch()
		{
			// The whole phase is skipped when the tracker reports no pending step.
			if (_batchExecutionTracker.HasAnyPendingTask())
			{
				try
				{
					Log.Info("Patching...");
					// The progress key is "BatchProgress-" + patchId; only when it is absent is
					// the "Version-<productVersion>-Update" cache entry set to 1.
					if (!CacheManager.HasKey("BatchProgress-Patch-" + InstallationConfig.productVersion + "-" + Plugin.Essentials.name))
					{
						CacheManager.Put("Version-" + InstallationConfig.productVersion + "-Update", 1);
					}
					// The schema check goes first. It sets
					// PersistentManager.updateSchemaIsOnError, which the next line reads.
					_batchExecutionTracker.Execute("checkUpdateSchemaOccuredCorrectly", checkUpdateSchemaOccuredCorrectly);
					// When the schema cannot be read, the phase returns before the backup and
					// before every later step, so no table is changed on top of a failed schema
					// update.
					if (PersistentManager.updateSchemaIsOnError)
					{
						return;
					}

					// The dump and the table snapshot are taken before any step that drops columns
					// or rewrites primary keys, so both hold the pre-upgrade data.
					_batchExecutionTracker.Execute("SafetyBackup", SafetyBackup);
					_batchExecutionTracker.Execute("ProductCoreSnapshot", ProductCoreSnapshot);
					_batchExecutionTracker.Execute("AdminEntityTrackingPatch", AdminEntityTrackingPatch);
					_batchExecutionTracker.Execute("PrimarykeyConstraintPath", PrimarykeyConstraintPath);
					_batchExecutionTracker.Execute("UpdateConfigProfileUsedDB", UpdateConfigProfileUsedDB);
					_batchExecutionTracker.Execute("PatchForWorkflowProfile", PatchForWorkflowProfile);
					// The number is appended to the key string, giving
					// "PatchUserDelegationSettings24". The keys built with "+ 10", "+ 3", "+ 2"
					// and "+ 1" below get their numbers the same way.
					_batchExecutionTracker.Execute("PatchUserDelegationSettings" + 24, PatchUserDelegationSettings);
					_batchExecutionTracker.Execute("UpdateAllowedProductsInfo", UpdateAllowedProductsInfo);
					_batchExecutionTracker.Execute("ManagementProfileDetailsExpandRulesForReportFileterUsed", ManagementProfileDetailsExpandRulesForReportFileterUsed);
					// Needs the column layout that PatchUserDelegationSettings leaves, and it must
					// finish before RoleExpandPatchForCustomRolesBefore6000, which filters on the
					// isDeprecated flag this step sets.
					_batchExecutionTracker.Execute("PatchVirtualTenantFunctionality" + 10, PatchVirtualTenantFunctionality);
					_batchExecutionTracker.Execute("RoleExpandPatchForCustomRolesBefore6000", RoleExpandPatchForCustomRolesBefore6000);
					_batchExecutionTracker.Execute("UpdateReportIdsForReportsMovedInsideReportGroup" + 3, UpdateReportIdsForReportsMovedInsideReportGroup);
					_batchExecutionTracker.Execute("UpdateUiTipsSettingsProfileType", UpdateUiTipsSettingsProfileType);
					_batchExecutionTracker.Execute("RemoveDeletedReportInLinkInLinkCLickTable", RemoveDeletedReportInLinkInLinkCLickTable);
					_batchExecutionTracker.Execute("RemoveDeletedReportInTopSearchTable", RemoveDeletedReportInTopSearchTable);
					// Runs after RoleExpandPatchForCustomRolesBefore6000, which has already
					// rebuilt the board item key when service_id was missing from it.
					_batchExecutionTracker.Execute("DropTableInFirstSetup" + 2, DropTableInFirstSetup);
					
					// These steps run only in dev mode. ResetDefaultFilters and the board file
					// reset live here, so outside dev mode those files are reset only through
					// DropTableInFirstSetup.
					if (AppConfig.IsDevMode)
					{
						_batchExecutionTracker.Execute("DevRenameProductUserDataSourcetable", DevRenameProductUserDataSourcetable);
						_batchExecutionTracker.Execute("DevRenameMicroserviceCacheKey", DevRenameMicroserviceCacheKey);
						_batchExecutionTracker.Execute("CleanPartialNameDPMs", CleanPartialNameDPMs);
						_batchExecutionTracker.Execute("UpdateInternalRolesInUserDelegationSettings", UpdateInternalRolesInUserDelegationSettings);
						_batchExecutionTracker.Execute("DevPatch_DeleteComputedLicenseDetails", DevPatch_DeleteComputedLicenseDetails);
						_batchExecutionTracker.Execute("DevPatch_FullAccessIdChange", DevPatch_FullAccessIdChange);
						_batchExecutionTracker.Execute("ResetDefaultFilters", ResetDefaultFilters);
						_batchExecutionTracker.Execute("ResetReportboardRelatedFileModifiedTime", ResetReportboardRelatedFileModifiedTime);
						_batchExecutionTracker.Execute("RecreateTriggerColumn", RecreateTriggerColumn);
						_batchExecutionTracker.Execute("UpdateCPIAuditColumnTypeToInt", UpdateCPIAuditColumnTypeToInt);
						_batchExecutionTracker.Execute("DevBoardItemDependentItemsRenameColumns", DevBoardItemDependentItemsRenameColumns);
					}
					_batchExecutionTracker.Execute("DeleteDefaultSelectedColumnEntries", DeleteDefaultSelectedColumnEntries);
					_batchExecutionTracker.Execute("CreateDefaultBackups", CreateDefaultBackups);
					// The authentication switch and the DPM default values run only outside dev
					// mode, the reverse of the block above.
					if (!AppConfig.IsDevMode)
					{
						_batchExecutionTracker.Execute("ConfigurePostgresAuthToScramSha256", ConfigurePostgresAuthToScramSha256);
						_batchExecutionTracker.Execute("UpdateDefaultValuesForDPMTables", UpdateDefaultValuesForDPMTables);
					}
					// UpdateDefaultValuesForPortalId returns once its three default values are
					// set; the alert table work it starts runs on a background task and its
					// outcome does not reach the tracker.
					_batchExecutionTracker.Execute("UpdateDefaultValuesForPortalId" + 1, UpdateDefaultValuesForPortalId);
					_batchExecutionTracker.Execute("UpdateDefaultValueForReportsFilterTable", UpdateDefaultValueForReportsFilterTable);
					
					
					// Logs the tracker's execution info for the plugin as compact JSON after the
					// last step.
					Log.Info("Patch progress DoPreLoadPatch " + Plugin.Essentials.name + ": " + BatchExecutionTracker.GetExecutionInfo(Plugin.Essentials.name).ToJsonString(isPrettyFormat: false));
				}
				catch (Exception exceptionInstance)
				{
					Log.Exception(exceptionInstance);
				}
			}
		}

		/// <summary>
		/// Second phase, run after the first. Its finally block calls Done whether the steps
		/// succeed or throw.
		/// </summary>
		public static void DoPatch()
		{
			if (_batchExecutionTracker.HasAnyPendingTask())
			{
				try
				{
					Log.Info("Patching...");
					// Shows the patch message in the plugin load progress while these steps run.
					PluginStateController.UpdateLoadProgress("Performing Patch...");
					if (AppConfig.IsDevMode)
					{
						_batchExecutionTracker.Execute("UpdateBoardItemDelegationType", UpdateBoardItemDelegationType);
					}
					
					_batchExecutionTracker.Execute("RemoveOldTempAlertTriggerTaskDetail", RemoveOldTempAlertTriggerTaskDetail);
					// The "+ 2" gives the key "CopyCustomLabelsToNewTable2".
					_batchExecutionTracker.Execute("CopyCustomLabelsToNewTable" + 2, CopyCustomLabelsToNewTable);

					Log.Info("Patch progress DoPatch " + Plugin.Essentials.name + ": " + BatchExecutionTracker.GetExecutionInfo(Plugin.Essentials.name).ToJsonString(isPrettyFormat: false));
				}
				catch (Exception exceptionInstance)
				{
					Log.Exception(exceptionInstance);
				}
				finally
				{
					// Done runs even when a step throws, so the tracker is always closed after
					// this phase runs.
					_batchExecutionTracker.Done();
				}
			}
		}

		/// <summary>
		/// Dev-only. Rewrites profile_id values in user delegation settings with raw SQL, 108 to
		/// 100 and then 2001 to 200. It has no catch, so SQL errors propagate to the caller, and it
		/// returns true otherwise.
		/// </summary>
		public static bool DevPatch_FullAccessIdChange()
		{
			using (ISession session = DBService.GetSession())
			{
				session.CreateSQLQuery("update productcore_delegation_user_delegation_settings set profile_id = 100 where profile_id=108").ExecuteUpdate();
				session.CreateSQLQuery("update productcore_delegation_user_delegation_settings set profile_id = 200 where profile_id=2001").ExecuteUpdate();
			}
			return true;
		}

		/// <summary>
		/// Removes the cached computed license details; returns false only if the cache delete
		/// throws.
		/// </summary>
		public static bool DevPatch_DeleteComputedLicenseDetails()
		{
			try
			{
				CacheManager.Delete("Computed-License-Details");
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
			}
			return false;
		}

		/// <summary>
		/// Runs its body only while the board table's primary key lacks service_id, so once the key
		/// is rebuilt later runs do nothing and return true. The four board tables are emptied
		/// before the keys change, so the new composite keys are built on empty tables. The old
		/// board_id column is dropped and boardid is renamed into its place, each key gets
		/// service_id in front, the in-memory board cache is replaced with an empty dictionary, and
		/// the board-related Excel files get their modified times reset.
		/// </summary>
		private static bool DropTableInFirstSetup()
		{
			try
			{
				if (!DbPatchHelper.GetPrimaryKeyColumns("productcore_reportboard_board").Contains("service_id"))
				{
					Log.Info("Deleting Reportboard: The report board tables deleting for new product during patch....");
					DBService.DeleteDatabaseItems<Board>();
					DBService.DeleteDatabaseItems<BoardTab>();
					DBService.DeleteDatabaseItems<BoardCategory>();
					DBService.DeleteDatabaseItems<BoardItem>();
					DbPatchHelper.DropColumn(typeof(Board), "board_id");
					DbPatchHelper.RenameColumnName(typeof(Board), "boardid", "board_id");
					DbPatchHelper.UpdatePrimaryKey("productcore_reportboard_board", new List<string> { "service_id", "board_id" });
					DbPatchHelper.UpdatePrimaryKey("productcore_reportboard_board_tab", new List<string> { "service_id", "board_id", "tab_id" });
					DbPatchHelper.UpdatePrimaryKey("productcore_reportboard_board_category", new List<string> { "service_id", "board_id", "category_id", "tab_id" });
					DbPatchHelper.UpdatePrimaryKey("productcore_reportboard_board_item", new List<string> { "service_id", "board_id", "category_id", "tab_id", "id", "type", "seq_id" });
					Essentials.ReportBoard.ReportBoard.BoardTableCache = new Dictionary<int, Dictionary<int, Board>>();
					ResetReportboardRelatedFileModifiedTime();
				}
				return true;
			}
			catch (Exception ex)
			{
				Log.Error("The DropTableInFirstSetup is returns error : " + ex);
				return false;
			}
		}

		/// <summary>
		/// Tests the schema by loading every Attributes and DynamicTableMetaDataInfo row through
		/// NHibernate criteria. The lists are not used further; only whether the query throws
		/// matters. The result goes into PersistentManager.updateSchemaIsOnError, which
		/// DoPreLoadPatch checks.
		/// </summary>
		public static bool checkUpdateSchemaOccuredCorrectly()
		{
			try
			{
				IList<Attributes> attributesData;
				IList<DynamicTableMetaDataInfo> dynamicTableMetaDatas;
				using (ISession session = DBService.GetSession())
				{
					attributesData = session.CreateCriteria<Attributes>().List<Attributes>();
					dynamicTableMetaDatas = session.CreateCriteria<DynamicTableMetaDataInfo>().List<DynamicTableMetaDataInfo>();
				}
				PersistentManager.updateSchemaIsOnError = false;
				return true;
			}
			catch (Exception e)
			{
				// Marks the schema as broken so DoPreLoadPatch stops right after this step.
				PersistentManager.updateSchemaIsOnError = true;
				Log.Exception(e, "Important: UpdateSchema not done properly");

				// Recreates the "updates" folder under the Persistence plugin's config directory
				// if it is missing. ExceptionUtil.Try wraps this, so a failure here does not
				// replace the false result.
				ExceptionUtil.Try(() =>
				{
					var configDirectoryCol = Plugin.Persistence.configDirectory + "\\updates";
					if (!Directory.Exists(configDirectoryCol))
					{
						Log.Info("Creating updates folder again as updateSchema failed");
						Directory.CreateDirectory(configDirectoryCol);
					}
				});
				return false;
			}
		}
		#region Fixes for Persistence Patch Failures

		/// <summary>
		/// Dumps the database before any schema change, but only when the install drive has more
		/// than twice the estimated dump size free. For example, a 10 GB estimate needs more than
		/// 20 GB free. It returns true even when space is short or the dump fails, so a missing
		/// backup never blocks the later steps.
		/// </summary>
		private static bool SafetyBackup()
		{
			try
			{
				if (WindowsUtil.GetDriveFreeSpace(ProductFolder.installedRoot) > 2 * BackupHelper.approxDumpSize())
				{
					// Publishes a runtime action with progress so the product reports that a
					// database backup is under way while the dump runs.
					var action = new ActionInfo()
					{
						Name = "Database Backup",
						Title = "ZalmeVan is currently backup your database, This process might take a while based on your environment size. You can check back the product later!",
						action = ConfiguredAction.DbBackup,
						Description = "backup the database",
						HasProgress = true
					};
					ActionInfo.SetRuntimeAction(action);

					DirectoryUtil.CreateDirectoryIfNotExist(ProductFolder.backupRoot);

					var backupFile = Path.Combine(ProductFolder.backupRoot, "v5136backup.dmp");

					var backupManager = new PgsqlBackupManager();
					// Registers the backup manager as the current progress tracker before
					// ExecuteDump starts, so the monitor can follow the dump as it runs.
					PgSqlMonitor.CurrentProgressTracker = backupManager;
					var success = backupManager.ExecuteDump(backupFile);

					if (!success)
					{
						Log.Error("Backup failed");
					}
				}
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
			}

			// Clears the runtime action after the try/catch, so it is removed whether the dump
			// ran, was skipped or threw.
			ActionInfo.ClearRuntimeAction();

			return true;
		}

		/// <summary>
		/// For each plugin, resets the modified time of up to three board-related Excel files, each
		/// only if ExcelLoader finds it. An exception stops the loop, so later plugins are skipped,
		/// and the step returns false.
		/// </summary>
		private static bool ResetReportboardRelatedFileModifiedTime()
		{
			try
			{
				foreach (var plugin in Plugin.GetPlugin.Values)
				{
					var filePath = plugin.configDirectory + "/reportBoard.xls";
					if (ExcelLoader.FileExists(filePath))
					{
						LocalUtil.HardResetFileModifiedTime(filePath);
					}

					filePath = plugin.configDirectory + "/detailedViewConfig.xls";
					if (ExcelLoader.FileExists(filePath))
					{
						LocalUtil.HardResetFileModifiedTime(filePath);
					}

					filePath = plugin.configDirectory + "/management/managementFunctions.xls";
					if (ExcelLoader.FileExists(filePath))
					{
						LocalUtil.HardResetFileModifiedTime(filePath);
					}
				}				
				return true;
			}
			catch (Exception e)
			{
				Log.Error("Exception while reseting file modified time for reportboard related files. " + e);
				return false;
			}
		}

		/// <summary>
		/// Changes the NotificationTrigger column handled by DbPatchHelper.VarChar255ToText, the
		/// message column named in the log text, from varchar(255) to text.
		/// </summary>
		private static bool RecreateTriggerColumn()
		{
			try
			{
				DbPatchHelper.VarChar255ToText(typeof(NotificationTrigger));
				return true;
			}
			catch (Exception e)
			{
				Log.Error("Exception while recreating notification trigger message column. " + e);
				return false;
			}
		}

		/// <summary>
		/// Passes straight through to PgsqlBackupConfig, which sets up the default backup
		/// configuration and gives the result.
		/// </summary>
		private static bool CreateDefaultBackups() => PgsqlBackupConfig.CreateDefaultBackups();

		/// <summary>
		/// Lists every table whose name starts with the ProductCore module name, matched
		/// case-insensitively through ILIKE and the trailing %. Each one is copied to a table named
		/// "v5136_" plus its name. For example, a table "productcore_x" is cloned to
		/// "v5136_productcore_x".
		/// </summary>
		private static bool ProductCoreSnapshot()
		{
			try
			{
				using ISession session = DBService.GetSession();
				var query = $@"SELECT tablename FROM pg_tables WHERE tablename ILIKE '{ModulesEnum.ProductCore}%' ";
				IList<string> tableNameList = session.CreateSQLQuery(query)
													 .List<string>();

				foreach (var tableName in tableNameList)
					DBService.CloneTable(tableName, $"v5136_{tableName}", null);
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}
		
		/// <summary>
		/// Moves PostgreSQL client authentication from md5 to scram-sha-256. This runs only outside
		/// dev mode.
		/// </summary>
		private static bool ConfigurePostgresAuthToScramSha256() => PgsqlManager.UpdateAuthMethod("md5", "scram-sha-256");

		/// <summary>
		/// Deletes the ProfiledReportAttributes rows whose profileId is 0 and whose configType is
		/// SelectedColumns. The bare catch turns any error into false without logging it.
		/// </summary>
		private static bool DeleteDefaultSelectedColumnEntries()
		{
			try
			{
				DBService.DeleteDatabaseItems<ProfiledReportAttributes>(Restrictions.Conjunction()
																				   .Add(Restrictions.Eq("profileId", 0L))
																				   .Add(Restrictions.Eq("configType", (int)ProfiledAttributesConfigTypes.SelectedColumns)));
				return true;
			}
			catch
			{
				return false;
			}
		}
		#endregion
		#region Non-Priority Patches
		/// <summary>
		/// Dev-only. Moves the cached microservice license from the "_new15" key to the plain key.
		/// The new key is written before the old one is deleted, so the value stays in the cache
		/// throughout.
		/// </summary>
		public static bool DevRenameMicroserviceCacheKey()
		{
			if (CacheManager.HasKey("Computed-MicroserviceItem-License_new15"))
			{
				var microserviceLicenseDetail = CacheManager.Get<MicroserviceLicenseDetail>("Computed-MicroserviceItem-License_new15");
				CacheManager.Put("Computed-MicroserviceItem-License", microserviceLicenseDetail, true);
				CacheManager.Delete("Computed-MicroserviceItem-License_new15", true);
			}
			return true;
		}

		/// <summary>
		/// Dev-only. Drops the old data source config table when it exists and is a no-op
		/// otherwise.
		/// </summary>
		public static bool DevRenameProductUserDataSourcetable()
		{
			if (DBService.CheckTableExists("common_settings_data_source_config"))
			{
				DBService.DropTable("common_settings_data_source_config");
			}
			return true;
		}
		
		#region Remove partial named DPM tables
		/// <summary>
		/// Removes dynamic persistent model metadata whose persistentModel contains no '.', reading
		/// up to 1000 such rows. For each row it removes the attribute caches and, when inputInfo
		/// is set, records the input-info hash keyed by model name. Dictionary.Add throws on a
		/// duplicate model name, which sends the step to the catch and returns false before
		/// anything is deleted. The delete and the relation cache removal run only when at least
		/// one model was found.
		/// </summary>
		public static bool CleanPartialNameDPMs()
		{
			try
			{
				var idsToRemove = new List<string>();
				Dictionary<string, int> PersistentModelInputInfoHash = new Dictionary<string, int>();
				var criterion = Restrictions.Conjunction()
							.Add(Restrictions.Not(Restrictions.Like("persistentModel", "%.%")));
				var needToRemoveDBListItems = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(criterion, top: 1000).ToList();
				foreach (var needToRemoveDBListItem in needToRemoveDBListItems)
				{
					var modelName = needToRemoveDBListItem.persistentModel;
					if (needToRemoveDBListItem.inputInfo != null)
						PersistentModelInputInfoHash.Add(modelName, needToRemoveDBListItem.inputInfo.GetInputInfoHash());
					idsToRemove.Add(modelName);
					AttributesCache.RemoveCachesForDynamicPersistentModel(modelName);
				}

				if (idsToRemove.Count > 0)
				{
					var cr4 = Restrictions.In("persistentModel", idsToRemove);
					DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(cr4);
					PersistentModelRelationCache.Remove(PersistentModelInputInfoHash);
				}
				return true;
			}
			catch (Exception e)
			{
				Log.Error(e.ToJsonString(true));
				return false;
			}
		}
		#endregion
		#region UpdateDelegationSettings
		/// <summary>
		/// Dev-only. Sets ruleType to 0 on every delegation setting of each super admin among the
		/// first 1000 accounts. It has no try/catch, so a failing update propagates to the caller.
		/// </summary>
		public static bool UpdateInternalRolesInUserDelegationSettings()
		{
			var superAdmins = DBService.FetchDatabaseItems<Account>(top: 1000).Where(x => x.isSuperAdmin);
			foreach (var superAdmin in superAdmins)
			{
				foreach (var delegationSetting in DBService.FetchDatabaseItems<UserDelegationSettings>(Restrictions.Where<UserDelegationSettings>(x => x.userProfileId == superAdmin.id), top: 1000))
				{
					delegationSetting.ruleType = 0;
					DBService.Update(delegationSetting);
				}
			}
			return true;
		}
		#endregion
		/// <summary>
		/// Deletes all Board rows and logs how many were removed.
		/// </summary>
		public static bool DeleteBoardData()
		{
			try
			{
				var count = DBService.DeleteDatabaseItems<Board>();
				Log.Info($"Removed {count} board data");
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}

		/// <summary>
		/// For each of the two audit columns, sets the default to 0 before changing the column type
		/// to int, targetId first and then targetIdType.
		/// </summary>
		private static bool UpdateCPIAuditColumnTypeToInt()
		{
			try
			{
				DbPatchHelper.UpdateDefaultValueForColumn(typeof(ConfigurationProfileAudit), nameof(ConfigurationProfileAudit.targetId), 0);
				DbPatchHelper.UpdateColumnType(typeof(ConfigurationProfileAudit), nameof(ConfigurationProfileAudit.targetId), "int");
				DbPatchHelper.UpdateDefaultValueForColumn(typeof(ConfigurationProfileAudit), nameof(ConfigurationProfileAudit.targetIdType), 0);
				DbPatchHelper.UpdateColumnType(typeof(ConfigurationProfileAudit), nameof(ConfigurationProfileAudit.targetIdType), "int");
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}

		/// <summary>
		/// Acts only while the old entry_source_type column still exists in the roles map table.
		/// For both board item types it drops the underscore form of partitionType and then renames
		/// entry_source_type to that name; the drop has to come first so the rename does not clash
		/// with an existing column. ToLower on the literal leaves it unchanged.
		/// </summary>
		private static bool DevBoardItemDependentItemsRenameColumns()
		{
			try
			{
				var columnName = "entry_source_type".ToLower();
				if (DbPatchHelper.CheckColumnExists(BoardItemsByRolesMap.tableName, columnName))
				{
					DbPatchHelper.DropColumn(typeof(BoardItemsWithDependentItems), "partitionType".CamelCaseToUnderscroreCase());
					DbPatchHelper.DropColumn(typeof(BoardItemsByRoles), "partitionType".CamelCaseToUnderscroreCase());
					DbPatchHelper.RenameColumnName(typeof(BoardItemsWithDependentItems), columnName, "partitionType".CamelCaseToUnderscroreCase());
					DbPatchHelper.RenameColumnName(typeof(BoardItemsByRoles), columnName, "partitionType".CamelCaseToUnderscroreCase());
				}
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}

		/// <summary>
		/// Outside dev mode, gives three DynamicTableMetaDataInfo columns defaults: the MergedView
		/// category, a fixed UTC creation time and showSourceSeparation true.
		/// </summary>
		public static bool UpdateDefaultValuesForDPMTables()
		{
			try
			{
				DbPatchHelper.UpdateDefaultValueForColumn(typeof(DynamicTableMetaDataInfo), nameof(DynamicTableMetaDataInfo.dynamicPersistentModelCategory), DynamicPersistentModelCategory.MergedView);
				DbPatchHelper.UpdateDefaultValueForColumn(typeof(DynamicTableMetaDataInfo), nameof(DynamicTableMetaDataInfo.createdTime), new DateTime(2025, 1, 1, 5, 0, 0, DateTimeKind.Utc));
				DbPatchHelper.UpdateDefaultValueForColumn(typeof(DynamicTableMetaDataInfo), nameof(DynamicTableMetaDataInfo.showSourceSeparation), true);
				Log.Info("added default values for DynamicTableMetaDataInfo");
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}
		
		/// <summary>
		/// Sets default 1 for the portal or service id columns of scheduled reports, alert policies
		/// and retention config. It then starts the alert table rename, the alert count view work
		/// and the id sequence reseed, in that order, on a background task that is not awaited. The
		/// step returns true once the defaults are set, and the three background results are
		/// discarded.
		/// </summary>
		public static bool UpdateDefaultValuesForPortalId()
		{
			try
			{
				DbPatchHelper.UpdateDefaultValueForColumn(typeof(ScheduledReportInfo), nameof(ScheduledReportInfo.addedFromPortal), 1);
				DbPatchHelper.UpdateDefaultValueForColumn(typeof(AlertPolicy), "addedFromPortal", 1);
				DbPatchHelper.UpdateDefaultValueForColumn(typeof(RetentionConfig), nameof(RetentionConfig.ServiceId), 1);
				Task.Run(() =>
				{
					UpdateAlertsTableIDColName();
					UpdateAlertsCountTableIDColAndViews();
					AlertIdSequenceCachePatch();
				});

				Log.Info("added default values for portalId for alerts,scheduledreports and alertPolicy");
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}

		/// <summary>
		/// Acts only when both the old alert label table and the new label table exist. For each
		/// user-defined AlertLabel, among the first 1000, it builds a Label and stores it through
		/// ConfigurationProfileInfo.PreserveObject&lt;Label&gt;, called by reflection.
		/// </summary>
		public static bool CopyCustomLabelsToNewTable()
		{
			try
			{
				if (DBService.CheckTableExists("productcore_alert_label")) 
				{
					if (DBService.CheckTableExists("productcore_label")) 
					{
						var actionName = AccountManager.GetAuditActionName(ModulesEnum.Alerting, SubModulesEnum.Account_Policy, ActionName.Account_Policy_addLabel);
						// Loads up to 1000 audit entries for the add-label action; they are used
						// only to find who created each label.
						var labelsAudit = DBService.FetchDatabaseItems<AccountAudit>(Restrictions.Eq("actionName", actionName), top: 1000).ToList();
						var customLabels = DBService.FetchDatabaseItems<AlertLabel>(Restrictions.Eq("userDefined", true), top: 1000).ToList();

						foreach (var label in customLabels)
						{
							// An audit entry matches when its targetName equals the label name and
							// its targetId equals the label color. With no match, createdBy falls
							// back to 0.
							var audit = labelsAudit.Find(x => x.targetName == label.name && x.targetId == label.color);
							var newLabel = new Label()
							{
								barrierId = 1,
								isGlobal = false,
								color = label.color,
								name = label.name,
								featureMask = 1L,
								createdBy = audit?.whoDidAccountId ?? 0,
								isDefault = false
							};

							// Looks up the public static PreserveObject method and closes it over
							// Label. If the lookup returns null, MakeGenericMethod throws, the
							// catch logs it and the step returns false.
							var method = typeof(ConfigurationProfileInfo).GetMethod("PreserveObject", BindingFlags.Static | BindingFlags.Public)
														.MakeGenericMethod(newLabel.GetType());
							// The Label goes through a JSON round trip, so PreserveObject receives
							// a separate deserialized instance. The invoke result is not used.
							var result = method.Invoke(null, new object[] 
							{
									JsonConvert.DeserializeObject<Label>(newLabel.ToJsonString())
							});
						}
					}
				}
				return true;
			}
			catch (Exception e)
			{
				Log.Exception(e);
				return false;
			}
		}

		/// <summary>
		/// Reseeds SequenceIdGenerator from the current alert and alert policy ids. GetMaxMinValue
		/// gives the maximum at index 0 and the minimum at index 1. Positive ids seed the normal
		/// sequences, and negative temporary ids seed the temp sequences as their absolute values.
		/// </summary>
		public static bool AlertIdSequenceCachePatch()
		{
			long lastAlertId = 0, LastTempAlertid = 0;
			// These starting values are what gets written when the first try fails early: 0 for
			// the alert counters, the custom range start for policies and 0 for temporary
			// policies.
			long MAX_ALERT_POLICY_ID = AlertEngine.CUSTOM_ALERT_POLICY_START_RANGE, TEMP_MAX_ALERT_POLICY_ID = 0;
			try
			{
				// initialising MAX_ALERT_ID & TEMP_MAX_ALERT_ID
				var maxMinVal = DBService.GetMaxMinValue(typeof(Alerts), "alertId");
				// A null result or an empty maximum gives 0, and negative maxima are clamped to 0.
				// For example, a maximum of 57 seeds the "1" alert sequence with 57.
				lastAlertId = (maxMinVal == null) ? 0 : Convert.ToInt64($"{maxMinVal[0]}".IsNullOrEmpty() ? (object)0 : $"{maxMinVal[0]}");
				lastAlertId = (lastAlertId < 0) ? 0 : lastAlertId;
				var minValue = (maxMinVal == null) ? 0 : Convert.ToInt64($"{maxMinVal[1]}".IsNullOrEmpty() ? (object)0 : $"{maxMinVal[1]}");
				// Only a minimum of 0 or below counts as a temporary id. For example, a minimum of
				// -4 is kept and later seeded as 4 under "tempAlert", while a minimum of 3 gives
				// 0.
				LastTempAlertid = (minValue >= 1) ? 0 : minValue;
				maxMinVal = DBService.GetMaxMinValue(typeof(AlertPolicy), "id");
				var maxVal = (maxMinVal == null) ? 0 : Convert.ToInt64(maxMinVal[0].ToString());
				// The policy maximum never drops below CUSTOM_ALERT_POLICY_START_RANGE. If a null
				// element makes ToString throw here, the alert values computed above are kept and
				// the policy values stay at their defaults.
				MAX_ALERT_POLICY_ID = maxVal < MAX_ALERT_POLICY_ID ? MAX_ALERT_POLICY_ID : maxVal;
				minValue = (maxMinVal == null) ? 0 : Convert.ToInt64(maxMinVal[1].ToString());
				TEMP_MAX_ALERT_POLICY_ID = (minValue >= 1) ? 0 : minValue;
			}
			catch (Exception exceptionInstance)
			{ 
				Log.Exception(exceptionInstance, "MAX_ALERT_ID and TEMP_MAX_ALERT_ID initialization error.");
			}
			try
			{
				SequenceIdGenerator.SetCustom<Alerts>(lastAlertId, "1");
				SequenceIdGenerator.SetCustom<Alerts>(LastTempAlertid * -1, "tempAlert");
				// Maxima above the range start are stored as an offset into the custom range. With
				// a start of R and a maximum of R + 12 the sequence is seeded with 12; a maximum
				// at or below R leaves the value at R unchanged.
				if (MAX_ALERT_POLICY_ID > AlertEngine.CUSTOM_ALERT_POLICY_START_RANGE)
					MAX_ALERT_POLICY_ID = MAX_ALERT_POLICY_ID - AlertEngine.CUSTOM_ALERT_POLICY_START_RANGE;
				SequenceIdGenerator.SetCustom<AlertPolicy>(MAX_ALERT_POLICY_ID);
				SequenceIdGenerator.SetCustom<AlertPolicy>(TEMP_MAX_ALERT_POLICY_ID * -1, "tempAlertPolicy");
				return true;
			}
			catch (Exception e)
			{
				Log.Exception(e);
				return false;
			}
		}

		/// <summary>
		/// Gives ReportsFilter.hideInClient a default of false.
		/// </summary>
		public static bool UpdateDefaultValueForReportsFilterTable()
		{
			try
			{
				DbPatchHelper.UpdateDefaultValueForColumn(typeof(ReportsFilter), nameof(ReportsFilter.hideInClient), false);
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}

		/// <summary>
		/// Dev-only. Resets the modified time of each plugin's reportsFilter.xls when it exists.
		/// The first exception stops the loop and returns false.
		/// </summary>
		public static bool ResetDefaultFilters()
		{
			try
			{
				foreach(var plugin in Plugin.GetPlugin.Values)
				{
					var filePath = plugin.configDirectory + "/reportsFilter.xls";
					if (ExcelLoader.FileExists(filePath))
					{
						LocalUtil.HardResetFileModifiedTime(filePath);
					}
				}
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Moves Account rows to objectid as their primary key. A rerun is a no-op because the
		/// first check returns true once that key is in place. The Account id sequence is carried
		/// over, the ids of accounts whose account_status is true are read before any column
		/// changes, the old columns are dropped or renamed, and then every cached account gets its
		/// costing fields and sourceObjectId set from that earlier list.
		/// </summary>
		public static bool AdminEntityTrackingPatch()
		{
			try
			{
				string tableName = PersistentManager.NHibernatePersistentManager.GetTableName(typeof(Account));
				if (DbPatchHelper.GetPrimaryKeyColumns(tableName).Contains("objectId".ToLower())) return true;
				using (ISession session = DBService.GetSession())
				{
					// Seeds SequenceIdGenerator with last_value from the table's "<table>_id_seq"
					// sequence, read before the key change.
					SequenceIdGenerator.SetCustom<Account>(session.CreateSQLQuery($"SELECT last_value FROM {tableName}_{nameof(Account.id).ToLower()}_seq").List<long>()[0]);
				}

				var commonSettingsModelsTable = PersistentManager.NHibernatePersistentManager.GetTableName(typeof(ProductUser));

				var dropPreviousObjectIdSQL = $"ALTER TABLE {tableName} DROP COLUMN IF EXISTS {nameof(Account.objectId).ToLower()}";
				// This list has to be read before the columns change because it decides, further
				// down, which accounts get CostingStatus 2 and CostingOnHoldReason 3; every other
				// account gets CostingStatus 0.
				var notReachedAdminAddedUsers = DBService.GetSession().CreateSQLQuery($"SELECT {nameof(Account.id).ToLower()} FROM {tableName} WHERE {nameof(Account.accountStatus).CamelCaseToUnderscroreCase()} = true").List<long>().ToList();
				// The lower-case objectid column is dropped first and the underscore form is then
				// renamed to objectid, so only the underscore column's values survive under that
				// name.
				DBService.GetSession().CreateSQLQuery(dropPreviousObjectIdSQL).ExecuteUpdate();

				DbPatchHelper.RenameColumnName(typeof(Account), nameof(Account.objectId).CamelCaseToUnderscroreCase(),
					nameof(Account.objectId).ToLower());
				DbPatchHelper.DropColumn(typeof(Account), "quick_delegation_info");
				DbPatchHelper.DropColumn(typeof(Account), "quick_role_info");
				DbPatchHelper.UpdatePrimaryKey(tableName, new List<string> { nameof(Account.objectId).ToLower() });

				// Reads up to 1000 accounts from the database and reinitializes the Account
				// TableCache before writing them back, so the cache holds the new fields for every
				// account loaded here.
				var allProductUsers = DBService.FetchDatabaseItems<Account>(top:1000).ToList();
				TableCache.Initialize<Account>();
				foreach (var productUser in allProductUsers)
				{
					if (notReachedAdminAddedUsers.Contains(productUser.id))
					{
						productUser.CostingStatus = 2;
						productUser.CostingOnHoldReason = 3;
					}
					else productUser.CostingStatus = 0;
					// sourceObjectId starts out equal to the objectId carried over by the rename.
					productUser.sourceObjectId = productUser.objectId;

					
					TableCache.Put(productUser);
				}
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}
		/// <summary>
		/// Reads the primary key constraint name of two delegation tables from information_schema
		/// in the current schema. Each constraint is dropped only when its name equals the one
		/// shown, and any other name is left alone. The step returns true even after an exception,
		/// which is only logged, so it never marks itself as failed.
		/// </summary>
		public static bool PrimarykeyConstraintPath()
		{
			try
			{
				using ISession session = DBService.GetSession();
				string constraintName = session.CreateSQLQuery(
					@"SELECT constraint_name 
							  FROM information_schema.table_constraints 
							  WHERE table_name = :table 
							  AND table_schema = current_schema()
							  AND constraint_type = 'PRIMARY KEY'")
					.SetParameter("table", "productcore_delegation_management_profile_detail")
					.UniqueResult<string>().ToLower();
				if (constraintName == "productcore_delegation_management_profile_pkey")
				{
					var query = "ALTER TABLE productcore_delegation_management_profile_detail DROP CONSTRAINT productcore_delegation_management_profile_pkey;";
					var result = session.CreateSQLQuery(query).ExecuteUpdate();
				}
				constraintName = session.CreateSQLQuery(
					@"SELECT constraint_name 
							    FROM information_schema.table_constraints 
							    WHERE table_name = :table 
							     AND table_schema = current_schema()
							      AND constraint_type = 'PRIMARY KEY'")
					.SetParameter("table", "productcore_delegation_management_profile_info")
					.UniqueResult<string>().ToLower();
				if (constraintName == "productcore_configuration_profile_info_pkey")
				{
					var query = "ALTER TABLE productcore_delegation_management_profile_info DROP CONSTRAINT productcore_configuration_profile_info_pkey;";
					var result = session.CreateSQLQuery(query).ExecuteUpdate();
				}
			}
			catch (Exception e)
			{
				Log.Exception(e,"Dropping primary key contraint error.");
			}
			return true;
		}
		/// <summary>
		/// While the legacy profileid column exists, deletes all WorkflowProfile rows, sets the key
		/// to profile_id, version and draft_id unless profile_type is already in it, and drops
		/// profileid. The actions_json column is dropped on its own check. Once both columns are
		/// gone, reruns change nothing.
		/// </summary>
		public static bool PatchForWorkflowProfile()
		{
			try
			{
				if (DbPatchHelper.CheckColumnExists("productcore_workflow_workflow_profile", "profileid"))
				{
					DBService.DeleteDatabaseItems<WorkflowProfile>();
					
					if(!DbPatchHelper.GetPrimaryKeyColumns("productcore_workflow_workflow_profile").Contains("profile_type"))
					{
						DbPatchHelper.UpdatePrimaryKey("productcore_workflow_workflow_profile", new List<string> { "profile_id", "version", "draft_id" });
					}
					if(DbPatchHelper.CheckColumnExists("productcore_workflow_workflow_profile", "profileid")) DbPatchHelper.DropColumn(typeof(WorkflowProfile), "profileid");
				}
				if (DbPatchHelper.CheckColumnExists("productcore_workflow_workflow_profile", "actions_json"))
				{
					DbPatchHelper.DropColumn(typeof(WorkflowProfile), "actions_json");
				}

				return true;
			}
			catch (Exception ex)
			{
				Log.Error("The PatchForWorkflowProfile returns error : " + ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// Moves management profile tables to keys that include version and draft_id. The legacy
		/// profileid column of the template and info tables is renamed into the underscore
		/// profile_id after that column is dropped. The detail table's key becomes five columns
		/// with profile_type defaulting to 1. Then every detail row of each profile is re-stamped
		/// with that profile's newest version.
		/// </summary>
		public static bool UpdateConfigProfileUsedDB()
		{
			Log.Info("UpdateConfigProfileUsedDB...");
			try
			{
				DbPatchHelper.UpdateDefaultValues(typeof(ManagementProfileDetail), new Dictionary<string, object>
				{
					{ nameof(ManagementProfileDetail.draftId), 0 },
					{ nameof(ManagementProfileDetail.version), 0 }
				});

				// The template and info tables are handled only while their legacy lower-case
				// profileid column exists, so reruns skip the drop and rename.
				if (DbPatchHelper.CheckColumnExists("productcore_management_object_template", "profileid"))
				{
					DbPatchHelper.UpdateDefaultValues(typeof(ManagementObjectTemplate), new Dictionary<string, object>
					{
						{ nameof(ManagementObjectTemplate.isDraft), false },
						{ nameof(ManagementObjectTemplate.draftId), 0 }
					});

					DbPatchHelper.DropColumn(typeof(ManagementObjectTemplate), nameof(ManagementObjectTemplate.profileId).CamelCaseToUnderscroreCase());
					DbPatchHelper.RenameColumnName(typeof(ManagementObjectTemplate), "profileId".ToLower(), nameof(ManagementObjectTemplate.profileId).CamelCaseToUnderscroreCase());
				}

				if (DbPatchHelper.CheckColumnExists("productcore_delegation_management_profile_info", "profileid"))
				{
					DbPatchHelper.UpdateDefaultValues(typeof(ManagementProfileInfo), new()
					{
						{ nameof(ManagementProfileInfo.isDraft), false},
						{ nameof(ManagementProfileInfo.hasDraft), false },
						{ nameof(ManagementProfileInfo.draftId), 0 }
					});
					DbPatchHelper.DropColumn(typeof(ManagementProfileInfo), nameof(ManagementProfileInfo.profileId).CamelCaseToUnderscroreCase());
					DbPatchHelper.RenameColumnName(typeof(ManagementProfileInfo), "profileId".ToLower(), nameof(ManagementProfileInfo.profileId).CamelCaseToUnderscroreCase());
				}

				// The detail key is rebuilt only if profile_type is not yet part of it. The
				// default of 1 is set before the key is built.
				if(!DbPatchHelper.GetPrimaryKeyColumns("productcore_delegation_management_profile_detail").Contains("profile_type"))
				{
					DbPatchHelper.UpdateDefaultValueForColumn(typeof(ManagementProfileDetail), nameof(ManagementProfileDetail.profileType), 1);
					DbPatchHelper.UpdatePrimaryKey("productcore_delegation_management_profile_detail",
												new List<string>
												{
													"profile_type", 
													"profile_id", 
													"item_id", 
													"version",
													"draft_id",
												});
				}

				// These two key updates run on every call, unlike the checks above.
				DbPatchHelper.UpdatePrimaryKey("productcore_management_object_template", new List<string> { "profile_id", "version", "draft_id" });
				DbPatchHelper.UpdatePrimaryKey("productcore_delegation_management_profile_info", new List<string> { "profile_id", "version", "draft_id" });

				var profileTypeCleanUp = new Dictionary<int, List<int>>();

				// Profiles come newest version first, so the first row seen for each profile type
				// and id carries its highest version; later rows for the same pair are skipped
				// through profileTypeCleanUp. For example, with versions 3 and 1 of profile 7, the
				// details move to version 3.
				var profileOrderByVersion = Order.Desc(Projections.Property(nameof(ManagementProfileInfo.version)));
				var orderTypes = new List<Order>();
				orderTypes.Add(profileOrderByVersion);

				const int size = 1000;
				IEnumerable<ManagementProfileInfo> items = DBService.FetchDatabaseItems<ManagementProfileInfo>(top: size, sortOption: orderTypes);

				foreach (var item in items)
				{
					if (profileTypeCleanUp.ContainsKey(item.profileType) && profileTypeCleanUp[item.profileType].Contains(item.profileId))
					{
						continue;
					}
					else
					{

						var cr = new Conjunction();
						// The detail query always filters on profileType 1, whatever the type of
						// the profile row being handled.
						cr.Add(Restrictions.Eq(nameof(ManagementProfileDetail.profileType), 1));
						cr.Add(Restrictions.Eq(nameof(ManagementProfileDetail.profileId), item.profileId));

						var mpdlist = DBService.FetchDatabaseItems<ManagementProfileDetail>(cr, top: size).ToList();

						foreach (var mpd in mpdlist)
						{
							// version and draftId are key columns, so each detail is deleted,
							// changed and inserted again instead of being updated in place.
							DBService.Delete(mpd);
							mpd.version = item.version;
							mpd.isSubDelegation = false;
							mpd.subDelegationId = 0;
							mpd.draftId = 0;
							DBService.Insert(mpd);
						}

						if(!profileTypeCleanUp.ContainsKey(item.profileType))
							profileTypeCleanUp[item.profileType] = new List<int>();
						profileTypeCleanUp[item.profileType].Add(item.profileId);
					}
				}
							

				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}

		/// <summary>
		/// Reshapes the user delegation settings table. Two old columns are dropped,
		/// management_profile_id replaces profile_id when it still exists, defaults are set, and
		/// the key becomes service_id, user_profile_id, container_id, profile_type and profile_id.
		/// </summary>
		public static bool PatchUserDelegationSettings()
		{
			try
			{
				DbPatchHelper.DropColumn(typeof(UserDelegationSettings), "item_id");
				DbPatchHelper.DropColumn(typeof(UserDelegationSettings), "action_profile_id");

				// Acts only while management_profile_id exists. profile_id has to be dropped first
				// so the rename can take its name, and the renamed rows then default to the
				// management profile type and rule.
				if (DbPatchHelper.CheckColumnExists("productcore_delegation_user_delegation_settings", "management_profile_id"))
				{
					DbPatchHelper.DropColumn(typeof(UserDelegationSettings), "profile_id");
					DbPatchHelper.RenameColumnName(typeof(UserDelegationSettings), "management_profile_id", "profile_id");
					DbPatchHelper.UpdateDefaultValues(typeof(UserDelegationSettings), new()
					{
						{ "profile_type", (int)ConfigurationProfileType.ManagementProfile },
						{ "rule_type", (int)RuleType.ManagementProfileInfo },

					});
				}

				// Existing rows get container_id Guid.Empty and service_id 1.
				// PatchVirtualTenantFunctionality treats an empty container as a delegation that
				// has not yet been migrated.
				DbPatchHelper.UpdateDefaultValues(typeof(UserDelegationSettings), new()
				{
					{ "container_id", Guid.Empty},
					{ "service_id", 1 },
				});

				DbPatchHelper.UpdatePrimaryKey("productcore_delegation_user_delegation_settings", new List<string>
				{
					"service_id", "user_profile_id",
					"container_id", "profile_type",
					"profile_id"
				});
				return true;
			}
			catch (Exception ex)
			{
				Log.Error("The PatchUserDelegationSettings returns error : " + ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// Rewrites every cached Account: super admins get an empty allowedProducts list, all
		/// others get product 1, and every account's DelegationInfo becomes an empty JSON list. It
		/// reads the TableCache that AdminEntityTrackingPatch initializes earlier in the same
		/// sequence. The bare catch returns false without logging.
		/// </summary>
		public static bool UpdateAllowedProductsInfo()
		{
			try
			{
				foreach (var account in TableCache.GetAll<Account>())
				{
					if(account.isSuperAdmin)
						account.allowedProducts = new List<int>();
					else account.allowedProducts = new List<int>(){ 1 };

					account.DelegationInfo = new List<ProductDelegationData>().ToJsonString(isPrettyFormat: false);
					TableCache.Put(account);
				}
				return true;
			}
			catch
			{
				return false;
			}
		}
		
		

		/// <summary>
		/// Initializes the migration handler before any persistent model name is expanded. For up
		/// to 1000 management profile details, a detail that references a saved filter gets that
		/// filter's rules copied in, and the object class looked up through ObjectClassToFilter is
		/// set as its full persistent model name. Its filterId is then set to 0, so a rerun only
		/// re-expands the name. If no ObjectClassToFilter row exists, the null access throws and
		/// the step returns false.
		/// </summary>
		public static bool ManagementProfileDetailsExpandRulesForReportFileterUsed()
		{
			try
			{
				PatchHandlerForMigration.Initialize();
				var managementProfileDetails = DBService.FetchDatabaseItems<ManagementProfileDetail>(top: 1000);
				foreach (var item in managementProfileDetails)
				{
					if (item.filterId > 0)
					{
						var savedfilter = ReportHelper.GetFilter(item.filterId);
						item.filter = savedfilter.filters;

						ICriterion criterion = Restrictions.Eq(nameof(ObjectClassToFilter.filterId), item.filterId);
						var objectClassToFilter = DBService.FetchDatabaseFirstItem<ObjectClassToFilter>(criterion);
						item.filterPersistentModel = objectClassToFilter.objectClass;
						item.filterPersistentModel = AttributeMigrater.GetPersistentModelFullName(item.filterPersistentModel);
						item.filterId = 0;
						DBService.Update(item);
					}
					else if (!item.filterPersistentModel.IsNullOrEmpty())
					{
						item.filterPersistentModel = AttributeMigrater.GetPersistentModelFullName(item.filterPersistentModel);
						DBService.Update(item);
					}
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Converts each non-super-admin user's old management profile delegations into a role
		/// container made of roles, virtual scopes and scopes. Roles are split per tenant where
		/// needed, ProductDelegationData is written onto the account, and then the full-access role
		/// is inserted, user caches are recomputed and unused non-default profiles are deprecated.
		/// A failure for one user removes that user's product access and moves on to the next user.
		/// </summary>
		public static bool PatchVirtualTenantFunctionality()
		{
			if (AppConfig.IsDevMode) return true;
			// trackerKey receives every per-user and overall failure message, while the second key
			// is notified only for exceptions that are not DroidException.
			var trackerKey = "Patch-UserDelegationSettings-VirtualTenant-6000";
			var UnExpectedIssuetrackerKey = "Patch-UserDelegationSettings-VirtualTenant-Unexpected-6000";
			
			// Every new UserDelegationSettings row and the ProductDelegationData use product 1.
			const int productId = 1;
			try
			{
				var warningLogs = false;
				using (DelegationContext.App)
				{
					var tenantMappings = new Dictionary<int, Tuple<string, string>>();
					var tableName = "office365_tenant_info";
					var idColumnName = "tenantid";
					// The tenant table may name its id column tenantid or tenant_id; the one that
					// exists is used.
					if (!DbPatchHelper.CheckColumnExists(tableName, "tenantid"))
						idColumnName = "tenant_id";
					using (var session = DBService.GetSession())
					{
						// Builds a map from tenant id to a pair of friendly name and tenant name.
						// ToDictionary throws on a duplicate id, which fails the whole step.
						tenantMappings = session.CreateSQLQuery("SELECT " + idColumnName + ",tenant_friendly_name,tenant_name FROM " + tableName)
						   .List<object>().Select(x => (object[])x)
						   .ToDictionary(x => Convert.ToInt32(x[0]),
										 x => new Tuple<string, string>(Convert.ToString(x[1]), Convert.ToString(x[2])));
					}

					// These maps live outside the user loop, so a source role is fetched, split
					// into its LHS role, or split per tenant only once, and every user holding it
					// shares the extracted profiles. For example, two users with the same custom
					// role and tenant 5 get the same virtual scope id.
					var managementProfilesCache = new Dictionary<int, ManagementProfileInfo>();
					var virtualScopeRolesBySourceProfileId = new Dictionary<int, Dictionary<int, int>>();
					var LHSProfileBySourceProfileId = new Dictionary<int, int>();


					// Maps template ids of value-masked rules to fixed virtual scope profile ids.
					// A masked rule whose template id is missing from the map throws
					// DroidException for that user.
					var templateIdToVirtualScopeId = new Dictionary<int, int>()
					{
						{ 10201, 1 },
						{ 10202, 2 },
						{ 10203, 3 },
						{ 10204, 8 },
						{ 10301, 4 },
						{ 10401, 5 },
						{ 10501, 6 },
						{ 10601, 7 },
					};
					const int closedDelegationsInAzurePortal = 1;
					// Delegation ids 2 to 6, one above 1 through five above it. Any of them in a
					// role sets userHasAccessToAllTenant.
					var o365ResourcesDelegationIds = new List<int>() { closedDelegationsInAzurePortal + 1, closedDelegationsInAzurePortal + 2, closedDelegationsInAzurePortal + 3, closedDelegationsInAzurePortal + 4, closedDelegationsInAzurePortal + 5 };

					// Each user is processed in its own try, so one user's failure does not stop
					// the others.
					foreach (var account in TableCache.Get<Account>().Where(x => !x.isSuperAdmin))
					{
						try
						{
							Log.Info($"User : {account.id}. Processing...");
							var patchApplied = false;
							var userHasAccessToAllTenant = false;
							var containsTenantDelegation = false;
							ManagementProfileInfo managementProfile = null;
							var enabledRoleList = new HashSet<int>();
							var enabledRoleListPatchInfo = new HashSet<int>();
							var onlyWorkloadsRolesAssigned = true;

							// Any existing rule setting with a non-empty container means the user
							// was already migrated, so the user is skipped. Every other row clears
							// onlyWorkloadsRolesAssigned, so that flag stays true only for a user
							// with no such settings at all.
							foreach (var existingDelegation in DBService.FetchDatabaseItems<UserDelegationSettings>(Restrictions.Where<UserDelegationSettings>(x => x.userProfileId == account.id && x.ruleType == (int)RuleType.ManagementProfileInfo), top: 1000))
							{
								if (existingDelegation.containerId != Guid.Empty)
								{
									Log.Info($"User : {account.id} - Patch already exist.");
									patchApplied = true;
									break;
								}
								else
								{
									onlyWorkloadsRolesAssigned = false;
								}
								enabledRoleListPatchInfo.Add(existingDelegation.profileId);

								if (!managementProfilesCache.ContainsKey(existingDelegation.profileId))
									managementProfilesCache[existingDelegation.profileId] = ConfigurationProfileInfo.Get<ManagementProfileInfo>(existingDelegation.profileId);
								// Profiles that are missing or have no details are logged and set
								// warningLogs. They remain in the saved old role list but are left
								// out of enabledRoleList, so no new delegation is built from them.
								if (managementProfilesCache[existingDelegation.profileId] == null || managementProfilesCache[existingDelegation.profileId].managementProfiles == null || managementProfilesCache[existingDelegation.profileId].managementProfiles.Count == 0)
								{
									Log.Error($"User :{account.id}, Role : {managementProfilesCache[existingDelegation.profileId]?.name}({existingDelegation.profileId}). unknown state - ManagementProfileDetails empty");
									warningLogs = true;
								}
								else
								{
									enabledRoleList.Add(existingDelegation.profileId);
									var profile = managementProfilesCache[existingDelegation.profileId];
									// A detail with delegationId 100 or higher counts as a tenant
									// delegation for the whole user.
									if (profile.managementProfiles.Any(x => x.delegationId >= 100))
										containsTenantDelegation = true;
									// A non-default profile holding a delegation 1 rule becomes
									// the user's scope profile; when several qualify, the last one
									// read wins.
									if (!profile.isDefault && profile.managementProfiles.Any(x => x.delegationId == closedDelegationsInAzurePortal)) managementProfile = profile;
									if (profile.managementProfiles.Any(x => o365ResourcesDelegationIds.Contains(x.delegationId)))
										userHasAccessToAllTenant = true;
								}
							}
							if (patchApplied)
							{
								continue;
							}
							// Stores the ids of all old roles, valid or not, as JSON in
							// DelegationInfo_Old before the new settings are built.
							account.DelegationInfo_Old = enabledRoleListPatchInfo.ToJsonString(isPrettyFormat: false);
							var newAccountSetting = new Dictionary<int, UserDelegationSettings>();
							// The tenant list comes from the first rule of the scope profile's
							// first detail, decoded from its JSON value. For example, "[3,7]"
							// gives tenants 3 and 7. With no scope profile the list is [0], which
							// the later checks treat as all tenants.
							var tenants = managementProfile != null ? managementProfile.managementProfiles[0].filter.DeserializeFromJson<List<ReportRule>>()[0].value.DeserializeFromJson<List<int>>() : new List<int>() { 0 };
							var visitedProfilesForNewRoles = new RolesContainer();
							visitedProfilesForNewRoles.containerId = Guid.NewGuid();
							// A user with no earlier rule settings gets the ProductDelegationData
							// manager container id instead of a new Guid.
							if (onlyWorkloadsRolesAssigned) visitedProfilesForNewRoles.containerId = ProductDelegationData.ProductManagerContainerId;
							bool workloadSpecificDelegationCreated = false;
							foreach (var managementProfileId in from r in enabledRoleList select managementProfilesCache[r])
							{
								if (!virtualScopeRolesBySourceProfileId.ContainsKey(managementProfileId.profileId)) virtualScopeRolesBySourceProfileId[managementProfileId.profileId] = new();
								// A default profile with a tenant delegation is kept as a plain
								// Role in the container.
								if (managementProfileId.isDefault && managementProfileId.managementProfiles.Any(x => x.delegationId >= 100))
								{
									var setting = new UserDelegationSettings(productId, account.id, visitedProfilesForNewRoles.containerId, ConfigurationProfileType.ManagementProfile, managementProfileId.profileId, RuleType.ManagementProfileInfo, DelegationType.Role);
									visitedProfilesForNewRoles.roles.Add(setting.profileId);
									newAccountSetting[setting.profileId] = setting;
								}
								else if (managementProfileId.profileId is >= 1 and <= 8)
								{
									if ((tenants.Count == 1 && tenants[0] == 0) || tenants.Contains(account.dataSourceTypeId))
									{
										var virtualScope = new UserDelegationSettings(productId, account.id, visitedProfilesForNewRoles.containerId, ConfigurationProfileType.ManagementProfile, managementProfileId.profileId, RuleType.ManagementProfileInfo, DelegationType.VirtualScope);
										visitedProfilesForNewRoles.virtualScopes.Add(virtualScope.profileId);
										workloadSpecificDelegationCreated = true;
										newAccountSetting[virtualScope.profileId] = virtualScope;
									}
									else
									{
										throw new DroidException($"Role : {managementProfileId.name}({managementProfileId.profileId}). Unable to assign the role due to a conflict between tenant delegation and virtual scope delegation.");
									}
								}
								else
								{
									if (managementProfileId.managementProfiles.Any(x => x.delegationId >= 100))
									{
										// The tenant rules of a custom role are split once into a
										// Reader role by ExtractLHSRole and added as a Role.
										if(!LHSProfileBySourceProfileId.ContainsKey(managementProfileId.profileId)) LHSProfileBySourceProfileId[managementProfileId.profileId] = ExtractLHSRole(managementProfileId).profileId;
										var lhsRole = new UserDelegationSettings(productId, account.id, visitedProfilesForNewRoles.containerId, ConfigurationProfileType.ManagementProfile, LHSProfileBySourceProfileId[managementProfileId.profileId], RuleType.ManagementProfileInfo, DelegationType.Role);
										visitedProfilesForNewRoles.roles.Add(lhsRole.profileId);
										newAccountSetting[lhsRole.profileId] = lhsRole;
									}
									// Unmasked rules for delegations 2 to 6 produce one virtual
									// scope per tenant, cached per source profile and tenant. The
									// label is 'All Tenants' for id 0, the friendly name followed
									// by the tenant name in brackets for a known id, and 'No
									// Access' for an unknown id.
									if (managementProfileId.managementProfiles.Where(x => !HasValueMaskValue(x.filter)).Any(x => o365ResourcesDelegationIds.Contains(x.delegationId)))
									{
										foreach (var tenantId in tenants)
										{
											var tenantName = tenantId == 0 ? "'All Tenants'" : (tenantMappings.ContainsKey(tenantId) ? $"'{tenantMappings[tenantId].Item1} ({tenantMappings[tenantId].Item2})'" : "'No Access'");
											if(!virtualScopeRolesBySourceProfileId[managementProfileId.profileId].ContainsKey(tenantId)) virtualScopeRolesBySourceProfileId[managementProfileId.profileId][tenantId] = ExtractVirtualScope(tenantName, tenantId, managementProfileId).profileId;
											var virtualScope = new UserDelegationSettings(productId, account.id, visitedProfilesForNewRoles.containerId, ConfigurationProfileType.ManagementProfile, virtualScopeRolesBySourceProfileId[managementProfileId.profileId][tenantId], RuleType.ManagementProfileInfo, DelegationType.VirtualScope);
											visitedProfilesForNewRoles.virtualScopes.Add(virtualScope.profileId);
											workloadSpecificDelegationCreated = true;
											newAccountSetting[virtualScope.profileId] = virtualScope;
										}
									}
									if (managementProfileId.managementProfiles.Any(x => HasValueMaskValue(x.filter)))
									{
										foreach (var reportWiseRule in managementProfileId.managementProfiles.Where(x => HasValueMaskValue(x.filter)))
										{
											if (templateIdToVirtualScopeId.ContainsKey(reportWiseRule.templateId))
											{
												// Here a leading 0 in the tenant list is enough to
												// allow the scope, while the check for profile ids 1
												// to 8 needs the list to be exactly [0].
												if (tenants[0] == 0 || tenants.Contains(account.dataSourceTypeId))
												{
													var virtual365GroupScope = new UserDelegationSettings(productId, account.id, visitedProfilesForNewRoles.containerId, ConfigurationProfileType.ManagementProfile, templateIdToVirtualScopeId[reportWiseRule.templateId], RuleType.ManagementProfileInfo, DelegationType.VirtualScope);
													visitedProfilesForNewRoles.virtualScopes.Add(virtual365GroupScope.profileId);
													workloadSpecificDelegationCreated = true;
													newAccountSetting[virtual365GroupScope.profileId] = virtual365GroupScope;
												}
												else
												{
													throw new DroidException($"Role : {managementProfileId.name}({managementProfileId.profileId}). Unable to assign the role due to a conflict between tenant delegation and virtual scope delegation.");
												}
											}
											else
											{
												throw new DroidException($"TemplateId : {reportWiseRule.templateId} - unable to differentiate ManagementProfile valueMask.");
											}
										}
									}
								}
							}
							// When no workload-specific scope came out of the roles, a user who
							// had delegation 2 to 6 access fails with DroidException. Otherwise
							// the user gets a Scope: either a new internal all-tenants profile or
							// the existing scope profile with its tenant list.
							if (!workloadSpecificDelegationCreated)
							{
								if(userHasAccessToAllTenant)
								{
									throw new DroidException("Conflict condition reached");
								}
								else if (managementProfile == null)
								{
									const string descPattern = "Default Tenant Delegation - Role container Id - {0}";
									var ttemp = new ManagementProfileInfo()
									{
										name = account.loginName +" - "+ string.Format(descPattern, visitedProfilesForNewRoles.containerId),
										description = "Default tenant delegated for the user " + account.displayName,
										isInternal = true,
										moduleType = ModuleType.Resources
									};
									// PrepareNew runs before GetTenantRule, so the tenant rule
									// picks up the profileId and version it sets on ttemp.
									ttemp.PrepareNew<ManagementProfileInfo>(ConfigurationProfileType.ManagementProfile, false);
									var tenantRule = GetTenantRule(ttemp, 0);
									DBService.Insert(ttemp);
									DBService.Insert(tenantRule);
									var setting = new UserDelegationSettings(productId, account.id, visitedProfilesForNewRoles.containerId, ConfigurationProfileType.ManagementProfile, ttemp.profileId, RuleType.ManagementProfileInfo, DelegationType.Scope);
									visitedProfilesForNewRoles.scopes = new List<int>() { 0 };
									newAccountSetting[setting.profileId] = setting;
								}
								else
								{
									var setting = new UserDelegationSettings(productId, account.id, visitedProfilesForNewRoles.containerId, ConfigurationProfileType.ManagementProfile, managementProfile.profileId, RuleType.ManagementProfileInfo, DelegationType.Scope);
									visitedProfilesForNewRoles.scopes = tenants;
									newAccountSetting[setting.profileId] = setting;
								}
							}


							// Because newAccountSetting is keyed by profile id, two settings for
							// the same profile collapse into the last one written.
							var ppd = new ProductDelegationData()
							{
								productId = productId,
								isEnabled = true,
								scopeType = 1,
								roleContainers = new List<RolesContainer>() { visitedProfilesForNewRoles }
							};
							// A user who had no earlier rule settings gets full access, an empty
							// container list and a Role for profile 150, which
							// InsertNewFullAccessRole inserts after the user loop.
							if(onlyWorkloadsRolesAssigned)
							{
								ppd.hasFullAccess = true;
								ppd.roleContainers = new List<RolesContainer>();
								var fullAccessRole = new UserDelegationSettings(productId, account.id, visitedProfilesForNewRoles.containerId, ConfigurationProfileType.ManagementProfile, 150, RuleType.ManagementProfileInfo, DelegationType.Role);
								newAccountSetting[fullAccessRole.profileId] = fullAccessRole;
							}
							else if (!containsTenantDelegation)
							{
								// Without tenant delegation the container gets a Role for profile
								// 100 when workload scopes were created, otherwise for 150. The
								// container's roles become [100] in the first case and [0] in the
								// second.
								var licenseId = workloadSpecificDelegationCreated ? 100 : 150;
								var setting = new UserDelegationSettings(productId, account.id, visitedProfilesForNewRoles.containerId, ConfigurationProfileType.ManagementProfile, licenseId, RuleType.ManagementProfileInfo, DelegationType.Role);
								visitedProfilesForNewRoles.roles = new List<int>() { licenseId == 150 ? 0 : licenseId };
								newAccountSetting[setting.profileId] = setting;
							}
							// The new settings are inserted before the old empty-container rows
							// are deleted, so a failed insert leaves the old rows in place when
							// the catch removes access.
							DBService.BulkInsert(newAccountSetting.Values.ToList(), true);
							DBService.DeleteDatabaseItems<UserDelegationSettings>(Restrictions.Where<UserDelegationSettings>(x => x.userProfileId == account.id && x.containerId == Guid.Empty && x.ruleType == (int)RuleType.ManagementProfileInfo));
							account.DelegationInfo = new List<ProductDelegationData>() { ppd }.ToJsonString(false);
							account.allowedProducts = new List<int>() { productId };
							account.hasGranularRole = ppd.HasGranularRole();
							TableCache.Put(account);
						}
						catch (Exception ex)
						{
							Log.Error($"User : {account.id} - Error while applying patch");
							Log.Exception(ex);
							Log.Error($"User : {account.id} - Removing Product Access");
							// A failed user keeps no product access: allowedProducts and
							// DelegationInfo are emptied and hasGranularRole is cleared before the
							// account is cached.
							account.allowedProducts = new List<int>();
							account.DelegationInfo = new List<ProductDelegationData>().ToJsonString(isPrettyFormat: false);
							account.hasGranularRole = false;
							TableCache.Put(account);
							ExceptionUtil.JustTry(() =>
								Tracker.Notify(trackerKey, ex.Message)
							);
							if (ex is not DroidException)
								ExceptionUtil.JustTry(() =>
									Tracker.Notify(UnExpectedIssuetrackerKey, "Patching user:" + ex.Message)
								);
						}
					}
					// Runs after every user has been processed, then recomputes the delegation
					// cache of each non-super-admin user.
					InsertNewFullAccessRole();
					foreach (var item in TableCache.Get<Account>().Where(x => !x.isSuperAdmin))
					{
						Essentials.Delegation.DelegationsCache.DelegationCacheByUser.RecomputeCacheForUser(item.id);
					}
					// Collects the profile ids referenced by settings with a non-empty container,
					// reading up to 1000 settings. Every non-default profile outside that set is
					// marked deprecated; when the set is empty, every non-default profile is.
					var usedRoleContainers = new HashSet<int>(DBService.FetchDatabaseItems<UserDelegationSettings>(top: 1000).Where(x => x.containerId != Guid.Empty).Select(x => x.profileId).ToList());
					var cr = new Conjunction();
					cr.Add(Restrictions.Eq(nameof(ManagementProfileInfo.isDefault), false));
					if (usedRoleContainers.Any())
						cr.Add(Restrictions.Not(Restrictions.In(nameof(ManagementProfileInfo.profileId), usedRoleContainers.ToArray())));

					foreach (var item in DBService.FetchDatabaseItems<ManagementProfileInfo>(cr, top: 1000))
					{
						item.isDeprecated = true;
						DBService.Update(item);
					}

					ExceptionUtil.Try(() =>
					{
						// Keeps the per-tenant and LHS split maps in the cache under fixed keys. A
						// failure here is ignored.
						CacheManager.Put("BatchProgress-Patch-6.0.0.0-Essentials-VirtualTenantPatch-role", virtualScopeRolesBySourceProfileId);
						CacheManager.Put("BatchProgress-Patch-6.0.0.0-Essentials-LHSRolePatch-role", LHSProfileBySourceProfileId);
					});


				}
				// Reinitializes the delegation profile manager after the using block, so it reads
				// the profiles and settings written above.
				DelegationProfileManager.Initialize();
				if (warningLogs)
					ExceptionUtil.JustTry(() =>
						Tracker.Notify(trackerKey, "unknown state - ManagementProfileDetails empty")
					);
				return true;
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				ExceptionUtil.JustTry(() =>
					Tracker.Notify(trackerKey, ex.Message)
				);
				if (ex is not DroidException)
					ExceptionUtil.JustTry(() =>
						Tracker.Notify(UnExpectedIssuetrackerKey, "After Patching users:" + ex.Message)
					);
				return false;
			}
		}

		/// <summary>
		/// Loads the full-access role from the delegationProfiles.xls file in Plugin.Office365's
		/// config directory. Only profile 150 is inserted from the profile sheet, as version 0 and
		/// default. Detail rows of profiles 100 and 150 are all inserted under profile 150, version
		/// 0, with item ids 1001, 1002 and so on from the pre-increment of managementId.
		/// </summary>
		public static void InsertNewFullAccessRole()
		{
			var fileName = Plugin.Office365.configDirectory + "\\delegationProfiles.xls";
			ExcelLoader.LoadExcelSheet1<ManagementProfileInfo>(fileName, nameof(ManagementProfileInfo), (ManagementProfileInfo profileInfo) =>
			{
				if (profileInfo.profileId == 150)
				{
					profileInfo.version = 0;
					profileInfo.isDefault = true;
					DBService.Insert(profileInfo);
				}
				return true;
			});
			var managementId = 1000;
			ExcelLoader.LoadExcelSheet1<ManagementProfileDetail>(fileName, nameof(ManagementProfileDetail), (ManagementProfileDetail profileDetail) =>
			{
				if (profileDetail.profileId == 150 || profileDetail.profileId == 100)
				{
					profileDetail.profileId = 150;
					profileDetail.version = 0;
					profileDetail.itemId = ++managementId;
					DBService.Insert(profileDetail);
				}
				return true;
			});
		}

		/// <summary>
		/// Deserializes a detail filter's JSON into ReportRule objects and returns true when any
		/// rule has a non-null valueMask.
		/// </summary>
		public static bool HasValueMaskValue(string filter)
		{
			return filter.DeserializeFromJson<List<ReportRule>>().Any(x => x.valueMask != null);
		}

		/// <summary>
		/// Deep-copies a custom role into a Reader role that keeps only its rules with delegationId
		/// 100 or higher. PrepareNew runs before the rules are copied, so every copy takes
		/// NewRole's profileId and version. The role and its rules are then inserted.
		/// </summary>
		public static ManagementProfileInfo ExtractLHSRole(ManagementProfileInfo existingProfile)
		{
			ManagementProfileInfo NewRole = existingProfile.DeepCopy();
			NewRole.moduleType = ModuleType.Reader;
			NewRole.PrepareNew<ManagementProfileInfo>(ConfigurationProfileType.ManagementProfile, false);
			var managementProfiles = existingProfile.managementProfiles.Where(x => x.delegationId >= 100).Select(x => x.DeepCopy()).Select(x =>
			{
				x.profileId = NewRole.profileId;
				x.version = NewRole.version;
				return x;
			}).ToList();
			NewRole.managementProfiles = managementProfiles;
			DBService.Insert(NewRole);
			DBService.BulkInsert(managementProfiles, false);
			return NewRole;
		}

		/// <summary>
		/// Builds a new Resources role for one tenant from a custom role. It keeps deep copies of
		/// the rules for delegations 2 to 6 that have no value mask, places them under the new role
		/// with tabId set to their delegationId, category 1 and AndOr filtering, and adds the
		/// tenant rule last. The description quotes the source role's description only when that is
		/// not empty.
		/// </summary>
		public static ManagementProfileInfo ExtractVirtualScope(string tenantName, int tenantId, ManagementProfileInfo existingProfile)
		{
			ManagementProfileInfo NewRole = new ManagementProfileInfo() { name = "Virtual Tenant from '" + existingProfile.name + "' Role with " + tenantName, moduleType = ModuleType.Resources };
			if(string.IsNullOrEmpty(existingProfile.description)) NewRole.description = $"Automatically Extracted Virtual Tenant from '{existingProfile.name}' Role with {tenantName}.";
			else NewRole.description = $"Automatically Extracted Virtual Tenant from '{existingProfile.name}' Role with {tenantName}. The role created with description '{existingProfile.description}'.";
			NewRole.PrepareNew<ManagementProfileInfo>(ConfigurationProfileType.ManagementProfile, false);

			var managementProfiles = existingProfile.managementProfiles.Where(x => x.delegationId >= 2 && x.delegationId <= 6 && !HasValueMaskValue(x.filter)).Select(x => x.DeepCopy()).Select(x =>
				{
					x.profileId = NewRole.profileId;
					x.version =  NewRole.version;
					x.tabId = x.delegationId;
					x.categoryId = 1;
					x.filterType = (int)FilterType.AndOr;
					return x;
				}).ToList();
			managementProfiles.Add(GetTenantRule(NewRole, tenantId));
			NewRole.managementProfiles = managementProfiles;

			DBService.Insert(NewRole);
			DBService.BulkInsert(managementProfiles, false);
			return NewRole;
		}

		/// <summary>
		/// Builds the tenant rule for a profile. Any non-zero tenant gives a handpicked picker
		/// rule: condition 11, template 20200, category 1. Tenant 0 switches to the all-tenants
		/// form: condition 26, template 10200, category 0, no picker and a description. The filter
		/// holds one ReportRule whose value is the tenant id as a JSON list, for example "[5]" for
		/// tenant 5, and each call gets a new refId.
		/// </summary>
		public static ManagementProfileDetail GetTenantRule(ManagementProfileInfo profile, int tenantId)
		{
			var filterProperyName = 11;
			var name = "Handpicked Tenants";
			string description = null;
			var delegation = 20200;
			var isPickerMode = true;
			var categoryId = 1;
			if (tenantId == 0)
			{
				filterProperyName = 26;
				name = "All Tenants";
				description = "The user with this access right has access to all the tenants.";
				delegation = 10200;
				isPickerMode = false;
				categoryId = 0;
			}
			return new ManagementProfileDetail
			{
				name = name,
				description = description,
				profileType = 1,
				profileId = profile.profileId,
				version = profile.version,
				delegationId = 1,
				tabId = 1,
				categoryId = categoryId,
				templateId = delegation,
				filter = new List<ReportRule>() { new ReportRule() { condition = filterProperyName, id = 810100, value = new List<int>() { tenantId }.ToJsonString(false) } }.ToJsonString(false),
				itemId = -1,
				toInclude = true,
				filterType = (int)FilterType.AndOr,
				isPickerMode = isPickerMode,
				filterPersistentModel = "Zalmevan.Office365.Operations.Setup.Tenant.TenantInfo",
				refId = Guid.NewGuid()
			};
		}

		/// <summary>
		/// Runs only outside dev mode. It rebuilds the board item key with service_id if needed,
		/// initializes board items with dependent items, and expands every remaining custom
		/// management profile through RoleExpand.Begin. Afterwards it deletes all
		/// BoardItemsWithDependentItems rows.
		/// </summary>
		public static bool RoleExpandPatchForCustomRolesBefore6000()
		{
			try
			{
				if (!AppConfig.IsDevMode)
				{
					// A missing service_id key column gets default 1 and the ExpandRoles
					// delegation type before the seven-column key is built.
					if (!DbPatchHelper.GetPrimaryKeyColumns("productcore_reportboard_board_item").Contains("service_id"))
					{
						DbPatchHelper.UpdateDefaultValueForColumn(typeof(BoardItem), "service_id", 1);
						DbPatchHelper.UpdateDefaultValueForColumn(typeof(BoardItem), nameof(BoardItem.delegationType).CamelCaseToUnderscroreCase(), (int)DelegationType.ExpandRoles);
						DbPatchHelper.UpdatePrimaryKey("productcore_reportboard_board_item", new List<string> { "service_id", "board_id", "category_id", "tab_id", "id", "type", "seq_id" });
					}

					if (!AppConfig.IsDevMode || DBService.FetchDatabaseFirstItem<BoardItemsByRoles>(null) == null)
					{
						BoardItemsWithDependentItems.AfterReportBoardInitialization();
					}
					// Profiles that PatchVirtualTenantFunctionality marked deprecated, and default
					// profiles, are left out. Each remaining profile is reloaded through
					// ConfigurationProfileInfo.Get before it is expanded.
					var profilesForPatch = DBService.FetchDatabaseItems<ManagementProfileInfo>(top: 1000).Where(x => x.profileType == (int)ConfigurationProfileType.ManagementProfile && !x.isDefault && !x.isDeprecated).Select(x => x.profileId).ToHashSet();
					foreach (var profileId in profilesForPatch)
					{
						var cusProfile = ConfigurationProfileInfo.Get<ManagementProfileInfo>(profileId);
						RoleExpand.Begin(cusProfile);
					}
					if (!AppConfig.IsDevMode) DBService.DeleteDatabaseItems<BoardItemsWithDependentItems>();
				}
			}
			catch (Exception e)
			{
				Log.Exception(e);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Moves role board entries from old report ids to new ones. Several old ids share one new
		/// id; for example, 101, 108 and 109 all become 121. Only rows where the report is its own
		/// dependent item are matched, as the OR built below requires.
		/// </summary>
		public static bool UpdateReportIdsForReportsMovedInsideReportGroup()
		{
			try
			{
				var oldIdToNewId = new Dictionary<int, int>
				{
					{ 107, 113 },
					{ 101, 121 },
					{ 102, 115 },
					{ 162, 169 },
					{ 19, 30 },
					{ 1003, 903 },
					{ 108, 121 },
					{ 109, 121 },
					{ 104, 115 }
				};

				var dependentItemCondition = Restrictions.Disjunction();

				// Builds one condition per old id in which both the item and the dependent item
				// are that report. The conditions are ORed so one fetch and one delete cover every
				// old id.
				foreach(var reportId in oldIdToNewId.Keys)
				{
					var conjunctionCondition = Restrictions.Conjunction()
						.Add(Restrictions.Eq("featureType", (int)FeatureType.Report))
						.Add(Restrictions.Eq("itemId", reportId))
						.Add(Restrictions.Eq("dependentItemFeatureType", (int)FeatureType.Report))
						.Add(Restrictions.Eq("dependentItemId", reportId));

					dependentItemCondition.Add(conjunctionCondition);

				}
				var list = DBService.FetchDatabaseItems<BoardItemsByRoles>(dependentItemCondition, top: 1000)?.ToList() ?? new List<BoardItemsByRoles>();
				if (list.Count > 0)
				{
					// The matching rows are deleted and the fetched copies are written back with
					// the new id in both fields. A failure on one row is logged and the rest
					// continue.
					DBService.DeleteDatabaseItems<BoardItemsByRoles>(dependentItemCondition);

					foreach(var item in list)
					{
						if(oldIdToNewId.TryGetValue(item.itemId, out var reportId))
						{
							Log.Info($"Report id updated for report group moved reports profiled id {item.profileId} : reportid : {item.itemId} : new Report id : {reportId}");
							item.itemId = reportId;
							item.dependentItemId = reportId;
							try
							{
								DBService.TryInsertOrUpdate(item);
							}
							catch (Exception ex)
							{
								Log.Exception(ex);
							}
						}
					}
				}
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}

		/// <summary>
		/// Deletes all Board rows; the other board tables are left as they are.
		/// </summary>
		public static bool ClearBoardItems()
		{
			try
			{
				DBService.DeleteDatabaseItems<Board>();
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}

		/// <summary>
		/// Dev-only step from DoPatch that delegates the board item delegation type update to
		/// ReportBoard.
		/// </summary>
		public static bool UpdateBoardItemDelegationType()
		{
			try
			{
				Essentials.ReportBoard.ReportBoard.UpdateBoardItemDelegationType();
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}
		/// <summary>
		/// Runs on the background task started by UpdateDefaultValuesForPortalId. While the legacy
		/// alertid column exists, it drops the underscore alert_id column, renames alertid into it,
		/// defaults policyPortalId to 1 and keys the table on policy_portal_id and alert_id.
		/// </summary>
		public static bool UpdateAlertsTableIDColName()
		{
			try
			{
				if (DbPatchHelper.CheckColumnExists("productcore_alerts", "alertid"))
				{
					DbPatchHelper.DropColumn(typeof(Alerts), nameof(Alerts.alertId).CamelCaseToUnderscroreCase());
					DbPatchHelper.RenameColumnName(typeof(Alerts), "alertid", nameof(Alerts.alertId).CamelCaseToUnderscroreCase());
					DbPatchHelper.UpdateDefaultValueForColumn(typeof(Alerts), nameof(Alerts.policyPortalId), 1);
					DbPatchHelper.UpdatePrimaryKey("productcore_alerts", new List<string> { "policy_portal_id", "alert_id" });
					Log.Info("Column Name updated for Alerts");
				}
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}
		/// <summary>
		/// Background step: defaults policyPortalId to 1 on the notification count table, creates
		/// the recipient view, and drops the label view with cascade when that view exists.
		/// </summary>
		public static bool UpdateAlertsCountTableIDColAndViews()
		{
			try
			{
				DbPatchHelper.UpdateDefaultValueForColumn(typeof(AlertNotificationCount), nameof(AlertNotificationCount.policyPortalId), 1);
				AlertPolicyRecipientViewMap.CreateView();
				if (DBService.CheckViewExists(AlertPolicyLabelViewMap.viewName))
					DBService.CascadeDropView(AlertPolicyLabelViewMap.viewName);
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}
		/// <summary>
		/// Deletes ScheduledAlertJob task details whose taskId is below
		/// SequenceIdGenerator.SPECIAL_IDENTIFIER. The &amp; operator on the two NHibernate
		/// criteria requires both to match.
		/// </summary>
		public static bool RemoveOldTempAlertTriggerTaskDetail()
		{
			try
			{
				AbstractCriterion criterion = Restrictions.Eq("taskName", "ScheduledAlertJob");
				DBService.DeleteDatabaseItems<TaskDetail>(criterion &
				  Restrictions.Lt(nameof(TaskDetail.taskId), SequenceIdGenerator.SPECIAL_IDENTIFIER));
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}

		/// <summary>
		/// Runs HQL against the ProfileSettingsCache entity, not raw SQL, to change every
		/// ClientSettings profile type to PortalUiTipsSettings. Zero updated rows only log a
		/// warning, and the step still returns true.
		/// </summary>
		public static bool UpdateUiTipsSettingsProfileType()
		{
			try
			{
				using ISession session = DBService.GetSession();
				var none = (int)ConfigurationProfileType.ClientSettings;
				var uiTips = (int)ConfigurationProfileType.PortalUiTipsSettings;
				var sql = $"update {nameof(ProfileSettingsCache)} set {nameof(ProfileSettingsCache.profileType)}={uiTips} where {nameof(ProfileSettingsCache.profileType)}={none}";
				IQuery queryUpdate = session.CreateQuery(sql);
				var rows = queryUpdate.ExecuteUpdate();
				if (rows <= 0)
				{
					Log.Warn("No uiTipsSetting's profile_type was not updated");
				}
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}

		public static bool RemoveDeletedReportInLinkInLinkCLickTable()
		{
			try
			{
				// Removes link click rows that point at reports listed in
				// DeleteRemovedReportInTable.
				return DeleteRemovedReportInTable<LinkClickDetails>(nameof(LinkClickDetails.uniqueString));
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}

		public static bool RemoveDeletedReportInTopSearchTable()
		{
			try
			{
				// Same removal for the top product links table.
				return DeleteRemovedReportInTable<TopProductLinks>(nameof(TopProductLinks.uniqueString));
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}

		/// <summary>
		/// Deletes rows of T whose given column equals
		/// "&lt;ProductNameOffice365&gt;/Reports/&lt;id&gt;" for any of the 24 ids listed. The
		/// conditions are ORed into one delete. When nothing matches, a warning is logged and the
		/// method still returns true.
		/// </summary>
		public static bool DeleteRemovedReportInTable<T>(string columnName) where T : class
		{
			try
			{
				var arrContains = new List<string> { "40001", "40002", "40003", "40004", "40005", "40006", "40061", "40062", "40063", "40041", "40042", "40043", "40021", "40022", "40023", "40024", "40025", "40026", "40081", "40082", "40083", "40084", "40085", "309" };
				var disjunction = Restrictions.Disjunction();
				foreach (var id in arrContains)
				{
					disjunction.Add(Restrictions.Eq(columnName, $"{InstallationConfig.ProductNameOffice365}/Reports/{id}"));
				}
				var affectedRows = DBService.DeleteDatabaseItemsByCriteria<T>(disjunction);
				if (affectedRows <= 0)
				{
					Log.Warn($"Not Remove any UniqueString");
				}
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}

		/// <summary>
		/// Renames the product name in four product search tables, from the old constant to the
		/// current installation name, and then refreshes trending links. &amp;= on bool does not
		/// short-circuit, so all four updates run, and any false makes the overall result false.
		/// </summary>
		public static bool UpdateProductNameInProductSearchTabels()
		{
			try
			{
				var oldProductName = ProductNameConstants.ProductNameOffice365;

				var isUpdateSuccess = true;

				isUpdateSuccess &= ProcessUpdate<LinkClickDetails>(oldProductName, ProductSearch.TablePrefix + nameof(LinkClickDetails).CamelCaseToUnderscroreCase());
				isUpdateSuccess &= ProcessUpdate<LinkNotClickDetails>(oldProductName, ProductSearch.TablePrefix + nameof(LinkNotClickDetails).CamelCaseToUnderscroreCase());
				isUpdateSuccess &= ProcessUpdate<TextHitCount>(oldProductName, ProductSearch.TablePrefix + nameof(TextHitCount).CamelCaseToUnderscroreCase());

				isUpdateSuccess &= ProcessUpdate<TopProductLinks>(oldProductName, ProductSearch.TablePrefix + nameof(TopProductLinks).CamelCaseToUnderscroreCase());

				UpdateRecentTrendingLink(InstallationConfig.ProductNameOffice365);

				return isUpdateSuccess;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}

		/// <summary>
		/// Renames productName in one table with a parameterized SQL update inside a transaction. A
		/// failure rolls back and is rethrown to the outer catch, which returns false. When T has a
		/// writable uniqueString property, up to 1000 rows that now carry the new name get their
		/// uniqueString prefix rewritten.
		/// </summary>
		private static bool ProcessUpdate<T>(string oldProductName, string tableName) where T : class, ISyncTable
		{
			try
			{
				ICriterion criterion;
				var newProductName = InstallationConfig.ProductNameOffice365;
				using (var session = DBService.GetSession())
				{
					using (var transaction = session.BeginTransaction())
					{
						try
						{
							Log.Info("columnName =" + nameof(ISyncTable.productName).CamelCaseToUnderscroreCase());
							var columnName = nameof(ISyncTable.productName).CamelCaseToUnderscroreCase();
							int count = session.CreateSQLQuery($"update {tableName} set {columnName} = :newProductName where {columnName} = :oldProductName")
								.SetParameter("newProductName", newProductName)
								.SetParameter("oldProductName", oldProductName)
								.ExecuteUpdate();
							transaction.Commit();
						}
						catch (Exception)
						{
							transaction.Rollback();
							throw;
						}
					}
				}
				PropertyInfo uniqueStringProp = typeof(T).GetProperty(nameof(LinkClickDetails.uniqueString));
				if (uniqueStringProp != null && uniqueStringProp.CanWrite)
				{
					criterion = Restrictions.Eq(nameof(ISyncTable.productName), newProductName);
					IEnumerable<T> data = DBService.FetchDatabaseItems<T>(criterion, null, 1000);
					return UpdateProductNameAndSave<T>(data, uniqueStringProp);
				}
				return true;
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
				return false;
			}
		}

		/// <summary>
		/// Replaces the first '/'-separated segment of each uniqueString with the current product
		/// name. For example, "Old/Reports/12" becomes "New/Reports/12". Empty values and values
		/// without '/' are skipped, and only changed items are bulk saved.
		/// </summary>
		private static bool UpdateProductNameAndSave<T>(System.Collections.IEnumerable data, PropertyInfo uniqueStringProp) where T : class, ISyncTable
		{
			List<T> itemsToUpdate = new List<T>();
			string newProductName = InstallationConfig.ProductNameOffice365;
			foreach (object dataItem in data)
			{
				T item = (T)dataItem;
				string uniqueString = uniqueStringProp.GetValue(item)?.ToString();
				if (string.IsNullOrEmpty(uniqueString) || !uniqueString.Contains('/'))
				{
					continue;
				}
				string[] parts = uniqueString.Split('/');
				parts[0] = newProductName;
				string updatedUniqueString = string.Join("/", parts);
				uniqueStringProp.SetValue(item, updatedUniqueString);
				itemsToUpdate.Add(item);
			}
			return DBService.BulkSaveOrUpdate(itemsToUpdate);
		}

		/// <summary>
		/// Recomputes trending links only when the product links config exists, is global and has
		/// computeTrendingLink set. lastUpdateTime is set on the returned config object afterwards,
		/// and errors are only logged.
		/// </summary>
		public static void UpdateRecentTrendingLink(string productName)
		{
			try
			{
				var featureUsage = ProductSearchSettings.ProductLinksUsage;
				ProductSearchConfiguration config = ProductSearchSettings.Get(nameof(TopProductLinks), featureUsage);
				if (config != null)
				{
					if (config.isGlobalData && config.computeTrendingLink)
					{
						TrendingLinks.UpdateTrendLinks(productName, featureUsage, config);
						config.lastUpdateTime = DateTime.UtcNow;
					}
				}
			}
			catch (Exception exceptionInstance)
			{
				Log.Exception(exceptionInstance);
			}
		}

		/// <summary>
		/// For up to 1000 Notify rows, rebuilds the NotifyType.Teams and Email entries as typed
		/// objects through a JSON round trip. Teams recipients get IsUser set from their group's
		/// RecipientType, and every Email identity recipient gets IsUser true. Each Notify is
		/// updated whether it changed or not.
		/// </summary>
		public static bool UpdateIsUserPropInNotify()
		{
			try
			{
				IEnumerable<Notify> notifies = DBService.FetchDatabaseItems<Notify>(top: 1000);
				if (notifies is null || !notifies.Any())
				{
					Log.Info("No notifications found.");
					return true;
				}

				foreach (var notify in notifies)
				{
					if (notify.Notifies.ContainsKey(NotifyType.Teams))
					{
						var notification = notify.Notifies[NotifyType.Teams].ToJsonString(false).DeserializeFromJson<Essentials.TeamsBot.Notify.TeamsNotifyInfo>();

						if (notification is not null)
						{
							foreach (var recipientsInfo in notification.Recipients.RecipientsInfo)
							{
								bool isUser = recipientsInfo.RecipientType == TeamsRecipientType.User;
								foreach (var recipient in recipientsInfo.Recipients)
								{
									recipient.IsUser = isUser;
								}
							}
							notify.Notifies[NotifyType.Teams] = notification;
						}
					}

					if (notify.Notifies.ContainsKey(NotifyType.Email))
					{
						var notification = notify.Notifies[NotifyType.Email].ToJsonString(false).DeserializeFromJson<Essentials.EmailHandler.Notify.EmailNotifyInfo>();

						if (notification is not null)
						{
							foreach (var recipient in notification.Recipients.RecipientsWithIdentity)
							{
								recipient.IsUser = true;
							}
							notify.Notifies[NotifyType.Email] = notification;
						}
					}
					DBService.Update(notify);
				}
				return true;
			}
			catch (Exception ex)
			{
				Log.Exception(ex, "Error while updating recipients identity IsUser property in all notify");
				return false;
			}
		}

		/// <summary>
		/// Clears IsCustom on recipients in Teams groups that are not User groups. A Notify is
		/// written back only when at least one flag changed, which isUpdated tracks.
		/// </summary>
		public static bool UpdateTeamsGroupChatAndChannelRecipientsIsCustomProp()
		{
			try
			{
				IEnumerable<Notify> notifies = DBService.FetchDatabaseItems<Notify>(top: 1000);
				if (notifies is null || !notifies.Any())
				{
					Log.Info("No notifications found.");
					return true;
				}

				foreach (var notify in notifies)
				{
					bool isUpdated = false;
					if (notify.Notifies.ContainsKey(NotifyType.Teams))
					{
						bool isIdentityUpdated = false;
						var notification = notify.Notifies[NotifyType.Teams].ToJsonString(false).DeserializeFromJson<Essentials.TeamsBot.Notify.TeamsNotifyInfo>();

						if (notification is not null)
						{
							foreach (var recipientsInfo in notification.Recipients.RecipientsInfo)
							{
								if (recipientsInfo.RecipientType != TeamsRecipientType.User)
								{
									foreach (var recipient in recipientsInfo.Recipients)
									{
										if (recipient.IsCustom)
										{
											recipient.IsCustom = false;
											isIdentityUpdated = true;
										}
									}
								}
							}
							if (isIdentityUpdated)
							{
								notify.Notifies[NotifyType.Teams] = notification;
								isUpdated = true;
							}
						}
					}
					if (isUpdated)
					{
						DBService.Update(notify);
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				Log.Exception(ex, "Error while updating recipients identity IsCustom prop in all notify");
				return false;
			}
		}

		/// <summary>
		/// Sets the Teams notification TemplateId to the given value and writes back only the
		/// Notify rows whose id differed. A Teams entry that deserializes to null throws, and the
		/// step returns false without handling the remaining rows.
		/// </summary>
		public static bool UpdateTeamsTemplateId(int templateId)
		{
			try
			{
				IEnumerable<Notify> notifies = DBService.FetchDatabaseItems<Notify>(top: 1000);
				if (notifies is null || !notifies.Any())
				{
					Log.Info("No notifications found.");
					return true;
				}

				foreach (var notify in notifies)
				{
					bool isUpdated = false;
					if (notify.Notifies.ContainsKey(NotifyType.Teams))
					{
						var notification = notify.Notifies[NotifyType.Teams].ToJsonString(false).DeserializeFromJson<Essentials.TeamsBot.Notify.TeamsNotifyInfo>();
						if (notification.TemplateId != templateId)

						{
							notification.TemplateId = templateId;
							notify.Notifies[NotifyType.Teams] = notification;
							isUpdated = true;
						}
					}
					if (isUpdated)
					{
						DBService.Update(notify);
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				Log.Exception(ex, "Error while updating template id in all notify");
				return false;
			}
		}

		#endregion
	}
}
