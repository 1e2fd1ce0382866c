/*
 * Runs one Intune sync for a tenant and reports progress through the current TaskInfo. It first
 * opens a fresh partition for each of seven record types. Next it reads managed devices with their
 * action results, logged-on users and detected apps, then compliance policies with their
 * per-device and per-user statuses. Only after both steps succeed are the previous partitions
 * deleted. Any error ends the task as failed and leaves the previous data in place.
 */
using System.Web;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Intune.Compliance;
using Zalmevan.Office365.Intune.Devices;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Office365.Util;

namespace Zalmevan.Office365.Intune
{
    public class IntuneDataCollector
    {
        public int tenantId;
        /// <summary>
        /// Captured from TaskContext.GetCurrent when the collector is built. CollectIntuneData
        /// starts it, sends progress through it and finishes it.
        /// </summary>
        private TaskInfo taskInfo;
        /// <summary>
        /// The $select list for each per-device beta request; Graph returns only the listed
        /// properties. deviceActionResults and usersLoggedOn come through this list, while
        /// detectedApps arrives via $expand.
        /// </summary>
        public string attributes = "id,userId,deviceName,managedDeviceOwnerType,deviceActionResults,enrolledDateTime,lastSyncDateTime,operatingSystem,complianceState,jailBroken,managementAgent," +
            "osVersion,easActivated,easDeviceId,easActivationDateTime,azureADRegistered,deviceEnrollmentType,activationLockBypassCode,emailAddress,azureADDeviceId,deviceRegistrationState," +
            "deviceCategoryDisplayName,isSupervised,exchangeLastSuccessfulSyncDateTime,exchangeAccessState,exchangeAccessStateReason,remoteAssistanceSessionUrl,remoteAssistanceSessionErrorDetails," +
            "isEncrypted,userPrincipalName,model,manufacturer,imei,complianceGracePeriodExpirationDateTime,serialNumber,phoneNumber,androidSecurityPatchLevel,userDisplayName,configurationManagerClientEnabledFeatures," +
            "wiFiMacAddress,deviceHealthAttestationState,subscriberCarrier,meid,totalStorageSpaceInBytes,freeStorageSpaceInBytes,managedDeviceName,partnerReportedThreatState,requireUserEnrollmentApproval," +
            "managementCertificateExpirationDate,iccid,udid,notes,ethernetMacAddress,physicalMemoryInBytes,hardwareInformation,managementState,chassisType,deviceType,lostModeState,retireAfterDateTime,usersLoggedOn," +
            "preferMdmOverGroupPolicyAppliedDateTime,autopilotEnrolled,roleScopeTagIds,windowsActiveMalwareCount,windowsRemediatedMalwareCount,configurationManagerClientHealthState,configurationManagerClientInformation," +
            "processorArchitecture,specificationVersion,joinType,skuFamily,skuNumber,managementFeatures,chromeOSDeviceInfo,enrollmentProfileName,bootstrapTokenEscrowed,deviceFirmwareConfigurationInterfaceManaged";
        public IntuneDataCollector(int tenantId)
        {
            this.tenantId = tenantId;
            taskInfo = TaskContext.GetCurrent();
        }

        /// <summary>
        /// Creates a new collector for each run, so tenantId and taskInfo are never shared between
        /// runs.
        /// </summary>
        public static void Collect(int tenantId)
        {
            IntuneDataCollector collector = new IntuneDataCollector(tenantId);
            collector.CollectIntuneData();
        }
        private void CollectIntuneData()
        {
            try
            {
                taskInfo.Start();
                taskInfo.UpdateClients("Starting Sync...", "Contacting Microsoft 365 Services...");
                Log.Info($"T:{tenantId} Starting Intune Sync");

                // Every record type written below gets its new partition before any insert
                // happens.
                MultiTenantTableManager.CreateNewPartition<ManagedDevice>(tenantId);
                MultiTenantTableManager.CreateNewPartition<DeviceActionResults>(tenantId);
                MultiTenantTableManager.CreateNewPartition<DeviceLoggedOnUser>(tenantId);
                MultiTenantTableManager.CreateNewPartition<DetectedApps>(tenantId);
                MultiTenantTableManager.CreateNewPartition<DeviceCompliancePolicies>(tenantId);
                MultiTenantTableManager.CreateNewPartition<DeviceComplianceDeviceStatus>(tenantId);
                MultiTenantTableManager.CreateNewPartition<DeviceComplianceUserStatus>(tenantId);


                // Both collectors log and rethrow their exceptions, so a failed run keeps the old
                // partitions.
                collectManagedDevice();
                collectCompliancePolicies();


                // now delete the old partition
                MultiTenantTableManager.DeleteOldPartition<ManagedDevice>(tenantId);
                MultiTenantTableManager.DeleteOldPartition<DeviceActionResults>(tenantId);
                MultiTenantTableManager.DeleteOldPartition<DeviceLoggedOnUser>(tenantId);
                MultiTenantTableManager.DeleteOldPartition<DetectedApps>(tenantId);
                MultiTenantTableManager.DeleteOldPartition<DeviceCompliancePolicies>(tenantId);
                MultiTenantTableManager.DeleteOldPartition<DeviceComplianceDeviceStatus>(tenantId);
                MultiTenantTableManager.DeleteOldPartition<DeviceComplianceUserStatus>(tenantId);

                Log.Info($"T:{tenantId} Ending Intune Sync");
                taskInfo.Finish(new TaskResult(isSuccess: true, -99));
            }
            catch (Exception ex)
            {
                // Catches the failures the collectors rethrow, marks the task as an error and logs
                // the exception. Nothing propagates to the caller.
                taskInfo.Finish(TaskResult.Error);
                Log.Exception(ex, "");
            }
        }


        /// <summary>
        /// Two stages: a v1.0 request lists only device ids, then each device is fetched on its own
        /// from the beta endpoint with the full attribute list and expansions.
        /// </summary>
        private void collectManagedDevice()
        {
            string expand = "deviceHealthScriptStates,deviceCategory,detectedApps,logCollectionRequests,windowsProtectionState";
            try
            {
                // Collect Managed Devices
                foreach (ManagedDeviceId id in ExceptionUtil.Try(() => GraphDataCollector.CollectDataEnumerable<ManagedDeviceId>(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + $"deviceManagement/managedDevices/?$select=id")))
                {
                    string managedDeviceEndpoint = MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + $"deviceManagement/managedDevices/{id.id}?$select={attributes}&$expand={expand}";

                    // CollectData yields a list, and ?. with FirstOrDefault gives null when that
                    // list is null or empty. Such devices are skipped without writing any rows.
                    ManagedDevice? managedDevice = ExceptionUtil.Try(() => GraphDataCollector.CollectData<ManagedDevice>(tenantId, managedDeviceEndpoint))?.FirstOrDefault();
                    if (managedDevice == null) continue;

                    taskInfo.UpdateClients("Scanning Device '" + managedDevice.deviceName + "'...");
                    // The device row is written before its children, and each child takes its
                    // tenant and device id from this object.
                    DBService.InsertPartitionRecord(managedDevice);

                    // Collect Device ActionResults
                    foreach (DeviceActionResults deviceActionResult in managedDevice.deviceActionResults ?? new List<DeviceActionResults>())
                    {
                        // Transform fills the tenant and device key fields from the parent device.
                        // For action results it also parses the state, which can throw and abort
                        // the whole scan.
                        deviceActionResult.Transform(managedDevice);
                        DBService.InsertPartitionRecord(deviceActionResult);
                    }

                    // Collect Logged On Users
                    foreach (DeviceLoggedOnUser loggedOnUser in managedDevice.usersLoggedOn ?? new List<DeviceLoggedOnUser>())
                    {
                        // The same parent-key stamping for each logged-on user, with null
                        // usersLoggedOn treated as an empty list.
                        loggedOnUser.Transform(managedDevice);
                        DBService.InsertPartitionRecord(loggedOnUser);
                    }

                    // Detected Apps
                    foreach (DetectedApps detectedApps in managedDevice.detectedApps ?? new List<DetectedApps>())
                    {
                        detectedApps.Transform(managedDevice); // To update tenant Id and Device Id
                        DBService.InsertPartitionRecord(detectedApps);
                    }
                }

            }
            catch (Exception ex)
            {
                // A failure on any single device stops all remaining devices. The rethrow makes
                // CollectIntuneData skip the partition cleanup.
                Log.Info($"T:{tenantId} Intune Data Sync Exception Occured .. {ex.GetBaseException()}");
                throw;
            }
        }

        /// <summary>
        /// Reads every policy in one request with its expansions, then makes two more requests per
        /// policy for device statuses and user statuses.
        /// </summary>
        private void collectCompliancePolicies()
        {
            string expand = "assignments,deviceStatusOverview,scheduledActionsForRule,userStatusOverview";
            string deviceCompliancePolicyEndpoint = MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "deviceManagement/deviceCompliancePolicies?$expand=" + expand;
            try
            {
                List<DeviceCompliancePolicies> policies = ExceptionUtil.Try(() => GraphDataCollector.CollectData<DeviceCompliancePolicies>(tenantId, deviceCompliancePolicyEndpoint));
                // Unlike the status lists below, a null policy list is not replaced by an empty
                // one. The foreach then throws, and the catch rethrows.
                foreach (DeviceCompliancePolicies policy in policies)
                {
                    taskInfo.UpdateClients("Scanning Compliance Policy '" + policy.displayName + "'...");
                    DBService.InsertPartitionRecord(policy);
                    // Device Statues
                    deviceCompliancePolicyEndpoint = MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + $"deviceManagement/deviceCompliancePolicies/{policy.id}/deviceStatuses";
                    // The lambda captures the endpoint variable itself, not its value. It is
                    // called right away, so it reads the URL assigned just above.
                    var deviceStatus = ExceptionUtil.Try(() => GraphDataCollector.CollectData<DeviceComplianceDeviceStatus>(tenantId, deviceCompliancePolicyEndpoint));
                    foreach (DeviceComplianceDeviceStatus status in deviceStatus ?? new List<DeviceComplianceDeviceStatus>())
                        DBService.InsertPartitionRecord(status);

                    deviceCompliancePolicyEndpoint = MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + $"deviceManagement/deviceCompliancePolicies/{policy.id}/userStatuses";
                    var userStatus = ExceptionUtil.Try(() => GraphDataCollector.CollectData<DeviceComplianceUserStatus>(tenantId, deviceCompliancePolicyEndpoint));
                    foreach (DeviceComplianceUserStatus status in userStatus ?? new List<DeviceComplianceUserStatus>())
                        DBService.InsertPartitionRecord(status);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }
    }
}
