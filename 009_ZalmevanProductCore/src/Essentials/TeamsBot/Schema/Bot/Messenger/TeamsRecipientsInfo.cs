/*
 * Groups recipient identities under one tenant and recipient type, with equality on those two keys
 * so a set holds one group per pair.
 */
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger
{
    public class TeamsRecipientsInfo
    {
        public int TenantId { get; set; }
        public TeamsRecipientType RecipientType { get; set; }
        public HashSet<RecipientIdentity> Recipients { get; set; } = new HashSet<RecipientIdentity>();

        public TeamsRecipientsInfo() { }
        public TeamsRecipientsInfo(int tenantId,TeamsRecipientType recipientType,HashSet<RecipientIdentity> recipients)
        {
            TenantId= tenantId;
            RecipientType= recipientType;
            Recipients= recipients;
        }
        /// <summary>
        /// Recipients are ignored, so two groups with the same tenant and type but different
        /// recipients compare equal. A null argument gives false because the null-conditional
        /// TenantId is null.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj != null && obj.GetType() != typeof(TeamsRecipientsInfo)) return false;
            TeamsRecipientsInfo detailedResponse = obj as TeamsRecipientsInfo;
            return TenantId == detailedResponse?.TenantId && RecipientType == detailedResponse?.RecipientType;
        }
        /// <summary>
        /// XOR of the same two keys, which matches Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return TenantId.GetHashCode() ^ RecipientType.GetHashCode();
        }
    }
}
