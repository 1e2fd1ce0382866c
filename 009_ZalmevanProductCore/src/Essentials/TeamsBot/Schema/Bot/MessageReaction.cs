/*
 * A reaction on a message, identified only by its Type string.
 */
namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    public class MessageReaction
    {
        public string Type { get; set; }
    }
}
