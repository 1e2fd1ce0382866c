namespace Zalmevan.ProductCore
{
    /// <summary>
    /// The start routine the host runs once the web application is built: the product folders
    /// (ProductInfo, from the host environment), then the product start, ProductBase.Initialize.
    /// </summary>
    public class AutoStart
    {
        public static void Perform()
        {
            AppEnvironment.ProductInfo.Initialize();
            AppEnvironment.ProductBase.Initialize();
        }
    }
}
