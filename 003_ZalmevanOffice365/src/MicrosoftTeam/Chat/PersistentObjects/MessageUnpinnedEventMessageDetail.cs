/*
 * Stores a message-unpin event as an audit row for the initiator, keyed and described by the
 * unpinned message's id.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.CSharp;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class MessageUnpinnedEventMessageDetail : EventMessageDetail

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
			auditObject.EventType = (int)ChatEventType.MessageUnpinned;
			// With msg.id "42" the key is "42|MessageUnpinned", distinct from the pin key for the
			// same message.
			auditObject.tempOpagueUniqueString = msg.id + "|" + ChatEventType.MessageUnpinned.ToString();
			auditObject.operationDetails = "Message UnPinned - Message Id : " + msg.id;
			DBService.Insert(auditObject);
			return true;
		}
	}
}
