/*
 * Hotfix patch for the Active Directory plugin, implementing IHotfixPatch through instance
 * methods. Each instance builds its own tracker, keyed by a fixed class-name prefix plus the
 * plugin name. PrePatch runs SamplePatchFunction through the tracker, while Patch and PostPatch
 * only log. Each phase returns true on success and returns false after logging an exception.
 */
using System;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers.Patch;
using Zalmevan.ProductCore.Helpers.Patch.Hotfix;

namespace Zalmevan.ActiveDirectory.Helpers.Patch.Hotfix
{
    public class ActiveDirectory_HotfixPatch_6004 : IHotfixPatch
    {
        private readonly BatchExecutionTracker _batchExecutionTracker;
        private readonly string patchId;

        public ActiveDirectory_HotfixPatch_6004()
        {
            // Unlike the version patches, this id does not include the product version, so it is
            // the same on every installation version.
            this.patchId = "ActiveDirectory_HotfixPatch_6004-" + Plugin.ActiveDirectory.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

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
                // Nothing here can throw apart from logging, so this phase returns true.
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
    }
}
