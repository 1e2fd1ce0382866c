namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    /// <summary>
    /// The Spf values (stored in spf) under the names ComputeFolderStat uses; each member is the Spf value of that name, so both read the same stored numbers.
    /// </summary>
    public enum Header_SpfResult
    {
        SpfPass = Spf.pass,
        SpfFail = Spf.fail,
        SpfSoftFail = Spf.softfail,
        SpfNeutral = Spf.neutral,
        SpfNone = Spf.none,
        SpfTempError = Spf.temperror,
        SpfPermerror = Spf.permerror
    }
}
