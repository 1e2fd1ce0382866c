namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    /// <summary>
    /// Represents the SPO site font schemes.
    /// </summary>
    public enum SpoSiteFont
    {
        /// <summary>
        /// Implicit values start at 0: fontscheme001 is 0 and fontscheme007 is 6.
        /// </summary>
        fontscheme001,
        fontscheme002,
        fontscheme003,
        fontscheme004,
        fontscheme005,
        fontscheme006,
        fontscheme007
    }
}
