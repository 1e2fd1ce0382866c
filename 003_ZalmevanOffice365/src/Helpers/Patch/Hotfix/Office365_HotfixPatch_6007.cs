/*
 * A three-phase hotfix patch whose Patch phase runs two named steps through a
 * BatchExecutionTracker. The first recreates the Exchange user views. The second rebuilds
 * UserMFADetailedView, then reads each User's stored onPremisesExtensionAttributes JSON and writes
 * extensionAttribute1 to extensionAttribute15 back onto that user's row. The class also holds a
 * primary-key reorder for the aggregated user email data table. That reorder pauses the email sync
 * task settings while the key is replaced.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.EmailAnalytics;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.Office365.Operations.Setup;
using Zalmevan.Office365.Operations.Setup.Tenant;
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
    public class Office365_HotfixPatch_6007 : IHotfixPatch
    {
        #region Members
        private readonly BatchExecutionTracker _batchExecutionTracker;

        private readonly string patchId;
        #endregion Members

        #region Constructors
        public Office365_HotfixPatch_6007()
        {
            // The id is "Office365_HotfixPatch_6007-" followed by the Office365 plugin name.
            patchId = "Office365_HotfixPatch_6007-" + Plugin.Office365.name;

            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }
        #endregion Constructors

        #region Methods
        public bool PrePatch()
        {
            try
            {
                Log.Info("Updating hotfix pre patch...");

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

                // The Exchange views are recreated first, and extension properties are handled
                // second, as two separately named tracker steps.
                _batchExecutionTracker.Execute("ReCreateExchangeUserView", ReCreateExchangeUserView);

                _batchExecutionTracker.Execute("UpdateExtensionProps", UpdateExtensionProps);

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
        public static bool ReCreateExchangeUserView()
        {
            try
            {
                var types = new List<Type>();
                types.Add(typeof(ExchangeUserView));
                // The whole Exchange view recreation runs inside RebuildViewsOnTable for
                // ExchangeUserView.
                DBService.RebuildViewsOnTable(types, () =>
                {
                    ExchangeUserViewMap.RecreateExchangeViews();
                });
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"{ex}");
                return false;
            }
        }

        public static bool UpdateExtensionProps()
        {
            try
            {
                var types = new List<Type>();
                types.Add(typeof(UserMFADetailedView));
                // The MFA detailed view is dropped and recreated before any User rows are read or
                // written.
                DBService.RebuildViewsOnTable(types, () =>
                {
                    DBService.DropView(UserMFADetailedViewMap.viewName);
                    UserMFADetailedViewMap.CreateView();
                });
                // Only three values are fetched per user. The loop reads them by position: 0 is
                // tenantId, 1 is objectId, and 2 is onPremisesExtensionAttributes.
                var projection = Projections.ProjectionList().Add(Projections.Property("tenantId"))
                    .Add(Projections.Property("objectId"))
                    .Add(Projections.Property("onPremisesExtensionAttributes"));

                // Users with no stored attribute JSON are left out by the query itself.
                var criterion = Restrictions.IsNotNull("onPremisesExtensionAttributes");

                foreach (object[] objectTenantIdPair in DBService.FetchDatabaseItemsByProjection<User>(criterion, projection, null, 1000))
                {
                    try
                    {
                        // The JSON is read into the directory-object User type, not the persistent
                        // User, and that object is the source of the values written below.
                        var props = JsonConvert.DeserializeObject<Operations.Reporter.Azure.DirectoryObject.User>(objectTenantIdPair[2].ToString() ?? "");

                        // Each user gets its own session and a criteria matching both tenantId and
                        // objectId, so the update targets that single user's rows.
                        using (ISession s = DBService.GetSession())
                        {
                            var criteria = s.CreateCriteria<User>();
                            criteria.Add(Restrictions.Eq("tenantId", objectTenantIdPair[0]));
                            criteria.Add(Restrictions.Eq("objectId", objectTenantIdPair[1]));
                            // The comma-separated list passed to UpdateData names the fifteen
                            // extensionAttribute properties, extensionAttribute1 through
                            // extensionAttribute15.
                            MyDBService.UpdateData(props, criteria, "extensionAttribute1,extensionAttribute2,extensionAttribute3,extensionAttribute4,extensionAttribute5,extensionAttribute6,extensionAttribute7,extensionAttribute8,extensionAttribute9,extensionAttribute10,extensionAttribute11,extensionAttribute12,extensionAttribute13,extensionAttribute14,extensionAttribute15");
                        
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one user is logged and the loop continues with the next.
                        // The method still returns true after the loop.
                        Log.Exception(ex);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        /// <summary>
        /// Reshapes the primary key of the aggregated user email data table so that its columns
        /// are Period, TenantId, Date and UserMailId, in that order.
        ///
        /// The email sync is paused while the key is rebuilt and resumed afterwards. A key that
        /// is already in the expected order is left as it is, so a repeated run does nothing.
        /// </summary>
        public static bool ReorderAggregatedUserEmailDataPrimaryKey()
        {
            // eds is obtained before the try block so that the finally block can reset it.
            TaskSettings eds = TaskSettings.For<EmailSyncJob>();
            try
            {
                string tableName = AggregatedUserEmailDataMap.tableName;
                // These names are derived from property names through CamelCaseToUnderscroreCase,
                // so they must match what GetPrimaryKeyColumns returns for the comparison below to
                // work.
                var desiredColumns = new List<string>
                {
                    StringUtil.CamelCaseToUnderscroreCase(nameof(AggregatedUserEmailData.Period)),
                    StringUtil.CamelCaseToUnderscroreCase(nameof(AggregatedUserEmailData.TenantId)),
                    StringUtil.CamelCaseToUnderscroreCase(nameof(AggregatedUserEmailData.Date)),
                    StringUtil.CamelCaseToUnderscroreCase(nameof(AggregatedUserEmailData.UserMailId))
                };
                // If the key cannot be read, skip the reorder instead of rebuilding the table.
                List<string> currentColumns = DbPatchHelper.GetPrimaryKeyColumns(tableName, true);
                if (currentColumns == null || currentColumns.Count == 0)
                {
                    Log.Warn("ReorderAggregatedUserEmailDataPrimaryKey: unable to read the primary key of '" + tableName + "', skipping the reorder so it can be retried.");
                    return false;
                }

                // SequenceEqual checks order as well as content, so the same four columns in a
                // different order still lead to the key being rebuilt.
                if (currentColumns.SequenceEqual(desiredColumns))
                {
                    Log.Info("ReorderAggregatedUserEmailDataPrimaryKey: primary key of '" + tableName + "' is already in the expected order, skipping.");
                    return true;
                }
                    
                // The pause is set only just before the key change. The finally block clears
                // isPaused and pausedReason on every exit, including both early returns.
                eds.isPaused = true;
                eds.pausedReason = "ReorderAggregatedUserEmailDataPrimaryKey patch is running";  

                DbPatchHelper.UpdatePrimaryKey(tableName, desiredColumns, true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            finally
            {
                eds.isPaused = false;
                eds.pausedReason = "";
            }
        }
        #endregion Methods
    }
}
