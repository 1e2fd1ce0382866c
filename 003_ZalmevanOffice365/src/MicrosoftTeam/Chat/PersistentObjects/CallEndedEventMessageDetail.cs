using Humanizer;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.CSharp;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.ValueTransformer;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// Audit handler for a call end; callDuration is kept as ISO 8601 text and read through
    /// _callDuration.
    /// </summary>
    public class CallEndedEventMessageDetail : EventMessageDetail

		#region Properties

    {
        /// <summary>
        /// Gets or sets the CallDuration.
        /// </summary>
        public virtual string callDuration { get; set; }

        /// <summary>
        /// Setting this stores the ISO 8601 form, e.g. a TimeSpan of 2 hours becomes "PT2H";
        /// reading parses it again.
        /// </summary>
        public virtual Duration _callDuration
        {
            get
            {
                // Throws when callDuration is not a valid ISO 8601 duration.
                return new Duration(this.callDuration);
            }
            set
            {
                this.callDuration = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the CallEventType.
        /// </summary>
        public virtual string callEventType { get; set; }

		/// <summary>
		/// Gets or sets the CallId.
		/// </summary>
		public virtual string callId { get; set; }

		/// <summary>
		/// Gets or sets the CallParticipants.
		/// </summary>
		public virtual List<CallParticipantInfo> callParticipants { get; set; }

		/// <summary>
		/// Gets or sets the Initiator.
		/// </summary>
		public virtual IdentitySet initiator { get; set; }
		#endregion Properties

		public override bool ChatEnventTrigger(dynamic obj)
		{
			Messages msg = obj.msg;
			EventMessageAudit auditObject = EventMessageAudit.GetObject(this.initiator, msg);
			auditObject.EventType = (int)ChatEventType.CallEnded;
			// The key is the call id alone, with no null substitution, unlike the call started
			// handler.
			auditObject.tempOpagueUniqueString = this.callId;
			// The duration is parsed here, so a malformed callDuration prevents the insert;
			// callParticipants is not recorded.
			auditObject.operationDetails = "Call:" + this.callId + " call ended event - Duration:" + _callDuration.TimeSpan.Humanize();
			DBService.Insert(auditObject);
			return true;
		}
	}
}
