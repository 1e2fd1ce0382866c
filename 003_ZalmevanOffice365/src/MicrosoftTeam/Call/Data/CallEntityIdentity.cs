/*
 * Enumerates the kinds of identity a call participant can have; unKnown, valued 0, is the default.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;

public enum CallEntityIdentity
{
    unKnown,
    user,
    application,
    device,
    phone,
    guest,
    spooluser,
    acsuser,
    encrypted,
    onpremises,
    acsapplicationinstance,
    spoolapplicationinstance,
    applicationinstance
}
