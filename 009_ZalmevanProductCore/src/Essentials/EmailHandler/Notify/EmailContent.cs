/*
 * Holds an email's subject and body. The constructors set both, the subject only (the body stays
 * null), or neither.
 */
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;

using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using static Zalmevan.ProductCore.Essentials.EnumSpecificConfig.EnumSpecificConfiguration;

namespace Zalmevan.ProductCore.Essentials.EmailHandler.Notify
{
    /// <summary>
    /// Content in email message
    /// </summary>
    public class EmailContent : INotifyContent
    {
        public string Subject { get; set; }
        public string Body { get; set; }

        public EmailContent() { }
        public EmailContent(string subject, string body)
        {
            Subject = subject;
            Body = body;
        }
        public EmailContent(string subject)
        {
            Subject = subject;
        }
    }
}
