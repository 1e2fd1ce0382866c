namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    /// <summary>
    /// The conversation an activity belongs to.
    /// </summary>
    public class ConversationAccount
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool? IsGroup { get; set; }
        public string ConversationType { get; set; }
        public string TenantId { get; set; }
    }
}
