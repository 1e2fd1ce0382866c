/*
 * Holds a connector status row for a tenant: connector name, organization, recipient, smart host
 * and three boolean checks.
 */
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;


namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class ServiceDeliveryReport : BaseReportObject
    {
        /// <summary>
        /// Set by the database sequence in ServiceDeliveryReportMap, not by callers.
        /// </summary>
        public virtual long Id { get; set; }
        public virtual string ConnectorName { get; set; }
        public virtual bool IsListeningOnPort25 { get; set; }
        public virtual bool IsOnPremMailbox { get; set; }
        public virtual bool IsSuccessfullyReceivingMail { get; set; }
        public virtual string Organization { get; set; }
        public virtual string Recipient { get; set; }
        public virtual string SmartHost { get; set; }
    }
}
