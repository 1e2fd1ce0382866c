namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    /// <summary>
    /// The SFV values of X-Forefront-Antispam-Report (stored in header_sfv) under the names ComputeFolderStat uses; each member is the SFV value of that name, so both read the same stored numbers.
    /// </summary>
    public enum ASF_SFV
    {
        SFV_Nspm = SFV.NSPM,
        SFV_Sfe = SFV.SFE,
        SFV_Sks = SFV.SKS,
        SFV_Ska = SFV.SKA,
        SFV_Skb = SFV.SKB,
        SFV_Skn = SFV.SKN,
        SFV_Ski = SFV.SKI,
        SFV_Skq = SFV.SKQ,
        SFV_Spm = SFV.SPM,
        SFV_Block = SFV.BLK
    }
}
