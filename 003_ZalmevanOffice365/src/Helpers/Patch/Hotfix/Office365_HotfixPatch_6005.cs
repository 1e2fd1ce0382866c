/*
 * A three-phase hotfix patch. PrePatch runs the shared sample step and PostPatch only logs. Patch
 * hands one step, RecomputeDpmViews, to the BatchExecutionTracker. That step asks
 * DynamicPersistentModelHelper to fully recompute the dynamic persistent model view for
 * GroupMembersView. Each phase returns false only when an exception reaches its catch block.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations.EmailAnalytics;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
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
    public class Office365_HotfixPatch_6005 : IHotfixPatch
    {
        #region Members
        private readonly BatchExecutionTracker _batchExecutionTracker;

        private readonly string patchId;
        #endregion Members

        #region Constructors
        public Office365_HotfixPatch_6005()
        {
            // The id is "Office365_HotfixPatch_6005-" followed by the Office365 plugin name, and
            // the tracker is bound to it.
            patchId = "Office365_HotfixPatch_6005-" + Plugin.Office365.name;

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

                // The step's bool result is not inspected here, so Patch reports true unless an
                // exception propagates out of Execute.
                _batchExecutionTracker.Execute("RecomputeDpmViews", RecomputeDpmViews);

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
        public static bool RecomputeDpmViews()
        {
            // Views are identified by their full CLR type name, meaning the namespace-qualified
            // name of GroupMembersView rather than a table or view name.
            var viewFullNames = new List<string> { typeof(GroupMembersView).FullName };

            // This method has no try/catch: the helper's bool is returned as it is, and any
            // exception leaves this method uncaught.
            return DynamicPersistentModelHelper.CompleteRecomputationDpmViews(viewFullNames);

        }
        #endregion Methods
    }
}
