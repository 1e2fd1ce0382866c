/*
 * Runs the next version step's tasks through a BatchExecutionTracker keyed by product version.
 * DoPatch executes the license-category update and then the FIPS check, and calls Done in finally
 * even if an exception escapes.
 */
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Authentication;
using Config = Zalmevan.Configurations.InstallationConfig;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.Office365.Helpers.Patch
{
	public class Version_3310_to_3320
    {
        private static PerformanceTracker perfTracker;
        private static BatchExecutionTracker _batchExecutionTracker;
        static Version_3310_to_3320()
        {
            _batchExecutionTracker = new BatchExecutionTracker($"Patch-{InstallationConfig.productVersion}");
        }


        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
		}

        public static void DoPreLoadPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ");
                }
            }
        }


        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    // An exception escaping this Execute skips FIPSChecker, because both calls
                    // share one try.
                    _batchExecutionTracker.Execute("LicenseCategoryUpdation", LicenseCategoryUpdation);

                    _batchExecutionTracker.Execute("FIPSChecker", FIPSChecker);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ");
                }
                finally
                {
                    _batchExecutionTracker.Done();
                }
            }
        }

        private static bool LicenseCategoryUpdation()
        {
            // Each listed id is passed as both of the first two arguments of
            // UpdateTempOperationId, with 7800 as the third. For example, 7002 gives
            // UpdateTempOperationId(7002, 7002, 7800).
            List<int> CatIdVeryNew = new List<int> { 7002, 7007, 8007, 8013, 8014, 8015 };
            foreach (var catId in CatIdVeryNew)
            {
                // The loop has no try, so a throw here leaves the later ids unprocessed and
                // propagates to DoPatch's catch.
                AggregatedAuditOperation.UpdateTempOperationId(catId, catId, 7800);
            }
            return true;
        }

        private static bool FIPSChecker()
        {
            // Records the serialized result of WindowsUtil.IsFIPSEnabled as an app event under the
            // key FIPS.
            Tracker.UpdateAppEvent("FIPS", WindowsUtil.IsFIPSEnabled().ToJsonString());
            return true;
        }
    }
}
