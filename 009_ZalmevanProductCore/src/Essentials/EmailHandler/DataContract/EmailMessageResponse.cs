/*
 * Carries the result of one email send: a status, a status message, an HTTP status code, a message
 * id, and which recipients succeeded or failed, with a message for each failed one. Success is
 * derived from Status alone.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using System.Net;

namespace Zalmevan.ProductCore.Essentials.EmailHandler.DataContract
{
    public class EmailMessageResponse : INotifyExecutionResponse
    {
        public SendMessageStatusEnum Status { get; set; }
        public string StatusMessage { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string MessageId { get; set; }

        public bool IsSuccessfullExecution
        {
            get
            {
                // Only Sent counts as success; StatusCode and the recipient collections play no
                // part.
                return Status == SendMessageStatusEnum.Sent;
            }
        }
        public List<string> SuccessfullRecipients { get; set; } = new List<string>();
        public Dictionary<string, string> FailedRecipientsWithStatusMessage { get; set; } = new Dictionary<string, string>();

        public EmailMessageResponse()
        {
        }
        public EmailMessageResponse(SendMessageStatusEnum statusEnum, string statusMessage)
        {
            this.Status = statusEnum;
            this.StatusMessage = statusMessage;
        }

        public static EmailMessageResponse GetEmailNotConfiguredResponse()
        {
            // Fail status with fixed text; StatusCode keeps its enum default (0) and MessageId
            // stays null.
            return new EmailMessageResponse(SendMessageStatusEnum.Fail, "Email not configured yet");
        }
    }
}
