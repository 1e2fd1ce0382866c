/*
 * Row type for the database view that joins each call interaction row to the user records of its
 * source and target users. It adds principal names, guest flags, departments, domains, deletion
 * flags and photo columns to the interaction counters. Its properties are virtual so NHibernate
 * can proxy them. Equality and hashing use only the same five key fields as the composed id, which
 * NHibernate relies on for composite-key entities.
 */
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    public class CallDataInteractionUserInfoView
    {
        public virtual int period { get; set; }

        public virtual int tenantId { get; set; }

        public virtual DateTime date { get; set; }

        public virtual string sourceUserTenantidString { get; set; }

        public virtual string sourceUserDomain { get; set; }

        public virtual string targetUserTenantidString { get; set; }

        public virtual string targetUserDomain { get; set; }
        
        /// <summary>
        /// Together with period, tenantId, date and targetUserObjectId, this forms the composite
        /// key used by Equals and GetHashCode.
        /// </summary>
        public virtual Guid sourceUserObjectId { get; set; }

        public virtual string sourceUserPrincipalName { get; set; }

        public virtual bool isSourceUserIsGuest { get; set; }

        public virtual Guid targetUserObjectId { get; set; }

        public virtual string targetUserPrincipalName { get; set; }

        public virtual bool isTargetUserIsGuest { get; set; }

        public virtual string sourceUserDepartment { get; set; }

        public virtual string targetUserDepartment { get; set; }

        public virtual int peerToPeerCallCount { get; set; }

        public virtual int groupCallCount { get; set; }

        public virtual int channelMeetingCount { get; set; }

        public virtual int calendarMeetingCount { get; set; }

        public virtual int totalPartcipantionCount { get; set; }

        public virtual int peerToPeerSourceUserCallInitiated { get; set; }

        public virtual int peerToPeerTargetUserCallInitiated { get; set; }

        public virtual int groupCallSourceUserCallInitiated { get; set; }

        public virtual int groupCallTargetUserCallInitiated { get; set; }

        public virtual int channelMeetingSourceUserCallInitiated { get; set; }

        public virtual int channelMeetingTargetUserCallInitiated { get; set; }

        public virtual int calendarMeetingSourceUserCallInitiated { get; set; }

        public virtual int calendarMeetingTargetUserCallInitiated { get; set; }

        public virtual long peerToPeerAudioSec { get; set; }

        public virtual long peerToPeerVideoSec { get; set; }

        public virtual long peerToPeerVbssSec { get; set; }

        public virtual long peerToPeerScreenSharingSec { get; set; }

        public virtual long peerToPeerDataSec { get; set; }

        public virtual long peerToPeerTotalSec { get; set; }

        public virtual int TotalMeetingCount { get; set; }

        /// <summary>
        /// These four deletion flags are read from the joined user rows. They are not stored in the
        /// interaction table.
        /// </summary>
        public virtual bool sourceUser_aad_isDeleted { get; set; }

        public virtual bool sourceUser_aad_isSoftDeleted { get; set; }

        public virtual bool targetUser_aad_isDeleted { get; set; }

        public virtual bool targetUser_aad_isSoftDeleted { get; set; }

        /// <summary>
        /// The photo columns come from the joined user rows as stored strings.
        /// </summary>
        public virtual string sourceUserPhoto48 { get; set; }

        public virtual string sourceUserPhoto96 { get; set; }

        public virtual string targetUserPhoto48 { get; set; }

        public virtual string targetUserPhoto96 { get; set; }            
        
        /// <summary>
        /// Returns the view name, not the base table name, so code using this points at
        /// CallDataInteractionUserInfoViewMap.viewName.
        /// </summary>
        public virtual string GetTableName()
        {
            return CallDataInteractionUserInfoViewMap.viewName;
        }

        /// <summary>
        /// Only the five key fields are compared, so two rows with different counters or user
        /// details but the same key are equal. The cast is a direct cast, so passing an object of
        /// another type throws InvalidCastException instead of returning false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            CallDataInteractionUserInfoView cast = (CallDataInteractionUserInfoView)obj;
            if (period == cast.period && tenantId == cast.tenantId && date == cast.date && sourceUserObjectId == cast.sourceUserObjectId && targetUserObjectId == cast.targetUserObjectId) return true;
            return false;
        }

        /// <summary>
        /// Joins the same five fields with '|' and hashes the string, so objects that are equal
        /// under Equals get equal hash codes. For example, period 1 and tenant 7 start the string
        /// as "1|7|" before the date and both object ids.
        /// </summary>
        public override int GetHashCode()
        {
            return (period.ToString() + '|' + tenantId.ToString() + '|' + date.ToString() + '|' + sourceUserObjectId.ToString() + '|' + targetUserObjectId.ToString()).GetHashCode();
        }
    }
}
