/*
 * Maps each reporting category to a check taken with a DataCollector; only the Exchange category
 * has an entry, and its check returns false for any collector passed in.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System;
using System.Collections.Generic;
using System.Web;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService
{
    public class DependentJobs
    {
        public static bool Exchange(DataCollector dataCollector)
        {
            return false;
        }

        public static Dictionary<RwsCategory, Func<DataCollector, bool>> Jobs = new Dictionary<RwsCategory, Func<DataCollector, bool>>()
        {
            {RwsCategory.Exchange, Exchange}
        };
    }
}
