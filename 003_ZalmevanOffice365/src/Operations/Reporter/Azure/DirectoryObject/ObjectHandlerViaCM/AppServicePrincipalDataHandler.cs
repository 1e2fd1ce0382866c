/*
 * Reacts to change-management rows for Azure directory data. One method takes changed app role
 * assignment rows and clears the stored assignments and counters for the affected service
 * principals. It then asks ServicePrincipal to reload them from their appRoleAssignedTo paths and
 * Group to recount group principals. The other method collects application object ids from
 * snapshot rows, queries Microsoft Graph in batches of 15 for their key and password credentials,
 * and passes each returned application to AzureApplication. Both catch any exception, log it and
 * return normally, so a failure stops the rest of that method's work without reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate;
using static Zalmevan.Common.Utils.StringUtil;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Constants;
using ApplicationDbService = Zalmevan.ProductCore.Persistence.DBService;
using Zalmevan.Office365.Util;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.ObjectHandlerViaCM
{
    public class AppServicePrincipalDataHandler
    {
        /// <summary>
        /// Reads only persistentRowToSend. Each value must expose resourceId, principalId, tenantId
        /// and principalType; a missing or mistyped member makes a cast throw, and the catch turns
        /// that into a log entry.
        /// </summary>
        public static void AppRoleAssignmentChanges(Dictionary<string, List<dynamic>> snapshotRowToSend, Dictionary<string, dynamic> persistentRowToSend, string attributeName, string PersistentModel)
        {
            try
            {
                HashSet<Guid> servicePrincipalIds = new HashSet<Guid>();
                int tenantId = 0;
                HashSet<Guid> affectedGroupsIds = new HashSet<Guid>();

                if (persistentRowToSend != null)
                {
                    foreach (var row in persistentRowToSend)
                    {
                        var assignment = row.Value;
                        Guid resourceId = (Guid)assignment.resourceId;
                        Guid principalId = (Guid)assignment.principalId;
                        servicePrincipalIds.Add(resourceId);
                        // Overwritten on every row, so the tenant of the last row read is applied
                        // to all collected ids.
                        tenantId = (int)assignment.tenantId;
                        // The comparison ignores case, so "group" and "GROUP" also match; only
                        // group principals need their assignment counts refreshed at the end.
                        if (string.Equals((string)assignment.principalType, "Group", StringComparison.OrdinalIgnoreCase))
                            affectedGroupsIds.Add(principalId);
                    }
                }

                // Nothing to clean or reload when the dictionary was null or empty.
                if (servicePrincipalIds.Count == 0)
                    return;

                // Deletes in batches of at most 500 ids to keep each IN list bounded; 1200 ids
                // become three deletes of 500, 500 and 200.
                foreach (Guid[] chunk in servicePrincipalIds.Chunk(500))
                {
                    var criterion = Restrictions.And(Restrictions.Eq("tenantId", tenantId), Restrictions.In("resourceId", chunk));

                    DBService.DeleteDatabaseItems<ServicePrincipalAppRoleAssignedTo>(criterion);
                }

                using (ISession session = DBService.GetSession())
                {
                    foreach (Guid[] chunk in servicePrincipalIds.Chunk(500))
                    {
                        // Resets the stored assignedTo counter to zero for the same service
                        // principals before the reload; the <> 0 condition skips rows that are
                        // already zero.
                        session.CreateSQLQuery($"update {DirectoryObject.GetTableName(typeof(ServicePrincipal))} set {"appRoleAssignedTo".CamelCaseToUnderscroreCase()} = 0 where {"tenantId".CamelCaseToUnderscroreCase()} = {tenantId} and {"objectId".CamelCaseToUnderscroreCase()} in ({string.Join(",", chunk.Select(g => $"'{g}'"))}) and {"appRoleAssignedTo".CamelCaseToUnderscroreCase()} <> 0").ExecuteUpdate();
                    }
                }

                List<KeyValuePair<string, string>> appRoleAssignmentIds = new List<KeyValuePair<string, string>>();
                int i = 0;
                foreach (Guid servicePrincipalId in servicePrincipalIds)
                {
                    // The key is the position as text, so three ids yield keys "0", "1" and "2",
                    // each paired with a relative Graph path.
                    appRoleAssignmentIds.Add(new KeyValuePair<string, string>($"{i}", $"/servicePrincipals/{servicePrincipalId}/appRoleAssignedTo"));
                    i++;
                }

                // Runs after the deletes and counter resets, so the reloaded assignments start
                // from an empty state.
                ServicePrincipal.HandleAppRoleAssignment(tenantId, appRoleAssignmentIds);

                if (affectedGroupsIds.Count > 0)
                    Group.UpdateAppAssignmentCount(tenantId, affectedGroupsIds);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Log.Error("Exception occurred in App Role Assignment change handling via Change management method.");
            }
        }

        /// <summary>
        /// Reads only snapshotRowToSend; each list entry must expose objectId and tenantId.
        /// </summary>
        public static void AppServicePrincipalCredentialsChanges(Dictionary<string, List<dynamic>> snapshotRowToSend, Dictionary<string, dynamic> persistentRowToSend, string attributeName, string PersistentModel)
        {
            try
            {
                HashSet<Guid> applicationIds = new HashSet<Guid>();
                int tenantId = 0;
                string path;

                if (snapshotRowToSend != null)
                {
                    foreach (var row in snapshotRowToSend)
                    {
                        var assignments = row.Value;
                        foreach (var assignment in assignments)
                        {
                            Guid objectId = (Guid)assignment.objectId;
                            applicationIds.Add(objectId);
                            tenantId = (int)assignment.tenantId;
                        }
                    }
                }
                path = null;
                // With no ids the loop body never runs and no Graph call is made; 40 ids produce
                // three requests of 15, 15 and 10.
                foreach (Guid[] chunk in applicationIds.Chunk(15))
                {
                    var objectIds = string.Join(",", chunk.Select(g => $"'{g}'"));
                    // The filter asks only for the id and the two credential collections of the
                    // listed applications.
                    path = "https://graph.microsoft.com/v1.0/applications?$filter=id in(" + objectIds + ")&$select=id,keyCredentials,passwordCredentials";
                    Office365.Operations.Graph.GraphResponse<Dictionary<string, object>> specificCredentials = Office365.Operations.Graph.GraphClient.GetWithRetry<Dictionary<string, object>>(tenantId: tenantId, path);
                    if (specificCredentials.value != null)
                    {
                        foreach (Dictionary<string, object> application in specificCredentials.value)
                        {
                            // Looks up the stored directory object for the returned id so the
                            // credential handler works against it.
                            DirectoryObject directoryObject = (DirectoryObject)Util.O365ObjectsUtil.GetDirectoryObject(tenantId: tenantId, new Guid(application["id"].ToString()), DirectoryObjectType.AzureApplication);
                            AzureApplication.HandleAppCredentialsData(tenantId, application, directoryObject);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Log.Error("Exception occured in Application credentials handling via Change management method.");
            }
        }
    }
}
