using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.CSharp;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// Audit handler for a newly added channel, recorded against initiator.
    /// </summary>
    public class ChannelAddedEventMessageDetail : EventMessageDetail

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
		/// obj must expose msg as a Messages value, bound at run time.
		/// </summary>
		public override bool ChatEnventTrigger(dynamic obj)
		{
			Messages msg = obj.msg;
            EventMessageAudit auditObject = EventMessageAudit.GetObject(this.initiator, msg);
            // The name comes first, e.g. "General channel Added".
            auditObject.operationDetails = channelDisplayName + " channel Added";
            auditObject.EventType = (int)ChatEventType.ChannelAdded;
            DBService.Insert(auditObject);
            return true;
        }
	}
}
