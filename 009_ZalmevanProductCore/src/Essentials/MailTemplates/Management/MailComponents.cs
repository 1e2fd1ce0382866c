/*
 * Carries one composed mail: its body, its subject, and attachments keyed by string. Every field
 * starts null until set.
 */
namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    public class MailComponents
    {
        public string content;
        public string subject;
        public Dictionary<string, byte[]> fileAttachments;
        public Dictionary<string, byte[]> inlineAttachments;
        public Dictionary<string, string> referenceAttachements;
    }
}
