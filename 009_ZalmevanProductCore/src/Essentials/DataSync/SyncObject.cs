/*
 * Holds one stored sync object and its version for StoreManager. update stores the incoming object
 * after passing it through ToJsonString and DeserializeFromJsonUsingType with its runtime type.
 * Reading data in a user scope for a non-super-admin calls Normalize for that user and returns its
 * result when it reports a change; otherwise the stored object is returned.
 */
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Delegation;

namespace Zalmevan.ProductCore.Essentials.DataSync
{
    public class SyncObject
    {
        private IDataSyncObject _data;
        private Type type;
        public long version;

        public IDataSyncObject data
        {
            get
            {
                // A null object is returned before the delegation context is consulted.
                if (_data == null) return _data;

                DelegationContext context = DelegationContext.GetCurrentContext();
                if (context.isUserScope)
                {
                    var realUser = context.user;

                    if (!realUser.isSuperAdmin)
                    {
                        bool isNormalized;
                        IDataSyncObject result = InvokeNormalize(realUser.id, out isNormalized);
                        if (isNormalized) return result;
                    }
                }

                return _data;
            }
            set { _data = value; }
        }

        public SyncObject(IDataSyncObject data, long version, bool isInitialization)
        {
            update(data, version, isInitialization);
        }

        public void update(IDataSyncObject dataSyncObject, long version, bool isInitialization)
        {
            // A null argument leaves data unchanged, null for a new object, while the version is
            // still set.
            if (dataSyncObject != null)
            {
                type = dataSyncObject?.GetType();
                data = (IDataSyncObject)dataSyncObject?.ToJsonString().DeserializeFromJsonUsingType(type);
            }

            this.version = version;
        }

        /// <summary>
        /// Uses the stored object directly, bypassing the per-user normalization in the data
        /// getter.
        /// </summary>
        public bool InvokeCanPush(long profileId)
        {
            return _data.CanPush(profileId);
        }

        public IDataSyncObject InvokeNormalize(long profileId, out bool isNormalized)
        {
            return _data.Normalize(profileId, out isNormalized);
        }
    }
}
