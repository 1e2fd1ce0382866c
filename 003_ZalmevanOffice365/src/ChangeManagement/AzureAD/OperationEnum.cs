using Zalmevan.Office365.Operations.Activity.Configurations;

namespace Zalmevan.Office365.ChangeManagement.AzureAD
{
    /// <summary>
    /// Ids of the Azure AD audit operations that create an object. Operation ids are not fixed in
    /// the code: they come from the audit operation catalogue that AuditOperationInfo loads at
    /// start, keyed by the record's Workload and its Operation text, so they are read from there.
    /// An operation the catalogue does not hold gives 0.
    /// </summary>
    public static class OperationEnum
    {
        private const string Workload = "AzureActiveDirectory";

        public static int O365AzureADUserCreation => GetId("Add user.");

        public static int O365AzureADGroupCreation => GetId("Add group.");

        private static int GetId(string operation)
        {
            // Same normalisation as the catalogue keys (AuditOperationInfo.GetId), without its
            // fallback that hands out a temporary id.
            var key = operation.ToLower().Replace(" ", "").Replace(".", "");
            var byWorkload = AuditOperationInfo.ItemsByWorkLoad;
            if (byWorkload != null && byWorkload.TryGetValue(Workload, out var operations) && operations.TryGetValue(key, out var auditOperation))
                return auditOperation.operationId;
            return 0;
        }
    }
}
