namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    /// <summary>
    /// One spam detail row of the older mail detail report; MailDetailATP.PatchOldData copies
    /// these rows into MailDetailATP.
    /// </summary>
    public class MailDetailSpam : BaseReportObject
    {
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
    }

    /// <summary>
    /// One malware detail row of the older mail detail report; MailDetailATP.PatchOldData copies
    /// these rows into MailDetailATP.
    /// </summary>
    public class MailDetailMalware : BaseReportObject
    {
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

        public virtual string MalwareName { get; set; }
    }
}
