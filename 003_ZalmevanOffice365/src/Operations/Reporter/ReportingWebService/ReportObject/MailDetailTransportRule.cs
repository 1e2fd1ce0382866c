namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    /// <summary>
    /// One message that a transport rule acted on, as the mail detail report returns it
    /// (stored through MailDetailTransportRuleMap).
    /// </summary>
    public class MailDetailTransportRule : BaseReportObject
    {
        public virtual long Id { get; set; }

        public virtual string Action { get; set; }

        public virtual DateTime Date { get; set; }

        public virtual string Direction { get; set; }

        public virtual string Domain { get; set; }

        public virtual string EventType { get; set; }

        public virtual string MessageId { get; set; }

        public virtual int MessageSize { get; set; }

        public virtual Guid MessageTraceId { get; set; }

        public virtual string Organization { get; set; }

        public virtual string RecipientAddress { get; set; }

        public virtual string SenderAddress { get; set; }

        public virtual string Subject { get; set; }

        public virtual string TransportRule { get; set; }
    }
}
