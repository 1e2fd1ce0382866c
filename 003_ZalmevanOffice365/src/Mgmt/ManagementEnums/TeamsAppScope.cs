namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    /// <summary>
    /// Represents an enum for team app scope
    /// </summary>
    public enum TeamsAppScope
    {
        /// <summary>
        /// None is 0, so a default-initialised scope reads as None.
        /// </summary>
        None,
        Chat,
        User,
        Team
    }
}
