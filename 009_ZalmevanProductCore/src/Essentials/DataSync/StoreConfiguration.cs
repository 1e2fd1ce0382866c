/*
 * isLimitedSize is derived once from maxSize: 0 or less gives false, while 100 gives true.
 */
namespace Zalmevan.ProductCore.Essentials.DataSync {
    public class StoreConfiguration {
        public int maxSize;
        public bool isLimitedSize;

        public StoreConfiguration(int maxSize) {
            this.maxSize = maxSize;
            this.isLimitedSize = maxSize > 0;
        }
    }
}
