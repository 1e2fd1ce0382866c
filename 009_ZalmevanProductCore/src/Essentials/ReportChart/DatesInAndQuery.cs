namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    public class DatesInAndQuery
    {
        public enum DateDuration
        {
            CustomDays
        }
    }
}
