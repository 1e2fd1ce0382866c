/*
 * Wraps an id and arbitrary data as an IDataSyncObject that every profile may receive and that
 * never normalizes, so per-user reads return it as stored.
 */
namespace Zalmevan.ProductCore.Essentials.DataSync
{
    public class DataSyncObject : IDataSyncObject
    {
        public object? data { get; set; }
        public string? id { get; set; }

        public string GetSyncId()
        {
            return id;
        }

        public bool CanPush(long profileId)
        {
            return true;
        }

        public IDataSyncObject Normalize(long profileId, out bool isNormalized)
        {
            isNormalized = false;
            return this;
        }

        public DataSyncObject(string id, object data)
        {
            this.id = id;
            this.data = data;
        }
    }
}
