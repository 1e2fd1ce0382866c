namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    /// <summary>
    /// A file or card sent with an activity: the card itself (Content) or a link to the file
    /// (ContentUrl), told apart by ContentType.
    /// </summary>
    public class Attachment
    {
        public string ContentType { get; set; }
        public string ContentUrl { get; set; }
        public object Content { get; set; }
        public string Name { get; set; }
    }
}
