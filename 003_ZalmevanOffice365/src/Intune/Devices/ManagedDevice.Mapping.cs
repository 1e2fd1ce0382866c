/*
 * Maps the ManagedDevice record onto one reporting table for NHibernate, building the table name
 * from a shared prefix and the type name. Rows are keyed by tenant, partition and record id
 * together. Scalar values become ordinary columns, while most properties prefixed t_ get a
 * 4001-character length so their longer text fits. A small ManagedDeviceId type, holding only a
 * Guid, sits beside the mapping.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Dynamic;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Intune.Devices
{
    //Mapping
    public class ManagedDeviceMap : ClassMapping<ManagedDevice>
    {
        /// <summary>
        /// Built once when the type is first used: tablePrefix from ReportsAPI plus the
        /// ManagedDevice type name passed through CamelCaseToUnderscroreCase. Renaming the class
        /// therefore renames the table, and any code reading this static field sees the same value.
        /// </summary>
        public static string tableName = ReportsAPI.tablePrefix + typeof(ManagedDevice).Name.CamelCaseToUnderscroreCase();
        public ManagedDeviceMap()
        {
            Table(tableName);
            // The key is the three values together, so the same id may appear under different
            // tenants or partitions. NHibernate compares composite keys through the entity's
            // Equals and GetHashCode, so those need to agree with these three properties.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.id);
            });

            Property(x => x.userId);
            Property(x => x.deviceName);
            Property(x => x.managedDeviceOwnerType);
            // Text values such as managedDeviceOwnerType are mapped next to a separate Code
            // column, so both the text and the numeric form are written; this mapping does not
            // derive one from the other.
            Property(x => x.managedDeviceOwnerTypeCode);
            // A length of 4001, one past 4000, makes NHibernate's SQL Server dialects use an
            // unbounded nvarchar(max) column instead of a bounded one, so long serialized values
            // are not cut or rejected. The same setting is repeated on the other t_ properties
            // below.
            Property(x => x.t_deviceActionResults, mapping => { mapping.Length(4001); });
            Property(x => x.enrolledDateTime);
            Property(x => x.lastSyncDateTime);
            Property(x => x.inactiveDays);
            Property(x => x.operatingSystem);
            Property(x => x.complianceState);
            Property(x => x.complianceStateCode);
            Property(x => x.jailBroken);
            Property(x => x.managementAgent);
            Property(x => x.managementAgentCode);
            Property(x => x.osVersion);
            Property(x => x.easActivated);
            Property(x => x.easDeviceId);
            Property(x => x.easActivationDateTime);
            Property(x => x.azureADRegistered);
            Property(x => x.deviceEnrollmentType);
            Property(x => x.deviceEnrollmentTypeCode);
            Property(x => x.activationLockBypassCode);
            Property(x => x.emailAddress);
            Property(x => x.azureADDeviceId);
            Property(x => x.deviceRegistrationState);
            Property(x => x.deviceRegistrationStateCode);
            Property(x => x.deviceCategoryDisplayName);
            Property(x => x.isSupervised);
            Property(x => x.exchangeLastSuccessfulSyncDateTime);
            Property(x => x.exchangeAccessState);
            Property(x => x.exchangeAccessStateCode);
            Property(x => x.exchangeAccessStateReason);
            Property(x => x.exchangeAccessStateReasonCode);
            Property(x => x.remoteAssistanceSessionUrl);
            Property(x => x.remoteAssistanceSessionErrorDetails);
            Property(x => x.isEncrypted);
            Property(x => x.userPrincipalName);
            Property(x => x.model);
            Property(x => x.manufacturer);
            Property(x => x.imei);
            Property(x => x.complianceGracePeriodExpirationDateTime);
            Property(x => x.serialNumber);
            Property(x => x.phoneNumber);
            Property(x => x.androidSecurityPatchLevel);
            Property(x => x.userDisplayName);
            Property(x => x.t_configurationManagerClientEnabledFeatures, mapping => { mapping.Length(4001); });
            Property(x => x.wiFiMacAddress);
            Property(x => x.t_deviceHealthAttestationState, mapping => { mapping.Length(4001); });
            Property(x => x.subscriberCarrier);
            Property(x => x.meid);
            // Storage sizes and percentages are stored as the record holds them; nothing here
            // computes the percentages from the byte counts.
            Property(x => x.totalStorageSpaceInBytes);
            Property(x => x.freeStorageSpaceInBytes);
            Property(x => x.freeStoragePercentage);
            Property(x => x.usedStoragePercentage);
            Property(x => x.managedDeviceName);
            Property(x => x.partnerReportedThreatState);
            Property(x => x.partnerReportedThreatStateCode);
            Property(x => x.requireUserEnrollmentApproval);
            Property(x => x.managementCertificateExpirationDate);
            Property(x => x.iccid);
            Property(x => x.udid);
            Property(x => x.notes);
            Property(x => x.ethernetMacAddress);
            Property(x => x.physicalMemoryInBytes);
            Property(x => x.t_hardwareInformation, mapping => { mapping.Length(4001); });
            Property(x => x.H_isSharedDevice);
            Property(x => x.managementState);
            Property(x => x.managementStateCode);
            Property(x => x.chassisType);
            Property(x => x.chassisTypeCode);
            Property(x => x.deviceType);
            Property(x => x.deviceTypeCode);
            Property(x => x.lostModeState);
            Property(x => x.lostMode);
            Property(x => x.retireAfterDateTime);
            Property(x => x.t_usersLoggedOn, mapping => { mapping.Length(4001); });
            Property(x => x.totalUsersLoggedOn);
            Property(x => x.preferMdmOverGroupPolicyAppliedDateTime);
            Property(x => x.autopilotEnrolled);
            Property(x => x.t_roleScopeTagIds, mapping => { mapping.Length(4001); });
            Property(x => x.windowsActiveMalwareCount);
            Property(x => x.windowsRemediatedMalwareCount);
            Property(x => x.t_configurationManagerClientHealthState, mapping => { mapping.Length(4001); });
            Property(x => x.t_configurationManagerClientInformation, mapping => { mapping.Length(4001); });
            Property(x => x.processorArchitecture);
            Property(x => x.processorArchitectureCode);
            Property(x => x.specificationVersion);
            Property(x => x.joinType);
            Property(x => x.joinTypeCode);
            Property(x => x.skuFamily);
            Property(x => x.skuNumber);
            Property(x => x.managementFeatures);
            Property(x => x.t_chromeOSDeviceInfo, mapping => { mapping.Length(4001); });
            Property(x => x.enrollmentProfileName);
            Property(x => x.bootstrapTokenEscrowed);
            Property(x => x.deviceFirmwareConfigurationInterfaceManaged);
            Property(x => x.t_logCollectionRequests, mapping => { mapping.Length(4001); });
            Property(x => x.t_windowsProtectionState, mapping => { mapping.Length(4001); });
            Property(x => x.t_deviceHealthScriptStates, mapping => { mapping.Length(4001); });
            Property(x => x.t_deviceCategory, mapping => { mapping.Length(4001); });
            // Unlike the other t_ properties, this one sets no Length, so it gets NHibernate's
            // default length and column type for its property type.
            Property(x => x.t_detectedApps);
    }
    }
    /// <summary>
    /// Holds only a Guid id and is not part of the mapping above, so it has no table of its own
    /// here.
    /// </summary>
    public class ManagedDeviceId
    {
        public Guid id { get; set; }
    }
}
