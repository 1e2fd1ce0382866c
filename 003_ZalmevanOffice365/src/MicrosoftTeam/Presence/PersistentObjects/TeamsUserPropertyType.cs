/*
 * Numbers seven user directory attributes from 1 to 7, so the default value 0 matches no member.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects
{
    public enum TeamsUserPropertyType
    {
        Department = 1,
        JobTitle = 2,
        City = 3,
        Country = 4,
        State = 5,
        CompanyName = 6,
        Manager = 7
    }
}
