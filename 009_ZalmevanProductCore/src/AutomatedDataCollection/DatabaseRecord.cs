/*
 * Carries one row's identity within a batch: the model name, id and batch, along with per-row
 * error info. The two-argument constructor leaves id at 0 for a row not yet inserted. The members
 * are virtual and there is a parameterless constructor, which is the shape NHibernate needs for
 * entity proxies.
 */
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection;
using NHibernate.Mapping;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    public class DatabaseRecord
    {
        public virtual string persistentModelName {get; set; }
        
        public virtual int id {get; set; }
        
        public virtual Dictionary<string, SyncErrorDetail>? errorInfoOfCurrentRecord {get; set; }
        
        public virtual long batchId { get; set; }
        
        public virtual bool doesRowHasError { get; set; }

        public DatabaseRecord(long batchId, string persistentModelName)
        {
            this.batchId = batchId;
            this.persistentModelName = persistentModelName;
        }

        public DatabaseRecord(long batchId, string persistentModelName, int id)
        {
            this.batchId = batchId;
            this.persistentModelName = persistentModelName;
            this.id = id;
        }
        
        public DatabaseRecord() { }
    }
}
