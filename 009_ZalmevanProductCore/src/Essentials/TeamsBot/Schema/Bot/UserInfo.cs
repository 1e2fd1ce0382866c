/*
 * Keeps user and tenant ids as strings. The Guid and TenantSeqId getters recompute on each read,
 * Guid.Parse throws on a null or malformed id, and their setters discard values.
 */
using Zalmevan.ProductCore.Essentials.Office365Handler;
using System;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    public class UserInfo
    {
        public string UserId { get; set; }
        public Guid UserGuid { get => Guid.Parse(UserId); set { } }
        public string TenantId { get; set; }
        public Guid TenantGuid { get => Guid.Parse(TenantId); set { } }
        public int TenantSeqId { get => Office365Connector.GetTenantSeqId(TenantGuid); set { } }
    }
}
