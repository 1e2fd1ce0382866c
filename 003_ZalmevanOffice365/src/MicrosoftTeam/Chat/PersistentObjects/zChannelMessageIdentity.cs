/*
 * Base class carrying tenant, team, channel and message id, plus a reply flag and the id replied
 * to; the per-message mention and reaction rows inherit it.
 */
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    #region ChannelMessageIdentity
    public class zChannelMessageIdentity
    {
        public virtual Int32 TenantId { get; set; }

        public virtual Guid TeamId { get; set; }

        public virtual String ChannelId { get; set; }

        public virtual String messageId { get; set; }

        public virtual bool isReplyMessage { get; set; }

        public virtual String replyToId { get; set; }
    }
    #endregion ChannelMessageIdentity
}
