/*
 * Stores a message-pin event as an audit row for the initiator, keyed and described by the pinned
 * message's id.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.CSharp;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class MessagePinnedEventMessageDetail : EventMessageDetail

		#region Properties	
	{
		/// <summary>
		/// Gets or sets the EventDateTime.
		/// </summary>
		public virtual DateTime eventDateTime { get; set; }

		/// <summary>
		/// Gets or sets the Initiator.
		/// </summary>
		public virtual IdentitySet initiator { get; set; }
		#endregion Properties

		public override bool ChatEnventTrigger(dynamic obj)
		{
			// obj must expose a msg member convertible to Messages, or the dynamic binding fails
			// at runtime.
			Messages msg = obj.msg;
			EventMessageAudit auditObject = EventMessageAudit.GetObject(this.initiator, msg);
			auditObject.EventType = (int)ChatEventType.MessagePinned;
			// The enum name suffix keeps this key apart from an unpin of the same message; msg.id
			// "42" gives "42|MessagePinned".
			auditObject.tempOpagueUniqueString = msg.id + "|" + ChatEventType.MessagePinned.ToString();
			auditObject.operationDetails = "Message Pinned - Message Id : " + msg.id;
			DBService.Insert(auditObject);
			return true;
		}
	}
}
