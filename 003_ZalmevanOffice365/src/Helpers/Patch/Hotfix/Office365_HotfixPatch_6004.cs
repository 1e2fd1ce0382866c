/*
 * A three-phase hotfix patch. PrePatch runs the shared sample step through a
 * BatchExecutionTracker, and PostPatch only logs. Patch hands four named steps to that same
 * tracker in a fixed order. The first widens MFA device and phone columns of
 * UserAuthenticationDetail to text. The second rewrites old message-trace keys in
 * ProfileSettingsCache. The third drops and recreates the group members view. The last marks
 * dangling contact links as deleted. Each step reports a bool. Each phase returns false only when
 * an exception reaches its own catch block.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.EmailAnalytics;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Setup;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers.Patch;
using Zalmevan.ProductCore.Helpers.Patch.Hotfix;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;

namespace Zalmevan.Office365.Helpers.Patch.Hotfix
{
    public class Office365_HotfixPatch_6004 : IHotfixPatch
    {
        #region Members
        /// <summary>
        /// Every step this patch executes goes through this one tracker, which is bound to patchId.
        /// </summary>
        private readonly BatchExecutionTracker _batchExecutionTracker;

        private readonly string patchId;
        #endregion Members

        #region Constructors
        public Office365_HotfixPatch_6004()
        {
            // The id is "Office365_HotfixPatch_6004-" followed by the Office365 plugin name.
            patchId = "Office365_HotfixPatch_6004-" + Plugin.Office365.name;

            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }
        #endregion Constructors

        #region Methods
        public bool PrePatch()
        {
            try
            {
                Log.Info("Updating hotfix pre patch...");

                // The result of Execute is not checked, so the phase returns true unless an
                // exception escapes the tracker.
                _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public bool Patch()
        {
            try
            {
                Log.Info("Updating hotfix patch...");

                // The order matters: the group members view is recreated before
                // UpdateDeletedContact changes link rows and then refreshes that view's data.
                _batchExecutionTracker.Execute("UpdateMFAColumns", UpdateMFAColumns);
                _batchExecutionTracker.Execute("UpdateMessageTraceKeyInfo", UpdateMessageTraceKeyInfo);
                _batchExecutionTracker.Execute("ReCreateGroupMembersView", ReCreateGroupMembersView);
                _batchExecutionTracker.Execute("UpdateDeletedContact", UpdateDeletedContact);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public bool PostPatch()
        {
            try
            {
                Log.Info("Updating hotfix post patch...");

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static bool UpdateMFAColumns()
        {
            try
            {
                // Each key names a UserAuthenticationDetail column, and each value is the type it
                // is moved to; all six columns become text.
                var columnNameAndType = new Dictionary<string, string>
                {
                    { "MFADeviceNames", "text" },
                    { "deviceNameViaMicrosoftAuthenticator", "text" },
                    { "deviceNameViaPasswordless", "text" },
                    { "deviceNameViaWindowsHelloForBussiness", "text" },
                    { "deviceNameViaPlatformCredential", "text" },
                    { "AuthenticationPhoneNumbers", "text" },
                };
                var types = new List<Type>();
                types.Add(typeof(UserAuthenticationDetail));
                // The column type change runs inside RebuildViewsOnTable for
                // UserAuthenticationDetail, the same wrapper the view recreation methods below
                // use.
                DBService.RebuildViewsOnTable(types, () => {
                    DbPatchHelper.UpdateColumnType(typeof(UserAuthenticationDetail), columnNameAndType, true);
                });
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToJsonString());
                return false;
            }
        }
        public static bool UpdateMessageTraceKeyInfo()
        {
            try
            {
                string OLD_KEY_1 = "Email-Rws-Get-MessageTrace";
                string OLD_KEY_2 = "Email-Rws-Get-MessageTraceV2";
                string CORRECT_KEY = "Email-Rws-MessageTrace";

                using (ISession session = DBService.GetSession())
                {
                    // This is an HQL update, built with CreateQuery and nameof for the entity and
                    // property names. It rewrites both old keys to CORRECT_KEY in one statement.
                    // When neither old key exists, zero rows change, only an error is logged, and
                    // the method still goes on to return true.
                    string sql = $"UPDATE {nameof(ProfileSettingsCache)} SET {nameof(ProfileSettingsCache.key)}='{CORRECT_KEY}' WHERE {nameof(ProfileSettingsCache.key)} IN ('{OLD_KEY_1}','{OLD_KEY_2}')";
                    var query = session.CreateQuery(sql);
                    var rowsAffected = query.ExecuteUpdate();
                    if (rowsAffected <= 0)
                    {
                        Log.Error("No MessageTrace key not updated");
                    }
                }
                // It is called with true after the session is disposed, whether or not any row was
                // updated.
                ProfileSettingsManager.Initialize(true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static bool UpdateDeletedContact()
        {
            try
            {
                // Tenant ids come from the TenantInfo scope cache. An empty cache means no SQL and
                // no link updates run, but the finally block still refreshes the view.
                var tenantIds = ScopeInfoCache<TenantInfo>.GetEnumerator().Select(t => t.TenantId).ToList();
                string linkTableName =  DirectoryLinkMap.tableName;
                string contactTable = ContactMap.tableName;
                var updatedTenantIds = new List<int>();
                using (ISession session = DBService.GetSession())
                {
                    foreach (var tenantId in tenantIds)
                    {
                        // This native SQL runs once per tenant, with the tenant id bound as a
                        // parameter. It sets aad_is_deleted on every not-yet-deleted link of
                        // target_object_type 3 whose target_object_id has no row in the contact
                        // table for the same tenant.
                        string sql = $@"
                            UPDATE {linkTableName}
                            SET aad_is_deleted = true
                            WHERE tenant_id = :tenantId
                            AND target_object_type = 3
                            AND aad_is_deleted = false
                            AND NOT EXISTS (
                                SELECT 1
                                FROM {contactTable}
                                WHERE {contactTable}.object_id = {linkTableName}.target_object_id
                                AND {contactTable}.tenant_id = :tenantId
                            )";
                        int rowsAffected = session.CreateSQLQuery(sql)
                            .SetParameter("tenantId", tenantId)
                            .ExecuteUpdate();
                        // Only tenants where at least one link was newly flagged are collected, so
                        // the follow-up calls below skip tenants with no change.
                        if (rowsAffected > 0)
                            updatedTenantIds.Add(tenantId);
                    }
                }
                // This runs after the session is disposed. For each changed tenant,
                // LinkManager.UpdateLinks is called first and Group.UpdateIsEmptyProperty second.
                foreach (var tenantId in updatedTenantIds)
                {
                    LinkManager.UpdateLinks(tenantId, null, true, false, false);
                    Group.UpdateIsEmptyProperty(tenantId);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToJsonString());
                return false;
            }
            finally
            {
                // The finally block runs on success and on failure, so the view data is refreshed
                // even when an update throws. An exception from this call itself is not caught by
                // the catch above.
                GroupMembersViewMap.RefreshViewData();
            }
        }
        public static bool ReCreateViewForUserMFADetailedView()
        {
            try
            {
                var types = new List<Type>();
                types.Add(typeof(UserMFADetailedView));
                DBService.RebuildViewsOnTable(types, () =>
                {
                    // UserMFADetailedView is dropped with the plain DropView and rebuilt from its
                    // map, all inside RebuildViewsOnTable.
                    DBService.DropView(UserMFADetailedViewMap.viewName);
                    UserMFADetailedViewMap.CreateView();
                });
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"{ex}");
                return false;
            }
        }

        public static bool ReCreateGroupMembersView()
        {
            try
            {
                var types = new List<Type>();
                types.Add(typeof(GroupMembersView));
                DBService.RebuildViewsOnTable(types, () =>
                {
                    // GroupMembersView is dropped with DropMaterilaizedView, unlike the plain
                    // DropView used for the MFA view, and is then recreated from
                    // GroupMembersViewMap.
                    DBService.DropMaterilaizedView(GroupMembersViewMap.viewName);
                    GroupMembersViewMap.CreateView();
                });
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"{ex}");
                return false;
            }
        }
        #endregion Methods
    }
}
