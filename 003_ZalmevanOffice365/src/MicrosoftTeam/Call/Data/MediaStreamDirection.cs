/*
 * Gives a media stream's direction; CallerToCallee is 0 and thus the default.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;

public enum MediaStreamDirection
{
    CallerToCallee,
    CalleeToCaller
}
