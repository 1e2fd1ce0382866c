namespace Zalmevan.ProductCore.Essentials.Reporting
{
    public enum ReportFilterVisibility
    {
        Private,
        Public,
        Shared
    }
}
