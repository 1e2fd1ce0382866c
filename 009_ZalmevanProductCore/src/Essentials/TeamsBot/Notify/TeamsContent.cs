/*
 * Carries the text of a Teams notification: a subject, the message strings to send, a name, and an
 * optional local folder whose files TeamsNotifyInfo treats as attachments. Constructors and
 * setters store list references as given. AddMessage and ClearAllMessages therefore act on
 * whichever list was supplied last, including one the caller still holds.
 */
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Notification;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Notify
{
    public class TeamsContent : INotifyContent
    {
        public string Name { get; set; } = String.Empty;
        /// <summary>
        /// A non-empty value makes TeamsNotifyInfo report attachments and list this folder's files
        /// in its metadata.
        /// </summary>
        public string LocalFilesContainer { get; set; } = String.Empty;
        public string Subject { get; set; } = String.Empty;
        public List<string> Messages { get; set; } = new List<string>();        // Complete message content to notify

        public TeamsContent(string name)
        {
            Name = name;
        }

        public TeamsContent(string subject, List<string> messages)
        {
            Subject = subject;
            Messages = messages;
        }

        public TeamsContent() { }

        public void SetLocalFilesContainer(string localFilesContainer) {
            LocalFilesContainer = localFilesContainer;
        }

        public void SetSubject(string subject) {
            Subject = subject;
        }

        public void SetMessages(List<string> messages) {
            Messages = messages;
        }

        /// <summary>
        /// Empties the current list in place rather than replacing it, so a caller sharing that
        /// list sees it emptied too.
        /// </summary>
        public void ClearAllMessages() {
            Messages.Clear();
        }

        public void AddMessage(string message) {
            Messages.Add(message);
        }
    }
}
