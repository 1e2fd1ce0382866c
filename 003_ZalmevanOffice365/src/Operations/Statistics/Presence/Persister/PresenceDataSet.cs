/*
 * Holds one presence statistic: the organisation-wide seconds total, a user count and the
 * thumbnail users whose activity matches this set's chosen status. The nested Filter adds
 * NHibernate restrictions to each criteria it is given: users by principal name or id, activity
 * types as bit flags, and one calendar day. Query rows are then fed into
 * ApplyTotalOrgSecsAndUserCount for the totals and into AddUserIfActivityPresent or
 * AddFirstSeenData for users. Both of those add methods append to the shared ThumbnailUsers list.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using Zalmevan.Office365.Operations.Sync;
using HtmlAgilityPack;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect;
using NHibernate.Transform;
using NHibernate.Type;
using NHibernate.Util;
using Polly;
using System.Data;
using System.Dynamic;

namespace Zalmevan.Office365.Operations.Statistics.Presence.Persister
{
    public class PresenceDataSet
    {
        public class Filter
        {
            public List<PresenceActivityType> ActivityType;
            public List<string> userPrincipalName;
            public string UserId;
            public string Date;
            /// <summary>
            /// Names are resolved per tenant through UserIdCache, and any that give Guid.Empty are
            /// dropped. A non-empty UserId is parsed with Guid.Parse, so a malformed id throws
            /// FormatException before any criteria is changed.
            /// </summary>
            internal void ApplyUserIdFilter(int tenantId, params ICriteria[] criterias)
            {
                var ids = new List<Guid>();
                if (userPrincipalName != null)
                    ids.AddRange(userPrincipalName.Select(x => UserIdCache.Get(tenantId, x)).Where(x => x != Guid.Empty));

                if (!UserId.IsNullOrEmpty())
                    ids.Add(Guid.Parse(UserId));

                // If names are given but none resolves and no UserId is given, the empty restriction
                // matches no user. With no names and no UserId, every user of the tenant matches.
                if (ids.Any() || (userPrincipalName != null && userPrincipalName.Any()))
                    foreach (var criteria in criterias)
                    {
                        criteria.Add(Restrictions.In("UserId", ids));
                    }
            }
            /// <summary>
            /// Each criteria gets an OR over the chosen types, each one a SQL bitwise test on the
            /// activity column. For types valued 2 and 4, the test is (col &amp; 2) = 2 OR (col
            /// &amp; 4) = 4 and the return value is 6. A null or empty list adds nothing and
            /// returns null.
            /// </summary>
            internal PresenceActivityType? ApplyActivityType(params ICriteria[] criterias)
            {
                PresenceActivityType? toReurn = null;
                if (ActivityType != null && ActivityType.Any())
                {
                    foreach (var criteria in criterias)
                    {
                        Disjunction orRestrictions = Restrictions.Disjunction();
                        ActivityType.ForEach(x => orRestrictions.Add(NHibernate.Criterion.Expression.Sql($@"({"ActivityType".CamelCaseToUnderscroreCase()} & {(int)x}) = {(int)x}")));
                        criteria.Add(orRestrictions);
                    }
                    // The first type is OR-ed in a second time by the loop, which leaves the
                    // combined flags unchanged.
                    toReurn = ActivityType.FirstOrDefault();
                    ActivityType.ForEach(x => toReurn |= x);
                }
                return toReurn;
            }

            /// <summary>
            /// An empty Date means today at local midnight. Otherwise Convert.ToDateTime parses the
            /// string with the current culture and throws FormatException on text it cannot read.
            /// </summary>
            internal void ApplyDateFilter(int scopeId, params ICriteria[] criterias)
            {
                DateTime dateToFilter;
                if (Date.IsNullOrEmpty())
                    dateToFilter = DateTime.Now.Date;
                else { dateToFilter = Convert.ToDateTime(Date); }

                ApplyDateFiterStatic(scopeId, dateToFilter, criterias);
            }

            /// <summary>
            /// The date column is truncated to the day with PostgreSQL's date_trunc and compared
            /// for equality with dateToFilter, so a row matches only if dateToFilter falls exactly
            /// at midnight of that row's day.
            /// </summary>
            public static void ApplyDateFiterStatic(int scopeId, DateTime dateToFilter, params ICriteria[] criterias)
            {
                criterias.ForEach(x => x.Add(Restrictions.Eq(Projections.SqlProjection($"date_trunc('day',{"Date".CamelCaseToUnderscroreCase()})", new[] { "eweewf" }, new IType[] { NHibernateUtil.DateTime }), dateToFilter)));
            }
        }

        public class UserInfo
        {
            public virtual Guid userId { get; set; }
            public virtual string photo96 { get; set; }
            public virtual string userPrincipalName { get; set; }
            public virtual string displayName { get; set; }
            public virtual bool isShiftPredicted { get; set; }
        }
        /// <summary>
        /// Seconds spent in each presence status for one user, plus the user's combined activity
        /// flags, which start as unKnown.
        /// </summary>
        public class UserActivity
        {
            public PresenceActivityType activity = PresenceActivityType.unKnown;
            public long availableSeconds;
            public long awaySeconds;
            public long beRightBackSeconds;
            public long busySeconds;
            public long doNotDisturbSeconds;
            public long inACallSeconds;
            public long inAConferenceCallSeconds;
            public long inactiveDataSeconds;
            public long inAMeetingSeconds;
            public long offlineSeconds;
            public long offWorkSeconds;
            public long outOfOfficeSeconds;
            public long presenceUnknownSeconds;
            public long presentingDataSeconds;
            public long urgentInterruptionsOnlySeconds;
            public long availableIdleSeconds;
            public long busyIdleSeconds;
        }

        public virtual long userCount { get; set; }
        public virtual long aggregatedCount { get; set; }

        /// <summary>
        /// A delegate cannot be serialised, so both JSON serialisers are told to skip it.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore, JsonIgnore]
        public Func<UserActivity, long> activitySelectorByvalue;
        private PresenceActivityType activitySelectorByEnum;
        public long TotalOrgSeconds => aggregatedCount;
        public List<ThumbnailUserInfo> ThumbnailUsers = new();
        public HashSet<string> thumbnailUserIds = new();
        /// <summary>
        /// The selector picks the counter for this set's status from a UserActivity, and the enum
        /// is the matching flag.
        /// </summary>
        public PresenceDataSet(Func<UserActivity, long> activitySelector, PresenceActivityType activitySelectorByEnum)
        {
            activitySelectorByvalue = activitySelector;
            this.activitySelectorByEnum = activitySelectorByEnum;
        }
        /// <summary>
        /// A user is kept when the selected counter is positive or when the user's activity flags
        /// include this set's flag. It returns whether the user was added.
        /// </summary>
        internal bool AddUserIfActivityPresent(ThumbnailUserInfo user)
        {
            if ((activitySelectorByvalue.Invoke(user.activity) > 0) || user.activity.activity.HasFlag(activitySelectorByEnum))
            {
                ThumbnailUsers.Add(user);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same test as AddUserIfActivityPresent, but the count comes from the caller instead of
        /// the selector.
        /// </summary>
        internal bool AddFirstSeenData(ThumbnailUserInfo user, long num)
        {
            if ((num > 0) || user.activity.activity.HasFlag(activitySelectorByEnum))
            {
                ThumbnailUsers.Add(user);
                return true;
            }
            return false;
        }
        /// <summary>
        /// An index past the row's end leaves the earlier value untouched. For stat = [id, 3600,
        /// 12] with indices 1 and 2, aggregatedCount becomes 3600 and userCount becomes 12.
        /// </summary>
        internal void ApplyTotalOrgSecsAndUserCount(object[] stat, int aggregatedDataInd, int userCountInd)
        {
            if (aggregatedDataInd < stat.Length)
                aggregatedCount = Convert.ToInt64(stat[aggregatedDataInd]);
            if (userCountInd < stat.Length)
                userCount = Convert.ToInt32(stat[userCountInd]);
        }

        public class ThumbnailUserInfo
        {
            public UserInfo userInfo = new();
            public UserActivity activity = new();
            /// <summary>
            /// new Guid(string) throws FormatException if userId is not a valid GUID.
            /// </summary>
            public ThumbnailUserInfo(string userId, string photo96, string upn, string displayName)
            {
                userInfo.userId = new Guid(userId);
                userInfo.photo96 = photo96;
                userInfo.userPrincipalName = upn;
                userInfo.displayName = displayName;
            }
            public ThumbnailUserInfo(Guid userId)
            {
                userInfo.userId = userId;
            }
            /// <summary>
            /// Runs the action on this instance and returns it, so setup can be chained.
            /// </summary>
            public ThumbnailUserInfo Set(Action<ThumbnailUserInfo> set)
            {
                set.Invoke(this);
                return this;
            }
            public void ApplyUserInfo(Guid userId, string photo96, string upn, string displayName)
            {
                userInfo.userId = userId;
                userInfo.photo96 = photo96;
                userInfo.userPrincipalName = upn;
                userInfo.displayName = displayName;
            }
        }

        /// <summary>
        /// These are bit values, so they can be combined; AggregatedCount | ThumbnailUsers is 3.
        /// </summary>
        public enum DataPointer
        {
            AggregatedCount = 1 << 0,
            ThumbnailUsers = 1 << 1,
            shiftPrediction = 1 << 2
        }
    }
}
