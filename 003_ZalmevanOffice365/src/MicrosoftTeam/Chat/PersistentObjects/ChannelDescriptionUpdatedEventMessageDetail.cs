/*
 * Stores a channel description change as an audit row: the trigger pulls the message from its
 * dynamic argument, builds an audit object for the initiator, records the new description and
 * inserts it.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.CSharp;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class ChannelDescriptionUpdatedEventMessageDetail : EventMessageDetail

		#region Properties

	{
		/// <summary>
		/// Gets or sets the ChannelDescription.
		/// </summary>
		public virtual string channelDescription { get; set; }

		/// <summary>
		/// Gets or sets the ChannelId.
		/// </summary>
		public virtual string channelId { get; set; }

		/// <summary>
		/// Gets or sets the Initiator.
		/// </summary>
		public virtual IdentitySet initiator { get; set; }
		#endregion Properties

		public override bool ChatEnventTrigger(dynamic obj)
		{
			Messages msg = obj.msg;
            EventMessageAudit auditObject = EventMessageAudit.GetObject(this.initiator, msg);
            // Only the new description is recorded; a null description yields "Description updated
            // to " with nothing after it.
            auditObject.operationDetails = "Description updated to " + channelDescription;
            auditObject.EventType = (int)ChatEventType.ChannelDescriptionUpdated;
            DBService.Insert(auditObject);
            // Returns true once the insert call completes.
            return true;
        }
	}
}
