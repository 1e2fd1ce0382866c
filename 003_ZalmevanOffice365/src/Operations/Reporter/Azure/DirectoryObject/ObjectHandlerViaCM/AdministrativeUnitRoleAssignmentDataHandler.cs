/*
 * Turns a change-management snapshot row into an administrative unit role assignment record and
 * inserts or updates it. Rows with no operation name are skipped, and rows with an empty unit id
 * or a non-boolean attribute value are logged and dropped.
 */
using System;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using NHibernate;
using System.Transactions;


namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.ObjectHandlerViaCM
{
    public class AdministrativeUnitRoleAssignmentDataHandler
    {
        public static void ScopedRoleAssignmentChanged(object snapshotRow, string attributeName, object sourcePersistentRow)
        {
            // Receives the parsed attribute value, which becomes isDeleted.
            bool result = false;
            try
            {
                // Members are bound at run time, so a missing member or a failed cast throws and
                // ends in the catch below.
                dynamic row = snapshotRow;
                var operationName = (string)row.OperationName;
                if (string.IsNullOrEmpty(operationName))
                    return;

                Guid administrativeUnitId = row.administrativeUnitId;
                // TryParse runs only for a non-empty unit id; "True" gives result true, while
                // "yes" fails the check.
                var isActive = administrativeUnitId != Guid.Empty && bool.TryParse( (string)row.attributeValue, out result);
                if (!isActive)
                {
                    Log.PuruleError(string.Format("T:{0} Scoped role assignment not written: administrative unit {1}, value '{2}'", (object)row.tenantId, administrativeUnitId, (object)row.attributeValue));
                    return;
                }

                var item = new AdministrativeUnitRoleAssignment
                {
                    tenantId = (int)row.tenantId,
                    administrativeUnitId = administrativeUnitId,
                    principalId = (Guid)row.principalId,
                    roleDefinitionId = (Guid)row.roleDefinitionId,
                    isDeleted = result
                };
                DBService.TryInsertOrUpdate(item);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the caller continues.
                Log.Exception(ex, "Administrative unit role assignment handling via change management failed", true);
            }
        }
    }
}
