/*
 * Holds one process-wide handler that a product registers, and routes discovered data to it
 * through static calls, while a subclass supplies the actual saving by overriding
 * SaveDiscoveredDataAsCache. Until a handler is registered, saves are logged as errors and
 * dropped.
 */
namespace Zalmevan.Common.Utils
{
    public abstract class DataDiscoveryHandler
    {
        /// <summary>
        /// A single slot shared by all callers; registering again replaces the previous handler.
        /// </summary>
        private static DataDiscoveryHandler dataDiscoveryHandler;

        /// <summary>
        /// This method will be overridden
        /// </summary>
        /// <param name="key"></param>
        /// <param name="data"></param>
        /// <param name="purpose"></param>
        /// <param name="productName"></param>
        /// <param name="featureName"></param>
        public abstract void SaveDiscoveredDataAsCache(string key, string data, Purpose purpose,
            string productName, string featureName);

        /// <summary>
        /// Need to call product if they want methods in this class
        /// </summary>
        /// <param name="dataDiscoveryHandler"></param>
        public static void RegisterDataDiscoveryHandler(DataDiscoveryHandler dataDiscoveryHandler)
        {
            DataDiscoveryHandler.dataDiscoveryHandler = dataDiscoveryHandler;
        }

        public static void SaveDiscoveredData(string key, string data, Purpose purpose,
            ProductName productName, FeatureName featureName)
        {
            // The enum values are turned into their ToString names so both overloads reach the
            // same string path.
            SaveDiscoveredData(key, data, purpose, productName.ToString(), featureName.ToString());
        }

        public static void SaveDiscoveredData(string key, string data, Purpose purpose,
            string productName, string featureName)
        {
            // Without a registered handler the data is neither stored nor queued, only reported.
            if (dataDiscoveryHandler == null)
            {
                Log.Error("ERROR: _dataDiscoveryHandler is not registered. Call DataDiscoveryHandler.RegisterDataDiscoveryHandler(_handler) method.");
            }
            else
            {
                dataDiscoveryHandler.SaveDiscoveredDataAsCache(key, data, purpose, productName, featureName);
            }
        }
    }
}
