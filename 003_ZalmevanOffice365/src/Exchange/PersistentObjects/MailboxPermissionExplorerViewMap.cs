/*
 * Maps a mailbox-permission record type onto a database view and builds that view in SQL. The
 * constructor tells NHibernate which columns to read and which three form the key. CreateView
 * drops whatever object holds the view's name and then issues the CREATE OR REPLACE VIEW
 * statement. That statement joins the one-to-one permission view with two audit aggregate tables
 * and the unused-permission view. The partition ids are written into the SQL text when the view is
 * built, so CreateView has to run again once newer partitions exist.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.Operations;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    public class MailboxPermissionExplorerViewMap : ClassMapping<MailboxPermissionExplorerView>
    {
        /// <summary>
        /// Built from a fixed prefix and the mapped type's name; the mapping and CreateView both
        /// read this one value, so the entity and the SQL view always share a name.
        /// </summary>
        public static String viewName = "o365_exo_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MailboxPermissionExplorerView).Name);

        public MailboxPermissionExplorerViewMap()
        {
            this.Table(viewName);
            // NHibernate schema tools leave this object alone; only CreateView defines its
            // columns.
            this.SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            // The key has no partition column because the view's WHERE clause already limits it to
            // one partition of each source.
            this.ComposedId(compositeId =>
            {
                compositeId.Property(x => x.TenantId);
                compositeId.Property(x => x.UserPrincipalName);
                compositeId.Property(x => x.UserPrincipal);
            });

            this.Property(x => x.MailboxGuid);
            this.Property(x => x.UserId);
            this.Property(x => x.PrimarySmtpAddress);
            this.Property(x => x.IsInbuiltAccount);
            this.Property(x => x.EffectiveAccessRights);
            this.Property(x => x.AllowAccessRights);
            this.Property(x => x.DenyAccessRights);
            this.Property(x => x.LastOperation);
            this.Property(x => x.LastUpdateDate);
            this.Property(x => x.AllActivity);
            this.Property(x => x.UnusedPermission);
            this.Property(x => x.AssignedBy);
            this.Property(x => x.NeverUsed);
        }

        public static bool CreateView()
        {
            try
            {
                // A table with this name is dropped first, since a view cannot replace a table;
                // otherwise any old view is dropped, so the new definition starts clean.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                else
                    DBService.DropView(viewName);

                Log.Info("Creating View '" + viewName + "'...");
                // Every join is a LEFT JOIN, so each permission row appears even with no audit,
                // unused or change data, and those columns are then null. A row matches on tenant
                // and user principal, and its mailbox may match by either user principal name or
                // primary SMTP address.
                using (var session = DBService.GetSession(false))
                {
                    // Placeholders: {0} is this view, {1} the one-to-one permission view, {2} the
                    // usage aggregate table, {3} the unused-permission view, {4} the changes
                    // aggregate table, and {5} and {6} the current partition ids. never_used masks
                    // the effective rights to bits 16, 64 and 128 and compares the result with the
                    // unused permission. For example, rights 208 give 208 & 208 = 208, which is
                    // true when permission is 208. A null permission yields null, which COALESCE
                    // turns into FALSE.
                    var hqlViews = ("CREATE OR REPLACE VIEW {0} AS SELECT \r\n\r\n" +
                        "                            {1}.tenant_id,\r\n" +
                        "                            {1}.mailbox_guid,\r\n" +
                        "                            {1}.user_principal_name,\r\n" +
                        "                            {1}.primary_smtp_address,\r\n" +
                        "                            {1}.user_id,\r\n" +
                        "                            {1}.user_principal,\r\n" +
                        "                            {1}.is_inbuilt_account,\r\n" +
                        "                            {1}.effective_access_rights,\r\n" +
                        "                            {1}.allow_access_rights,\r\n" +
                        "                            {1}.deny_access_rights,\r\n" +
                        "                            {2}.last_operation,\r\n" +
                        "                            {2}.last_update_date,\r\n" +
                        "                            {2}.total_events AS all_activity,\r\n" +
                        "                            {3}.permission as unused_permission,\r\n" +
                        "                            {4}.assigned_by,\r\n" +
                        "                            COALESCE(({1}.effective_access_rights & (16 | 64 | 128)) = {3}.permission, FALSE) AS never_used\r\n" +
                        "                        FROM {1}\r\n"+
                        "                        LEFT JOIN {2} ON {1}.tenant_id = {2}.tenant_id AND ({1}.user_principal_name = {2}.mailbox_affected OR {1}.primary_smtp_address = {2}.mailbox_affected) AND {1}.user_principal = {2}.user_with_access\r\n"+
                        "                        LEFT JOIN {3} ON {1}.tenant_id = {3}.tenant_id AND ({1}.user_principal_name = {3}.user_principal_name OR {1}.primary_smtp_address = {3}.user_principal_name) AND {1}.user_principal = {3}.user_principal\r\n" +
                        "                        LEFT JOIN {4} ON {1}.tenant_id = {4}.tenant_id AND ({1}.user_principal_name = {4}.mailbox_affected OR {1}.primary_smtp_address = {4}.mailbox_affected) AND {1}.user_principal = {4}.user_with_access\r\n"+
                        "                        WHERE {1}.partition_id_exchange_user_view = {5} and {1}.partition_id_mailbox_permission_one_to_one = {6}")
                        .FormatWith(viewName, MailboxPermissionOneToOneViewMap.viewName, PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType("DynamicallyCreatedClasses.EmailAuditPermissionUsageAgg")), MailboxUnusedPermissionViewMap.viewName, PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType("DynamicallyCreatedClasses.EmailAuditPermissionChangesAgg")),PartitionRecordManager.GetUpdatedPartitionId<ExchangeUserView>(), PartitionRecordManager.GetUpdatedPartitionId<MailboxPermissionOneToOne>());

                    // The statement is DDL, so it runs as native SQL through ExecuteUpdate.
                    session.CreateSQLQuery(hqlViews)
                        .ExecuteUpdate();
                }

                return true;
            }
            catch (Exception ex)
            {
                // Every failure, in the drop or the create, is logged and reported as false rather
                // than thrown.
                Log.Exception(ex);
                return false;
            }
        }
    }

}
