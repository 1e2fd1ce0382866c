namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    public class PersistentModelColumnInfo
    {
        public enum InputType
        {
            CustomTimeInterval
        }
    }
}
