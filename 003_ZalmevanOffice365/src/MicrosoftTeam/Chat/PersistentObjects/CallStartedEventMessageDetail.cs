/*
 * Stores a call-start event as an audit row: the trigger reads the message from its dynamic
 * argument, builds an audit object for the initiator, keys it by call id and inserts it.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.CSharp;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class CallStartedEventMessageDetail : EventMessageDetail

		#region Properties
	{
		/// <summary>
		/// Gets or sets the CallEventType.
		/// </summary>
		public virtual string callEventType { get; set; }

		/// <summary>
		/// Gets or sets the CallId.
		/// </summary>
		public virtual string callId { get; set; }

		/// <summary>
		/// Gets or sets the Initiator.
		/// </summary>
		public virtual IdentitySet initiator { get; set; }
		#endregion Properties

		public override bool ChatEnventTrigger(dynamic obj)
		{
			// Coalescing stores an empty key instead of null when the call id is missing.
			string callAuditId = callId ?? "";
			Messages msg = obj.msg;
			EventMessageAudit auditObject = EventMessageAudit.GetObject(this.initiator, msg);
			auditObject.EventType = (int)ChatEventType.CallStarted;
			auditObject.tempOpagueUniqueString = callAuditId;
			// For callEventType "meeting" this yields "meeting Started by" plus the initiator's
			// displayable id.
			auditObject.operationDetails = this.callEventType + " Started by " + auditObject.GetDisplayableId(this.initiator);
			DBService.Insert(auditObject);
			return true;
		}
	}
}
