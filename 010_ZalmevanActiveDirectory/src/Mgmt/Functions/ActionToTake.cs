namespace Zalmevan.ActiveDirectory.Mgmt.Functions
{
    /// <summary>
    /// Keys under which queued directory entries are committed; the names are the same strings
    /// the group management passes as literals ("updateTabProperties", "memberOf").
    /// </summary>
    public enum ActionToTake
    {
        createuser,
        updateTabProperties,
        memberOf,
        setuserlogonhours,
        setuserlogonworkstation
    }
}
