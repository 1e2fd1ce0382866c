/*
 * Counts Intune managed devices, compliance statuses, compliance policies and remote action
 * results per tenant into one summary row, and maps that row for NHibernate with a three-part
 * composite key. Compute logs around Prepare, which opens a session and builds one ManagedDevice
 * criteria restricted by tenant and partition. Prepare clones that criteria for a grouped
 * attribute breakdown, three inactivity thresholds and a malware sum, then runs four grouped
 * queries over other entities; every query adds its group counts into one dictionary of summaries
 * keyed by tenant id. The breakdown query must run first, because the inactivity and malware loops
 * index that dictionary without creating entries. The summaries are persisted only after all
 * queries finish, and any exception is logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Zalmevan.ProductCore.Essentials;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Transform;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Office365.Intune.Devices;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Intune.Compliance;
using Zalmevan.Office365.Operations.Delegation;

namespace Zalmevan.Office365.Operations.Statistics.Intune.Persisters
{
    /// <summary>
    /// One row of per-tenant Intune counters, identified by the scopeType, scopeId and profileId
    /// key properties used in Equals and the mapping. Every counter starts at zero, and Prepare
    /// fills the counters by adding the count of each grouped query row to the bucket that matches
    /// that row's code.
    /// </summary>
    public class IntuneStats : CrunchedStat
    {
        /// <summary>
        /// Total of the group counts from the main device query. Devices whose codes match none of
        /// the bucket branches still count here, so the bucket totals in one dimension can be lower
        /// than this value.
        /// </summary>
        public virtual int deviceCount { get; set; } = 0;
        
        /// <summary>
        /// Filled from managedDeviceOwnerTypeCode: 2 goes to companyOwnedDevice, 1 to
        /// personalDevice and 0 to unknownOwnedDevice. Any other code is counted only in
        /// deviceCount.
        /// </summary>
        public virtual int companyOwnedDevice { get; set; } = 0;
        public virtual int personalDevice { get; set; } = 0;
        public virtual int unknownOwnedDevice { get; set; } = 0;

        /// <summary>
        /// Unlike the other device counters, these two hold sums of the per-device malware count
        /// columns, not numbers of devices. A tenant with two devices reporting 3 and 4 active
        /// items gets windowsActiveMalwareCount 7.
        /// </summary>
        public virtual int windowsRemediatedMalwareCount { get; set; } = 0;
        public virtual int windowsActiveMalwareCount { get; set; } = 0;

        /// <summary>
        /// Cumulative inactivity counts: each holds devices whose inactiveDays is at least 7, 30 or
        /// 180 and below int.MaxValue. A device idle for 200 days is counted in all three, and one
        /// idle for 45 days only in inactive7 and inactive30.
        /// </summary>
        public virtual int inactive7 { get; set; } = 0;
        public virtual int inactive30 { get; set; } = 0;
        public virtual int inactive180 { get; set; } = 0;

        /// <summary>
        /// Chassis counters keyed by chassisTypeCode 0 to 8 in declaration order, from CT_unknown
        /// at 0 to CT_mobileUnknown at 8.
        /// </summary>
        public virtual int CT_unknown { get; set; } = 0;
        public virtual int CT_desktop { get; set; } = 0;
        public virtual int CT_laptop { get; set; } = 0;
        public virtual int CT_worksWorkstation { get; set; } = 0;
        public virtual int CT_enterpriseServer { get; set; } = 0;
        public virtual int CT_phone { get; set; } = 0;
        public virtual int CT_tablet { get; set; } = 0;
        public virtual int CT_mobileOther { get; set; } = 0;
        public virtual int CT_mobileUnknown { get; set; } = 0;

        /// <summary>
        /// Management state counters keyed by managementStateCode 0 to 11 in declaration order,
        /// with MS_managed at 0 and MS_discovered at 11.
        /// </summary>
        public virtual int MS_managed { get; set; } = 0;
        public virtual int MS_retirePending { get; set; } = 0;
        public virtual int MS_retireFailed { get; set; } = 0;
        public virtual int MS_wipePending { get; set; } = 0;
        public virtual int MS_wipeFailed { get; set; } = 0;
        public virtual int MS_unhealthy { get; set; } = 0;
        public virtual int MS_deletePending { get; set; } = 0;
        public virtual int MS_retireIssued { get; set; } = 0;
        public virtual int MS_wipeIssued { get; set; } = 0;
        public virtual int MS_wipeCanceled { get; set; } = 0;
        public virtual int MS_retireCanceled { get; set; } = 0;
        public virtual int MS_discovered { get; set; } = 0;

        /// <summary>
        /// Platform counters derived from deviceTypeCode, where several codes collapse into one
        /// platform. Codes 6, 19, 1, 7 and 2 all add to P_windows, codes 11, 18, 17 and 20 add to
        /// P_android, and codes 5 and 14 add to P_macOs.
        /// </summary>
        public virtual int P_windows { get; set; } = 0;
        public virtual int P_android { get; set; } = 0;
        public virtual int P_linux { get; set; } = 0;
        public virtual int P_ios { get; set; } = 0;
        public virtual int P_ipadOs { get; set; } = 0;
        public virtual int P_macOs { get; set; } = 0;
        public virtual int P_windowsPhone { get; set; } = 0;

        /// <summary>
        /// Compliance counters keyed by complianceStateCode 0 to 6 in declaration order.
        /// </summary>
        public virtual int CS_unknown { get; set; } = 0;
        public virtual int CS_compliant { get; set; } = 0;
        public virtual int CS_nonCompliant { get; set; } = 0;
        public virtual int CS_conflict { get; set; } = 0;
        public virtual int CS_error { get; set; } = 0;
        public virtual int CS_inGracePeriod { get; set; } = 0;
        public virtual int CS_configManager { get; set; } = 0;

        /// <summary>
        /// Counts devices whose jailBroken column, read as text, equals "true" ignoring case.
        /// </summary>
        public virtual int jailBroken { get; set; } = 0;

        /// <summary>
        /// Management agent counters keyed by managementAgentCode. Codes 1 to 8 follow declaration
        /// order from MA_eas, 0 is MA_unknown, and 9 to 12 run from MA_jamf to MA_msSense.
        /// </summary>
        public virtual int MA_eas { get; set; } = 0;
        public virtual int MA_mdm { get; set; } = 0;
        public virtual int MA_easMdm { get; set; } = 0;
        public virtual int MA_intuneClient { get; set; } = 0;
        public virtual int MA_easIntuneClient { get; set; } = 0;
        public virtual int MA_configurationManagerClient { get; set; } = 0;
        public virtual int MA_configurationManagerClientMdm { get; set; } = 0;
        public virtual int MA_configurationManagerClientMdmEas { get; set; } = 0;
        public virtual int MA_unknown { get; set; } = 0;
        public virtual int MA_jamf { get; set; } = 0;
        public virtual int MA_googleCloudDevicePolicyController { get; set; } = 0;
        public virtual int MA_microsoft365ManagedMdm { get; set; } = 0;
        public virtual int MA_msSense { get; set; } = 0;

        /// <summary>
        /// Complementary pair: each grouped device row adds its count to exactly one of these, so
        /// together they equal deviceCount.
        /// </summary>
        public virtual int easActivatedDevices { get; set; } = 0;
        public virtual int easNotActivatedDevices { get; set; } = 0;

        /// <summary>
        /// Counts only devices whose azureADRegistered value converts to false; registered devices
        /// have no counter of their own.
        /// </summary>
        public virtual int AADNotRegistered { get; set; } = 0;

        /// <summary>
        /// Enrollment type counters keyed by deviceEnrollmentTypeCode 0 to 16 in declaration order.
        /// </summary>
        public virtual int ET_unknown { get; set; } = 0;
        public virtual int ET_userEnrollment { get; set; } = 0;
        public virtual int ET_deviceEnrollmentManager { get; set; } = 0;
        public virtual int ET_appleBulkWithUser { get; set; } = 0;
        public virtual int ET_appleBulkWithoutUser { get; set; } = 0;
        public virtual int ET_windowsAzureADJoin { get; set; } = 0;
        public virtual int ET_windowsBulkUserless { get; set; } = 0;
        public virtual int ET_windowsAutoEnrollment { get; set; } = 0;
        public virtual int ET_windowsBulkAzureDomainJoin { get; set; } = 0;
        public virtual int ET_windowsCoManagement { get; set; } = 0;
        public virtual int ET_windowsAzureADJoinUsingDeviceAuth { get; set; } = 0;
        public virtual int ET_appleUserEnrollment { get; set; } = 0;
        public virtual int ET_appleUserEnrollmentWithServiceAccount { get; set; } = 0;
        public virtual int ET_azureAdJoinUsingAzureVmExtension { get; set; } = 0;
        public virtual int ET_androidEnterpriseDedicatedDevice { get; set; } = 0;
        public virtual int ET_androidEnterpriseFullyManaged { get; set; } = 0;
        public virtual int ET_androidEnterpriseCorporateWorkProfile { get; set; } = 0;

        /// <summary>
        /// Complementary pair like the EAS one: every device row lands in one of them, so their sum
        /// equals deviceCount.
        /// </summary>
        public virtual int lostModeOn { get; set; } = 0;
        public virtual int lostModeOff { get; set; } = 0;

        /// <summary>
        /// Registration state counters keyed by deviceRegistrationStateCode 0 to 7 in declaration
        /// order, with RS_unknown at 7 rather than 0.
        /// </summary>
        public virtual int RS_notRegistered { get; set; } = 0;
        public virtual int RS_registered { get; set; } = 0;
        public virtual int RS_revoked { get; set; } = 0;
        public virtual int RS_keyConflict { get; set; } = 0;
        public virtual int RS_approvalPending { get; set; } = 0;
        public virtual int RS_certificateReset { get; set; } = 0;
        public virtual int RS_notRegisteredPendingEnrollment { get; set; } = 0;
        public virtual int RS_unknown { get; set; } = 0;

        /// <summary>
        /// Encrypted and NotEncrypted split every device row and sum to deviceCount, while
        /// Supervised counts only the true case. storage90full counts rows whose
        /// freeStoragePercentage is 10 or less.
        /// </summary>
        public virtual int Supervised { get; set; } = 0;
        public virtual int Encrypted { get; set; } = 0;
        public virtual int NotEncrypted { get; set; } = 0;
        public virtual int storage90full { get; set; } = 0;

        /// <summary>
        /// Threat state counters keyed by partnerReportedThreatStateCode 0 to 8 in declaration
        /// order.
        /// </summary>
        public virtual int TS_unknown { get; set; } = 0;
        public virtual int TS_activated { get; set; } = 0;
        public virtual int TS_deactivated { get; set; } = 0;
        public virtual int TS_secured { get; set; } = 0;
        public virtual int TS_lowSeverity { get; set; } = 0;
        public virtual int TS_mediumSeverity { get; set; } = 0;
        public virtual int TS_highSeverity { get; set; } = 0;
        public virtual int TS_unresponsive { get; set; } = 0;
        public virtual int TS_compromised { get; set; } = 0;

        /// <summary>
        /// Counts devices whose autopilotEnrolled flag is true.
        /// </summary>
        public virtual int autopilotEnrolled { get; set; } = 0;

        /// <summary>
        /// Join type counters whose code order differs from declaration order: 0 is JT_unknown, 1
        /// is JT_aadJoined, 2 is JT_aadRegistered and 3 is JT_hybridAadJoined.
        /// </summary>
        public virtual int JT_aadRegistered { get; set; } = 0;
        public virtual int JT_aadJoined { get; set; } = 0;
        public virtual int JT_hybridAadJoined { get; set; } = 0;
        public virtual int JT_unknown { get; set; } = 0;

        /// <summary>
        /// Each of these three counts devices whose matching flag is true. The middle one is fed
        /// from the deviceFirmwareConfigurationInterfaceManaged column.
        /// </summary>
        public virtual int bootstrapTokenEscrowed { get; set; } = 0;
        public virtual int deviceFrimwareConfigurationInterfaceManaged { get; set; } = 0;
        public virtual int sharedDevice { get; set; } = 0;

        /// <summary>
        /// Device compliance status counters, counting non-null deviceId values in
        /// DeviceComplianceDeviceStatus grouped by statusCode 0 to 7 in declaration order. They
        /// come from a separate entity, so deviceCount does not bound them.
        /// </summary>
        public virtual int DCS_unknown {get; set;} = 0;
        public virtual int DCS_notApplicable {get; set;} = 0;
        public virtual int DCS_compliant {get; set;} = 0;
        public virtual int DCS_remediated {get; set;} = 0;
        public virtual int DCS_nonCompliant {get; set;} = 0;
        public virtual int DCS_error {get; set;} = 0;
        public virtual int DCS_conflict {get; set;} = 0;
        public virtual int DCS_notAssigned {get; set;} = 0;
        
        /// <summary>
        /// Same scheme as the DCS block, but counting non-null userId values in
        /// DeviceComplianceUserStatus for statusCode 0 to 7 in declaration order.
        /// </summary>
        public virtual int UCS_unknown {get; set;} = 0;
        public virtual int UCS_notApplicable {get; set;} = 0;
        public virtual int UCS_compliant {get; set;} = 0;
        public virtual int UCS_remediated {get; set;} = 0;
        public virtual int UCS_nonCompliant {get; set;} = 0;
        public virtual int UCS_error {get; set;} = 0;
        public virtual int UCS_conflict {get; set;} = 0;
        public virtual int UCS_notAssigned {get; set;} = 0;

        /// <summary>
        /// Compliance policy counters: numbers of DeviceCompliancePolicies rows per platformCode,
        /// not devices. Codes 0 to 8 map to unknown, Windows10, Windows81, macOS, iOS,
        /// androidDeviceAdministrator, androidEnterprise, androidAOSP and linux, which is not
        /// declaration order.
        /// </summary>
        public virtual int CP_Windows10 {get; set;} = 0;
        public virtual int CP_Windows81 {get; set;} = 0;
        public virtual int CP_macOS {get; set;} = 0;
        public virtual int CP_iOS {get; set;} = 0;
        public virtual int CP_androidDeviceAdministrator {get; set;} = 0;
        public virtual int CP_androidEnterprise {get; set;} = 0;
        public virtual int CP_androidAOSP {get; set;} = 0;
        public virtual int CP_linux {get; set;} = 0;
        public virtual int CP_unknown {get; set;} = 0;

        /// <summary>
        /// Remote action counters: numbers of non-null deviceId values in DeviceActionResults per
        /// actionCode, with codes 0 to 32 in declaration order.
        /// </summary>
        public virtual int RA_unknown {get; set;} = 0;
        public virtual int RA_factoryReset {get; set;} = 0;
        public virtual int RA_removeCompanyData {get; set;} = 0;
        public virtual int RA_resetPasscode {get; set;} = 0;
        public virtual int RA_remoteLock {get; set;} = 0;
        public virtual int RA_enableLostMode {get; set;} = 0;
        public virtual int RA_disableLostMode {get; set;} = 0;
        public virtual int RA_locateDevice {get; set;} = 0;
        public virtual int RA_rebootNow {get; set;} = 0;
        public virtual int RA_recoverPasscode {get; set;} = 0;
        public virtual int RA_cleanWindowsDevice {get; set;} = 0;
        public virtual int RA_logoutSharedAppleDeviceActiveUser {get; set;} = 0;
        public virtual int RA_quickScan {get; set;} = 0;
        public virtual int RA_fullScan {get; set;} = 0;
        public virtual int RA_windowsDefenderUpdateSignatures {get; set;} = 0;
        public virtual int RA_factoryResetKeepEnrollmentData {get; set;} = 0;
        public virtual int RA_updateDeviceAccount {get; set;} = 0;
        public virtual int RA_automaticRedeployment {get; set;} = 0;
        public virtual int RA_shutDown {get; set;} = 0;
        public virtual int RA_rotateBitLockerKeys {get; set;} = 0;
        public virtual int RA_rotateFileVaultKey {get; set;} = 0;
        public virtual int RA_getFileVaultKey {get; set;} = 0;
        public virtual int RA_setDeviceName {get; set;} = 0;
        public virtual int RA_activateDeviceEsim {get; set;} = 0;
        public virtual int RA_deprovision {get; set;} = 0;
        public virtual int RA_disable {get; set;} = 0;
        public virtual int RA_reenable {get; set;} = 0;
        public virtual int RA_moveDeviceToOrganizationalUnit {get; set;} = 0;
        public virtual int RA_initiateMobileDeviceManagementKeyRecovery {get; set;} = 0;
        public virtual int RA_initiateOnDemandProactiveRemediation {get; set;} = 0;
        public virtual int RA_rotateLocalAdminPassword {get; set;} = 0;
        public virtual int RA_collectLogs {get; set;} = 0;
        public virtual int RA_windowsDefenderScan {get; set;} = 0;

        /// <summary>
        /// Action state counters from the same DeviceActionResults groups, keyed by actionStateCode
        /// 0 to 6 in declaration order. Each group adds its count to one RA counter and one AS
        /// counter when both of its codes are in range.
        /// </summary>
        public virtual int AS_none {get; set;} = 0;
        public virtual int AS_pending {get; set;} = 0;
        public virtual int AS_canceled {get; set;} = 0;
        public virtual int AS_active {get; set;} = 0;
        public virtual int AS_done {get; set;} = 0;
        public virtual int AS_failed {get; set;} = 0;
        public virtual int AS_notSupported {get; set;} = 0;

        /// <summary>
        /// Prepare calls this with the delegation tenant id as scopeType and the row's tenant id as
        /// scopeId. The body assigns the three key properties itself after passing them to the base
        /// constructor.
        /// </summary>
        public IntuneStats(int scopeType, int scopeId, long profileId) : base(scopeType, scopeId, profileId)
        {
            this.scopeId = scopeId;
            this.scopeType = scopeType;
            this.profileId = profileId;
        }
        /// <summary>
        /// Parameterless constructor that NHibernate needs to materialise rows of this entity;
        /// every counter stays at zero.
        /// </summary>
        public IntuneStats()
        {
        }

        /// <summary>
        /// Two summaries are equal when scopeType, scopeId and profileId match, whatever their
        /// counters hold. This matches the composite id in DeviceStatsMap, which NHibernate
        /// compares through Equals and GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                // Rejects null and objects of any other type before the cast below.
                if (! (obj is IntuneStats))
                    return false;

                var stats = (IntuneStats)obj;
                // Example: two summaries with scopeId 12 and profileId 0 under the same scopeType
                // are equal even if one has deviceCount 5 and the other has 0.
                if (stats?.scopeType == scopeType && stats.scopeId == scopeId && stats.profileId == profileId)
                    return true;
            }
            catch (Exception)
            {

            }
            // Reached for a summary with a different key, or when the comparison throws.
            return false;
        }

        /// <summary>
        /// Hashes the same three key values that Equals compares, so equal summaries always hash
        /// alike.
        /// </summary>
        public override int GetHashCode()
        {
            // Builds a string such as "3|12|0" for scopeType 3, scopeId 12 and profileId 0, then
            // returns its hash. The separator keeps "1|23|0" distinct from "12|3|0".
            return string.Join("|", new List<object>() {
                    scopeType,
                    scopeId,
                    profileId
                }).GetHashCode();
        }

        /// <summary>
        /// NHibernate by-code mapping for the summary table: a three-part composite key plus one
        /// mapped column per counter. A counter added to the class but not listed here is filled by
        /// Prepare but never stored.
        /// </summary>
        public class DeviceStatsMap : ClassMapping<IntuneStats>
        {
            public DeviceStatsMap()
            {
                // The key columns are the same three fields that Equals and GetHashCode use, so
                // the table holds one row per scope and profile.
                ComposedId(map =>
                {
                    map.Property(x => x.scopeId);
                    map.Property(x => x.profileId);
                    map.Property(x => x.scopeType);
                });

                // scopeName is stored with the counters, though Prepare never assigns it in this
                // class.
                Property(x => x.scopeName);
                Property(x => x.deviceCount);

                Property(x => x.companyOwnedDevice);
                Property(x => x.personalDevice);
                Property(x => x.unknownOwnedDevice);

                Property(x => x.windowsActiveMalwareCount);
                Property(x => x.windowsRemediatedMalwareCount);

                Property(x => x.inactive7);
                Property(x => x.inactive30);
                Property(x => x.inactive180);

                Property(x => x.CT_unknown);
                Property(x => x.CT_desktop);
                Property(x => x.CT_laptop);
                Property(x => x.CT_worksWorkstation);
                Property(x => x.CT_enterpriseServer);
                Property(x => x.CT_phone);
                Property(x => x.CT_tablet);
                Property(x => x.CT_mobileOther);
                Property(x => x.CT_mobileUnknown);

                Property(x => x.MS_managed);
                Property(x => x.MS_retirePending);
                Property(x => x.MS_retireFailed);
                Property(x => x.MS_wipePending);
                Property(x => x.MS_wipeFailed);
                Property(x => x.MS_unhealthy);
                Property(x => x.MS_deletePending);
                Property(x => x.MS_retireIssued);
                Property(x => x.MS_wipeIssued);
                Property(x => x.MS_wipeCanceled);
                Property(x => x.MS_retireCanceled);
                Property(x => x.MS_discovered);

                Property(x => x.P_windows);
                Property(x => x.P_android);
                Property(x => x.P_linux);
                Property(x => x.P_ios);
                Property(x => x.P_ipadOs);
                Property(x => x.P_macOs);
                Property(x => x.P_windowsPhone);

                Property(x => x.CS_unknown);
                Property(x => x.CS_compliant);
                Property(x => x.CS_nonCompliant);
                Property(x => x.CS_conflict);
                Property(x => x.CS_error);
                Property(x => x.CS_inGracePeriod);
                Property(x => x.CS_configManager);

                Property(x => x.jailBroken);

                Property(x => x.MA_eas);
                Property(x => x.MA_mdm);
                Property(x => x.MA_easMdm);
                Property(x => x.MA_intuneClient);
                Property(x => x.MA_easIntuneClient);
                Property(x => x.MA_configurationManagerClient);
                Property(x => x.MA_configurationManagerClientMdm);
                Property(x => x.MA_configurationManagerClientMdmEas);
                Property(x => x.MA_unknown);
                Property(x => x.MA_jamf);
                Property(x => x.MA_googleCloudDevicePolicyController);
                Property(x => x.MA_microsoft365ManagedMdm);
                Property(x => x.MA_msSense);

                Property(x => x.easActivatedDevices);
                Property(x => x.easNotActivatedDevices);

                Property(x => x.AADNotRegistered);

                Property(x => x.ET_unknown);
                Property(x => x.ET_userEnrollment);
                Property(x => x.ET_deviceEnrollmentManager);
                Property(x => x.ET_appleBulkWithUser);
                Property(x => x.ET_appleBulkWithoutUser);
                Property(x => x.ET_windowsAzureADJoin);
                Property(x => x.ET_windowsBulkUserless);
                Property(x => x.ET_windowsAutoEnrollment);
                Property(x => x.ET_windowsBulkAzureDomainJoin);
                Property(x => x.ET_windowsCoManagement);
                Property(x => x.ET_windowsAzureADJoinUsingDeviceAuth);
                Property(x => x.ET_appleUserEnrollment);
                Property(x => x.ET_appleUserEnrollmentWithServiceAccount);
                Property(x => x.ET_azureAdJoinUsingAzureVmExtension);
                Property(x => x.ET_androidEnterpriseDedicatedDevice);
                Property(x => x.ET_androidEnterpriseFullyManaged);
                Property(x => x.ET_androidEnterpriseCorporateWorkProfile);

                Property(x => x.lostModeOn);
                Property(x => x.lostModeOff);

                Property(x => x.RS_notRegistered);
                Property(x => x.RS_registered);
                Property(x => x.RS_revoked);
                Property(x => x.RS_keyConflict);
                Property(x => x.RS_approvalPending);
                Property(x => x.RS_certificateReset);
                Property(x => x.RS_notRegisteredPendingEnrollment);
                Property(x => x.RS_unknown);

                Property(x => x.Supervised);
                Property(x => x.Encrypted);
                Property(x => x.NotEncrypted);
                Property(x => x.storage90full);

                Property(x => x.TS_unknown);
                Property(x => x.TS_activated);
                Property(x => x.TS_deactivated);
                Property(x => x.TS_secured);
                Property(x => x.TS_lowSeverity);
                Property(x => x.TS_mediumSeverity);
                Property(x => x.TS_highSeverity);
                Property(x => x.TS_unresponsive);
                Property(x => x.TS_compromised);

                Property(x => x.autopilotEnrolled);

                Property(x => x.JT_aadRegistered);
                Property(x => x.JT_aadJoined);
                Property(x => x.JT_hybridAadJoined);
                Property(x => x.JT_unknown);

                Property(x => x.bootstrapTokenEscrowed);
                Property(x => x.deviceFrimwareConfigurationInterfaceManaged);
                Property(x => x.sharedDevice);

                Property(x => x.DCS_unknown);
                Property(x => x.DCS_notApplicable);
                Property(x => x.DCS_compliant);
                Property(x => x.DCS_remediated);
                Property(x => x.DCS_nonCompliant);
                Property(x => x.DCS_error);
                Property(x => x.DCS_conflict);
                Property(x => x.DCS_notAssigned);

                Property(x => x.UCS_unknown);
                Property(x => x.UCS_notApplicable);
                Property(x => x.UCS_compliant);
                Property(x => x.UCS_remediated);
                Property(x => x.UCS_nonCompliant);
                Property(x => x.UCS_error);
                Property(x => x.UCS_conflict);
                Property(x => x.UCS_notAssigned);

                Property(x => x.CP_Windows10);
                Property(x => x.CP_Windows81);
                Property(x => x.CP_macOS);
                Property(x => x.CP_iOS);
                Property(x => x.CP_androidDeviceAdministrator);
                Property(x => x.CP_androidEnterprise);
                Property(x => x.CP_androidAOSP);
                Property(x => x.CP_linux);
                Property(x => x.CP_unknown);

                Property(x => x.RA_unknown);
                Property(x => x.RA_factoryReset);
                Property(x => x.RA_removeCompanyData);
                Property(x => x.RA_resetPasscode);
                Property(x => x.RA_remoteLock);
                Property(x => x.RA_enableLostMode);
                Property(x => x.RA_disableLostMode);
                Property(x => x.RA_locateDevice);
                Property(x => x.RA_rebootNow);
                Property(x => x.RA_recoverPasscode);
                Property(x => x.RA_cleanWindowsDevice);
                Property(x => x.RA_logoutSharedAppleDeviceActiveUser);
                Property(x => x.RA_quickScan);
                Property(x => x.RA_fullScan);
                Property(x => x.RA_windowsDefenderUpdateSignatures);
                Property(x => x.RA_factoryResetKeepEnrollmentData);
                Property(x => x.RA_updateDeviceAccount);
                Property(x => x.RA_automaticRedeployment);
                Property(x => x.RA_shutDown);
                Property(x => x.RA_rotateBitLockerKeys);
                Property(x => x.RA_rotateFileVaultKey);
                Property(x => x.RA_getFileVaultKey);
                Property(x => x.RA_setDeviceName);
                Property(x => x.RA_activateDeviceEsim);
                Property(x => x.RA_deprovision);
                Property(x => x.RA_disable);
                Property(x => x.RA_reenable);
                Property(x => x.RA_moveDeviceToOrganizationalUnit);
                Property(x => x.RA_initiateMobileDeviceManagementKeyRecovery);
                Property(x => x.RA_initiateOnDemandProactiveRemediation);
                Property(x => x.RA_rotateLocalAdminPassword);
                Property(x => x.RA_collectLogs);
                Property(x => x.RA_windowsDefenderScan);

                Property(x => x.AS_none);
                Property(x => x.AS_pending);
                Property(x => x.AS_canceled);
                Property(x => x.AS_active);
                Property(x => x.AS_done);
                Property(x => x.AS_failed);
                Property(x => x.AS_notSupported);
            }

        }

        /// <summary>
        /// Entry point that wraps Prepare in start and end log lines. scopeType is not used, and
        /// scopeId is passed as Prepare's tenant filter. Prepare catches its own exceptions, so the
        /// end line is logged even after a failure.
        /// </summary>
        public static void Compute(int scopeType, int scopeId, long profileId)
        {
            Log.Info($"Computing Started: {profileId}");
            Prepare(scopeId, profileId);
            Log.Info($"Computing Ended: {profileId}");
        }

        /// <summary>
        /// Recomputes and persists the summaries. A tenantId of 0 applies no tenant restriction, so
        /// every tenant the queries return gets its own summary; any other value limits every query
        /// to that tenant. profileId is copied into each summary's key.
        /// </summary>
        public static void Prepare(int tenantId, long profileId = 0)
        {
            try
            {
                // The session spans every query below and the final persist loop, and is disposed
                // when the using block ends.
                using (ISession session = DBService.GetSession(false))
                {
                    // Base ManagedDevice criteria that holds only the tenant and partition
                    // restrictions. It is never listed itself; each device query clones it, so
                    // projections and restrictions added to one clone do not pile up on the next.
                    var criteria = session.CreateCriteria<ManagedDevice>();
                    if (tenantId != 0)
                        criteria.Add(Restrictions.Eq("TenantId", tenantId));

                    // Applied to the base before cloning, so every device query inherits it.
                    PartitionRecordManager.UpdatePartitionId(criteria);

                    // Maps a tenant id to its summary. The device queries index into this map
                    // directly, while the compliance, policy and action loops add a summary for a
                    // tenant that is not yet present.
                    var retVars = new Dictionary<int, IntuneStats>();

                    // First clone, used for the per-attribute breakdown.
                    var criteriaCloned = CriteriaTransformer.Clone(criteria);
                    var projectionList = Projections.ProjectionList();
                    // Groups by tenant and 21 device attributes and counts ids per group, so each
                    // result row stands for all devices sharing one combination of values. For
                    // example, 3 devices in tenant 7 with identical attributes come back as one
                    // row with count 3. Column positions 0 to 22 are the indexes the loop below
                    // reads, so adding, removing or reordering a projection means changing those
                    // indexes.
                    projectionList.Add(Projections.GroupProperty("TenantId"))
                        .Add(Projections.Count("id"))
                        .Add(Projections.GroupProperty("managedDeviceOwnerTypeCode"))
                        .Add(Projections.GroupProperty("managementStateCode"))
                        .Add(Projections.GroupProperty("deviceTypeCode"))
                        .Add(Projections.GroupProperty("complianceStateCode"))
                        .Add(Projections.GroupProperty("jailBroken"))
                        .Add(Projections.GroupProperty("managementAgentCode"))
                        .Add(Projections.GroupProperty("deviceEnrollmentTypeCode"))
                        .Add(Projections.GroupProperty("easActivated"))
                        .Add(Projections.GroupProperty("azureADRegistered"))
                        .Add(Projections.GroupProperty("lostMode"))
                        .Add(Projections.GroupProperty("deviceRegistrationStateCode"))
                        .Add(Projections.GroupProperty("freeStoragePercentage"))
                        .Add(Projections.GroupProperty("partnerReportedThreatStateCode"))
                        .Add(Projections.GroupProperty("autopilotEnrolled"))
                        .Add(Projections.GroupProperty("joinTypeCode"))
                        .Add(Projections.GroupProperty("bootstrapTokenEscrowed"))
                        .Add(Projections.GroupProperty("deviceFirmwareConfigurationInterfaceManaged"))
                        .Add(Projections.GroupProperty("H_isSharedDevice"))
                        .Add(Projections.GroupProperty("isEncrypted"))
                        .Add(Projections.GroupProperty("isSupervised"))
                        .Add(Projections.GroupProperty("chassisTypeCode"));

                    criteriaCloned.SetProjection(projectionList);
                    // Called on each query after its projection is set and just before it is
                    // listed, as every query below also does.
                    DelegationRuleManager.UpdateDelegationRules(criteriaCloned, true);
                    
                    // Returns one object array per group, with values in projection order.
                    var allResults = criteriaCloned.List<object>();
                    // Each row adds its count to deviceCount and to at most one counter per
                    // dimension. A code with no matching branch adds nothing for that dimension.
                    foreach (var row in allResults)
                    {
                        object[] dataRow = (object[])row;
                        // Convert turns a NULL column into 0 for ints and false for booleans, so
                        // NULL codes land in whichever bucket handles 0 or false.
                        var onlyTenantId = Convert.ToInt32(dataRow[0]);
                        var count = Convert.ToInt32(dataRow[1]);

                        var ownerType = Convert.ToInt32(dataRow[2]);
                        var managementState = Convert.ToInt32(dataRow[3]);
                        var deviceType = Convert.ToInt32(dataRow[4]);
                        var complianceState = Convert.ToInt32(dataRow[5]);
                        // Read as text rather than converted to bool, and compared to "true"
                        // below.
                        var isJailbroken = Convert.ToString(dataRow[6]);
                        var managementAgent = Convert.ToInt32(dataRow[7]);
                        var deviceEnrollmentType = Convert.ToInt32(dataRow[8]);
                        var easActivated = Convert.ToBoolean(dataRow[9]);
                        var aadRegistered = Convert.ToBoolean(dataRow[10]);
                        var lostMode = Convert.ToBoolean(dataRow[11]);
                        var deviceRegistrationState = Convert.ToInt32(dataRow[12]);
                        // A NULL percentage converts to 0, so the device counts toward
                        // storage90full.
                        var freeStoragePercentage = Convert.ToInt32(dataRow[13]);
                        // partnerReportedThreatStateCode feeds the TS counters.
                        var avStatus = Convert.ToInt32(dataRow[14]);
                        var autopilotEnrolled = Convert.ToBoolean(dataRow[15]);
                        var joinTypeCode = Convert.ToInt32(dataRow[16]);
                        var bootstrapTokenEscrowed = Convert.ToBoolean(dataRow[17]);
                        var deviceFrimwareConfigurationInterfaceManaged = Convert.ToBoolean(dataRow[18]);
                        var H_isSharedDevice = Convert.ToBoolean(dataRow[19]);
                        var isEncrypted = Convert.ToBoolean(dataRow[20]);
                        var isSupervised = Convert.ToBoolean(dataRow[21]);
                        // Last projected column; index 22 must stay aligned with chassisTypeCode
                        // in the projection list.
                        var chassisTypeCode = Convert.ToInt32(dataRow[22]);

                        // Creates the tenant's summary the first time one of its rows appears;
                        // later rows for the same tenant add to it.
                        if (!retVars.ContainsKey(onlyTenantId))
                        {
                            // The key uses the delegation tenant id as scopeType, the row's tenant
                            // id as scopeId and the caller's profileId.
                            retVars[onlyTenantId] = new IntuneStats(Office365DelegationControl.Tenant.id, onlyTenantId, profileId);
                        }

                        // Added before any bucket, so devices with unmatched codes still count in
                        // the total.
                        retVars[onlyTenantId].deviceCount = retVars[onlyTenantId].deviceCount + count;

                        if (ownerType == 2)
                            retVars[onlyTenantId].companyOwnedDevice += count;
                        else if (ownerType == 1)
                            retVars[onlyTenantId].personalDevice += count;
                        else if (ownerType == 0)
                            retVars[onlyTenantId].unknownOwnedDevice += count;

                        // Codes 0 to 11 map one to one onto the MS counters. A code of 12 or more
                        // is counted only in deviceCount.
                        if (managementState == 0)
                            retVars[onlyTenantId].MS_managed += count;
                        else if (managementState == 1)
                            retVars[onlyTenantId].MS_retirePending += count;
                        else if (managementState == 2)
                            retVars[onlyTenantId].MS_retireFailed += count;
                        else if (managementState == 3)
                            retVars[onlyTenantId].MS_wipePending += count;
                        else if (managementState == 4)
                            retVars[onlyTenantId].MS_wipeFailed += count;
                        else if (managementState == 5)
                            retVars[onlyTenantId].MS_unhealthy += count;
                        else if (managementState == 6)
                            retVars[onlyTenantId].MS_deletePending += count;
                        else if (managementState == 7)
                            retVars[onlyTenantId].MS_retireIssued += count;
                        else if (managementState == 8)
                            retVars[onlyTenantId].MS_wipeIssued += count;
                        else if (managementState == 9)
                            retVars[onlyTenantId].MS_wipeCanceled += count;
                        else if (managementState == 10)
                            retVars[onlyTenantId].MS_retireCanceled += count;
                        else if (managementState == 11)
                            retVars[onlyTenantId].MS_discovered += count;

                        // Example: a row with deviceTypeCode 19 and count 4 adds 4 to P_windows. A
                        // code such as 3 or 10 matches no branch and is not counted under any
                        // platform.
                        if (deviceType == 6 || deviceType == 19 || deviceType == 1 || deviceType == 7 || deviceType == 2)
                            retVars[onlyTenantId].P_windows += count;
                        else if (deviceType == 11 || deviceType == 18 || deviceType == 17 || deviceType == 20)
                            retVars[onlyTenantId].P_android += count;
                        else if (deviceType == 22)
                            retVars[onlyTenantId].P_linux += count;
                        else if (deviceType == 8)
                            retVars[onlyTenantId].P_ios += count;
                        else if (deviceType == 9)
                            retVars[onlyTenantId].P_ipadOs += count;
                        else if (deviceType == 5 || deviceType == 14)
                            retVars[onlyTenantId].P_macOs += count;
                        else if (deviceType == 4)
                            retVars[onlyTenantId].P_windowsPhone += count;

                        // Codes outside 0 to 6 fall through without a compliance counter.
                        if (complianceState == 0)
                            retVars[onlyTenantId].CS_unknown += count;
                        else if (complianceState == 1)
                            retVars[onlyTenantId].CS_compliant += count;
                        else if (complianceState == 2)
                            retVars[onlyTenantId].CS_nonCompliant += count;
                        else if (complianceState == 3)
                            retVars[onlyTenantId].CS_conflict += count;
                        else if (complianceState == 4)
                            retVars[onlyTenantId].CS_error += count;
                        else if (complianceState == 5)
                            retVars[onlyTenantId].CS_inGracePeriod += count;
                        else if (complianceState == 6)
                            retVars[onlyTenantId].CS_configManager += count;

                        // ToLower makes the comparison case-insensitive, so "True" and "TRUE" both
                        // count.
                        if (isJailbroken.ToLower() == "true")
                            retVars[onlyTenantId].jailBroken += count;

                        // Code 0 is tested after codes 1 to 8, but the chain is exclusive, so the
                        // order of the tests does not change the result.
                        if (managementAgent == 1)
                            retVars[onlyTenantId].MA_eas += count;
                        else if (managementAgent == 2)
                            retVars[onlyTenantId].MA_mdm += count;
                        else if (managementAgent == 3)
                            retVars[onlyTenantId].MA_easMdm += count;
                        else if (managementAgent == 4)
                            retVars[onlyTenantId].MA_intuneClient += count;
                        else if (managementAgent == 5)
                            retVars[onlyTenantId].MA_easIntuneClient += count;
                        else if (managementAgent == 6)
                            retVars[onlyTenantId].MA_configurationManagerClient += count;
                        else if (managementAgent == 7)
                            retVars[onlyTenantId].MA_configurationManagerClientMdm += count;
                        else if (managementAgent == 8)
                            retVars[onlyTenantId].MA_configurationManagerClientMdmEas += count;
                        else if (managementAgent == 0)
                            retVars[onlyTenantId].MA_unknown += count;
                        else if (managementAgent == 9)
                            retVars[onlyTenantId].MA_jamf += count;
                        else if (managementAgent == 10)
                            retVars[onlyTenantId].MA_googleCloudDevicePolicyController += count;
                        else if (managementAgent == 11)
                            retVars[onlyTenantId].MA_microsoft365ManagedMdm += count;
                        else if (managementAgent == 12)
                            retVars[onlyTenantId].MA_msSense += count;

                        // Exactly one of the two EAS counters grows for every row.
                        if (easActivated)
                            retVars[onlyTenantId].easActivatedDevices += count;
                        else
                            retVars[onlyTenantId].easNotActivatedDevices += count;

                        // Only the false case is counted.
                        if (!aadRegistered)
                            retVars[onlyTenantId].AADNotRegistered += count;

                        // Codes 0 to 16 map one to one onto the ET counters.
                        if (deviceEnrollmentType == 0)
                            retVars[onlyTenantId].ET_unknown += count;
                        else if (deviceEnrollmentType == 1)
                            retVars[onlyTenantId].ET_userEnrollment += count;
                        else if (deviceEnrollmentType == 2)
                            retVars[onlyTenantId].ET_deviceEnrollmentManager += count;
                        else if (deviceEnrollmentType == 3)
                            retVars[onlyTenantId].ET_appleBulkWithUser += count;
                        else if (deviceEnrollmentType == 4)
                            retVars[onlyTenantId].ET_appleBulkWithoutUser += count;
                        else if (deviceEnrollmentType == 5)
                            retVars[onlyTenantId].ET_windowsAzureADJoin += count;
                        else if (deviceEnrollmentType == 6)
                            retVars[onlyTenantId].ET_windowsBulkUserless += count;
                        else if (deviceEnrollmentType == 7)
                            retVars[onlyTenantId].ET_windowsAutoEnrollment += count;
                        else if (deviceEnrollmentType == 8)
                            retVars[onlyTenantId].ET_windowsBulkAzureDomainJoin += count;
                        else if (deviceEnrollmentType == 9)
                            retVars[onlyTenantId].ET_windowsCoManagement += count;
                        else if (deviceEnrollmentType == 10)
                            retVars[onlyTenantId].ET_windowsAzureADJoinUsingDeviceAuth += count;
                        else if (deviceEnrollmentType == 11)
                            retVars[onlyTenantId].ET_appleUserEnrollment += count;
                        else if (deviceEnrollmentType == 12)
                            retVars[onlyTenantId].ET_appleUserEnrollmentWithServiceAccount += count;
                        else if (deviceEnrollmentType == 13)
                            retVars[onlyTenantId].ET_azureAdJoinUsingAzureVmExtension += count;
                        else if (deviceEnrollmentType == 14)
                            retVars[onlyTenantId].ET_androidEnterpriseDedicatedDevice += count;
                        else if (deviceEnrollmentType == 15)
                            retVars[onlyTenantId].ET_androidEnterpriseFullyManaged += count;
                        else if (deviceEnrollmentType == 16)
                            retVars[onlyTenantId].ET_androidEnterpriseCorporateWorkProfile += count;

                        // Every row goes to either lostModeOn or lostModeOff.
                        if (lostMode)
                            retVars[onlyTenantId].lostModeOn += count;
                        else
                            retVars[onlyTenantId].lostModeOff += count;

                        // Codes 0 to 7 map one to one, with RS_unknown at code 7.
                        if (deviceRegistrationState == 0)
                            retVars[onlyTenantId].RS_notRegistered += count;
                        else if (deviceRegistrationState == 1)
                            retVars[onlyTenantId].RS_registered += count;
                        else if (deviceRegistrationState == 2)
                            retVars[onlyTenantId].RS_revoked += count;
                        else if (deviceRegistrationState == 3)
                            retVars[onlyTenantId].RS_keyConflict += count;
                        else if (deviceRegistrationState == 4)
                            retVars[onlyTenantId].RS_approvalPending += count;
                        else if (deviceRegistrationState == 5)
                            retVars[onlyTenantId].RS_certificateReset += count;
                        else if (deviceRegistrationState == 6)
                            retVars[onlyTenantId].RS_notRegisteredPendingEnrollment += count;
                        else if (deviceRegistrationState == 7)
                            retVars[onlyTenantId].RS_unknown += count;

                        // Every row goes to either Encrypted or NotEncrypted.
                        if (isEncrypted)
                            retVars[onlyTenantId].Encrypted += count;
                        else
                            retVars[onlyTenantId].NotEncrypted += count;

                        // Supervised has no false counterpart.
                        if (isSupervised)
                            retVars[onlyTenantId].Supervised += count;

                        // 10 percent free or less means at least 90 percent used: a value of 10
                        // counts, and 11 does not.
                        if (freeStoragePercentage <= 10)
                            retVars[onlyTenantId].storage90full += count;

                        // Codes 0 to 8 map one to one onto the TS counters.
                        if (avStatus == 0)
                            retVars[onlyTenantId].TS_unknown += count;
                        else if (avStatus == 1)
                            retVars[onlyTenantId].TS_activated += count;
                        else if (avStatus == 2)
                            retVars[onlyTenantId].TS_deactivated += count;
                        else if (avStatus == 3)
                            retVars[onlyTenantId].TS_secured += count;
                        else if (avStatus == 4)
                            retVars[onlyTenantId].TS_lowSeverity += count;
                        else if (avStatus == 5)
                            retVars[onlyTenantId].TS_mediumSeverity += count;
                        else if (avStatus == 6)
                            retVars[onlyTenantId].TS_highSeverity += count;
                        else if (avStatus == 7)
                            retVars[onlyTenantId].TS_unresponsive += count;
                        else if (avStatus == 8)
                            retVars[onlyTenantId].TS_compromised += count;

                        if (autopilotEnrolled)
                            retVars[onlyTenantId].autopilotEnrolled += count;

                        // 1 is aadJoined and 2 is aadRegistered, the reverse of the order in which
                        // the properties are declared.
                        if (joinTypeCode == 0)
                            retVars[onlyTenantId].JT_unknown += count;
                        else if (joinTypeCode == 1)
                            retVars[onlyTenantId].JT_aadJoined += count;
                        else if (joinTypeCode == 2)
                            retVars[onlyTenantId].JT_aadRegistered += count;
                        else if (joinTypeCode == 3)
                            retVars[onlyTenantId].JT_hybridAadJoined += count;

                        if (bootstrapTokenEscrowed)
                            retVars[onlyTenantId].bootstrapTokenEscrowed += count;

                        if (deviceFrimwareConfigurationInterfaceManaged)
                            retVars[onlyTenantId].deviceFrimwareConfigurationInterfaceManaged += count;

                        if (H_isSharedDevice)
                            retVars[onlyTenantId].sharedDevice += count;

                        // Codes 0 to 8 map one to one onto the CT counters.
                        if (chassisTypeCode == 0)
                            retVars[onlyTenantId].CT_unknown += count;
                        else if (chassisTypeCode == 1)
                            retVars[onlyTenantId].CT_desktop += count;
                        else if (chassisTypeCode == 2)
                            retVars[onlyTenantId].CT_laptop += count;
                        else if (chassisTypeCode == 3)
                            retVars[onlyTenantId].CT_worksWorkstation += count;
                        else if (chassisTypeCode == 4)
                            retVars[onlyTenantId].CT_enterpriseServer += count;
                        else if (chassisTypeCode == 5)
                            retVars[onlyTenantId].CT_phone += count;
                        else if (chassisTypeCode == 6)
                            retVars[onlyTenantId].CT_tablet += count;
                        else if (chassisTypeCode == 7)
                            retVars[onlyTenantId].CT_mobileOther += count;
                        else if (chassisTypeCode == 8)
                            retVars[onlyTenantId].CT_mobileUnknown += count;
                    }

                    //inactivity records
                    projectionList = Projections.ProjectionList();
                    // A tenant-and-count projection shared by the three inactivity queries. Each
                    // clone below starts from the base criteria, so the inactiveDays bounds of one
                    // query do not carry into the next.
                    projectionList.Add(Projections.GroupProperty("TenantId"))
                        .Add(Projections.Count("id"));
                    // The lower bound is inclusive and the upper bound excludes int.MaxValue, so a
                    // device with inactiveDays equal to int.MaxValue is counted under none of the
                    // three thresholds.
                    var criteriaInactive7 = CriteriaTransformer.Clone(criteria)
                        .SetProjection(projectionList)
                        .Add(Restrictions.Ge("inactiveDays", 7))
                        .Add(Restrictions.Lt("inactiveDays", int.MaxValue));
                    DelegationRuleManager.UpdateDelegationRules(criteriaInactive7, true);
                    var allRecordsInactive7 = criteriaInactive7.List<object>();
                    foreach (var row in allRecordsInactive7)
                    {
                        object[] rows = (object[])row;
                        var tenantId_ = Convert.ToInt32(rows[0]);
                        var count = Convert.ToInt32(rows[1]);
                        // Indexes the map directly, relying on the breakdown query having created
                        // a summary for each tenant with a matching device. A tenant absent from
                        // that query would raise KeyNotFoundException, end in the catch and leave
                        // every summary unsaved.
                        retVars[tenantId_].inactive7 = retVars[tenantId_].inactive7 + count;
                    }
                    // Same query with a 30 day lower bound; every device counted here is also in
                    // inactive7.
                    var criteriaInactive30 = CriteriaTransformer.Clone(criteria)
                        .SetProjection(projectionList)
                        .Add(Restrictions.Ge("inactiveDays", 30))
                        .Add(Restrictions.Lt("inactiveDays", int.MaxValue));
                    DelegationRuleManager.UpdateDelegationRules(criteriaInactive30, true);
                    var allRecordsInactive30 = criteriaInactive30.List<object>();
                    foreach (var row in allRecordsInactive30)
                    {
                        object[] rows = (object[])row;
                        var tenantId_ = Convert.ToInt32(rows[0]);
                        var count = Convert.ToInt32(rows[1]);
                        retVars[tenantId_].inactive30 = retVars[tenantId_].inactive30 + count;
                    }
                    // Same query with a 180 day lower bound; these devices are in all three
                    // inactivity counters.
                    var criteriaInactive180 = CriteriaTransformer.Clone(criteria)
                        .SetProjection(projectionList)
                        .Add(Restrictions.Ge("inactiveDays", 180))
                        .Add(Restrictions.Lt("inactiveDays", int.MaxValue));
                    DelegationRuleManager.UpdateDelegationRules(criteriaInactive180, true);
                    var allRecordsInactive180 = criteriaInactive180.List<object>();
                    foreach (var row in allRecordsInactive180)
                    {
                        object[] rows = (object[])row;
                        var tenantId_ = Convert.ToInt32(rows[0]);
                        var count = Convert.ToInt32(rows[1]);
                        retVars[tenantId_].inactive180 = retVars[tenantId_].inactive180 + count;
                    }

                    //windows malware stat
                    var criteria1 = CriteriaTransformer.Clone(criteria);
                    // Sums the per-device malware counts per tenant rather than counting devices.
                    var projectionList1 = Projections.ProjectionList();
                    projectionList1.Add(Projections.GroupProperty("TenantId"))
                        .Add(Projections.Sum("windowsActiveMalwareCount"))
                        .Add(Projections.Sum("windowsRemediatedMalwareCount"));
                    // Set on a fresh clone, so none of the inactivity restrictions apply to this
                    // sum.
                    criteria1.SetProjection(projectionList1);
                    DelegationRuleManager.UpdateDelegationRules(criteria1, true);
                    var allResults1 = criteria1.List<object>();
                    foreach (var res in allResults1)
                    {
                        var row = (object[])res;
                        var tenantId_ = Convert.ToInt32(row[0]);
                        // A NULL sum converts to 0 and adds nothing.
                        var activemalwarecount_ = Convert.ToInt32(row[1]);
                        var remediatedmalwarecount_ = Convert.ToInt32(row[2]);
                        // Indexes the map directly, like the inactivity loops, so it depends on
                        // the breakdown query having seen the tenant.
                        retVars[tenantId_].windowsActiveMalwareCount += activemalwarecount_;
                        retVars[tenantId_].windowsRemediatedMalwareCount  += remediatedmalwarecount_;                        
                    }

                    // A separate entity with its own tenant and partition restrictions, so tenants
                    // with no device rows can appear here.
                    var complianceCriteria = session.CreateCriteria<DeviceComplianceUserStatus>();
                    if (tenantId != 0)
                        complianceCriteria.Add(Restrictions.Eq("TenantId", tenantId));

                    // Partition restriction for this entity, applied the same way as for the
                    // device criteria.
                    PartitionRecordManager.UpdatePartitionId(complianceCriteria);

                    var complianceprojss = Projections.ProjectionList();
                    // Counts non-null userId values per tenant and statusCode.
                    complianceprojss.Add(Projections.GroupProperty("TenantId"))
                        .Add(Projections.Count("userId"))
                        .Add(Projections.GroupProperty("statusCode"));
                    
                    complianceCriteria.SetProjection(complianceprojss);
                    DelegationRuleManager.UpdateDelegationRules(complianceCriteria, true);
                    
                    var complianceResults = complianceCriteria.List<object>();
                    foreach (var row in complianceResults)
                    {
                        object[] dataRow = (object[])row;
                        var tenantId_ = Convert.ToInt32(dataRow[0]);
                        var count = Convert.ToInt32(dataRow[1]);
                        var wl = Convert.ToInt32(dataRow[2]);

                        // Creates the summary when the device queries never saw this tenant; that
                        // tenant's device counters then stay zero.
                        if (!retVars.ContainsKey(tenantId_))
                            retVars[tenantId_] = new IntuneStats(Office365DelegationControl.Tenant.id, tenantId_, profileId);

                        // statusCode values 0 to 7 map one to one onto the UCS counters; other
                        // codes are dropped.
                        if(wl == 0)
                            retVars[tenantId_].UCS_unknown += count;
                        else if(wl == 1)
                            retVars[tenantId_].UCS_notApplicable += count;
                        else if(wl == 2)
                            retVars[tenantId_].UCS_compliant += count;
                        else if(wl == 3)
                            retVars[tenantId_].UCS_remediated += count;
                        else if(wl == 4)
                            retVars[tenantId_].UCS_nonCompliant += count;
                        else if(wl == 5)
                            retVars[tenantId_].UCS_error += count;
                        else if(wl == 6)
                            retVars[tenantId_].UCS_conflict += count;
                        else if(wl == 7)
                            retVars[tenantId_].UCS_notAssigned += count;
                    }

                    // Device-level compliance status, built the same way as the user-level query
                    // above.
                    var complianceCriteriaDevice = session.CreateCriteria<DeviceComplianceDeviceStatus>();
                    if (tenantId != 0)
                        complianceCriteriaDevice.Add(Restrictions.Eq("TenantId", tenantId));

                    PartitionRecordManager.UpdatePartitionId(complianceCriteriaDevice);

                    var complianceprojssDevice = Projections.ProjectionList();
                    // Counts non-null deviceId values per tenant and statusCode.
                    complianceprojssDevice.Add(Projections.GroupProperty("TenantId"))
                        .Add(Projections.Count("deviceId"))
                        .Add(Projections.GroupProperty("statusCode"));
                    
                    complianceCriteriaDevice.SetProjection(complianceprojssDevice);
                    DelegationRuleManager.UpdateDelegationRules(complianceCriteriaDevice, true);
                    
                    var complianceResultsDevice = complianceCriteriaDevice.List<object>();
                    foreach (var row in complianceResultsDevice)
                    {
                        object[] dataRow = (object[])row;
                        var tenantId_ = Convert.ToInt32(dataRow[0]);
                        var count = Convert.ToInt32(dataRow[1]);
                        var wl = Convert.ToInt32(dataRow[2]);

                        if (!retVars.ContainsKey(tenantId_))
                            retVars[tenantId_] = new IntuneStats(Office365DelegationControl.Tenant.id, tenantId_, profileId);

                        // Same code scheme as the UCS block, written to the DCS counters.
                        if(wl == 0)
                            retVars[tenantId_].DCS_unknown += count;
                        else if(wl == 1)
                            retVars[tenantId_].DCS_notApplicable += count;
                        else if(wl == 2)
                            retVars[tenantId_].DCS_compliant += count;
                        else if(wl == 3)
                            retVars[tenantId_].DCS_remediated += count;
                        else if(wl == 4)
                            retVars[tenantId_].DCS_nonCompliant += count;
                        else if(wl == 5)
                            retVars[tenantId_].DCS_error += count;
                        else if(wl == 6)
                            retVars[tenantId_].DCS_conflict += count;
                        else if(wl == 7)
                            retVars[tenantId_].DCS_notAssigned += count;
                    }

                    // Compliance policies per tenant and platform; the counts are policies, not
                    // devices.
                    var criteriaCompPolicies = session.CreateCriteria<DeviceCompliancePolicies>();
                    if (tenantId != 0)
                        criteriaCompPolicies.Add(Restrictions.Eq("TenantId", tenantId));

                    PartitionRecordManager.UpdatePartitionId(criteriaCompPolicies);

                    var projectionList__ = Projections.ProjectionList();
                    projectionList__.Add(Projections.GroupProperty("TenantId"))
                        .Add(Projections.Count("id"))
                        .Add(Projections.GroupProperty("platformCode"));
                        
                    criteriaCompPolicies.SetProjection(projectionList__);
                    DelegationRuleManager.UpdateDelegationRules(criteriaCompPolicies, true);
                    
                    var allResults0 = criteriaCompPolicies.List<object>();
                    foreach (var row in allResults0)
                    {
                        object[] dataRow = (object[])row;
                        var tenantId_ = Convert.ToInt32(dataRow[0]);
                        var count = Convert.ToInt32(dataRow[1]);
                        var wl = Convert.ToInt32(dataRow[2]);

                        if (!retVars.ContainsKey(tenantId_))
                            retVars[tenantId_] = new IntuneStats(Office365DelegationControl.Tenant.id, tenantId_, profileId);

                        // Codes are tested out of numeric order, but the chain is exclusive, so
                        // each code still reaches one counter. Code 8 is linux and code 7 is
                        // androidAOSP.
                        if(wl == 0)
                            retVars[tenantId_].CP_unknown += count;
                        else if(wl == 1)
                            retVars[tenantId_].CP_Windows10 += count;
                        else if(wl == 2)
                            retVars[tenantId_].CP_Windows81 += count;
                        else if(wl == 3)
                            retVars[tenantId_].CP_macOS += count;
                        else if(wl == 4)
                            retVars[tenantId_].CP_iOS += count;
                        else if(wl == 8)
                            retVars[tenantId_].CP_linux += count;
                        else if(wl == 7)
                            retVars[tenantId_].CP_androidAOSP += count;
                        else if(wl == 5)
                            retVars[tenantId_].CP_androidDeviceAdministrator += count;
                        else if(wl == 6)
                            retVars[tenantId_].CP_androidEnterprise += count;
                    }


                    // Remote action results, grouped by both action and state so one pass fills
                    // the RA and AS counters.
                    var actionCriteria = session.CreateCriteria<DeviceActionResults>();
                    if (tenantId != 0)
                        actionCriteria.Add(Restrictions.Eq("TenantId", tenantId));

                    PartitionRecordManager.UpdatePartitionId(actionCriteria);

                    var complianceprojssActions = Projections.ProjectionList();
                    // Counts non-null deviceId values per tenant, actionCode and actionStateCode.
                    // Example: 2 devices with a pending remote lock give one row with code 4 and
                    // state 1, which adds 2 to RA_remoteLock and 2 to AS_pending.
                    complianceprojssActions.Add(Projections.GroupProperty("TenantId"))
                        .Add(Projections.Count("deviceId"))
                        .Add(Projections.GroupProperty("actionCode"))
                        .Add(Projections.GroupProperty("actionStateCode"));
                     
                    actionCriteria.SetProjection(complianceprojssActions);
                    DelegationRuleManager.UpdateDelegationRules(actionCriteria, true);
                   
                    var complianceResultsActions = actionCriteria.List<object>();
                    foreach (var row in complianceResultsActions)
                    {
                        object[] dataRow = (object[])row;
                        var tenantId_ = Convert.ToInt32(dataRow[0]);
                        var count = Convert.ToInt32(dataRow[1]);
                        // wl is the action code and state is the action state, read from the third
                        // and fourth projected columns.
                        var wl = Convert.ToInt32(dataRow[2]);
                        var state = Convert.ToInt32(dataRow[3]);

                        // Creates a missing summary the same way as the compliance and policy
                        // loops.
                        if (!retVars.ContainsKey(tenantId_))
                            retVars[tenantId_] = new IntuneStats(Office365DelegationControl.Tenant.id, tenantId_, profileId);

                        // actionCode values 0 to 32 map one to one onto the RA counters.
                        if (wl == 0)
                            retVars[tenantId_].RA_unknown += count;
                        else if (wl == 1)
                            retVars[tenantId_].RA_factoryReset += count;
                        else if (wl == 2)
                            retVars[tenantId_].RA_removeCompanyData += count;
                        else if (wl == 3)
                            retVars[tenantId_].RA_resetPasscode += count;
                        else if (wl == 4)
                            retVars[tenantId_].RA_remoteLock += count;
                        else if (wl == 5)
                            retVars[tenantId_].RA_enableLostMode += count;
                        else if (wl == 6)
                            retVars[tenantId_].RA_disableLostMode += count;
                        else if (wl == 7)
                            retVars[tenantId_].RA_locateDevice += count;
                        else if (wl == 8)
                            retVars[tenantId_].RA_rebootNow += count;
                        else if (wl == 9)
                            retVars[tenantId_].RA_recoverPasscode += count;
                        else if (wl == 10)
                            retVars[tenantId_].RA_cleanWindowsDevice += count;
                        else if (wl == 11)
                            retVars[tenantId_].RA_logoutSharedAppleDeviceActiveUser += count;
                        else if (wl == 12)
                            retVars[tenantId_].RA_quickScan += count;
                        else if (wl == 13)
                            retVars[tenantId_].RA_fullScan += count;
                        else if (wl == 14)
                            retVars[tenantId_].RA_windowsDefenderUpdateSignatures += count;
                        else if (wl == 15)
                            retVars[tenantId_].RA_factoryResetKeepEnrollmentData += count;
                        else if (wl == 16)
                            retVars[tenantId_].RA_updateDeviceAccount += count;
                        else if (wl == 17)
                            retVars[tenantId_].RA_automaticRedeployment += count;
                        else if (wl == 18)
                            retVars[tenantId_].RA_shutDown += count;
                        else if (wl == 19)
                            retVars[tenantId_].RA_rotateBitLockerKeys += count;
                        else if (wl == 20)
                            retVars[tenantId_].RA_rotateFileVaultKey += count;
                        else if (wl == 21)
                            retVars[tenantId_].RA_getFileVaultKey += count;
                        else if (wl == 22)
                            retVars[tenantId_].RA_setDeviceName += count;
                        else if (wl == 23)
                            retVars[tenantId_].RA_activateDeviceEsim += count;
                        else if (wl == 24)
                            retVars[tenantId_].RA_deprovision += count;
                        else if (wl == 25)
                            retVars[tenantId_].RA_disable += count;
                        else if (wl == 26)
                            retVars[tenantId_].RA_reenable += count;
                        else if (wl == 27)
                            retVars[tenantId_].RA_moveDeviceToOrganizationalUnit += count;
                        else if (wl == 28)
                            retVars[tenantId_].RA_initiateMobileDeviceManagementKeyRecovery += count;
                        else if (wl == 29)
                            retVars[tenantId_].RA_initiateOnDemandProactiveRemediation += count;
                        else if (wl == 30)
                            retVars[tenantId_].RA_rotateLocalAdminPassword += count;
                        else if (wl == 31)
                            retVars[tenantId_].RA_collectLogs += count;
                        else if (wl == 32)
                            retVars[tenantId_].RA_windowsDefenderScan += count;

                        // actionStateCode values 0 to 6 map onto the AS counters, independently of
                        // the action branch above.
                        if (state == 0)
                            retVars[tenantId_].AS_none += count;
                        else if (state == 1)
                            retVars[tenantId_].AS_pending += count;
                        else if (state == 2)
                            retVars[tenantId_].AS_canceled += count;
                        else if (state == 3)
                            retVars[tenantId_].AS_active += count;
                        else if (state == 4)
                            retVars[tenantId_].AS_done += count;
                        else if (state == 5)
                            retVars[tenantId_].AS_failed += count;
                        else if (state == 6)
                            retVars[tenantId_].AS_notSupported += count;
                    }


                    // Persists only after every query has finished, so a failure in any query
                    // leaves no summary saved by this run. The map holds tenants from any of the
                    // queries, including tenants with compliance, policy or action rows but no
                    // devices.
                    foreach (var stat in retVars.Values)
                    {
                        stat.Persist();                 //Persisting the stats.
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so callers such as Compute see no
                // failure.
                Log.Exception(e);
            }
        }
    }

}
