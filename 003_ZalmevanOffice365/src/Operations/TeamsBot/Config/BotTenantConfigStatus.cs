/*
 * Tracks, per tenant, the progress and result of uploading the Teams bot, stored through
 * ProfileTypeTenantManager under a fixed key with the module and tenant id. Updates set the upload
 * message, state and re-setup flag and save the object, persisting it only when asked, which the
 * completion path always does. Completion also writes an account audit record. GetAll reconciles
 * stored statuses against the current tenant list, creating defaults for new tenants and deleting
 * entries for tenants that are gone.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.TeamsBot.Config;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.Operations.TeamsBot.Config
{
    public class BotTenantConfigStatus
    {
        public static string BotTenantConfigStatusKeyFormat = "BotTenantConfigStatus";
        public int TenantId { get; set; }
        public string TenantFriendlyName { get; set; }
        public string TenantName { get; set; }
        public string AppId { get; set; }
        public BotConfiguredStatus BotConfiguredStatus { get; set; }
        public bool IsReSetupRequired { get; set; }
        public string UploadStatus { get; set; }
        public DateTime LastUpdatedTime { get; set; }

        public BotTenantConfigStatus()
        {  }

        /// <summary>
        /// Takes the friendly and full names from the tenant cache and stamps the creation time;
        /// the upload fields stay at their defaults until an update.
        /// </summary>
        public BotTenantConfigStatus(int tenantId)
        {
            var tenantInfo = ScopeInfoCache<TenantInfo>.Get(tenantId, true);

            TenantId = tenantId;
            TenantFriendlyName = tenantInfo.TenantFriendlyName;
            TenantName = tenantInfo.TenantName;
            LastUpdatedTime = DateTime.UtcNow;
        }

        /// <summary>
        /// A completed upload that still needs re-setup is logged as an error, otherwise as info;
        /// either way the status is saved with persistence on.
        /// </summary>
        public void UpdateCompletedConfigStatus(string uploadStatus, bool isReSetupRequired = false)
        {
            if(isReSetupRequired)
                Log.Error($"T:{TenantId}, uploadStatus:{uploadStatus}");
            else
                Log.Info($"T:{TenantId}, uploadStatus:{uploadStatus}");

            UpdateConfigStatus(uploadStatus, BotConfiguredStatus.Completed, isReSetupRequired, true);
        }

        /// <summary>
        /// Only the Completed state writes an audit record, attributed to the user of the current
        /// delegation context.
        /// </summary>
        public void UpdateConfigStatus(string uploadStatus, BotConfiguredStatus botConfiguredStatus = BotConfiguredStatus.Running, bool isReSetupRequired = false, bool persistStatus = false)
        {
            UploadStatus = uploadStatus;
            BotConfiguredStatus = botConfiguredStatus;
            IsReSetupRequired = isReSetupRequired;

            if(botConfiguredStatus == BotConfiguredStatus.Completed)
                AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId, ModulesEnum.Office365, SubModulesEnum.TeamsBotUpload, ActionName.Upload, BotConfiguration.Name, TenantId, this, "Teams bot upload on " + TenantName + " tenant");

            Put(this, persistStatus);
        }

        /// <summary>
        /// Overwrites every tenant's stored status with a fresh default, discarding any earlier
        /// upload result.
        /// </summary>
        public static void FillWithDefaultData()
        {
            var tenantIds = TenantInfo.GetAllTenantIds(true);

            foreach (var tenantId in tenantIds)
            {
                FillWithDefaultDataByTenant(tenantId);
            }
        }

        private static void FillWithDefaultDataByTenant(int tenantId)
        {
            Put(new BotTenantConfigStatus(tenantId), true);
        }

        /// <summary>
        /// Example: stored statuses for tenants 1, 2 and 5 with current tenants 1, 2 and 3 give
        /// tenant 3 a saved default, delete tenant 5 from the store, and return 1, 2 and 3. New
        /// entries are re-read with Get after saving rather than taken from the object just built.
        /// </summary>
        public static List<BotTenantConfigStatus> GetAll()
        {
            var configStatusList = ProfileTypeTenantManager.GetMatchingWithKey<BotTenantConfigStatus>("BotTenantConfigStatus", ModulesEnum.Office365);

            var tenantIds = TenantInfo.GetAllTenantIds(true);

            tenantIds.ForEach(tenantId =>
            {
                if (!configStatusList.Any(status => status.TenantId == tenantId))
                {
                    FillWithDefaultDataByTenant(tenantId);

                    configStatusList.Add(Get(tenantId));
                }
            });

            configStatusList.RemoveAll(status => 
            {
                if(!tenantIds.Contains(status.TenantId))
                {
                    Delete(status.TenantId);
                    return true;
                }
                else
                    return false;
            });

            return configStatusList;
        }

        public static BotTenantConfigStatus Get(int tenantId)
        {
            return ProfileTypeTenantManager.Get<BotTenantConfigStatus>(BotTenantConfigStatusKeyFormat, ModulesEnum.Office365, tenantId);
        }

        public static void Put(BotTenantConfigStatus botTenantConfigStatus, bool persistStatus)
        {
            ProfileTypeTenantManager.Put(BotTenantConfigStatusKeyFormat, ModulesEnum.Office365, botTenantConfigStatus, botTenantConfigStatus.TenantId, persistStatus);
        }

        public static void Delete(int tenantId)
        {
            ProfileTypeTenantManager.Delete(BotTenantConfigStatusKeyFormat, tenantId, ModulesEnum.Office365);
        }
    }
}
