/*
 * Body of a mail message: its text and a content-type string.
 */
namespace Zalmevan.ProductCore.Essentials.EmailHandler.DataContract
{
    public class MessageBody
    {
        public string ContentType { get; set; }
        public string Content{ get; set; }
    }
}
