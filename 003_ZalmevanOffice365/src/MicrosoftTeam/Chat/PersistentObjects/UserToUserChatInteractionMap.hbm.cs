
/*
 * Builds the table name from BaseObject.tablePrefix plus zUserToUserChatInteraction's class name,
 * converted by StringUtil.CamelCaseToUnderscroreCase.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class UserToUserChatInteractionMap
    {
        static public String tableName = BaseObject.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(zUserToUserChatInteraction).Name);
    }
}
