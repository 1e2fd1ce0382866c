namespace Zalmevan.Office365.MicrosoftTeam.Chat.Data;

/// <summary>
///     Represents teams chat analytics sync type.
/// </summary>
public enum TeamsAnalyticsSyncType
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no named member.
    /// </summary>
    user = 1,
    channel = 2
}
