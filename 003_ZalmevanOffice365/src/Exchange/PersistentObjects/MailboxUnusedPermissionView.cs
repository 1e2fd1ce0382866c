/*
 * Maps a read-only mailbox-permission view and builds that view in SQL. The view joins the
 * one-to-one mailbox permission view with a permission-usage aggregate table. For each holder it
 * keeps the bits 16, 64 and 128 that are held but not covered by a matching usage row, plus the
 * last usage time. The mapping creates nothing itself, so CreateView has to build the view before
 * the entity is queried.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Exchange.PersistentObjects;

/// <summary>
///     Provides effective permission persistence usage evaluation view for Mailbox Unused Permission Report.
/// </summary>
public class MailboxUnusedPermissionView
{
    public virtual int TenantId { get; set; }
    public virtual string UserPrincipalName { get; set; }
    public virtual Guid MailboxGuid { get; set; }
    public virtual string UserPrincipal { get; set; }
    public virtual Guid UserId { get; set; }
    public virtual int EffectivePermission { get; set; }
    public virtual int Permission { get; set; }
    public virtual bool IsInbuiltAccount { get; set; }
    public virtual DateTime LastActivityTime { get; set; }

    /// <summary>
    /// A null argument gives false, because each other?.X yields null and null never equals a
    /// value-typed field; only the four composed-id columns are compared.
    /// </summary>
    public override bool Equals(object obj)
    {
        var other = (MailboxUnusedPermissionView)obj;
        return other?.TenantId == TenantId && other?.UserPrincipalName == UserPrincipalName && other?.UserPrincipal == UserPrincipal && other?.Permission == Permission;
    }

    public override int GetHashCode()
    {
        // Joins the same four key values with '|' and hashes the text; for example, 5, "a@x", "b"
        // and 16 give "5|a@x|b|16", and a null string joins as empty.
        return string.Join("|", new List<object> { TenantId, UserPrincipalName, UserPrincipal, Permission }).GetHashCode();
    }
}

public class MailboxUnusedPermissionViewMap : ClassMapping<MailboxUnusedPermissionView>
{
    /// <summary>
    /// Set once when the type is first used, from a fixed prefix plus the class name passed through
    /// CamelCaseToUnderscroreCase; the mapping and CreateView both use this same name.
    /// </summary>
    public static string viewName = $"o365_exo_{typeof(MailboxUnusedPermissionView).Name.CamelCaseToUnderscroreCase()}";

    public MailboxUnusedPermissionViewMap()
    {
        Table(viewName);
        // SchemaAction None keeps NHibernate's schema tools from creating or altering this object,
        // so it exists only after CreateView has run.
        SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
        ComposedId(map =>
        {
            map.Property(x => x.TenantId);
            map.Property(x => x.UserPrincipalName);
            map.Property(x => x.UserPrincipal);
            map.Property(x => x.Permission);
        });
        Property(x => x.EffectivePermission);
        Property(x => x.MailboxGuid);
        Property(x => x.UserId);
        Property(x => x.IsInbuiltAccount);
        Property(x => x.LastActivityTime);
    }

    public static bool CreateView()
    {
        try
        {
            // Whatever already holds the name is removed first: a table of that name is dropped,
            // otherwise the view is dropped, so the CREATE below meets no conflicting table.
            if (DBService.CheckTableExists(viewName))
                DBService.DropTable(viewName);
            else
                DBService.DropView(viewName);

            Log.Enabled($"Creating View '{viewName}'...");
            using(var session = DBService.GetSession(false))
            {
                // The permission column keeps the held bits among 16, 64 and 128 minus the matched
                // usage bits. For example, 208 held with 64 used gives 208 & ~64 & 208 = 144. With
                // no matching row, COALESCE gives 0, so all of 208 remains and the time becomes
                // 0001-01-01. The join only accepts usage rows whose bits are all held.
                var sql = @"CREATE OR REPLACE VIEW {0} AS SELECT

                        {1}.tenant_id,
                        {1}.user_principal_name,
                        {1}.user_principal,
                        {1}.is_inbuilt_account,
                        {1}.user_id,
                        {1}.mailbox_guid,
                        {1}.effective_access_rights AS effective_permission,
                        ({1}.effective_access_rights & ~COALESCE({2}.permission, 0)) & (16 | 64 | 128) AS permission,
                        COALESCE({2}.last_update_date, '0001-01-01 00:00:00.000') AS last_activity_time

                        FROM {1} LEFT JOIN {2}
                        ON
                            {1}.tenant_id = {2}.tenant_id
                            AND {1}.user_principal = {2}.user_with_access
                            AND ({1}.user_principal_name = {2}.mailbox_affected OR {1}.primary_smtp_address = {2}.mailbox_affected)
                            AND {1}.effective_access_rights & {2}.permission = {2}.permission
                        WHERE
                             ( {1}.effective_access_rights & 16 = 16 
                                OR {1}.effective_access_rights & 64 = 64 
                                OR {1}.effective_access_rights & 128 = 128 ) 
                                and {1}.partition_id_exchange_user_view = {3} and {1}.partition_id_mailbox_permission_one_to_one = {4}"
                                .FormatWith(viewName, MailboxPermissionOneToOneViewMap.viewName, PersistentManager.NHibernatePersistentManager.GetTableName(ReportConfigCache.GetPersistentModelType("DynamicallyCreatedClasses.EmailAuditPermissionUsageAgg", true)), PartitionRecordManager.GetUpdatedPartitionId<ExchangeUserView>(), PartitionRecordManager.GetUpdatedPartitionId<MailboxPermissionOneToOne>());

                // The two partition ids are formatted into the SQL text, so the view stays tied to
                // those partitions until CreateView runs again.
                session.CreateSQLQuery(sql).ExecuteUpdate();
            }
            return true;
        }
        catch(Exception ex)
        {
            // Any failure, including one in the drop steps, is logged and reported as false
            // instead of being thrown.
            Log.Exception(ex);
            return false;
        }
    }

    public static void RecreateUnUsedPermissionView()
    {
        // CreateView's result is discarded here, so a caller of this method can't tell whether the
        // view was built.
        CreateView();
    }
}
