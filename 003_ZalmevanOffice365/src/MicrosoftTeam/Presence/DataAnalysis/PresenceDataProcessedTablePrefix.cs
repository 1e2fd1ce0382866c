
/*
 * Holds the table-name prefix shared by the processed presence-analysis tables.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis
{
    public class PresenceDataProcessedTablePrefix
    {
        public static string tablePrefix = "office365_presence_ai_";
    }
}
