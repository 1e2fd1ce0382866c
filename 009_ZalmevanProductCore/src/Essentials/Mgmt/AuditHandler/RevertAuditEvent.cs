/*
 * Abstract hook for audit-revert lookups. One implementation is registered through set into a
 * single static slot, and the static GetAuditInfo, GetTeamsId and GetAssignedObject forward their
 * calls to it. set must run before any of them, or they throw NullReferenceException. A later set
 * replaces the earlier instance for all callers.
 */
namespace Zalmevan.ProductCore.Essentials.Mgmt.AuditHandler
{
    public abstract class RevertAuditEvent
    {
        private static RevertAuditEvent TempAuditoperationinfo;

        public abstract object AssignedLicenseObject();

        public abstract object GetteamsId(string internalId);

        public abstract object GetauditInfo(int operation);

        public static void set(RevertAuditEvent temp)
        {
            TempAuditoperationinfo = temp;
        }

        public static object GetAuditInfo(int operationId) { 
            return TempAuditoperationinfo.GetauditInfo(operationId);
        }

        public static object GetTeamsId(string internalId)
        {
            return TempAuditoperationinfo.GetteamsId(internalId);
        }

        public static object GetAssignedObject()
        {
            return TempAuditoperationinfo.AssignedLicenseObject();
        }


    }
}
