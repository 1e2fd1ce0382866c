/*
 * Lists user identity kinds; External is 0, so it is the default.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;

public enum UserIdentityType
{
    External,
    Unknown
}
