/*
 * Wraps a Microsoft Graph Message with a SaveToSentItems flag that the constructor always sets to
 * false.
 */
using Microsoft.Graph.Models;

namespace Zalmevan.Office365.Operations.Mailing
{
    public class SendMessageRequest
    {
        /// <summary>
        /// Request body for send Mail api
        /// </summary>

        public Message Message { get; set; }
        public bool SaveToSentItems { get; set; }

        public SendMessageRequest(Message Message)
        {
            this.Message = Message;
            this.SaveToSentItems = false;
        }
    }


}
