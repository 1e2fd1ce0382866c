
/*
 * Holds a message body's content type and its content as strings.
 */
namespace Zalmevan.Office365.MessageCenter
{
    public class MessageCenterBody 
    {
        public virtual string ContentType { get; set; }
        public virtual string Content { get; set; }
    }
}
