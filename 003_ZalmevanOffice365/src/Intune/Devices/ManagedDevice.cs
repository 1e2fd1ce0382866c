/*
 * Holds one Intune managed-device record as read from Graph JSON and prepares it for storage as a
 * ReportsAPI row. The static constructor registers PreParsingHandler with GraphClient under
 * "ManagedDevice", so JSON text becomes an instance through Newtonsoft deserialization, or null if
 * that fails. Transform then fills the derived columns: it turns each state text into an integer
 * code through ParseCode, serializes nested lists and dictionaries into the matching t_ text
 * fields, and works out lost mode, logged-on user count, the shared-device flag, storage
 * percentages and days since the last sync. Equality and hashing use only tenant, partition and
 * device id.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Intune.Data;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Intune.Devices
{
	public class ManagedDevice : ReportsAPI, IPartitionRecord
	{
		public virtual Guid id { get; set; }
		public virtual Guid userId { get; set; }
		public virtual string deviceName { get; set; }
		public virtual string managedDeviceOwnerType { get; set; }
		/// <summary>
		/// Like each ...Code field here, this is written by Transform from the text property just
		/// above it; a null text gives 0.
		/// </summary>
		public virtual int managedDeviceOwnerTypeCode { get; set; }
		public virtual List<DeviceActionResults> deviceActionResults { get; set; }
		/// <summary>
		/// Like the other string t_ fields, this holds the JSON text that Transform writes from the
		/// collection beside it.
		/// </summary>
		public virtual string? t_deviceActionResults { get; set; }
		public virtual DateTime enrolledDateTime { get; set; }
		public virtual DateTime lastSyncDateTime { get; set; }
		/// <summary>
		/// Set by Transform as whole calendar days between today and the local date of
		/// lastSyncDateTime.
		/// </summary>
		public virtual int inactiveDays { get; set; }
		public virtual string operatingSystem { get; set; }
		public virtual string complianceState { get; set; }
		public virtual int complianceStateCode { get; set; }
		public virtual string jailBroken { get; set; }
		public virtual string managementAgent { get; set; }
		public virtual int managementAgentCode
		{
			get;
			set;
		}
		public virtual string osVersion { get; set; }
		public virtual bool easActivated { get; set; }
		public virtual string? easDeviceId { get; set; }
		public virtual DateTime easActivationDateTime { get; set; }
		public virtual bool? azureADRegistered { get; set; }
		public virtual string deviceEnrollmentType { get; set; }
		public virtual int deviceEnrollmentTypeCode
		{
			get;
			set;
		}
		public virtual string? activationLockBypassCode { get; set; }
		public virtual string? emailAddress { get; set; }
		public virtual Guid azureADDeviceId { get; set; }
		public virtual string deviceRegistrationState { get; set; }
		public virtual int deviceRegistrationStateCode
		{
			get;
			set;
		}
		public virtual string? deviceCategoryDisplayName { get; set; }
		public virtual bool isSupervised { get; set; }
		public virtual DateTime exchangeLastSuccessfulSyncDateTime { get; set; }
		public virtual string? exchangeAccessState { get; set; }
		public virtual int exchangeAccessStateCode
		{
			get;
			set;
		}
		public virtual string? exchangeAccessStateReason { get; set; }
		public virtual int exchangeAccessStateReasonCode { get; set; }
		public virtual string? remoteAssistanceSessionUrl { get; set; }
		public virtual string? remoteAssistanceSessionErrorDetails { get; set; }
		public virtual bool isEncrypted { get; set; }
		public virtual string? userPrincipalName { get; set; }
		public virtual string? model { get; set; }
		public virtual string? manufacturer { get; set; }
		public virtual string? imei { get; set; }
		public virtual DateTime complianceGracePeriodExpirationDateTime { get; set; }
		public virtual string? serialNumber { get; set; }
		public virtual string? phoneNumber { get; set; }
		public virtual string? androidSecurityPatchLevel { get; set; }
		public virtual string? userDisplayName { get; set; }
		public virtual Dictionary<object,object> configurationManagerClientEnabledFeatures { get; set; }
		public virtual string? t_configurationManagerClientEnabledFeatures { get; set; }
		public virtual string? wiFiMacAddress { get; set; }
		public virtual Dictionary<object,object> deviceHealthAttestationState { get; set; }
		public virtual string? t_deviceHealthAttestationState { get; set; }
		public virtual string? subscriberCarrier { get; set; }
		public virtual string? meid { get; set; }
		public virtual long totalStorageSpaceInBytes { get; set; }
		public virtual long freeStorageSpaceInBytes { get; set; }
		public virtual double usedStoragePercentage { get; set; }
		public virtual double freeStoragePercentage { get; set; }
		public virtual string? managedDeviceName { get; set; }
		public virtual string? partnerReportedThreatState { get; set; }
		public virtual int partnerReportedThreatStateCode { get; set; }
		public virtual bool? requireUserEnrollmentApproval { get; set; }
		public virtual DateTime managementCertificateExpirationDate { get; set; }
		public virtual string? iccid { get; set; }
		public virtual string? udid { get; set; }
		public virtual string? notes { get; set; }
		public virtual string? ethernetMacAddress { get; set; }
		public virtual long physicalMemoryInBytes { get; set; }
		public virtual Dictionary<object, object> hardwareInformation { get; set; }
		public virtual string? t_hardwareInformation { get; set; }
		/// <summary>
		/// Set by Transform from hardwareInformation; if that step is skipped or throws, it keeps
		/// its previous value, which is false on a new object.
		/// </summary>
		public virtual bool H_isSharedDevice
        {
			get;
			set;
        }
		public virtual string managementState { get; set; }
		public virtual int managementStateCode { get; set; }
		public virtual string? chassisType { get; set; }
		public virtual int chassisTypeCode { get; set; }
		public virtual string deviceType { get; set; }
		public virtual int deviceTypeCode { get; set; }
		public virtual string lostModeState { get; set; }
		/// <summary>
		/// Derived by Transform from lostModeState rather than read from the JSON.
		/// </summary>
		public virtual bool lostMode { get; set; }
		public virtual DateTime retireAfterDateTime { get; set; }
		public virtual List<DeviceLoggedOnUser> usersLoggedOn { get; set; }
		public virtual string? t_usersLoggedOn { get; set; }
		/// <summary>
		/// Set by Transform to the number of entries in usersLoggedOn, 0 when that list is null.
		/// </summary>
		public virtual int totalUsersLoggedOn { get; set; }
		public virtual DateTime preferMdmOverGroupPolicyAppliedDateTime { get; set; }
		public virtual bool autopilotEnrolled { get; set; }
		public virtual List<string> roleScopeTagIds { get; set; }
		public virtual string? t_roleScopeTagIds { get; set; }
		public virtual int windowsActiveMalwareCount { get; set; }
		public virtual int windowsRemediatedMalwareCount { get; set; }
		public virtual Dictionary<object,object> configurationManagerClientHealthState { get; set; }
		public virtual string? t_configurationManagerClientHealthState { get; set; }
		public virtual Dictionary<object,object> configurationManagerClientInformation { get; set; }
		public virtual string? t_configurationManagerClientInformation { get; set; }
		public virtual string processorArchitecture { get; set; }
		public virtual int processorArchitectureCode { get; set; }
		public virtual string? specificationVersion { get; set; }
		public virtual string joinType { get; set; }
		public virtual int joinTypeCode
		{
			get;
			set;
		}
		public virtual string skuFamily { get; set; }
		public virtual int skuNumber { get; set; }
		public virtual string managementFeatures { get; set; }
		public virtual List<Dictionary<object,object>> chromeOSDeviceInfo { get; set; }
		public virtual string? t_chromeOSDeviceInfo { get; set; }
		public virtual string? enrollmentProfileName { get; set; }
		public virtual bool bootstrapTokenEscrowed { get; set; }
		public virtual bool deviceFirmwareConfigurationInterfaceManaged { get; set; }
		public virtual List<Dictionary<object,object>> deviceHealthScriptStates { get; set; }
		public virtual string? t_deviceHealthScriptStates { get; set; }
		public virtual Dictionary<object, object> deviceCategory { get; set; }
		public virtual string? t_deviceCategory { get; set; }
		public virtual List<DetectedApps> detectedApps { get; set; }
		/// <summary>
		/// Unlike the other t_ fields, this is an integer: Transform stores only the number of
		/// detected apps, 0 when the list is null.
		/// </summary>
		public virtual int t_detectedApps { get; set; }
		public virtual Dictionary<object,object> windowsProtectionState { get; set; }
		public virtual string? t_windowsProtectionState { get; set; }
		public virtual List<Dictionary<object,object>> logCollectionRequests { get; set; }
		public virtual string? t_logCollectionRequests { get; set; }

		/// <summary>
		/// A static constructor runs once, before the type is first used, so the "ManagedDevice"
		/// handler is registered only after ManagedDevice has been touched.
		/// </summary>
		static ManagedDevice()
		{
			GraphClient.RegisterParsingFunction("ManagedDevice", PreParsingHandler);
		}
		/// <summary>
		/// Any exception from deserialization, including a null input string, is swallowed and
		/// turned into a null result, so callers must check for null rather than catch.
		/// </summary>
		public static ManagedDevice PreParsingHandler(string value)
		{
			try
			{
				var device = JsonConvert.DeserializeObject<ManagedDevice>(value);

				return device;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// The exact-type check means a subclass instance never equals a ManagedDevice, even with
		/// the same keys; all fields other than the three keys are ignored.
		/// </summary>
		public override bool Equals(object? obj)
		{
			if (obj == null || obj.GetType() != typeof(ManagedDevice))
				return false;
			else
			{
				var deviceInfo = (ManagedDevice)obj;
				if (TenantId == deviceInfo.TenantId && partitionId == deviceInfo.partitionId && id == deviceInfo.id)
					return true;
				else
					return false;
			}
		}
		/// <summary>
		/// Builds the hash from the same three keys Equals compares, concatenated as partition,
		/// tenant, then id text, so equal records hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return (partitionId.ToString() + TenantId.ToString() + id.ToString()).GetHashCode();
		}

		/// <summary>
		/// The name comes from the static tableName field on ManagedDeviceMap.
		/// </summary>
		public virtual string GetTableName()
		{
			return ManagedDeviceMap.tableName;
		}

		/// <summary>
		/// Enum.Parse matches member names in any case. Text that matches no name throws
		/// ArgumentException, which ends the caller's try block. A numeric text such as "2" parses
		/// to 2 even if no member has that value.
		/// </summary>
		private static int ParseCode(Type enumType, string? value)
		{
			return value == null ? 0 : (int)Enum.Parse(enumType, value, true);
		}

		/// <summary>
		/// All steps run in one try block: the first failure, such as an unknown state text,
		/// logs the error and leaves every later field at its previous value.
		/// </summary>
		public override void Transform(object object1, object object2)
		{
			try
			{
				managedDeviceOwnerTypeCode = ParseCode(typeof(DeviceOwnershipType), managedDeviceOwnerType);
				t_deviceActionResults = deviceActionResults.ToJsonString();
				complianceStateCode = ParseCode(typeof(ComplianceState), complianceState);
				managementAgentCode = ParseCode(typeof(DeviceManagementChannel), managementAgent);
				deviceEnrollmentTypeCode = ParseCode(typeof(DeviceEnrollmentType), deviceEnrollmentType);
				deviceRegistrationStateCode = ParseCode(typeof(DeviceRegistrationState), deviceRegistrationState);
				exchangeAccessStateCode = ParseCode(typeof(DeviceMgmtExchangeAccessState), exchangeAccessState);
				// A null exchangeAccessStateReason gives code 0.
				exchangeAccessStateReasonCode = ParseCode(typeof(DeviceMgmtExchangeAccessStateReason), exchangeAccessStateReason);
				t_configurationManagerClientEnabledFeatures = configurationManagerClientEnabledFeatures.ToJsonString();
				t_deviceHealthAttestationState = deviceHealthAttestationState.ToJsonString();
				partnerReportedThreatStateCode = ParseCode(typeof(PartnerReportedHealthState), partnerReportedThreatState);
				t_hardwareInformation = hardwareInformation.ToJsonString();
				managementStateCode = ParseCode(typeof(ManagementState), managementState);
				chassisTypeCode = ParseCode(typeof(ChassisType), chassisType);
				deviceTypeCode = ParseCode(typeof(DeviceType), deviceType);
				processorArchitectureCode = ParseCode(typeof(ProcessorArchitecture), processorArchitecture);
				t_chromeOSDeviceInfo = chromeOSDeviceInfo.ToJsonString();
				// Any lostModeState other than "disabled", in any case, counts as lost mode; a
				// null value does not.
				if (lostModeState == null || lostModeState.ToLower() == "disabled")
					this.lostMode = false;
				else
					this.lostMode = true;
				t_usersLoggedOn = usersLoggedOn.ToJsonString();
				// A null list gives 0 through the null-conditional and ?? rather than throwing.
				totalUsersLoggedOn = usersLoggedOn?.Count() ?? 0;
				t_roleScopeTagIds = roleScopeTagIds.ToJsonString();
				joinTypeCode = ParseCode(typeof(JoinType), joinType);
				t_configurationManagerClientHealthState = configurationManagerClientHealthState.ToJsonString();
				t_configurationManagerClientInformation = configurationManagerClientInformation.ToJsonString();
				t_detectedApps = detectedApps?.Count ?? 0;
				t_deviceCategory = deviceCategory.ToJsonString();
				t_deviceHealthScriptStates = deviceHealthScriptStates.ToJsonString();
				t_logCollectionRequests = logCollectionRequests.ToJsonString();
				t_windowsProtectionState = windowsProtectionState.ToJsonString();

                // The check is on the serialized text, not the dictionary. The flag is read under
                // the key isSharedDevice and cast straight to bool, so a missing key or a non-bool
                // value throws. That skips the storage and inactivity steps below.
                if (t_hardwareInformation != null)
                {
					H_isSharedDevice = (bool)hardwareInformation["isSharedDevice"];
				}

				// The free byte count is cast to double first, so the division is not integer
				// division, and a zero total is replaced by 1. For example, 50 free of 200 gives
				// 50 / 200 × 100 = 25, and 0 free of 0 gives 0.
				freeStoragePercentage = (double)freeStorageSpaceInBytes / (totalStorageSpaceInBytes == 0 ? 1 : totalStorageSpaceInBytes) * 100;
				// When the total is known, used is 100 minus free, so 25 free gives 75 used. A
				// zero total reports 0 used instead of 100.
				usedStoragePercentage = totalStorageSpaceInBytes != 0 ? 100 - freeStoragePercentage : 0;

				// Only dates are compared, so a sync at 23:59 yesterday counts as 1 day.
				// ToLocalTime treats a value of unspecified Kind as UTC. A sync date later than
				// today gives a negative count.
				inactiveDays = DateTime.Now.Date.Subtract(lastSyncDateTime.ToLocalTime().Date).Days;
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}
	}
}
