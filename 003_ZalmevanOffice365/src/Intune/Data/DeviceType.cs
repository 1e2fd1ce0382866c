/*
 * Explicit values 0 to 26; desktop = 0 is what an uninitialized field holds, while unknown is 25,
 * so a default value reads as desktop rather than unknown.
 */
namespace Zalmevan.Office365.Intune.Data
{
    public enum DeviceType
    {
        desktop = 0,
        windowsRT = 1,
        winMO6 = 2,
        nokia = 3,
        windowsPhone = 4,
        mac = 5,
        winCE = 6,
        winEmbedded = 7,
        iPhone = 8,
        iPad = 9,
        iPod = 10,
        android = 11,
        iSocConsumer = 12,
        unix = 13,
        macMDM = 14,
        holoLens = 15,
        surfaceHub = 16,
        androidForWork = 17,
        androidEnterprise = 18,
        windows10x = 19,
        androidnGMS = 20,
        chromeOS = 21,
        linux = 22,
        blackberry = 23,
        palm = 24,
        unknown = 25,
        cloudPC = 26
    }
}
