/*
 * Maps the MessageTrace entity to its report table and creates that table's indexes. The
 * constructor declares a four-part composite key plus the remaining columns. CreateIndexes adds
 * indexes on received time, sender and recipient through a BatchExecutionTracker that records
 * which index tasks are still pending. The static tableName is shared by both, so CreateIndexes
 * can run without constructing the map.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MessageTraceMap : ClassMapping<MessageTrace>
    {
        public static string tableName = BaseReportObject.tablePrefix + typeof(MessageTrace).Name.CamelCaseToUnderscroreCase();

        public MessageTraceMap()
        {
            Table(tableName);

            // TenantId, Received, RecipientAddress and MessageTraceId together identify a row, so
            // NHibernate treats two traces that differ in any one of them as separate records.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Received);
                map.Property(x => x.RecipientAddress, mapping => mapping.Length(4001));
                map.Property(x => x.MessageTraceId);
            });

            Property(x => x.InsertTime);
            Property(x => x.SenderAddress, mapping => mapping.Length(4001));
            Property(x => x.FromIP);
            Property(x => x.MessageId, mapping => mapping.Length(4001));
            Property(x => x.Organization);
            Property(x => x.Size);
            Property(x => x.Status);
            Property(x => x.Subject, mapping => mapping.Length(4001));
            Property(x => x.ToIP);
            Property(x => x.ReceivedLocal);
            Property(x => x.MailDetail);
            Property(x => x.SenderDomain);
            Property(x => x.RecipientDomain);
            Property(x => x.mailCount);
            Property(x => x.FromIp_Country);
            Property(x => x.FromIp_Continent);
            Property(x => x.ToIp_Country);
            Property(x => x.ToIp_Continent);
        }

        public static bool CreateIndexes()
        {
            var tracker = new BatchExecutionTracker("DBIndex_MessageTrace", false);

            // With nothing pending, index creation is skipped and reported as success.
            if (!tracker.HasAnyPendingTask())
            {
                return true;
            }

            // Each index task is handed to the tracker under its own name, the table name plus a
            // suffix; Received is indexed in descending order.
            tracker.Execute(tableName + "_received", () => DBService.CreateIndex(tableName, new List<string> { "Received".CamelCaseToUnderscroreCase() + " DESC" }));
            tracker.Execute(tableName + "_sender_address", () => DBService.CreateIndex(tableName, new List<string> { "SenderAddress".CamelCaseToUnderscroreCase() }));
            tracker.Execute(tableName + "_recipient_address", () => DBService.CreateIndex(tableName, new List<string> { "RecipientAddress".CamelCaseToUnderscroreCase() }));
            tracker.Done();

            // Success is checked again after Done: it is true only if no task is still pending,
            // and that value is both logged and returned.
            bool status = !tracker.HasAnyPendingTask();
            Log.Info($"DBIndex Status: {status}");
            return status;
        }
    }
}
