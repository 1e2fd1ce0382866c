/*
 * Plain input for quick email edits, used by EmailNotifyInfo.UpdateBasedOnSimpleEmailInfo, which
 * appends these address lists and always takes sendMailAs.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;

namespace Zalmevan.ProductCore.Essentials.EmailHandler.Notify
{
    public class SimpleEmailInfo
    {
        public virtual MailType sendMailAs { get; set; }
        public virtual string subject { get; set; } = string.Empty;
        public virtual string body { get; set; } = string.Empty;
        public virtual List<string> to { get; set; } = new List<string>();
        public virtual List<string> cc { get; set; } = new List<string>();
        public virtual List<string> bcc { get; set; } = new List<string>();
    }
}
