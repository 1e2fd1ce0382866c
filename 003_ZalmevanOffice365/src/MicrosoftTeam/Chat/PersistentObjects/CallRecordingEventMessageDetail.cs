using Humanizer;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.CSharp;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.ValueTransformer;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// Audit handler for an available call recording; the duration arrives as text and is read
    /// through _callRecordingDuration.
    /// </summary>
    public class CallRecordingEventMessageDetail : EventMessageDetail

		#region Properties

	{
		/// <summary>
		/// Gets or sets the CallId.
		/// </summary>
		public virtual string callId { get; set; }

		/// <summary>
		/// Gets or sets the CallRecordingDisplayName.
		/// </summary>
		public virtual string callRecordingDisplayName { get; set; }

		/// <summary>
		/// Gets or sets the CallRecordingDuration.
		/// </summary>
		public virtual string callRecordingDuration { get; set; }

		/// <summary>
		/// Typed view over callRecordingDuration in ISO 8601 duration form; setting it rewrites the
		/// string, e.g. 90 seconds is stored as "PT1M30S".
		/// </summary>
		public virtual Duration _callRecordingDuration
		{
			get
			{
				// A new Duration is parsed on every read; text that is not a valid ISO 8601
				// duration throws here.
				return new Duration(this.callRecordingDuration);
			}
			set
			{
				this.callRecordingDuration = value.ToString();
			}
		}

		/// <summary>
		/// Gets or sets the CallRecordingStatus.
		/// </summary>
		public virtual string callRecordingStatus { get; set; }

		/// <summary>
		/// Gets or sets the CallRecordingUrl.
		/// </summary>
		public virtual string callRecordingUrl { get; set; }

		/// <summary>
		/// Gets or sets the Initiator.
		/// </summary>
		public virtual IdentitySet initiator { get; set; }

		/// <summary>
		/// Gets or sets the MeetingOrganizer.
		/// </summary>
		public virtual IdentitySet meetingOrganizer { get; set; }
		#endregion Properties

		public override bool ChatEnventTrigger(dynamic obj)
		{
			Messages msg = obj.msg;
			// The record's actor is initiator; meetingOrganizer is not used in this handler.
			EventMessageAudit auditObject = EventMessageAudit.GetObject(this.initiator, msg);
			auditObject.EventType = (int)ChatEventType.CallRecordingAvailable;
			var teamEntity = Messages.getTeamEntityIdentity(this.initiator, msg.TenantId);
			// The key is call id plus the initiator's team entity id, e.g. "c1|e7", so one call
			// yields one key per initiator; a null callId becomes empty.
			auditObject.tempOpagueUniqueString = (callId ?? "") + "|" + teamEntity.EntityId;
			// Reading _callRecordingDuration parses the stored text, so a bad duration string
			// stops the insert below.
			auditObject.operationDetails = $"{this.callRecordingDisplayName}; Recording Duration:{_callRecordingDuration.TimeSpan.Humanize()} ;recordingUrl:{this.callRecordingUrl} ";
			DBService.Insert(auditObject);
			return true;
		}
	}
}
