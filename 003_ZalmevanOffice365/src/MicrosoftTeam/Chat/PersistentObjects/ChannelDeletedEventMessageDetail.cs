using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.CSharp;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// Audit handler for a deleted channel; the record names the channel by display name, not by
    /// channelId.
    /// </summary>
    public class ChannelDeletedEventMessageDetail : EventMessageDetail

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
		/// obj must expose msg as a Messages value; a missing member fails only at run time.
		/// </summary>
		public override bool ChatEnventTrigger(dynamic obj)
		{
			Messages msg = obj.msg;
            EventMessageAudit auditObject = EventMessageAudit.GetObject(this.initiator, msg);
            // The name comes first here, e.g. "General channel deleted".
            auditObject.operationDetails = channelDisplayName + " channel deleted";
            auditObject.EventType = (int)ChatEventType.ChannelDeleted;
            DBService.Insert(auditObject);
            return true;
        }
	}
}
