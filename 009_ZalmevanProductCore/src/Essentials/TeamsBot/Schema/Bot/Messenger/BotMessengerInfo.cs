/*
 * Settings for one scheduled Teams bot send, with every member virtual so subclasses can override
 * it.
 */
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger
{
    public class BotMessengerInfo
    {
        public virtual string ScheduleName { get; set; }
        public virtual string ScheduleMessage { get; set; }
        public virtual string LocalFilesContainer { get; set; }
        public virtual bool SendTeamsNotification { get; set; }
        public virtual TeamsBotStorageType TeamsBotStorageType { get; set; }
        /// <summary>
        /// This HashSet uses TeamsRecipientsInfo equality, so a second group with the same tenant
        /// and type is not added.
        /// </summary>
        public virtual HashSet<TeamsRecipientsInfo> TeamsRecipientsInfos { get; set; }
        public virtual TeamsBotMessageTemplate TeamsBotMessageTemplate { get; set; }
    }
}
