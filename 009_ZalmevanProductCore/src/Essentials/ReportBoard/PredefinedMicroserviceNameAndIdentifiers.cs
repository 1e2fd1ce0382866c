namespace Zalmevan.ProductCore.Essentials.ReportBoard
{
    /// <summary>
    /// Products that have a report board of their own. The tenant manager is a product that this
    /// source does not hold, so no installation here has its id.
    /// </summary>
    public static class PredefinedMicroserviceNameAndIdentifiers
    {
        public static class ZalmeVanTenantManager
        {
            public const int Id = -1;
        }
    }
}
