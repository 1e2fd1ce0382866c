/*
 * Pairs a Message with a flag for saving it to sent items.
 */
namespace Zalmevan.ProductCore.Essentials.EmailHandler.DataContract
{
    public class SendMessageRequest
    {
        public Message Message { get; set; }
        public bool SaveToSentItems { get; set; }
    }
}
