namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    /// <summary>
    /// The logon type numbers that the logon events carry in their LogonType field, named as the
    /// audit value transformer names them; the report filters list this enum for those columns.
    /// </summary>
    public enum LogonType
    {
        Interactive = 2,
        Network = 3,
        Batch = 4,
        Service = 5,
        Unlock = 7,
        NetworkCleartext = 8,
        NewCredentials = 9,
        RemoteInteractive = 10,
        CachedInteractive = 11,
        CachedRemoteInteractive = 12,
        CachedUnlock = 13
    }
}
