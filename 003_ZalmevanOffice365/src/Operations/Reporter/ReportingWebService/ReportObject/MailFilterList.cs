namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    /// <summary>
    /// One entry of the mail filter list of a tenant (stored through MailFilterListMap).
    /// </summary>
    public class MailFilterList : BaseReportObject
    {
        public virtual long Id { get; set; }

        public virtual string Display { get; set; }

        public virtual string Domain { get; set; }

        public virtual string Organization { get; set; }

        public virtual string ParentTarget { get; set; }

        public virtual string ParentValue { get; set; }

        public virtual string SelectionTarget { get; set; }

        public virtual string Value { get; set; }
    }
}
