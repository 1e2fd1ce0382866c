/*
 * Holds one tenant's password counters: expiry, policy, expired, never-expires, never-changed and
 * soon-to-expire tallies, some split in two and some per role in 64 slots. Initialize must run
 * before counting, since the arrays and passwordPolicyInfo are null until it runs. The role-based
 * soon-to-expire data can be reached through either the four private arrays or the jagged array
 * that wraps them.
 */
using Zalmevan.ProductCore.Essentials.StatMapping;

namespace Zalmevan.Office365.Operations.Statistics
{
   public class MsolPwdStat
    {
        public int tenantId;
        public int[] pwdExpiryStatus;
        public object passwordPolicyInfo;
        public int[] pwdPolicyAppliedResult;
        public int[] pwdExpiredForAdminAndOthers;
        public int[] pwdExpiredAdminsRoleWise;
        /// <summary>
        /// Four rows by two columns, allocated in Initialize.
        /// </summary>
        public int[ , ] soonToExpirePwdAdminAndOthers;

        private int[] soonToExpirePwdAdminToday;
        private int[] soonToExpirePwdAdminWeek;
        private int[] soonToExpirePwdAdminMonth;
        private int[] soonToExpirePwdAdminAFortnight;
        /// <summary>
        /// Holds the same four array objects as the private fields, not copies, so a write through
        /// this jagged array is seen through the matching private field.
        /// </summary>
        public int[][] soonToExpirePwdAdminsRoleBased;

        public int[] pwdNeverExpiresAdminAndOthers;
        public int[] pwdNeverExpiresAdminsRoleWise;
        public int[] pwdNeverChangedAdminAndOthers;
        public int[] pwdNeverChangedAdminRoleBased;

        public void Initialize(int tenantId)
        {
            pwdExpiryStatus = new int[2];
            pwdPolicyAppliedResult = new int[2];
            pwdExpiredForAdminAndOthers = new int[2];
            pwdExpiredAdminsRoleWise = new int[64];
            soonToExpirePwdAdminAndOthers = new int[4, 2];
            soonToExpirePwdAdminToday = new int[64];
            soonToExpirePwdAdminWeek = new int[64];
            soonToExpirePwdAdminMonth = new int[64];
            soonToExpirePwdAdminAFortnight = new int[64];
            // Row order is today, week, month, then fortnight, so index 2 is the month window and
            // index 3 is the fortnight window.
            soonToExpirePwdAdminsRoleBased = new int[4][] { soonToExpirePwdAdminToday, soonToExpirePwdAdminWeek, soonToExpirePwdAdminMonth, soonToExpirePwdAdminAFortnight };
            pwdNeverExpiresAdminAndOthers = new int[2];
            pwdNeverExpiresAdminsRoleWise = new int[64];
            pwdNeverChangedAdminAndOthers = new int[2];
            pwdNeverChangedAdminRoleBased = new int[64];
            pwdNeverChangedAdminRoleBased = new int[64];
            // Starts as an empty JSON object, so readers get an object with no properties rather
            // than null.
            passwordPolicyInfo = new Newtonsoft.Json.Linq.JObject();
        }
    }

}
