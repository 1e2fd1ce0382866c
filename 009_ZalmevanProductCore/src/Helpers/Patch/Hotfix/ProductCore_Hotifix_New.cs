/*
 * Hotfix patch for the Essentials plugin that runs GeneralPatchHelper.SamplePatchFunction in each
 * of the pre-patch, patch and post-patch phases through a BatchExecutionTracker. Each phase logs
 * its start and returns true on success. If an exception occurs, the phase logs it and returns
 * false instead of throwing.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using System;

namespace Zalmevan.ProductCore.Helpers.Patch.Hotfix
{
    public class ProductCore_Hotifix_New : IHotfixPatch
    {
        private readonly BatchExecutionTracker _batchExecutionTracker;
        private readonly string patchId;
        public ProductCore_Hotifix_New()
        {
            // The patch id includes the Essentials plugin name and also identifies the tracker.
            patchId = $"ProductCore_Hotifix_New-{Plugin.Essentials.name}";
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        public bool PrePatch()
        {
            try
            {
                Log.Info($"Updating hotfix pre patch...");

                // All three phases use the same key, SamplePatchFunction, on the same tracker, and
                // BatchExecutionTracker decides whether a repeated call runs again.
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
                Log.Info($"Updating hotfix patch...");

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
                Log.Info($"Updating hotfix post patch...");

                _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
    }
}
