/*
 * Exposes a database view that combines mailbox activity and mailbox usage rows for the same
 * tenant and date. MailboxStatView adds three usage counts to the inherited activity fields, and
 * the map binds it to the view with schema generation turned off. CreateView must run to build the
 * view before the mapped entity can be queried.
 */
using System;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;

public class MailboxStatView : MailboxActivity
{
    public virtual long MailboxesOverWarningSize { get; set; }

    public virtual long MailboxesUsedLessThan25Percent { get; set; }

    public virtual long TotalInactiveMailboxCount { get; set; }
}

public class MailboxStatViewMap : ClassMapping<MailboxStatView>
{
    public static string viewName = BaseReportObject.tablePrefix + "v_" + StringUtil.CamelCaseToUnderscroreCase(nameof(MailboxStatView));

    public MailboxStatViewMap()
    {
        Table(viewName);
        // SchemaAction None keeps NHibernate schema tooling from creating or altering this object,
        // because CreateView builds it as a view.
        SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);

        ComposedId(map =>
        {
            map.Property(x => x.TenantId);
            map.Property(x => x.Date);
        });
        Property(x => x.MailboxesOverWarningSize);

        Property(x => x.MailboxesUsedLessThan25Percent);

        Property(x => x.TotalInactiveMailboxCount);

        Property(x => x.AccountCreated);

        Property(x => x.AccountDeleted);

        Property(x => x.TotalNumberOfActiveMailboxes);
    }

    public static bool CreateView()
    {
        try
        {
            // Any existing object under the view name is dropped through DropTable before the
            // CREATE OR REPLACE runs.
            if (DBService.CheckTableExists(viewName))
            {
                DBService.DropTable(viewName);
            }

            Log.Info($"Creating View '{viewName}'...");
            using var session = DBService.GetSession();
            // The INNER JOIN keeps only tenant and date pairs present in both tables, so a day
            // with an activity row but no usage row produces no view row.
            var sql = "CREATE OR REPLACE VIEW {0} AS\r\nSELECT {1}.tenant_Id, {1}.date, {1}.account_created, {1}.account_deleted, {1}.total_number_of_active_mailboxes,\r\n{2}.mailboxes_over_warning_size, {2}.mailboxes_used_less_than25percent,{2}.total_inactive_mailbox_count\r\nFROM {1}\r\nINNER JOIN {2} ON({1}.tenant_id = {2}.tenant_id) AND({1}.date = {2}.date)"
                .FormatWith(viewName, MailboxActivityMap.tableName, MailboxUsageMap.tableName);

            session.CreateSQLQuery(sql).ExecuteUpdate();
            return true;
        }
        catch (Exception e)
        {
            // Failures are logged and reported as false instead of propagating.
            Log.Exception(e);
            return false;
        }
    }
} 
