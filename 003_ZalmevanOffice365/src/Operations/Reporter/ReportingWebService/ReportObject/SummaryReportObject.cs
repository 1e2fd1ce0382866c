/*
 * Carries a single integer Summary value for one Date, on top of the fields inherited from
 * BaseReportObject.
 */
using System;
using System.Net.Http;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class SummaryReportObject :BaseReportObject
    {
        public virtual int Summary { get; set; }
        public virtual DateTime Date { get; set; }
    }
}
