/*
 * Holds a tenant's progress in collecting Azure sign-ins and risk detections, saved in the tenant
 * profile store under a background or a normal key. Get prefers the background record. Put deletes
 * that record once it is completed, so the next Get falls back to the normal record.
 */
using Zalmevan.Configurations.Enums;
using System;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.Office365.Operations.Activity.Configurations
{
    public class AzureSignInCollectionInfo
    {
        public int tenantId;

        public DateTime OldestSignInsFetchedTime;
        public DateTime NewestSignInsFetchedTime;
        public DateTime ToCollectUpto;
        public DateTime? lastSyncTime;
        public string? SignInsNextLink;
        public bool isSignInsRetrieved;
        public DateTime LastRiskDetectionUpdatedDateTime;
        public string? RiskDetectionNextLink;
        public bool isRiskDetected;
        public bool doFullSync;
        public bool isBackground; //if isBackground field is there it is background collection else normal collection
        public bool isCompleted;
        const string signInKey = "SignIn-LastDataCollection";
        const string signInBackgroundKey = "SignIn-LastDataCollection-Background";

        public AzureSignInCollectionInfo(int tenantId)
        {
            this.tenantId = tenantId;
        }

        public static AzureSignInCollectionInfo? Get(int tenantId)
        {
            // Returns null only when neither the background record nor the normal record exists.
            return ProfileTypeTenantManager.Get<AzureSignInCollectionInfo>(signInBackgroundKey, ModulesEnum.O365Modules, tenantId) ?? ProfileTypeTenantManager.Get<AzureSignInCollectionInfo>(signInKey, ModulesEnum.O365Modules, tenantId);
        }

        public static void Put(AzureSignInCollectionInfo info)
        {
            // Normal records are always overwritten and never deleted here, even when marked
            // completed.
            string key = info.isBackground ? signInBackgroundKey : signInKey;
            if (info.isBackground && info.isCompleted)
                ProfileTypeTenantManager.Delete(key, info.tenantId, ModulesEnum.O365Modules);
            else
                ProfileTypeTenantManager.Put(key, ModulesEnum.O365Modules, info, info.tenantId);
        }
    }
}
