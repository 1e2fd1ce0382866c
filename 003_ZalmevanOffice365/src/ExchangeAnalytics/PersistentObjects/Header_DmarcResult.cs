namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    /// <summary>
    /// The Dmarc values (stored in dmarc) under the names ComputeFolderStat uses; each member is the Dmarc value of that name, so both read the same stored numbers.
    /// </summary>
    public enum Header_DmarcResult
    {
        DmarcPass = Dmarc.pass,
        DmarcFail = Dmarc.fail,
        DmarcBestGuessPass = Dmarc.bestguesspass,
        DmarcNone = Dmarc.none
    }
}
