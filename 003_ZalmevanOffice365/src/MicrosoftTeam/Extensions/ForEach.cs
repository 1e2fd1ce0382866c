/*
 * Names two outcomes, Break with value 0 and Continue with value 1, so Break is the default.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Extensions
{
    public enum ForEach
    {
        Break,
        Continue
    }
}
