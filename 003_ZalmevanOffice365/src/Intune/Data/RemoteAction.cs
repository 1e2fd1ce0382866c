/*
 * Explicit values with no gaps from unknown = 0 to windowsDefenderScan = 32, so unknown is the
 * default. Because every number is written out, members can be reordered without changing their
 * values, but a new member needs its own number; 33 is the next free one.
 */
namespace Zalmevan.Office365.Intune.Data
{
    public enum RemoteAction
    {
        unknown = 0,
        factoryReset = 1,
        removeCompanyData = 2,
        resetPasscode = 3,
        remoteLock = 4,
        enableLostMode = 5,
        disableLostMode = 6,
        locateDevice = 7,
        rebootNow = 8,
        recoverPasscode = 9,
        cleanWindowsDevice = 10,
        logoutSharedAppleDeviceActiveUser = 11,
        quickScan = 12,
        fullScan = 13,
        windowsDefenderUpdateSignatures = 14,
        factoryResetKeepEnrollmentData = 15,
        updateDeviceAccount = 16,
        automaticRedeployment = 17,
        shutDown = 18,
        rotateBitLockerKeys = 19,
        rotateFileVaultKey = 20,
        getFileVaultKey = 21,
        setDeviceName = 22,
        activateDeviceEsim = 23,
        deprovision = 24,
        disable = 25,
        reenable = 26,
        moveDeviceToOrganizationalUnit = 27,
        initiateMobileDeviceManagementKeyRecovery = 28,
        initiateOnDemandProactiveRemediation = 29,
        rotateLocalAdminPassword = 30,
        collectLogs = 31,
        windowsDefenderScan = 32
    }       
}
