/*
 * Defines a per-user activity summary row and its NHibernate mapping to a prefixed table. The row
 * holds last logon and activity times plus counts and minutes for peer-to-peer sessions, organized
 * and joined conferences, placed and received PSTN calls, messages and transferred files. Unlike
 * the tenant-level report objects, identity adds UserName to TenantId and Date. The entity's
 * Equals and GetHashCode use the same three fields as the map's composite key, so NHibernate can
 * tell rows apart in a session.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsUserActivities : BaseReportObject
    {
        #region members

        public virtual long ID { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual Guid TenantGuid { get; set; }
        public virtual string TenantName { get; set; }
        public virtual string UserName { get; set; }

        /// <summary>
        /// These are nullable, so a user with no recorded logon or activity is stored as a NULL
        /// column rather than a default date.
        /// </summary>
        public virtual DateTime? LastLogonTime { get; set; }
        public virtual DateTime? LastActivityTime { get; set; }
        /// <summary>
        /// The counters are non-nullable Int64, so a new object starts every count and minute total
        /// at 0 until it is set.
        /// </summary>
        public virtual Int64 TotalP2PSessions { get; set; }
        public virtual Int64 TotalP2PIMSessions { get; set; }
        public virtual Int64 TotalP2PAudioSessions { get; set; }
        public virtual Int64 TotalP2PVideoSessions { get; set; }
        public virtual Int64 TotalP2PApplicationSharingSessions { get; set; }
        public virtual Int64 TotalP2PAudioSessionMinutes { get; set; }
        public virtual Int64 TotalP2PVideoSessionMinutes { get; set; }
        public virtual Int64 TotalOrganizedConferences { get; set; }
        public virtual Int64 TotalOrganizedIMConferences { get; set; }
        public virtual Int64 TotalOrganizedAVConferences { get; set; }
        public virtual Int64 TotalOrganizedApplicationSharingConferences { get; set; }
        public virtual Int64 TotalOrganizedWebConferences { get; set; }
        public virtual Int64 TotalOrganizedDialinConferences { get; set; }
        public virtual Int64 TotalOrganizedAVConferenceMinutes { get; set; }
        public virtual Int64 TotalParticipatedConferences { get; set; }
        public virtual Int64 TotalParticipatedIMConferences { get; set; }
        public virtual Int64 TotalParticipatedAVConferences { get; set; }
        public virtual Int64 TotalParticipatedApplicationSharingConferences { get; set; }
        public virtual Int64 TotalParticipatedWebConferences { get; set; }
        public virtual Int64 TotalParticipatedDialinConferences { get; set; }
        public virtual Int64 TotalParticipatedAVConferenceMinutes { get; set; }
        public virtual Int64 TotalPlacedPSTNCalls { get; set; }
        public virtual Int64 TotalReceivedPSTNCalls { get; set; }
        public virtual Int64 TotalPlacedPSTNCallMinutes { get; set; }
        public virtual Int64 TotalReceivedPSTNCallMinutes { get; set; }
        public virtual Int64 TotalMessages { get; set; }
        public virtual Int64 TotalTransferedFiles { get; set; }

        #endregion

        /// <summary>
        /// Equality uses TenantId, Date and UserName, the same fields the mapping below keys on.
        /// </summary>
        public override bool Equals(System.Object obj)
        {

            // The direct cast requires obj to be a CsUserActivities or null, and the ?. operators
            // keep a null obj from throwing on the comparisons.
            CsUserActivities compare = (CsUserActivities)obj;

            // UserName is compared with string ==, which is ordinal and case-sensitive, so names
            // that differ only in letter case make objects unequal here.
            if (compare?.TenantId == this.TenantId && compare?.Date == this.Date && compare?.UserName == this.UserName) return true;

            return false;
        }

        /// <summary>
        /// The hash covers the same three fields as Equals, TenantId, Date and UserName.
        /// </summary>
        public override int GetHashCode()
        {
            // Each value's ToString text is joined with "|" and the resulting string is hashed.
            // String.Join writes a null UserName as empty text, so a null name hashes the same as
            // an empty one.
            return String.Join("|", new List<object>() { this.TenantId, this.Date, this.UserName }).GetHashCode();
        }
    }

    public class CsUserActivitiesMap : ClassMapping<CsUserActivities>
    {
        /// <summary>
        /// Computed once at type initialization: the shared tablePrefix followed by the class name
        /// as converted by StringUtil.CamelCaseToUnderscroreCase.
        /// </summary>
        public static String tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(CsUserActivities).Name);
        public CsUserActivitiesMap()
        {
            this.Table(tableName);
            // With this three-part key, saving a second object that has the same TenantId, Date
            // and UserName addresses the same row rather than adding one.
            this.ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.UserName);
            });
            this.Property(x => x.TenantGuid);
            this.Property(x => x.TenantName);


            // The DateTime? properties map to nullable columns, which the unset logon and activity
            // times need.
            this.Property(x => x.LastLogonTime);
            this.Property(x => x.LastActivityTime);
            this.Property(x => x.TotalP2PSessions);
            this.Property(x => x.TotalP2PIMSessions);
            this.Property(x => x.TotalP2PAudioSessions);
            this.Property(x => x.TotalP2PVideoSessions);
            this.Property(x => x.TotalP2PApplicationSharingSessions);
            this.Property(x => x.TotalP2PAudioSessionMinutes);
            this.Property(x => x.TotalP2PVideoSessionMinutes);
            this.Property(x => x.TotalOrganizedConferences);
            this.Property(x => x.TotalOrganizedIMConferences);
            this.Property(x => x.TotalOrganizedAVConferences);
            this.Property(x => x.TotalOrganizedApplicationSharingConferences);
            this.Property(x => x.TotalOrganizedWebConferences);
            this.Property(x => x.TotalOrganizedDialinConferences);
            this.Property(x => x.TotalOrganizedAVConferenceMinutes);
            this.Property(x => x.TotalParticipatedConferences);
            this.Property(x => x.TotalParticipatedIMConferences);
            this.Property(x => x.TotalParticipatedAVConferences);
            this.Property(x => x.TotalParticipatedApplicationSharingConferences);
            this.Property(x => x.TotalParticipatedWebConferences);
            this.Property(x => x.TotalParticipatedDialinConferences);
            this.Property(x => x.TotalParticipatedAVConferenceMinutes);
            this.Property(x => x.TotalPlacedPSTNCalls);
            this.Property(x => x.TotalReceivedPSTNCalls);
            this.Property(x => x.TotalPlacedPSTNCallMinutes);
            this.Property(x => x.TotalReceivedPSTNCallMinutes);
            this.Property(x => x.TotalMessages);
            this.Property(x => x.TotalTransferedFiles);
        }
    }
}
