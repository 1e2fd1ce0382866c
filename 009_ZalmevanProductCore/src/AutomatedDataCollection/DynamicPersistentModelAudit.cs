/*
 * Keeps a versioned history of dynamic persistent model definitions.
 * InsertDynamicPersistentModelAudit copies one DynamicTableMetaDataInfo into a new audit row, asks
 * GetNextVersion for that model's next number, and inserts the row. Each row is identified by the
 * pair of model name and version. The NHibernate composite-id mapping uses this pair, and so do
 * the Equals and GetHashCode overrides.
 */
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{

    public class DynamicPersistentModelAudit
    {
        public virtual string persistentModel { get; set; }
        public virtual int version { get; set; }
        public virtual DateTime createdTime { get; set; }
        public virtual DynamicTableInputInfo inputInfo { get; set; }
        public virtual ViewInfo viewInfo { get; set; }
        public virtual DynamicPersistentModelCategory dynamicPersistentModelCategory { get; set; }
        public virtual bool showSourceSeparation { get; set; }

        public DynamicPersistentModelAudit() { }

        /// <summary>
        /// Equality is on the composite key pair. NHibernate compares composite-id entities through
        /// Equals and GetHashCode, so both must agree on the same two fields.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            DynamicPersistentModelAudit userObject = (DynamicPersistentModelAudit) obj;
            return this.persistentModel == userObject.persistentModel && this.version == userObject.version;
        }

        public override int GetHashCode()
        {
            // Hashes a joined string such as "orders|3", so equal pairs give equal hashes.
            return $"{this.persistentModel}|{this.version}".GetHashCode();
        }

        public static void InsertDynamicPersistentModelAudit(DynamicTableMetaDataInfo dynamicTableMetaDataInfo)
        {
            DynamicPersistentModelAudit newHistory = new DynamicPersistentModelAudit
            {
                persistentModel = dynamicTableMetaDataInfo.persistentModel,
                createdTime = dynamicTableMetaDataInfo.createdTime,
                inputInfo = dynamicTableMetaDataInfo.inputInfo,
                viewInfo = dynamicTableMetaDataInfo.viewInfo,
                dynamicPersistentModelCategory = dynamicTableMetaDataInfo.dynamicPersistentModelCategory,
                showSourceSeparation = dynamicTableMetaDataInfo.showSourceSeparation
            };
            // Set after the metadata is copied. Versions are counted per model, independent of
            // other models.
            newHistory.version = GetNextVersion(dynamicTableMetaDataInfo.persistentModel);
            DBService.Insert(newHistory, false);
        }

        public static int GetNextVersion(string dynamicPersistentModel)
        {
            NHibernate.Criterion.SimpleExpression persistentModelExpression = Restrictions.Eq("persistentModel", dynamicPersistentModel);
            // Orders this model's rows by version descending and takes the first, which is the
            // highest. With versions 0, 1 and 2 stored, the method returns 3; with none stored, it
            // returns 0.
            DynamicPersistentModelAudit? maxVersionRecord = DBService.FetchDatabaseFirstItem<DynamicPersistentModelAudit>(persistentModelExpression, new List<NHibernate.Criterion.Order>{ NHibernate.Criterion.Order.Desc("version") });
            if (maxVersionRecord != null)
                return maxVersionRecord.version + 1;
            return 0;
        }
    }

    public class DynamicPersistentModelAuditMap : ClassMapping<DynamicPersistentModelAudit>
    {
        public DynamicPersistentModelAuditMap() 
        {
            // The key is the model name plus version, so one model can have many audit rows.
            ComposedId(map =>
            {
                map.Property(x => x.persistentModel);
                map.Property(x => x.version);
            });
            Property(x => x.createdTime);
            // inputInfo and viewInfo are whole objects, each stored in a single column through the
            // JsonType custom type for its class.
            Property(x => x.inputInfo, map => 
            { 
                map.Type<JsonType<DynamicTableInputInfo>>();
                map.Column(col => col.SqlType("json")); // Specify PostgreSQL json data type
            });

            Property(x => x.viewInfo, map => 
            { 
                map.Type<JsonType<ViewInfo>>();
                map.Column(col => col.SqlType("json")); // Specify PostgreSQL json data type
            });
            Property(x => x.dynamicPersistentModelCategory);
            Property(x => x.showSourceSeparation);
        }
    }
}
