namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    /// <summary>
    /// The CompAuth values (stored in compauth) under the names ComputeFolderStat uses; each member is the CompAuth value of that name, so both read the same stored numbers.
    /// </summary>
    public enum Header_CompAuthResult
    {
        Pass = CompAuth.pass,
        Fail = CompAuth.fail,
        SoftFail = CompAuth.softpass,
        None = CompAuth.none
    }
}
