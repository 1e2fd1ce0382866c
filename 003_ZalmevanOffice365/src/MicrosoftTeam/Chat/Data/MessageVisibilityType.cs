namespace Zalmevan.Office365.MicrosoftTeam.Chat.Data;

/// <summary>
/// A chat member's message visibility as ChatWindow stores it in messageVisibilitySettingsByMembers:
/// 1 when the member's chat content may be shown, 0 when it is hidden, -1 for a member with no
/// setting.
/// </summary>
public enum MessageVisibilityType
{
    Untracked = -1,
    Hidden = 0,
    Visible = 1
}
