/*
 * A plain data holder for a chat message's hosted content: an id, its raw bytes and its content
 * type.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
	public class ChatMessageHostedContent 
	{
		
		public virtual string id { get; set; }
		public virtual byte[] contentBytes { get; set; }
		public virtual string contentType { get; set; }
	}
}
