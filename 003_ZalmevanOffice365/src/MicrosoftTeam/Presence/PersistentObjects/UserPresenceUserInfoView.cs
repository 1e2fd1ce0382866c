/*
 * Holds one row of a per-period presence summary joined with user directory details. Each row is
 * identified by period, tenant, user and date. Equality and hashing both use exactly those four
 * values, so instances behave consistently in hash-based collections. GetTableName gives the view
 * this type is read from.
 */
using System;
using System.Collections.Generic;
using Guid = System.Guid;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects
{
    public class UserPresenceUserInfoView : IPresenceEssentials
    {
        public static int assumedDuration = 5;
        /// <summary>
        /// period is part of the row's identity in Equals and GetHashCode, along with TenantId,
        /// UserId and Date. Rows that differ only in period count as different.
        /// </summary>
        public virtual int period { get; set; }
        public virtual int TenantId { get; set; }
        public virtual Guid UserId { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual int ActivityType { get; set; }
        /// <summary>
        /// These presence counters are long, not bool. This lets a summary row hold totals rather
        /// than a single 1 or 0.
        /// </summary>
        public virtual long isAvailable { get; set; }
        public virtual long isAway { get; set; }
        public virtual long isBeRightBack { get; set; }
        public virtual long isBusy { get; set; }
        public virtual long isDoNotDisturb { get; set; }
        public virtual long isInACall { get; set; }
        public virtual long isInAConferenceCall { get; set; }
        public virtual long isInActive { get; set; }
        public virtual long isInAMeeting { get; set; }
        public virtual long isOffline { get; set; }
        public virtual long isOffWork { get; set; }
        public virtual long isOutOfOffice { get; set; }
        public virtual long isPerecenceUnknown { get; set; }
        public virtual long isPresenting { get; set; }
        public virtual long isUrgentInterruptionsOnly { get; set; }
        public virtual long isAvailableIdle { get; set; }
        public virtual long isBusyIdle { get; set; }
        public virtual long dummy1 { get; set; }
        public virtual long dummy2 { get; set; }
        public virtual long dummy3 { get; set; }
        public virtual long dummy4 { get; set; }
        public virtual long dummy5 { get; set; }
        public virtual long dummy6 { get; set; }
        public virtual long dummy7 { get; set; }
        public virtual long dummy8 { get; set; }
        public virtual long dummy9 { get; set; }
        public virtual long dummy10 { get; set; }
        public virtual long dummy11 { get; set; }
        public virtual long dummy12 { get; set; }
        public virtual long dummy13 { get; set; }
        public virtual long dummy14 { get; set; }
        public virtual long dummy15 { get; set; }
        public virtual long dummy16 { get; set; }
        public virtual long dummy17 { get; set; }
        public virtual long dummy18 { get; set; }
        public virtual int perUnitTimeAssumption { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        public virtual string state { get; set; }
        public virtual string photo48 { get; set; }
        public virtual string photo96 { get; set; }
        public virtual string department { get; set; }
        public virtual string jobTitle { get; set; }
        public virtual string managerUpn { get; set; }
        public virtual bool isGuestUser { get; set; }
        public virtual string userDomain { get; set; }
        public virtual bool aad_isDeleted { get; set; }
        public virtual bool aad_isSoftDeleted { get; set; }
        public virtual long isActiveStatus { get; set; }
        public virtual DateTime firstAvailableRecordDateTime { get; set; }

        /// <summary>
        /// Returns UserPresenceUserInfoViewMap.viewName, so any table or view name this type
        /// reports comes from that map.
        /// </summary>
        public virtual string GetTableName()
        {
            return UserPresenceUserInfoViewMap.viewName;
        }
        /// <summary>
        /// Returns false for null. Any other argument is cast directly, so it must be a
        /// UserPresenceUserInfoView, or the cast throws InvalidCastException.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            var other = (UserPresenceUserInfoView)obj;
            // Only the four key values are compared. Rows with the same key but different counters
            // or user details count as equal.
            if (this.period == other.period && this.TenantId == other.TenantId && this.UserId == other.UserId && this.Date == other.Date)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds its hash from the same four values that Equals compares, so two equal rows always
        /// get the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            // Joins the values with "|" and hashes the resulting string. Since .NET Core
            // randomizes string hashes per process, this value should not be stored or compared
            // across runs.
            string formattedKeyValue = string.Join("|", new List<object> { TenantId, UserId, Date, period });
            return formattedKeyValue.GetHashCode();
        }
    }
}
