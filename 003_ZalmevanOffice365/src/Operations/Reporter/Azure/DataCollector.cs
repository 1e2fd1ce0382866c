/*
 * Start writes a fixed log message inside a try block, which logs any exception instead of passing
 * it to the caller.
 */
using System;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.Azure
{
    public class DataCollector
    {
        public static void Start(int tenantId, bool isAfterSync)
        {
            try
            {
                Log.Info("Working 1");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, memberLog: true);
            }
        }
    }
}
