using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailDetailATPMap : ClassMapping<MailDetailATP>
    {
        public MailDetailATPMap()
        {
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(MailDetailATP).Name));

            // The key matches Equals.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.MessageTraceId);
                map.Property(x => x.RecipientAddress);
                map.Property(x => x.DirectionId);
                map.Property(x => x.VerdictSourceId);
            });

            Property(x => x.Action);
            Property(x => x.Direction);
            Property(x => x.Domain);
            Property(x => x.EventType);
            Property(x => x.FileName);
            Property(x => x.MalwareName);
            Property(x => x.MessageId);
            Property(x => x.MessageSize);
            Property(x => x.Organization);
            Property(x => x.SenderAddress);
            Property(x => x.Subject);
            Property(x => x.VerdictSource);
            Property(x => x.FileHash);
        }

        public static bool createIndex()
        {
            string tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(MailDetailATP).Name);
            BatchExecutionTracker executionTracker = new BatchExecutionTracker("DBIndex_" + typeof(MailDetailATP).Name, false);
            if (!executionTracker.HasAnyPendingTask())
                return true;

            bool done = executionTracker.Execute(tableName + "_date", () => DBService.CreateIndex(tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase(nameof(MailDetailATP.Date)) ?? "" }, tableName + "_date", false, null, "BTree"));
            executionTracker.Done();
            return done;
        }
    }
}
