/*
 * Points back to an existing conversation through its activity id, bot and user accounts, channel,
 * conversation and service URL.
 */
namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    public class ConversationReference
    {
        public string ActivityId { get; set; }
        public ChannelAccountInfo Bot { get; set; }
        public string ChannelId { get; set; }
        public ConversationAccount Conversation { get; set; }
        public string ServiceUrl { get; set; }
        public ChannelAccountInfo User { get; set; }
    }
}
