using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Notification.Config
{
    /// <summary>
    /// Notification contract, generic over content, recipients, attachments, metadata and response
    /// types.
    /// </summary>
    public interface INotifyInfo<TContent, TRecipients, TAttachments, TMetaData, TResponse>
        where TContent : class, INotifyContent
        where TRecipients : class, INotifyRecipients
        where TAttachments : class, INotifyAttachments
        where TMetaData : class, INotifyMetaData
        where TResponse : class, INotifyExecutionResponse
    {
        int NotifyId { get; set; }

        /// <summary>
        /// Read-only, so the notify type is fixed by the implementation.
        /// </summary>
        NotifyType Type { get; }

        bool IsEnabled { get; set; }

        int TemplateId { get; set; }

        /// <summary>
        /// Held as an int, not as a message type enum.
        /// </summary>
        int MessageType { get; set; }

        TContent Content { get; set; }

        TRecipients Recipients { get; set; }

        TAttachments Attachments { get; set; }

        bool GetConfiguredStatus();

        void Enable();

        /// <summary>
        /// After content is set here, SetTemplateContent should get null so params are not lost.
        /// </summary>
        void SetContent(TContent content);

        /// <summary>
        /// Set replaces the recipients, while AddRecipients adds to those already held.
        /// </summary>
        void SetRecipients(TRecipients recipients);

        void AddRecipients(TRecipients recipients);

        void SetAttachments(TAttachments attachments);

        /// <summary>
        /// Sets the template content
        /// </summary>
        /// <param name="templateContent">
        /// Content should be null to prevent missing param values when the content has been handled seperately using the SetContent() function
        /// </param>
        void SetTemplateContent(dynamic templateContent);

        /// <summary>
        /// Rewrites content that refers to currentName so it uses updatedName.
        /// </summary>
        void UpdateNameBasedContent(string currentName, string updatedName);

        TContent GetContent();

        TMetaData GetMetaData();

        TRecipients GetRecipients();

        /// <summary>
        /// Gets the displayName of the recipients
        /// </summary>
        /// <returns>
        /// The recipients displayName parsed from the context schema during the execution phase.  If the context cannot be parsed, It will remain same
        /// as input. eg $Context.manager.displayName will remain same as input if the context cannot be parsed
        /// </returns>
        List<string> GetRecipientsDisplayNames();

        /// <summary>
        /// Gets the (ContextEmail/Email/UPN) of the recipients
        /// </summary>
        /// <returns>
        /// The recipients name parsed from the context schema during the execution phase. If the context cannot be parsed, it will remain same
        /// as input. eg $Context.manager.mail will remain same as input if the context cannot be parsed
        /// </returns>
        List<string> GetRecipientsList();

        /// <summary>
        /// Count of recipients.
        /// </summary>
        int TotalRecipients();

        string GetRecipientsString();

        /// <summary>
        /// The plain and HTML forms give the same recipients in different formats.
        /// </summary>
        string GetSimpleRecipientsString();

        string GetSimpleRecipientsStringAsHtml();

        /// <summary>
        /// Sends the notification; success is read from the response, not from its status message.
        /// </summary>
        TResponse Execute();
    }
}
