/*
 * Describes one Teams notification: its content, recipients, attachment state, template, message
 * type and enabled flag. Callers set these through the setters, merge recipients with
 * AddRecipients, and then call Execute, which passes the whole object to BotMessengerHandler to
 * send. GetMetaData and the recipient-string methods read the same state to build summaries. The
 * summary strings check connector configuration first, then IsEnabled, then recipient count.
 */
using Zalmevan.ProductCore.Essentials.Office365Handler;
using Zalmevan.ProductCore.Essentials.Notification;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using Zalmevan.ProductCore.Essentials.TeamsBot.Config;
using Zalmevan.Common.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NHibernate.Mapping;
using static System.Net.Mime.MediaTypeNames;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.SharePoint;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Notify
{
    public class TeamsNotifyInfo : INotifyInfo<TeamsContent, TeamsRecipients, TeamsAttachments, TeamsMetaData, BotMessengerResponse>
    {
        public int NotifyId { get; set; } = 0;
        public int TemplateId { get; set; } = (int)TeamsBotMessageTemplate.Custom;      // A generic message template, which will include all as it is, same as custom message in email report.
        public NotifyType Type => NotifyType.Teams;
        public int MessageType { get; set; } = (int)TeamsMessageType.DirectMessage;     // Direct Msg is the default message type. Group chat (Channel msgs, Group chats & meeting chats) has to be configured by user.
        public bool IsEnabled { get; set; } = false;                                    // Disabled by default.

        public TeamsContent Content { get; set; } = new TeamsContent();
        public TeamsBotStorageType StorageType { get; set; } = TeamsBotStorageType.ProductLevelSite;
        public TeamsRecipients Recipients { get; set; } = new TeamsRecipients();

        /// <summary>
        /// Reads TemplateId as the enum with a plain cast, so an int outside the enum's members
        /// comes back as an unnamed value rather than failing.
        /// </summary>
        public TeamsBotMessageTemplate MessageTemplate => (TeamsBotMessageTemplate)TemplateId;

        public TeamsAttachments Attachments { get; set; } = new TeamsAttachments();      // Stores attachment infos.

        [Newtonsoft.Json.JsonIgnore]
        public bool PrepareAttachmentsOnExecution => Attachments.TotalAttachments == 0; // Indicates whether to upload all attachments initially and get the file info, or upload when executing. Used by evaluation command infos.

        /// <summary>
        /// Either uploaded-file entries or a non-empty local folder path count as attachments; the
        /// folder is not checked for files.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool HasAttachments => Attachments.TotalAttachments != 0 || !Content.LocalFilesContainer.IsNullOrEmpty();

        #region  Methods
        // Methods of Standard Notify Handler

        public bool GetConfiguredStatus()
        {
            // Asks the Office 365 connector on every call, including each summary-string call.
            return Office365Connector.GetTeamsBotConfiguredStatus();
        }

        public void Enable() {
            this.IsEnabled = true;
        }

        public void SetMessageType(TeamsMessageType messageType) {
            this.MessageType = (int) messageType;
        }

        public void SetContent(TeamsContent teamsContent) {
            this.Content = teamsContent;
        }

        public void SetRecipients(TeamsRecipients recipients) {
            this.Recipients = recipients;
        }

        /// <summary>
        /// Merges by tenant and recipient type. For each incoming entry, an existing entry with the
        /// same pair absorbs its recipients; otherwise the incoming entry is added. Example:
        /// existing {tenant 1, type A, [x]} plus incoming {1, A, [y]} and {2, A, [z]} leaves {1, A,
        /// [x, y]} and adds {2, A, [z]}.
        /// </summary>
        public void AddRecipients(TeamsRecipients recipients) {

            foreach (var recipient in recipients.RecipientsInfo) {
                var existing = Recipients.RecipientsInfo
                    .FirstOrDefault(x => x.TenantId == recipient.TenantId && x.RecipientType == recipient.RecipientType);

                if (existing != null) {
                    // Changes the existing entry's set in place; a recipient already present stays
                    // single under the set's equality.
                    existing.Recipients.UnionWith(recipient.Recipients);
                }
                else {
                    // Adds the caller's entry object itself, so later changes through either
                    // reference show in both.
                    Recipients.RecipientsInfo.Add(recipient);
                }
            }
        }

        public void SetAttachments(TeamsAttachments attachments)
        {
            this.Attachments = attachments;
        }

        public TeamsRecipients GetRecipients() {
            return Recipients;
        }

        public List<string> GetRecipientsDisplayNames()
        {
            return Recipients.RecipientsDisplayNames;
        }

        public List<string> GetRecipientsList()
        {
            return Recipients.RecipientsList;
        }

        public int TotalRecipients()
        {
            return Recipients.TotalRecipients;
        }

        public TeamsContent GetContent() {
            return Content;
        }

        /// <summary>
        /// Picks attachment names by case. If SPOFileInfos has keys, it uses those keys. Otherwise,
        /// if a local folder is set, it uses the names of the files directly in that folder.
        /// Otherwise the list stays empty.
        /// </summary>
        public TeamsMetaData GetMetaData(){

            List <string> attachmentPaths = new List<string>();

            // If no attachments, passing no attachment info as it won't be prepared in execution

            if (!PrepareAttachmentsOnExecution)
            {
                attachmentPaths = Attachments.SPOFileInfos.Keys.ToList();       // Get and pass local attachment paths in metadata            
            }
            else if (!this.Content.LocalFilesContainer.IsNullOrEmpty())
            {
                // Directory.GetFiles lists only the top level and throws if the folder is missing.
                // Path.GetFileName strips the folder, so a folder holding a.pdf and b.txt yields
                // [a.pdf, b.txt].
                attachmentPaths = new List<string>(Directory.GetFiles(this.Content.LocalFilesContainer).Select(Path.GetFileName));
            }

            // The metadata groups the live recipient set at this moment.
            return new TeamsMetaData(Recipients.RecipientsInfo, attachmentPaths);
        }
        #endregion

        #region Methods for different use
        /// <summary>
        /// Null leaves the messages unchanged. Any other value must be a List&lt;string&gt;, or the
        /// cast throws InvalidCastException.
        /// </summary>
        public void SetTemplateContent(Object templateContent) {
            if (templateContent != null) {
                List<string> adaptiveCardMeassges;
                adaptiveCardMeassges = (List<string>)templateContent;
                SetMessages(adaptiveCardMeassges);
            }
        }

        public void SetStorageType(TeamsBotStorageType storageType) { 
            this.StorageType = storageType;
        }

        public void SetLocalFilesContainer(string localFilesContainer) { 
            Content.SetLocalFilesContainer(localFilesContainer);
        }

        /// <summary>
        /// Replaces Content's list with the caller's list, without copying it.
        /// </summary>
        public void SetMessages(List<string> messages) { 
            Content.SetMessages(messages);
        }

        public void AddMessages(string message) {
            Content.AddMessage(message);
        }

        /// <summary>
        /// Only updatedName is used: Content.Name is overwritten whatever currentName holds.
        /// </summary>
        public void UpdateNameBasedContent(string currentName, string updatedName)
        {
            // Update Command Name based on Editted Execution
            this.Content.Name = updatedName;
        }
        #endregion

        #region Configured Recipients and Attachments Methods

        public string GetRecipientsString() {
            return Recipients.GetRecipientsString();
        }

        /// <summary>
        /// Example: configured and enabled with one recipient gives 1 Teams Recipient Configured;
        /// with three it gives 3 Teams Recipients Configured. Each TotalRecipients read rebuilds
        /// the recipient list.
        /// </summary>
        public string GetSimpleRecipientsString()
        {
            // Check config status
            if (!GetConfiguredStatus())
            {
                return "Teams Notify Not Configured";
            }

            if (!this.IsEnabled)
            {
                return "Teams Notify Disabled";
            }

            // Check there are any recipients
            if (this.Recipients.TotalRecipients == 0)
            {
                return "No Teams Recipients Configured";
            }

            string recipient = this.Recipients.TotalRecipients == 1 ? "Teams Recipient" : "Teams Recipients";
            return $"{this.Recipients.TotalRecipients} {recipient} Configured";
        }

        /// <summary>
        /// Same checks in the same order as GetSimpleRecipientsString, but each outcome is
        /// formatted by the INotifyRecipients static helper. Only the final case passes the count
        /// as a third argument.
        /// </summary>
        public string GetSimpleRecipientsStringAsHtml() {

            string teamsNotify = "Teams Notify";
            // Check config status
            if (!GetConfiguredStatus()) {
                return INotifyRecipients.GetSimpleRecipientsStringAsHtml(teamsNotify, "Not Configured");
            }

            if (!this.IsEnabled) {
                return INotifyRecipients.GetSimpleRecipientsStringAsHtml(teamsNotify, "Disabled");
            }

            // Check there are any recipients
            if (this.Recipients.TotalRecipients == 0) {
                return INotifyRecipients.GetSimpleRecipientsStringAsHtml($"No Teams Recipients", "Configured");
            }

            string recipient = this.Recipients.TotalRecipients == 1 ? "Teams Recipient" : "Teams Recipients";
            return INotifyRecipients.GetSimpleRecipientsStringAsHtml(recipient, "Configured", this.Recipients.TotalRecipients.ToString());
        }
        #endregion


        #region Execute
        public BotMessengerResponse Execute()
        {
            // Sends this object as a whole, so every setting must be in place before the call.
            return BotMessengerHandler.SendMessageInTeamsAsBot(this);
        }

        #endregion
    }
}
