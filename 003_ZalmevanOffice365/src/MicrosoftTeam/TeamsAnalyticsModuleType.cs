namespace Zalmevan.Office365.MicrosoftTeam
{
    /// <summary>
    /// Represents teams advanced analytics module type.
    /// </summary>
    public enum TeamsAnalyticsModuleType
    {
        /// <summary>
        /// Values are distinct bits, so modules combine by OR: Presence | Call is 5.
        /// </summary>
        Presence = 1,
        Chat = 2,
        Call = 4,
        ShiftPrediction = 8,
        UserMessages = 16,
        TeamsMessages = 32,
        CallAndMeetings = 64
    }
}
