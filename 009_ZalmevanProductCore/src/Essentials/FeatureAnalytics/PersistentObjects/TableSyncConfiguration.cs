using System;

namespace Zalmevan.ProductCore.Essentials.FeatureAnalytics.PersistentObjects
{
    public class TableSyncConfiguration
    {
        /// <summary>
        /// Table Name
        /// </summary>
        public virtual string tableName { get; set; }

        /// <summary>
        /// Feature's Name
        /// </summary>
        public virtual string featureName { get; set; }

        /// <summary>
        /// Last synced Date
        /// </summary>
        public virtual DateTime lastUpdateTime { get; set; }

        /// <summary>
        /// Overall
        /// </summary>
        public virtual int rowCount { get; set; }

        /// <summary>
        /// Is the data between domains valid (Globaly avaiable or Domainwise avaiable)
        /// </summary>
        public virtual bool isGlobalData { get; set; }

        /// <summary>
        /// Whether trending links are computed for the synced data.
        /// </summary>
        public virtual bool computeTrendingLink { get; set; }

        /// <summary>
        /// Synced data is cleaned after used by some features.
        /// </summary>
        public virtual bool cleanUpAfterSync { get; set; }

        /// <summary>
        /// Leaves every field at its type default, with rowCount 0 and all flags false.
        /// </summary>
        public TableSyncConfiguration()
        {
            // Default constructor for NHibernate.
        }

        /// <summary>
        /// Defaults used when nothing is registered. lastUpdateTime stays DateTime.MinValue.
        /// </summary>
        public TableSyncConfiguration(string tableName, string featureName)
        {
            this.tableName = tableName;
            this.featureName = featureName;
            // Row count assumed when no value is registered.
            this.rowCount = 100;
            this.isGlobalData = true;
            this.computeTrendingLink = false;
            this.cleanUpAfterSync = true;
        }

        public TableSyncConfiguration(string tableName, string featureName, DateTime lastUpdateTime, int rowCount, bool isGlobalData, bool computeTrendingLink, bool cleanUpAfterSync)
        {
            this.tableName = tableName;
            this.featureName = featureName;
            this.lastUpdateTime = lastUpdateTime;
            this.rowCount = rowCount;
            this.isGlobalData = isGlobalData;
            this.computeTrendingLink = computeTrendingLink;
            this.cleanUpAfterSync = cleanUpAfterSync;
        }
    }
}
