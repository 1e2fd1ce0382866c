/*
 * Tells whether a call failed during setup or mid-call; Unknown is 0.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;

public enum FailureStage
{
    Unknown,
    CallSetup,
    Midcall
}
