namespace Zalmevan.ProductCore.AppEnvironment
{
    public static class ApplicationInfo
    {
        /// <summary>
        /// Prefix of the product core's own tables (as productcore_persistent_cache).
        /// </summary>
        public const string TableNamePrefix = "productcore_";
    }
}
