/*
 * Two internal interfaces of settable status flags; IDataProcessor adds isRunning to the
 * isCompleted and isInterrupted pair that IDataCollector also declares.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.DataControllingUnit
{
    interface IDataCollector 
    {
        public bool isCompleted { get; set;}
        public bool isInterrupted { get; set; }
    }

    interface IDataProcessor
    {
        public bool isCompleted { get; set; }
        public bool isInterrupted { get; set; }
        public bool isRunning { get; set; }
    }
}
