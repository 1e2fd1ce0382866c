namespace Zalmevan.ActiveDirectory.Helpers
{
    /// <summary>
    /// Column numbers of the user view that the app settings map attribute names to; the numbers
    /// are the ones AppSettingsConfig uses by default for the same attributes.
    /// </summary>
    public enum MsolUserReports
    {
        MS_USR_DEPT = 7,
        MS_USR_DP_NME = 9,
        MS_USR_JB_TL = 13,
        MS_USR_EML_AD = 15,
        MS_USR_OBJ_ID = 41,
        MS_USR_HAP_PHO = 60,
        MS_USR_TNT_ID = 132
    }
}
