using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Notification.Config
{
    public class DummyNotifyInfo : INotifyInfo<INotifyContent, INotifyRecipients, INotifyAttachments, INotifyMetaData, INotifyExecutionResponse>
    {
        public INotifyContent Content { get; set; } = null;

        public INotifyRecipients Recipients { get; set; } = null;

        public INotifyAttachments Attachments { get; set; } = null;
        public int NotifyId { get; set; }
        /// <summary>
        /// There is no setter, so the reported type stays None whatever else is set.
        /// </summary>
        public NotifyType Type { get { return NotifyType.None; } }
        public bool IsEnabled { get; set; }
        public int TemplateId { get; set; }
        public int MessageType { get; set; } = 0;

        public void AddRecipients(INotifyRecipients recipients)
        {
            return;
        }

        public void Enable()
        {
            return;
        }

        public INotifyExecutionResponse Execute()
        {
            return null;
        }

        public bool GetConfiguredStatus()
        {
            return false;
        }

        /// <summary>
        /// Returns null even after Content has been assigned, because the property is never read
        /// here.
        /// </summary>
        public INotifyContent GetContent()
        {
            return null;
        }

        public INotifyMetaData GetMetaData()
        {
            return null;
        }

        public INotifyRecipients GetRecipients()
        {
            return null;
        }

        /// <summary>
        /// A new list is built on every call, so a caller that adds to it does not affect later
        /// calls.
        /// </summary>
        public List<string> GetRecipientsDisplayNames()
        {
            return new List<string>();
        }

        public List<string> GetRecipientsList()
        {
            return new List<string>();
        }

        public string GetRecipientsString()
        {
            return string.Empty;
        }

        public string GetSimpleRecipientsString()
        {
            return string.Empty;
        }

        public string GetSimpleRecipientsStringAsHtml()
        {
            return string.Empty;
        }

        public void SetAttachments(INotifyAttachments attachments)
        {
            return;
        }

        public void SetContent(INotifyContent content)
        {
            return;
        }

        public void SetRecipients(INotifyRecipients recipients)
        {
            return;
        }

        public void SetTemplateContent(dynamic templateContent)
        {
            return;
        }

        /// <summary>
        /// Always zero, whatever Recipients holds.
        /// </summary>
        public int TotalRecipients()
        {
            return 0;
        }

        public void UpdateNameBasedContent(string currentName, string updatedName)
        {
            return;
        }
    }
}
