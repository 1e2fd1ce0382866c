/*
 * Defines a message trace detail row and its NHibernate by-code mapping. The entity carries
 * sender, recipient, event and date fields for one traced message, and every member is virtual so
 * NHibernate can proxy it. The map sets the table name and registers TenantId, inherited from
 * BaseReportObject, plus each of the entity's own properties as a column.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MessageTraceDetail : BaseReportObject
    {
        public virtual string Action { get; set; }
        public virtual string Data { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual string Detail { get; set; }
        public virtual DateTime EndDate { get; set; }
        public virtual string Event { get; set; }
        public virtual string MessageId { get; set; }
        public virtual Guid MessageTraceId { get; set; }
        public virtual string Organization { get; set; }
        public virtual string RecipientAddress { get; set; }
        public virtual string SenderAddress { get; set; }
        public virtual DateTime StartDate { get; set; }
    }

    public class MessageTraceDetailMap : ClassMapping<MessageTraceDetail>
    {
        public MessageTraceDetailMap()
        {
            // The table name is built from the class name at runtime, so renaming the class also
            // renames the table it reads and writes.
            Table(BaseReportObject.tablePrefix + typeof(MessageTraceDetail).Name.CamelCaseToUnderscroreCase());

            Property(x => x.TenantId);
            Property(x => x.Action);
            Property(x => x.Data);
            Property(x => x.Date);
            Property(x => x.Detail);
            Property(x => x.EndDate);
            Property(x => x.Event);
            Property(x => x.MessageId);
            Property(x => x.MessageTraceId);
            Property(x => x.Organization);
            Property(x => x.RecipientAddress);
            Property(x => x.SenderAddress);
            Property(x => x.StartDate);
        }
    }
}
