/*
 * Builds the serializable summary of a Teams notification: who it goes to, grouped by tenant and
 * recipient type, and which attachment names go with it. TeamsNotifyInfo.GetMetaData constructs it
 * from its recipient set and attachment list.
 */
using Zalmevan.ProductCore.Essentials.TeamsBot.Config;
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using NHibernate.Linq;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema;
using System.Data.Common;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Notify
{
    /// <summary>
    /// OptIn means only members marked JsonProperty are written, so just Recipients and Attachments
    /// reach the JSON.
    /// </summary>
    [Newtonsoft.Json.JsonObject(MemberSerialization.OptIn)]
    public class TeamsMetaData : INotifyMetaData
    {
        [Newtonsoft.Json.JsonProperty]
        public Dictionary<int, Dictionary<TeamsRecipientType, List<string>>> Recipients { get; set; } = new Dictionary<int, Dictionary<TeamsRecipientType, List<string>>>();

        [Newtonsoft.Json.JsonProperty]
        public List<string> Attachments { get; set; } = new List<string>();

        public TeamsMetaData() {
        }

        /// <summary>
        /// The recipient set is read once into a new dictionary, while the attachment list is kept
        /// by reference. A null recipient set throws in the loop.
        /// </summary>
        public TeamsMetaData(HashSet<TeamsRecipientsInfo> RecipientsInfo, List<string> attachments)
        {
            Recipients = GetRecipients(RecipientsInfo);
            Attachments = attachments;
        }

        /// <summary>
        /// Groups display names by tenant, then by recipient type, creating the inner map and list
        /// the first time a key appears. Example: {tenant 1, type A, [x, y]} and {tenant 1, type B,
        /// [z]} give {1: {A: [x, y], B: [z]}}. Two infos with the same tenant and type append to
        /// one list, and a repeated name is kept twice.
        /// </summary>
        private Dictionary<int, Dictionary<TeamsRecipientType, List<string>>> GetRecipients(HashSet<TeamsRecipientsInfo> RecipientsInfo)
        {
            Dictionary<int, Dictionary<TeamsRecipientType, List<string>>> recipients = new Dictionary<int, Dictionary<TeamsRecipientType, List<string>>>();

            foreach (var info in RecipientsInfo)
            {
                if (!recipients.ContainsKey(info.TenantId))
                {
                    recipients[info.TenantId] = new Dictionary<TeamsRecipientType, List<string>>();
                }

                if (!recipients[info.TenantId].ContainsKey(info.RecipientType))
                {
                    recipients[info.TenantId][info.RecipientType] = new List<string>();
                }

                foreach (var recipient in info.Recipients)
                {
                    recipients[info.TenantId][info.RecipientType].Add(recipient.DisplayName);
                }
            }

            return recipients;
        }

    }
}
