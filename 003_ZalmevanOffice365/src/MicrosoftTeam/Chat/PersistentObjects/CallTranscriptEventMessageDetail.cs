/*
 * Stores a transcript-available event as an audit row attributed to the meeting organizer, keyed
 * by the call id and the transcript iCal uid together.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.CSharp;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class CallTranscriptEventMessageDetail : EventMessageDetail

		#region Properties
	{
		/// <summary>
		/// Gets or sets the CallId.
		/// </summary>
		public virtual string callId { get; set; }

		/// <summary>
		/// Gets or sets the CallTranscriptICalUid.
		/// </summary>
		public virtual string callTranscriptICalUid { get; set; }

		/// <summary>
		/// Gets or sets the MeetingOrganizer.
		/// </summary>
		public virtual IdentitySet meetingOrganizer { get; set; }

		#endregion Properties

		public override bool ChatEnventTrigger(dynamic obj)
		{
			Messages msg = obj.msg;
			// Attribution comes from meetingOrganizer, since this class has no initiator property.
			EventMessageAudit auditObject = EventMessageAudit.GetObject(this.meetingOrganizer, msg);
			auditObject.EventType = (int)ChatEventType.CallTranscriptAvailable;
			// For example, callId "c1" and uid "u9" give "c1|u9"; a null callId leaves the key
			// starting with "|", because string concatenation treats null as empty.
			auditObject.tempOpagueUniqueString = this.callId + "|" + this.callTranscriptICalUid;
			auditObject.operationDetails = "Call TranscriptIcalUid : " + this.callTranscriptICalUid;
			DBService.Insert(auditObject);
			return false;
		}
	}
}
