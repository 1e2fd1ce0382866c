/*
 * Accumulates, per tenant, user and shift, how many seconds a user spent in each presence status,
 * and joins adjacent shifts into one. Counters grow through ApplyAvailabilityDetails one status at
 * a time. CheckContinuity decides whether a shift continues an earlier one and, if so, takes over
 * that shift's start, id, date and true start. MergeShift widens the bounds and adds the other
 * shift's counters. Create seeds an instance from the previous-shift fields held on a Teams user
 * entity.
 */
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Settings;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.DataAnalysis.PersistentObjects
{
    public class UsersShiftInfo : IPresenceEssentials
    {
        public virtual int ActivityType { get; set; }
        public virtual int TenantId { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual int round { get; set; }
        public virtual Guid UserId { get; set; }
        public virtual int shiftId { get; set; }
        public virtual DateTime startTime { get; set; }
        public virtual DateTime endTime { get; set; }
        public virtual DateTime TrueStartTime { get; set; }
        public virtual long available { get; set; }
        public virtual long away { get; set; }
        public virtual long beRightBack { get; set; }
        public virtual long busy { get; set; }
        public virtual long doNotDisturb { get; set; }
        public virtual long inACall { get; set; }
        public virtual long inAConferenceCall { get; set; }
        public virtual long inActive { get; set; }
        public virtual long inAMeeting { get; set; }
        public virtual long offline { get; set; }
        public virtual long offWork { get; set; }
        public virtual long outOfOffice { get; set; }
        public virtual long presenceUnknown { get; set; }
        public virtual long presenting { get; set; }
        public virtual long urgentInterruptionsOnly { get; set; }
        public virtual long availableIdle { get; set; }
        public virtual long busyIdle { get; set; }
        public virtual string userPrincipalName { get; set; }

        /// <summary>
        /// Holds a link to an earlier shift; inside CheckContinuity the parameter of the same name
        /// hides this property.
        /// </summary>
        public virtual UsersShiftInfo previousShift { get; set; }

        public virtual string GetTableName()
        {
            return UsersShiftInfoMap.tableName;
        }

        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;
            UsersShiftInfo item = (UsersShiftInfo)obj;
            // Two shifts are equal when tenant, date, user, shift id and start time match; the
            // hash uses only tenant, date and user, a subset of these, so equal shifts always hash
            // alike.
            if (this.TenantId == item.TenantId && this.Date == item.Date && this.UserId == item.UserId && this.shiftId == item.shiftId && this.startTime == item.startTime)
                return true;
            else
                return false;
        }
        public override int GetHashCode()
        {
            return string.Join("|", new List<object>() { TenantId, Date, UserId }).GetHashCode();
        }


        /// <summary>
        /// Adds totalSeconds to the one long counter named by availability; a status with no case
        /// here, such as Focusing, reaches default and its seconds are dropped.
        /// </summary>
        public virtual void ApplyAvailabilityDetails(PresenceActivityType availability, int totalSeconds)
        {
            switch (availability)
            {
                case PresenceActivityType.Available:
                    available = available + totalSeconds;
                    break;
                case PresenceActivityType.Away:
                    away = away + totalSeconds;
                    break;
                case PresenceActivityType.BeRightBack:
                    beRightBack = beRightBack + totalSeconds;
                    break;
                case PresenceActivityType.Busy:
                    busy = busy + totalSeconds;
                    break;
                case PresenceActivityType.DoNotDisturb:
                    doNotDisturb = doNotDisturb + totalSeconds;
                    break;
                case PresenceActivityType.InACall:
                    inACall = inACall + totalSeconds;
                    break;
                case PresenceActivityType.InAConferenceCall:
                    inAConferenceCall = inAConferenceCall + totalSeconds;
                    break;
                case PresenceActivityType.Inactive:
                    inActive = inActive + totalSeconds;
                    break;
                case PresenceActivityType.InAMeeting:
                    inAMeeting = inAMeeting + totalSeconds;
                    break;
                case PresenceActivityType.Offline:
                    offline = offline + totalSeconds;
                    break;
                case PresenceActivityType.OffWork:
                    offWork = offWork + totalSeconds;
                    break;
                case PresenceActivityType.OutOfOffice:
                    outOfOffice = outOfOffice + totalSeconds;
                    break;
                case PresenceActivityType.PresenceUnknown:
                    presenceUnknown = presenceUnknown + totalSeconds;
                    break;
                case PresenceActivityType.Presenting:
                    presenting = presenting + totalSeconds;
                    break;
                case PresenceActivityType.UrgentInterruptionsOnly:
                    urgentInterruptionsOnly = urgentInterruptionsOnly + totalSeconds;
                    break;
                case PresenceActivityType.AvailableIdle:
                    availableIdle = availableIdle + totalSeconds;
                    break;
                case PresenceActivityType.BusyIdle:
                    busyIdle = busyIdle + totalSeconds;
                    break;
                default: break;
            }
        }

        public virtual bool CheckContinuity(UsersShiftInfo previousShift)
        {
            // A null previous shift, or one whose startTime is still DateTime.MinValue, the
            // default of an unset DateTime, counts as absent, so nothing is joined.
            if (previousShift == null || previousShift.startTime == DateTime.MinValue)
                return false;

            //In seconds
            if ((startTime - previousShift.endTime).TotalSeconds <= TeamsAnalyticsConstants.maximumIntervalBetweenPreviousAndCurrentShiftToMergeInSecs
                && (endTime - previousShift.startTime).TotalSeconds <= TeamsAnalyticsConstants.mergingShiftMaximumHours)

            {
                // Only the start and identity move to the earlier shift; endTime and every status
                // counter stay as they were, so the previous shift's seconds are not added here.
                startTime = previousShift.startTime;
                shiftId = previousShift.shiftId;
                Date = previousShift.Date;
                TrueStartTime = previousShift.TrueStartTime;
                return true;
            }

            else
                return false;
        }


        /// <summary>
        /// Null input leaves this shift unchanged. Otherwise the result runs from the earlier start
        /// to the later end and every counter becomes the sum of both shifts; e.g. 10:00 to 12:00
        /// merged with 08:00 to 11:00 gives 08:00 to 12:00.
        /// </summary>
        public virtual void MergeShift(UsersShiftInfo shift)
        {
            if (shift == null)
                return;
            startTime = startTime < shift.startTime ? startTime : shift.startTime;
            endTime = endTime > shift.endTime ? endTime : shift.endTime;
            // Date follows the merged start, so merging in a shift that began the evening before
            // moves the date back one day.
            Date = startTime.Date;
            shiftId = shiftId > shift.shiftId ? shiftId : shift.shiftId;
            shiftId = shift.shiftId;

            available += shift.available;
            away += shift.away;
            beRightBack += shift.beRightBack;
            busy += shift.busy;
            doNotDisturb += shift.doNotDisturb;
            inACall += shift.inACall;
            inAConferenceCall += shift.inAConferenceCall;
            inActive += shift.inActive;
            inAMeeting += shift.inAMeeting;
            offline += shift.offline;
            offWork += shift.offWork;
            outOfOffice += shift.outOfOffice;
            presenceUnknown += shift.presenceUnknown;
            presenting += shift.presenting;
            urgentInterruptionsOnly += shift.urgentInterruptionsOnly;
            availableIdle += shift.availableIdle;
            busyIdle += shift.busyIdle;
        }

        /// <summary>
        /// Only the user's previous-shift fields and identity are copied; every status counter
        /// starts at zero and TrueStartTime keeps its default.
        /// </summary>
        public static UsersShiftInfo Create(TeamsUserEntity user)
        {
            UsersShiftInfo shiftData = new UsersShiftInfo()
            {
                TenantId = user.ScopeId,
                Date = user.PreviousShiftDate,
                UserId = user.userId,
                shiftId = user.PreviousShiftId,
                startTime = user.PreviousShiftStartTime,
                endTime = user.PreviousShiftEndTime,
                userPrincipalName = user.userPrincipalName
            };
            return shiftData;
        }
    }
}
