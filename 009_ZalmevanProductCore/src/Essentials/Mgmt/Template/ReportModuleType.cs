namespace Zalmevan.ProductCore.Essentials.Mgmt.Template
{
    public enum ReportModuleType
    {
        MGMT
    }
}
