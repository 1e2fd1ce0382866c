/*
 * Parameters for starting a conversation: bot and member accounts, Teams channel data, tenant id,
 * an initial activity, a group flag and a topic.
 */
namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    public class ConversationParameters
    {
        public ChannelAccountInfo Bot { get; set; }
        public ChannelAccountInfo[] Members { get; set; }
        public TeamsChannelData ChannelData { get; set; }
        public string TenantId { get; set; }
        public Activity Activity { get; set; }
        public bool IsGroup { get; set; }
        public string TopicName { get; set; }
    }
}
