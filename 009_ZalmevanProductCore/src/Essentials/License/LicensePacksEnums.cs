namespace Zalmevan.ProductCore.Essentials.License
{
    /// <summary>
    /// Each pack is a fixed number; within a product the last digits are 00 Free, 01 Standard, 02
    /// Pro, 03 Plus, 99 Trial.
    /// </summary>
    public enum LicensePacksEnums
    {
        O365_DiscoverFree = 100010100, O365_DiscoverStandard = 100010101, O365_DiscoverPro = 100010102, O365_DiscoverProPlus = 100010103, O365_DiscoverTrial = 100010199,
        O365_ManageFree = 100010200, O365_ManageStandard = 100010201, O365_ManagePro = 100010202, O365_ManageProPlus = 100010203, O365_ManageTrial = 100010299,
        AD_AuditFree = 101010100, AD_AuditStandard = 101010101, AD_AuditPro = 101010102, AD_AuditPlus = 101010103, AD_AuditTrial = 101010199,
        AD_ManageFree = 101010200, AD_ManageStandard = 101010201, AD_ManagePro = 101010202, AD_ManageProPlus = 101010203, AD_ManageTrial = 101010299,
        AD_ReportFree = 101010300, AD_ReportStandard = 101010301, AD_ReportPro = 101010302, AD_ReportProPlus = 101010303, AD_ReportTrial = 101010399,
        Enterprise = 101010400,
        FreePack = 101010401,
    }

    /// <summary>
    /// The packType of an edition pack: 0 for the plan (core) pack of an edition, which includes
    /// the capability packs.
    /// </summary>
    public enum LicensePackType
    {
        planPack = 0,
    }
}
