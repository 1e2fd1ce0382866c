/*
 * Holds one Teams recipient's tenant, object id, display name, type, conversation id and bot
 * installation status.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    public class RecipientDetail
    {
        public int TenantId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string ObjectId { get; set; } = string.Empty;
        public string ConversationId { get; set; } = string.Empty;
        public TeamsRecipientType Type { get; set; }
        public string BotInstallationStatus { get; set; } = string.Empty;

        public RecipientDetail(int tenantId, string objectId, string displayName, TeamsRecipientType type, string conversationId = null)
        {
            TenantId = tenantId;
            DisplayName = displayName;
            ObjectId = objectId;
            Type = type;
            // A null or empty conversationId leaves ConversationId at its empty-string default, so
            // it is never null after construction; DisplayName and ObjectId take the arguments as
            // given, null included.
            if (!conversationId.IsNullOrEmpty())
                ConversationId = conversationId;
        }
    }
}
