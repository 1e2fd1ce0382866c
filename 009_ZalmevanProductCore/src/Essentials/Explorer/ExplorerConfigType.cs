namespace Zalmevan.ProductCore.Essentials.Explorer
{
    public enum ExplorerConfigType
    {
        /// <summary>
        /// Values start at 1001, not at zero.
        /// </summary>
        Report = 1001,
        Dashboard = 1002,
        ReportBoard = 1003
    }
}
