/*
 * Holds uploaded-file info for a Teams notification, keyed by attachment path. TeamsNotifyInfo
 * reads the key count to decide how attachments are prepared, and passes the keys on as metadata.
 */
using Zalmevan.ProductCore.Essentials.Notification.Interfaces;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.SharePoint;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;
using Zalmevan.ProductCore.Essentials.TeamsBot.Config;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Notify
{
    public class TeamsAttachments: INotifyAttachments
    {
        public Dictionary<string, List<SPOFileInfo>> SPOFileInfos { get; set; } = new Dictionary<string, List<SPOFileInfo>>();

        [Newtonsoft.Json.JsonIgnore]
        public int TotalAttachments => SPOFileInfos.Count;

        public TeamsAttachments()
        {
        }

        /// <summary>
        /// Keeps the caller's dictionary itself, not a copy. It must be non-null, because
        /// TotalAttachments reads its Count.
        /// </summary>
        public TeamsAttachments(Dictionary<string, List<SPOFileInfo>> sPOFileInfos)
        {
            SPOFileInfos = sPOFileInfos;
        }
    }
}
