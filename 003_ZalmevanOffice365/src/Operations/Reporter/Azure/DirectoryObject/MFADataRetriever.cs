/*
 * Collects user authentication-method registration details for one tenant from the Microsoft Graph
 * reports endpoint, 1000 rows per page, following next links. Before the loop it creates a new
 * partition, and it inserts every row into the table and records it for change tracking. After a
 * full pass it calls DeleteOldPartition; if an exception occurs it calls DeleteCurrentPartition
 * instead and marks the task as failed. The result is true only when at least one non-null row
 * arrived.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using System;
using SysIO = System.IO;
using Polly.Caching;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;

public class MFADataRetriever
{
    private readonly int tenantId;
    /// <summary>
    /// Captured when the object is built, so results are reported against whichever task is current
    /// when GetMFAData is called.
    /// </summary>
    private TaskInfo taskInfo;

    private MFADataRetriever(int tenantId)
    {
        this.tenantId = tenantId;
        this.taskInfo = TaskContext.GetCurrent();
    }

    /// <summary>
    /// The catch here also covers failures in the constructor, and any of them gives false.
    /// </summary>
    public static bool GetMFAData(int tenantId)
    {
        try
        {
            MFADataRetriever retriever = new MFADataRetriever(tenantId);
            return retriever.CollectMFAData(tenantId);
        }
        catch (Exception ex)
        {
            Log.Error($"Exception occurred in collecting MFA data :{ex.GetBaseException()}");
            return false;
        }
    }

    public bool CollectMFAData(int tenantId)
    {
        try
        {
            ServiceAppInfo azureADGraphServiceInfo = ServiceApplicationInfoCache.Get(tenantId, ServiceApplicationName.ZalmeVanServiceApplication);
            bool status = false;
            // A tenant with no service application info touches no partition and finishes its task
            // with an error.
            if (azureADGraphServiceInfo != null)
            {
                MultiTenantTableManager.CreateNewPartition<UserMfaRegistrationDetail>(tenantId);
                string requestUri = $"{MicrosoftEndpointUtil.GetMicrosoftGraphReports(tenantId)}authenticationMethods/userRegistrationDetails?$top=1000";

                foreach (var obj in GraphClient.GetWithNextLink<UserMfaRegistrationDetail>(tenantId, requestUri, scope: MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId)))
                {
                    if (obj != null)
                    {
                        status = true;
                        // The tenant is set before Transform and Insert, so each stored row
                        // carries its tenant.
                        obj.tenantId = tenantId;
                        obj.Transform();
                    }

                    MultiTenantTableManager.Insert<UserMfaRegistrationDetail>(obj);
                    ChangeTrackPuRule.AddToChangeTrack(obj, typeof(UserMfaRegistrationDetail), ProductCore.Essentials.PropertyUpdateRules.AuditDataModule.MfaRegistrationDetail);
                }
                // Reached only after the whole paged result has been read. status stays false if
                // every returned item was null.
                MultiTenantTableManager.DeleteOldPartition<UserMfaRegistrationDetail>(tenantId);
                return status;
            }

            Log.Info($"Service App not created for this Tenant ==> {tenantId}.");
            taskInfo.Finish(TaskResult.Error);
            return status;
        }
        catch (Exception ex)
        {
            MultiTenantTableManager.DeleteCurrentPartition<UserMfaRegistrationDetail>(tenantId);
            taskInfo.Finish(TaskResult.Error);
            Log.Error($"Exception occurred in collecting MFA data :{ex.GetBaseException()}");
            return false;
        }
    }
}
