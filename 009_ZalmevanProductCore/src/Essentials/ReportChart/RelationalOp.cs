namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    public enum RelationalOp
    {
        is_,
        last
    }
}
