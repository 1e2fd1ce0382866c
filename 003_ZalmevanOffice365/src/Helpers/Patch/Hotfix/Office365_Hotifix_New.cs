/*
 * A three-phase hotfix patch in which PrePatch, Patch and PostPatch each run
 * GeneralPatchHelper.SamplePatchFunction. All three go through one BatchExecutionTracker under the
 * same step name. Each phase returns true unless an exception reaches its catch block, which logs
 * it and returns false.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers.Patch;
using Zalmevan.ProductCore.Helpers.Patch.Hotfix;

namespace Zalmevan.Office365.Helpers.Patch.Hotfix
{
    public class Office365_Hotifix_New : IHotfixPatch
    {
        #region Members
        private readonly BatchExecutionTracker _batchExecutionTracker;

        private readonly string patchId;
        #endregion Members

        #region Constructors
        public Office365_Hotifix_New()
        {
            // The id is "Office365_Hotifix_New-" followed by the Office365 plugin name, and the
            // tracker is bound to it.
            patchId = "Office365_Hotifix_New-" + Plugin.Office365.name;

            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }
        #endregion Constructors

        #region Methods
        public bool PrePatch()
        {
            try
            {
                Log.Info("Updating hotfix pre patch...");

                // The return value of Execute is ignored, so only an exception can make this phase
                // return false.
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

                // The same step name is used as in PrePatch, with the same tracker. How a repeated
                // name is treated is decided by BatchExecutionTracker, not here.
                _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);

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

                // PostPatch repeats the sample step a third time under that same name, then
                // reports true.
                _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        #endregion Methods
    }
}
