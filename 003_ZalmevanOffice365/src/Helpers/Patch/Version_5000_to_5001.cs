/*
 * Runs this version's upgrade steps on top of the previous version's patch class. Each public
 * entry point first calls Version_4002_to_5000, and then acts only when its own
 * BatchExecutionTracker reports pending work. DoPatch hands three tasks to that tracker in order.
 * The main task rebuilds the exchange user, mailbox permission and sign-in views, with an
 * archive-mailbox flag update in between. The last task removes report-related sidebar items.
 * DoPreLoadPatch only logs, and one static tracker is shared by every entry point.
 */
using System;
using Newtonsoft.Json;
using NHibernate;
using Polly;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Mapping;
using NHibernate.Transform;
using System.Data;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.Helpers.Patch;

public class Version_5000_to_5001
{
    private static BatchExecutionTracker _batchExecutionTracker;
    private static string patchId;
    /// <summary>
    /// The tracker id is "Patch-" plus the installed product version, so Version_5001_to_5002
    /// builds the same id string for its own tracker.
    /// </summary>
    static Version_5000_to_5001()
    {
        patchId = "Patch-" + InstallationConfig.productVersion;
        _batchExecutionTracker = new BatchExecutionTracker(patchId, false);
    }
    /// <summary>
    /// Marks this tracker before the older class's tracker, the reverse of the patch methods, which
    /// call the older class first.
    /// </summary>
    public static void NoPatch()
    {
        _batchExecutionTracker.NoPatch();
        Version_4002_to_5000.NoPatch();
    }
    public static void DoPreLoadPatch()
    {
        // The older class's pre-load patch runs first, and only afterwards is this tracker asked
        // for pending work.
        Version_4002_to_5000.DoPreLoadPatch();
        if (_batchExecutionTracker.HasAnyPendingTask())
        {
            try
            {
                Log.Info("PreLoad Patching...");
            }
            catch (Exception ex) { Log.Exception(ex, " "); }
        }
    }
    public static void DoPatch()
    {
        // Called outside the try, so an exception from the older patch leaves DoPatch before this
        // tracker is checked or marked done.
        Version_4002_to_5000.DoPatch();
        if (_batchExecutionTracker.HasAnyPendingTask())
        {
            try
            {
                Log.Info("Patching...");
                _batchExecutionTracker.Execute(nameof(SamplePatchFunction), SamplePatchFunction);
                // Keys are built by concatenation, so nameof(UpdateViews) + 2 gives
                // "UpdateViews2", which is distinct from the bare method name.
                _batchExecutionTracker.Execute(nameof(UpdateViews) + 2, UpdateViews);
                _batchExecutionTracker.Execute(nameof(UpdateProductLinkJson) + 2, UpdateProductLinkJson);
            }
            catch (Exception ex) { Log.Exception(ex); }
            finally
            {
                // Runs even when a task throws, so the batch is closed and its serialized state is
                // recorded under the version plus "-UpdateStatus-Batch".
                _batchExecutionTracker.Done(true, false);
                Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
            }
        }
    }

    /// <summary>
    /// Has no exception handler of its own and returns true whenever the delete call returns
    /// normally.
    /// </summary>
    public static bool UpdateProductLinkJson()
    {
        SidebarLinks.DeleteReportRelatedBoardItems();

        return true;
    }

    /// <summary>
    /// Returns true only if every drop and create finished. Any exception is logged and turned into
    /// false. UpdateArchiveMailbox catches its own errors, so a failed flag update still lets this
    /// return true.
    /// </summary>
    private static bool UpdateViews()
    {
        try
        {
            // The mailbox permission view is dropped before the exchange user view and recreated
            // after it.
            if (DBService.CheckViewExists(MailboxPermissionViewMap.viewName))
                DBService.DropView(MailboxPermissionViewMap.viewName);

            // Drop exchange materialized view
            var materializedViewDropped = DBService.DropMaterilaizedView(ExchangeUserViewMap.viewName);
            // A false result from the materialized-view drop sends it down the plain-view path,
            // and a leftover "_temp" materialized view is removed as well.
            if (!materializedViewDropped)
                DBService.DropView(ExchangeUserViewMap.viewName);
            if (DBService.CheckMaterializedViewExists(ExchangeUserViewMap.viewName + "_temp"))
                DBService.DropMaterilaizedView(ExchangeUserViewMap.viewName + "_temp");

            Log.Info("Exchange User View is Dropped..");

            // Runs while the exchange views are absent, between the drops and the recreation.
            UpdateArchiveMailbox();
            // Recreate the exchange materialized view
            CacheManager.Put("exchange-materialized-view-created", false);
            // The cache flag set just above is reset to false before the view is created, once
            // with the default argument and once with true.
            ExchangeUserViewMap.CreateView();
            ExchangeUserViewMap.CreateView(true);
            MailboxPermissionViewMap.CreateView();

            Log.Info("Exchange User View is Updated..");

            // The sign-in views are dropped here without an existence check, unlike the mailbox
            // permission view above.
            DBService.DropView(SignInAccessPolicyViewMap.viewName);
            DBService.DropView(RiskSignInViewMap.viewName);
            SignInAccessPolicyViewMap.CreateView();
            RiskSignInViewMap.CreateView();

            Log.Info("SignIn Views recreated");

            return true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
        return false;
    }

    /// <summary>
    /// Opens one session and runs a raw update for each tenant in the tenant cache. The try wraps
    /// the whole loop, so the first failing tenant stops all remaining ones.
    /// </summary>
    private static void UpdateArchiveMailbox()
    {
        try
        {
            using (ISession session = DBService.GetSession(false))
            {
                foreach (TenantInfo tenantInfo in ScopeInfoCache<TenantInfo>.GetEnumerator())
                {
                    // Sets the flag for one tenant's mailboxes where ArchiveStatus is 1, or where
                    // ArchiveDatabase is set and ArchiveGuid differs from the GUID literal in the
                    // query. The interpolated {true} becomes the text True in the SQL.
                    string query =
                    $"update {MailboxMap.tableName} set {StringUtil.CamelCaseToUnderscroreCase("isArchiveMailboxInternal")} = {true} where {StringUtil.CamelCaseToUnderscroreCase(nameof(TenantEntity.TenantId))} = :tenantId and ({StringUtil.CamelCaseToUnderscroreCase(nameof(Mailbox.ArchiveStatus))} = 1 or ({StringUtil.CamelCaseToUnderscroreCase(nameof(Mailbox.ArchiveDatabase))} is not null and {StringUtil.CamelCaseToUnderscroreCase(nameof(Mailbox.ArchiveGuid))} != '00000000-0000-0000-0000-000000000000'))";
                    ISQLQuery isql = session.CreateSQLQuery(query);
                    isql.SetParameter("tenantId", tenantInfo.TenantId);
                    // The returned count is the number of rows changed for this tenant, and it is
                    // logged per tenant.
                    int updateCount = isql.ExecuteUpdate();
                    Log.Info($"Updated Count : {updateCount} for {tenantInfo.TenantId}");
                }
            }
        }
        catch (Exception ex)
        {
            // The error is logged and not rethrown, so the caller carries on with recreating the
            // views.
            Log.Info("Exception in Updating the Archive Mailbox");
            Log.Warn($"{ex.GetBaseException()}");
        }
    }

    public static bool SamplePatchFunction()
    {
        return true;
    }
}
