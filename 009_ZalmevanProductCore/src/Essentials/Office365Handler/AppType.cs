namespace Zalmevan.ProductCore.Essentials.Office365Handler
{
    public enum AppType
    {
        /// <summary>
        /// None is zero; the other values follow on as 1, 2 and 3.
        /// </summary>
        None=0,ServiceApp,FirstApp,DelegatedServiceApp
    }
}
