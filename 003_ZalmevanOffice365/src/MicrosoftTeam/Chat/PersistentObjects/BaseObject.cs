/*
 * Shared base for chat persistent objects, supplying a table-name prefix and empty overridable
 * hooks.
 */
using Zalmevan.Common.Utils;


namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class BaseObject
    {
        public static string tablePrefix = "ms_teams_chat_";
        public virtual void processData() { }

        public virtual void Transform() { }
    }
}
