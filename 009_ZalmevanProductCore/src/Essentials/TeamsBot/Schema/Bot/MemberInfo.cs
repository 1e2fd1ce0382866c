namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    /// <summary>
    /// A member of a conversation as the connector's members list returns it.
    /// </summary>
    public class MemberInfo : ChannelAccountInfo
    {
        public string Email { get; set; }
        public string UserPrincipalName { get; set; }
        public string TenantId { get; set; }
    }
}
