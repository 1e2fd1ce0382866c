namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    /// <summary>
    /// The Dkim values (stored in dkim) under the names ComputeFolderStat uses; each member is the Dkim value of that name, so both read the same stored numbers.
    /// </summary>
    public enum Header_DkimResult
    {
        DkimPass = Dkim.pass,
        DkimFail = Dkim.fail,
        DkimNone = Dkim.none
    }
}
