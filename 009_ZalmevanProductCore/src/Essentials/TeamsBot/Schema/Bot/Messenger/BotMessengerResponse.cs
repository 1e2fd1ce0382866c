/*
 * Aggregates per-recipient DetailedBotResponse results from one send into a set, tracks whether
 * all of them succeeded, and derives recipient lists and a summary message. AddBotResponse is the
 * path that keeps the success flag in step; replacing BotResponses through its setter leaves that
 * flag as it was. When no response was added, StatusMessage falls back to the text given by
 * SetStatusMessage.
 */
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger
{
    public class BotMessengerResponse : INotifyExecutionResponse
    {
        private bool isAllResponseSucceed = true;
        private string statusMessage = string.Empty;
        public HashSet<DetailedBotResponse> BotResponses { get; set; } = new HashSet<DetailedBotResponse>();
        /// <summary>
        /// An empty set counts as failure even though the flag starts true.
        /// </summary>
        public bool IsSuccessfullExecution => BotResponses.Count > 0 ? isAllResponseSucceed : false;
        public IEnumerable<DetailedBotResponse> FailedBotResponses => BotResponses.Where(x => x.BotResponse.Status != TeamsBotActivityStatus.Success);
        public List<string> FailedRecipientsDisplayNames => FailedBotResponses.Select(x => x.RecipientDisplayName).ToList();
        public string StatusMessage
        {
            // Once any response is present, the stored message is ignored; the setter discards
            // assignments.
            get => BotResponses.Count == 0 ? statusMessage : PrepareStatusMessageByFailedResponses();
            set { }
        }
        public List<string> SuccessfullRecipients
        {
            get => BotResponses.Where(x => x.BotResponse.Status == TeamsBotActivityStatus.Success).Select(x => x.RecipientDisplayName).ToList();
            set { }
        }
        public Dictionary<string, string> FailedRecipientsWithStatusMessage
        {
            // Failed recipients sharing a display name keep the first status; a missing name becomes an empty key.
            get => FailedBotResponses.GroupBy(response => response.RecipientDisplayName ?? string.Empty)
                                     .ToDictionary(group => group.Key, group => group.First().BotResponse.StatusMessage);
            set { }
        }
        public void AddBotResponse(DetailedBotResponse botResponse)
        {
            BotResponses.Add(botResponse);
            // Folds in the status even when Add ignores an equal response already in the set, so
            // one failed attempt keeps the run failed.
            isAllResponseSucceed &= (botResponse.BotResponse.Status == TeamsBotActivityStatus.Success);
        }
        public void SetStatusMessage(string statusMessage)
        {
            this.statusMessage = statusMessage;
        }
        public BotResponse GetBotResponse(int tenantId, string recipientId, TeamsRecipientType recipientType)
        {
            // Returns null when nothing matches.
            return BotResponses.Where(x => x.TenantId == tenantId && x.RecipientId == recipientId && x.RecipientType == recipientType)
                               .FirstOrDefault()?.BotResponse;
        }

        /// <summary>
        /// Counts are re-read from the set on each call. For example, three responses with one
        /// failure give "Teams message successfully sent to 2 recipients, Teams message failed to
        /// send for 1 recipient"; one successful response gives "Teams message successfully sent to
        /// 1 recipient".
        /// </summary>
        private string PrepareStatusMessageByFailedResponses()
        {
            if(IsSuccessfullExecution)
            {
                return $"Teams message successfully sent to {BotResponses.Count()} recipient{(BotResponses.Count() == 1 ? "" : "s")}";
            }
            else
            {
                string message = string.Empty;
                if(SuccessfullRecipients.Count > 0)
                {
                    message = $"Teams message successfully sent to {SuccessfullRecipients.Count()} recipient{(SuccessfullRecipients.Count() == 1 ? "" : "s")}, ";
                }
                message += $"Teams message failed to send for {FailedBotResponses.Count()} recipient{(FailedBotResponses.Count() == 1 ? "" : "s")}";
                return message;
            }
        }
    }
}
