namespace Zalmevan.ProductCore
{
    /// <summary>
    /// The start routine the host runs once the web application is built: the product start,
    /// ProductBase.Initialize.
    /// </summary>
    public class AutoStart
    {
        public static void Perform()
        {
            AppEnvironment.ProductBase.Initialize();
        }
    }
}
