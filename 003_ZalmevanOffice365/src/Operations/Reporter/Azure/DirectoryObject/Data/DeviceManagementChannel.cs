/*
 * Management channels are numbered 0 to 12 in declaration order, with unknown 0 as the default;
 * there is no Flags attribute, so each value maps to a single channel name.
 */
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    public enum DeviceManagementChannel
    {
        unknown,
        eas,
        mdm,
        easMdm,
        intuneClient,
        easIntuneClient,
        configurationManagerClient,
        configurationManagerClientMdm,
        configurationManagerClientMdmEas,
        jamf,
        googleCloudDevicePolicyController,
        microsoft365ManagedMdm,
        msSense
    }
}
