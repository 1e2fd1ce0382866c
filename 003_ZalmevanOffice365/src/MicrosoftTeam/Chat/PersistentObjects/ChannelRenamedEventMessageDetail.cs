using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.CSharp;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// Audit handler for a channel rename; the new name is taken from channelDisplayName and the
    /// actor from initiator.
    /// </summary>
    public class ChannelRenamedEventMessageDetail : EventMessageDetail

		#region Properties

	{
		/// <summary>
		/// Gets or sets the ChannelDisplayName.
		/// </summary>
		public virtual string channelDisplayName { get; set; }

		/// <summary>
		/// Gets or sets the ChannelId.
		/// </summary>
		public virtual string channelId { get; set; }

		/// <summary>
		/// Gets or sets the Initiator.
		/// </summary>
		public virtual IdentitySet initiator { get; set; }
		#endregion Properties

		/// <summary>
		/// The caller passes a dynamic object that must expose a msg member convertible to
		/// Messages; the conversion is checked only at run time.
		/// </summary>
		public override bool ChatEnventTrigger(dynamic obj)
		{
            Messages msg = obj.msg;
            EventMessageAudit auditObject = EventMessageAudit.GetObject(this.initiator, msg);
            // A null channelDisplayName is concatenated as empty text, so the record reads
            // "Channel Renamed to ".
            auditObject.operationDetails = "Channel Renamed to " + channelDisplayName;
            auditObject.EventType = (int)ChatEventType.ChannelRenamed;
            DBService.Insert(auditObject);
            return true;
		}
	}
}
