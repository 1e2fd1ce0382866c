/*
 * Wraps one recipient's BotResponse with its tenant, id, type and display name. It exposes the
 * notification interface's success and recipient views, all derived from that single result.
 */
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    public class DetailedBotResponse : INotifyExecutionResponse
    {
        public int TenantId { get; set; }
        public string RecipientId { get; set; } = string.Empty;
        public TeamsRecipientType RecipientType { get; set; }
        public string RecipientDisplayName { get; set; }
        public BotResponse BotResponse { get; set; } = new BotResponse();
        /// <summary>
        /// A null BotResponse gives null, which is not Success, so the execution counts as failed.
        /// </summary>
        public bool IsSuccessfullExecution => BotResponse?.Status == TeamsBotActivityStatus.Success;
        /// <summary>
        /// The setter discards any value, so the message always comes from BotResponse.
        /// </summary>
        public string StatusMessage { get => BotResponse?.StatusMessage; set { } }
        public List<string> SuccessfullRecipients
        {
            // Builds a new list on every read, so adding to the returned list changes nothing.
            get => IsSuccessfullExecution ? new List<string>() { RecipientDisplayName } : new List<string>();
            set { }
        }
        public Dictionary<string, string> FailedRecipientsWithStatusMessage
        {
            // Keyed by display name, a missing name as an empty key; two failures with the same
            // name cannot both sit in one dictionary.
            get => IsSuccessfullExecution ? new Dictionary<string, string>() : new Dictionary<string, string>() { { RecipientDisplayName ?? string.Empty, StatusMessage } };
            set { }
        }

        public DetailedBotResponse(int tenantId,string recipientId,TeamsRecipientType recipientType,string recipientDisplayName)
        {
            TenantId = tenantId;
            RecipientId = recipientId;
            RecipientType = recipientType;
            RecipientDisplayName = recipientDisplayName;
        }

        /// <summary>
        /// Identity is tenant, recipient type and recipient id only; status and display name are
        /// ignored, so a HashSet keeps one response per recipient. A null argument gives false,
        /// because the null-conditional TenantId is null and never equals this int.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj != null && obj.GetType() != typeof(DetailedBotResponse)) return false;
            DetailedBotResponse detailedResponse = obj as DetailedBotResponse;
            return TenantId == detailedResponse?.TenantId && RecipientType == detailedResponse?.RecipientType && RecipientId == detailedResponse?.RecipientId;
        }
        public override int GetHashCode()
        {
            return TenantId.GetHashCode() ^ RecipientType.GetHashCode() ^ (RecipientId?.GetHashCode() ?? 0);
        }
    }
}
