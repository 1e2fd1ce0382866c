/*
 * Holds one tenant's MFA counters as integer arrays, most with two slots and one with 64 slots.
 * Initialize must run before any counting, because every array is null until then and it resets
 * mfaActivated to zero.
 */
using Newtonsoft.Json.Linq;

using Zalmevan.ProductCore.Essentials.StatMapping;

namespace Zalmevan.Office365.Operations.Statistics
{
  public class MsolMfaUserStat
    {
        public int tenantId;
        public int[] mfaConfigurations;
        public int[] mfaConfigMethods;
        public int mfaActivated;
        public int[] mfaPendingActivations;
        public int[] usersWithoutMfa;
        public int[] mfaDisabledAdminsRoleWise;
        public int[] mfaDefAuthValuesArray;
        public int[] mfaAllAuthValuesArray;
        public void Initialize(int tenantId)
        {
            mfaActivated = 0;
            mfaConfigurations = new int[2];
            mfaConfigMethods = new int[2];
            mfaPendingActivations = new int[2];
            usersWithoutMfa = new int[2];
            mfaDisabledAdminsRoleWise = new int[64];
            // The two auth-method arrays get one slot per entry of
            // InitialSyncStatCalculator.msolMFAMethodTypeList, so their length follows that list.
            mfaDefAuthValuesArray = new int[InitialSyncStatCalculator.msolMFAMethodTypeList.Length];
            mfaAllAuthValuesArray = new int[InitialSyncStatCalculator.msolMFAMethodTypeList.Length];
        }

    }
}
