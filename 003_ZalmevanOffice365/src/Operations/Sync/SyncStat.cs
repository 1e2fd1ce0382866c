/*
 * Holds one tenant's sync status record as a data-sync object. Whether a profile may push it
 * depends only on its tenantId, and normalizing it returns the record unchanged.
 */
using System;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Essentials.Delegation;

namespace Zalmevan.Office365.Operations.Sync
{
    public class SyncStat : IDataSyncObject
    {
        public string id { get; set; }
        public int tenantId;
        public string type;
        public bool isAuthRequired;
        public bool isAccValid;
        public DateTime lastSuccessfullSync;
        public DateTime lastFailedSync;
        public DateTime nextSchedule;
        public bool isStarted;
        public bool isQueued;
        public bool isManualSync;
        public bool isInitialSync;
        public int totalChanges;
        public int historicCount;
        public object progressData;
        public object scanInfo;

        public bool CanPush(long profileId)
        {
            // The delegation scope for the profile is opened before the check and disposed on
            // return, including when the check throws.
            using (DelegationContext.User(profileId, true, true)) {
                // The answer comes from the user scope cache for this record's tenantId; no other
                // field affects it.
                return Zalmevan.ProductCore.Essentials.Delegation.DynamicScope.UserScopeCache.CheckAllowed(profileId, Office365DelegationControl.Tenant.id, tenantId);
            }
        }

        public IDataSyncObject Normalize(long profileId, out bool isNormalized)
        {
            // No conversion happens: isNormalized is always false and the same instance comes
            // back.
            isNormalized = false;
            return this;
        }
    }
}
