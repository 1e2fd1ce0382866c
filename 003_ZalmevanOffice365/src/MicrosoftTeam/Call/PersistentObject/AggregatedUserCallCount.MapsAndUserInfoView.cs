/*
 * Maps the AggregatedUserCallCount record to its database table and declares how its rows roll up
 * into reporting periods. The class mapping names the table, builds a five-field composite key and
 * maps each counter to a column, and createIndex adds a descending date index at most once per
 * tracker. The projection mapping names the same five key fields as period, scope, date and
 * grouping columns, then sums each counter except avgTimePerCall, which it averages. A separate
 * row class holds the same key and counters plus user profile fields, and its equality and hash
 * depend only on the key.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    public class AggregatedUserCallCountMap : ClassMapping<AggregatedUserCallCount>
    {
        /// <summary>
        /// Static and evaluated once, when the type initializes. Both the table mapping and
        /// createIndex read this field, so the index is always built on the mapped table and its
        /// name is derived from the table name.
        /// </summary>
        public static string tableName = "o365_call_record_" + StringUtil.CamelCaseToUnderscroreCase(typeof(AggregatedUserCallCount).Name);

        public AggregatedUserCallCountMap()
        {
            Table(tableName);
            // The key has five parts, so the table holds one row for each period, tenant, user,
            // type and date. A second row with the same five values is the same entity. The
            // projection below names exactly these five fields, and the view's Equals compares the
            // same five.
            ComposedId(map =>
            {
                map.Property(x => x.period);
                map.Property(x => x.tenantId);
                map.Property(x => x.userId);
                map.Property(x => x.type);
                map.Property(x => x.date);

            });
            // Each counter here has a matching Sum or Avg entry in
            // AggregatedUserCallCountAggregationMap, so a new counter needs an entry in both maps.
            Property(x => x.totalCallInitiated);
            Property(x => x.totalCallParticipated);
            Property(x => x.timeSpentInSecs);
            Property(x => x.initiatedToExternalUsersCallCount);

            Property(x => x.participationCountByExternalPresence);
            Property(x => x.participationCountByExternalInitiatedcalls);
            Property(x => x.initiatedtoExternalTimeInSecs);
            Property(x => x.participatedinExternalTimeInSecs);
            Property(x => x.participatedInExternalInitiatedTimeInSecs);

            Property(x => x.audioTimeInSecs);
            Property(x => x.videoTimeInSecs);
            Property(x => x.videoBasedScreenSharingTimeInSecs);
            Property(x => x.screenSharingTimeInSecs);
            Property(x => x.dataTimeInSecs);
            Property(x => x.audioGoodSessions);

            Property(x => x.audioPoorSessions);
            Property(x => x.videoGoodSessions);
            Property(x => x.videoPoorSessions);
            Property(x => x.vbssGoodSessions);
            Property(x => x.vbssPoorSessions);
            Property(x => x.voiceCallCount);
            Property(x => x.missedCallCount);
            Property(x => x.failedSessionCount);

            Property(x => x.midCallFailedSessionCount);
            Property(x => x.setupFailedSessionCount);
            Property(x => x.wifiSessionCount);
            Property(x => x.wiredSessionCount);
            Property(x => x.mobileNetworkSessionCount);
            Property(x => x.tunnelSessionCount);
            Property(x => x.androidSessionCount);
            Property(x => x.hololensSesionCount);

            Property(x => x.iosSessionCount);
            Property(x => x.ipPhoneSessionCount);
            Property(x => x.macOsSessionCount);
            Property(x => x.roomSystemSessionCount);
            Property(x => x.surfaceHubSessionCount);
            Property(x => x.webSessionCount);
            Property(x => x.windowsSessionCount);
            Property(x => x.wifiStrength1_10);

            Property(x => x.wifiStrength11_20);
            Property(x => x.wifiStrength21_50);
            Property(x => x.wifiStrength51_100);
            Property(x => x.wifiBandFrequency24GHz);
            Property(x => x.wifiBandFrequency50GHz);
            Property(x => x.wifiBandFrequency60GHz);
            Property(x => x.audioMuteEventSessionCount11_50);
            Property(x => x.audioMuteEventSessionCount51_100);

            Property(x => x.audioZeroVolumeEventSessionCount11_50);
            Property(x => x.audioZeroVolumeEventSessionCount51_100);
            // This is stored like the other counters, but the projection averages it instead of
            // summing it.
            Property(x => x.avgTimePerCall);
            Property(x => x.oneOnOneReceivedCallCount);
        }

        /// <summary>
        /// Returns true at once when the tracker reports no pending task. The index statement
        /// therefore runs only while the "DBIndex_AggregatedUserCallCount" tracker still has work
        /// pending.
        /// </summary>
        public static bool createIndex()
        {
            // Starts true and is combined with &=. A single false result from Execute makes the
            // whole call return false.
            bool isSuccess = true;

            BatchExecutionTracker tracker = new("DBIndex_AggregatedUserCallCount");
            if (!tracker.HasAnyPendingTask())
            {
                return true;
            }

            // The index is named by appending "_date" to the table name. Its only key is the
            // converted "date" column with " desc" appended, so entries are ordered newest first.
            isSuccess &= tracker.Execute(tableName + "_date", () => DBService.CreateIndex(tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase("date") + " desc" }, tableName + "_date"));

            // This line is reached whether Execute returned true or false.
            tracker.Done();
            return isSuccess;
        }

    }

    /// <summary>
    /// Defines how stored rows are projected into period rows. The constructor passes bgn to Map,
    /// which registers the definition.
    /// </summary>
    public class AggregatedUserCallCountAggregationMap : ProjectionMapping<AggregatedUserCallCount>
    {
        public AggregatedUserCallCountAggregationMap()
        {
            Map(bgn);
        }

        private void bgn()
        {
            // Declares only two period types, last 30 days and last 90 days.
            PeriodTypes(PeriodType.LAST_30_DAYS, PeriodType.LAST_90_DAYS);
            // The calls from here to the second GroupBy name the five composite-key fields. Each
            // produced row is therefore identified by period, tenant, date, user and type, which
            // matches the table key.
            Period(x => x.period, null);

            Scope(x => x.tenantId, null);
            Date(x => x.date, null);
            GroupBy(x => x.userId, null);
            GroupBy(x => x.type, null);
            // Each Sum combines one column across the rows being rolled up. For example, two rows
            // with totalCallInitiated 3 and 4 give 7 in the resulting row.
            Sum(x => x.totalCallInitiated, null);
            Sum(x => x.totalCallParticipated, null);
            Sum(x => x.timeSpentInSecs, null);
            Sum(x => x.initiatedToExternalUsersCallCount, null);

            Sum(x => x.participationCountByExternalPresence, null);
            Sum(x => x.participationCountByExternalInitiatedcalls, null);
            Sum(x => x.initiatedtoExternalTimeInSecs, null);
            Sum(x => x.participatedinExternalTimeInSecs, null);
            Sum(x => x.participatedInExternalInitiatedTimeInSecs, null);

            Sum(x => x.audioTimeInSecs, null);
            Sum(x => x.videoTimeInSecs, null);
            Sum(x => x.videoBasedScreenSharingTimeInSecs, null);
            Sum(x => x.screenSharingTimeInSecs, null);
            Sum(x => x.dataTimeInSecs, null);
            Sum(x => x.audioGoodSessions, null);

            Sum(x => x.audioPoorSessions, null);
            Sum(x => x.videoGoodSessions, null);
            Sum(x => x.videoPoorSessions, null);
            Sum(x => x.vbssGoodSessions, null);
            Sum(x => x.vbssPoorSessions, null);
            Sum(x => x.voiceCallCount, null);
            Sum(x => x.missedCallCount, null);
            Sum(x => x.failedSessionCount, null);

            Sum(x => x.midCallFailedSessionCount, null);
            Sum(x => x.setupFailedSessionCount, null);
            Sum(x => x.wifiSessionCount, null);
            Sum(x => x.wiredSessionCount, null);
            Sum(x => x.mobileNetworkSessionCount, null);
            Sum(x => x.tunnelSessionCount, null);
            Sum(x => x.androidSessionCount, null);
            Sum(x => x.hololensSesionCount, null);

            Sum(x => x.iosSessionCount, null);
            Sum(x => x.ipPhoneSessionCount, null);
            Sum(x => x.macOsSessionCount, null);
            Sum(x => x.roomSystemSessionCount, null);
            Sum(x => x.surfaceHubSessionCount, null);
            Sum(x => x.webSessionCount, null);
            Sum(x => x.windowsSessionCount, null);
            Sum(x => x.wifiStrength1_10, null);

            Sum(x => x.wifiStrength11_20, null);
            Sum(x => x.wifiStrength21_50, null);
            Sum(x => x.wifiStrength51_100, null);
            Sum(x => x.wifiBandFrequency24GHz, null);
            Sum(x => x.wifiBandFrequency50GHz, null);
            Sum(x => x.wifiBandFrequency60GHz, null);
            Sum(x => x.audioMuteEventSessionCount11_50, null);
            Sum(x => x.audioMuteEventSessionCount51_100, null);

            Sum(x => x.audioZeroVolumeEventSessionCount11_50, null);
            Sum(x => x.audioZeroVolumeEventSessionCount51_100, null);
            // This is the only Avg. If Avg takes a plain mean over rows, source values of 100 and
            // 200 give 150 rather than 300. The result is not recomputed from timeSpentInSecs and
            // the call counts.
            Avg(x => x.avgTimePerCall, null);
            Sum(x => x.oneOnOneReceivedCallCount, null);

        }
    }

    /// <summary>
    /// One row of the user view. It joins the aggregated call counters with per-user fields such as
    /// principal name, department, guest flag, domain, directory deletion flags and photo strings.
    /// Every property is virtual, which NHibernate needs in order to proxy the class.
    /// </summary>
    public class AggregatedUserCallCountUserInfoView
    {
        public virtual int period { get; set; }
        public virtual int tenantId { get; set; }
        public virtual string userId { get; set; }
        public virtual Guid userGuid { get; set; }
        public virtual int type { get; set; }
        public virtual DateTime date { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual string department { get; set; }
        public virtual bool isGuestUser { get; set; }

        public virtual int totalCallInitiated { get; set; }
        public virtual int totalCallParticipated { get; set; }
        /// <summary>
        /// A long, like the other time-based values in seconds, while the count values are int.
        /// </summary>
        public virtual long avgTimePerCall { get; set; }
        public virtual long timeSpentInSecs { get; set; }
        public virtual int initiatedToExternalUsersCallCount { get; set; }

        public virtual int participationCountByExternalPresence { get; set; }
        public virtual int participationCountByExternalInitiatedcalls { get; set; }
        public virtual long initiatedtoExternalTimeInSecs { get; set; }
        public virtual long participatedinExternalTimeInSecs { get; set; }
        public virtual long participatedInExternalInitiatedTimeInSecs { get; set; }

        public virtual long audioTimeInSecs { get; set; }
        public virtual long videoTimeInSecs { get; set; }
        public virtual long videoBasedScreenSharingTimeInSecs { get; set; }
        public virtual long screenSharingTimeInSecs { get; set; }
        public virtual long dataTimeInSecs { get; set; }

        /// <summary>
        /// The Unknown session counters below have no Property or Sum entry in the two maps shown.
        /// </summary>
        public virtual int audioPoorSessions { get; set; }
        public virtual int audioGoodSessions { get; set; }
        public virtual int audioUnknownSessions { get; set; }

        public virtual int videoPoorSessions { get; set; }
        public virtual int videoGoodSessions { get; set; }
        public virtual int videoUnknownSessions { get; set; }

        public virtual int vbssPoorSessions { get; set; }
        public virtual int vbssGoodSessions { get; set; }
        public virtual int vbssUnknownSessions { get; set; }

        public virtual int voiceCallCount { get; set; }
        public virtual int missedCallCount { get; set; }
        public virtual int failedSessionCount { get; set; }
        public virtual int midCallFailedSessionCount { get; set; }
        public virtual int setupFailedSessionCount { get; set; }

        public virtual int wifiSessionCount { get; set; }
        public virtual int wiredSessionCount { get; set; }
        public virtual int mobileNetworkSessionCount { get; set; }
        public virtual int tunnelSessionCount { get; set; }
        public virtual int androidSessionCount { get; set; }
        public virtual int hololensSesionCount { get; set; }

        public virtual int iosSessionCount { get; set; }
        public virtual int ipPhoneSessionCount { get; set; }
        public virtual int macOsSessionCount { get; set; }
        public virtual int roomSystemSessionCount { get; set; }
        public virtual int surfaceHubSessionCount { get; set; }
        public virtual int webSessionCount { get; set; }
        public virtual int windowsSessionCount { get; set; }
        public virtual int wifiStrength1_10 { get; set; }
        public virtual int wifiStrength11_20 { get; set; }

        public virtual int wifiStrength21_50 { get; set; }
        public virtual int wifiStrength51_100 { get; set; }
        public virtual int wifiBandFrequency24GHz { get; set; }
        public virtual int wifiBandFrequency50GHz { get; set; }
        public virtual int wifiBandFrequency60GHz { get; set; }
        public virtual int audioMuteEventSessionCount11_50 { get; set; }
        public virtual int audioMuteEventSessionCount51_100 { get; set; }

        public virtual int audioZeroVolumeEventSessionCount11_50 { get; set; }
        public virtual int audioZeroVolumeEventSessionCount51_100 { get; set; }

        /// <summary>
        /// From here down, the user fields sit beside the counters. The final counter,
        /// oneOnOneReceivedCallCount, is declared last.
        /// </summary>
        public virtual string userDomain { get; set; }
        public virtual bool aad_isDeleted { get; set; }
        public virtual bool aad_isSoftDeleted { get; set; }
        public virtual string photo48 { get; set; }
        public virtual string photo96 { get; set; }
        public virtual int oneOnOneReceivedCallCount { get; set; }

        /// <summary>
        /// Gives callers the view name kept on AggregatedUserCallCountUserInfoViewMap. The entity
        /// itself holds no name.
        /// </summary>
        public virtual string GetTableName() 
        {
            return AggregatedUserCallCountUserInfoViewMap.viewName;
        }

        /// <summary>
        /// Equality depends only on the five key fields: period, tenant, user, type and date.
        /// Counters and user details are ignored, so two loads of the same key compare equal even
        /// if their values differ. A null argument returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            AggregatedUserCallCountUserInfoView inf = (AggregatedUserCallCountUserInfoView)obj;
            // userId is a string, so == compares its text. Two separately loaded rows with the
            // same user text and the same other key values count as equal.
            if (period == inf.period && tenantId == inf.tenantId && userId == inf.userId && type == inf.type && date == inf.date)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Joins the same five key fields with "|" and hashes the joined string. Keys that are
        /// equal under Equals always build the same string and hash. For example, user "u1", tenant
        /// 5, period 2 and type 1 give "u1|5|2|1|" followed by the date text.
        /// </summary>
        public override int GetHashCode()
        {
            string id = userId + "|" + tenantId.ToString() + "|" + period.ToString() + "|" + type.ToString() + "|" + date.ToString();
            // String hash codes in .NET can differ between process runs. This value holds only
            // within one run, so it must not be stored.
            return id.GetHashCode();
        }
    }
}
