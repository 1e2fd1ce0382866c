/*
 * Provides two shared loggers for Exchange analytics. ExchLog takes general messages and
 * ExchErrorLog takes errors, and each writes to its own text file in the ExchAnalyticsLog folder
 * under ProductFolder.logRoot.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;

namespace Zalmevan.Office365.ExchangeAnalytics.HelperClasses
{
    public class ExchAnalyticsLogger
    {
        public ExchAnalyticsLogger()
        {
        }

        public readonly static CustomLogger ExchLog = new
        (
            "ExchAnalyticsLog",
            ProductFolder.logRoot +
            "\\ExchAnalyticsLog\\ExchLog.txt"
        );


        public readonly static CustomLogger ExchErrorLog = new
        (
            "ExchAnalyticsErrorLog",
            ProductFolder.logRoot +
            "\\ExchAnalyticsLog\\ExchErrorLog.txt"
        );
    
    }

   
   
}
