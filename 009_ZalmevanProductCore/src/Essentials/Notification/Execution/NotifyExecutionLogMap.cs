/*
 * Maps NotifyExecutionLog rows to a table with NHibernate by-code mapping. The table name is
 * "productcore_" plus the class name passed through StringUtil.CamelCaseToUnderscroreCase. Rows
 * are keyed by three ids together. The two recipient lists are stored as JSON columns.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Notification.Execution;

public class NotifyExecutionLogMap : ClassMapping<NotifyExecutionLog>
{
    /// <summary>
    /// Set once in the constructor, before Table is called with it.
    /// </summary>
    private string tableName;

    public NotifyExecutionLogMap()
    {
        tableName = "productcore_" + StringUtil.CamelCaseToUnderscroreCase(nameof(NotifyExecutionLog));
        Table(tableName);
        // A row is identified by the combination of task execution, parent log and log ids, so two
        // rows may share any one or two of these values.
        ComposedId(map =>
        {
            map.Property(x => x.TaskExecutionId);
            map.Property(x => x.ParentExecutionLogId);
            map.Property(x => x.ExecutionLogId);
        });
        Property(x => x.IsInternal);
        Property(x => x.StartTime);
        Property(x => x.EndTime);
        Property(x => x.Status);
        // The free-text columns StatusMessage, NotifyMetaData, FailedRecipientsWithStatusMessage
        // and ExecutionReponse are all given length 4001.
        Property(x => x.StatusMessage, mapping => mapping.Length(4001));
        Property(x => x.NotifyId);
        Property(x => x.NotifyType);
        Property(x => x.NotifyMetaData, mapping => mapping.Length(4001));
        Property(x => x.TotalRecipientsList, map =>
        {
            // Serializes the list through the custom JsonType into a column of SQL type json, not
            // into a child table.
            map.Type<AutomatedDataCollection.JsonCustomNhibernateType.JsonType<List<string>>>();
            map.Column(col => col.SqlType("json"));
        });
        Property(x => x.TotalRecipientsCount);
        Property(x => x.SuccessfullRecipients, map =>
        {
            map.Type<AutomatedDataCollection.JsonCustomNhibernateType.JsonType<List<string>>>();
            map.Column(col => col.SqlType("json"));
        });
        Property(x => x.SuccessfullRecipientsCount);
        Property(x => x.FailedRecipientsWithStatusMessage, mapping => mapping.Length(4001));
        Property(x => x.FailedRecipientsCount);
        Property(x => x.ExecutionReponse, mapping => mapping.Length(4001));
    }
}
