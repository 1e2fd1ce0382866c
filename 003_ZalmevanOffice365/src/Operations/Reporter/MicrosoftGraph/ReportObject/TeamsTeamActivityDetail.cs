/*
 * Defines the Teams per-team activity report row and its NHibernate mapping to a table named from
 * UsageReport.tablePrefix plus the underscore-converted class name. A row is identified by
 * tenantId, reportRefreshDate and teamId in three places: the composite key, Equals and
 * GetHashCode. NHibernate compares composite identifiers through Equals and GetHashCode, so those
 * three places must stay in step. The mapped counters get their values from the unmapped details
 * list only when Transform runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;

using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class TeamsTeamActivityDetailMap : ClassMapping<TeamsTeamActivityDetail>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(TeamsTeamActivityDetail));
        public TeamsTeamActivityDetailMap()
        {
            Table(tableName);
            // These three key fields must stay the same as the ones compared in Equals and hashed
            // in GetHashCode.
            ComposedId(map => {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportRefreshDate);
                map.Property(x => x.teamId);
            });

            Property(x => x.teamName);            
            Property(x => x.teamType);
            Property(x => x.lastActivityDate);
            Property(x => x.isDeleted);
            Property(x => x.activeSharedChannels);
            Property(x => x.activeExternalUsers);
            Property(x => x.activeUsers);
            Property(x => x.activeChannels);
            Property(x => x.channelMessages);
            Property(x => x.reactions);
            Property(x => x.meetingsOrganized);
            Property(x => x.postMessages);
            Property(x => x.replyMessages);
            Property(x => x.urgentMessages);
            Property(x => x.mentions);
            Property(x => x.guests);
        }
    }

    public class TeamsTeamActivityDetail : UsageReport
    {
        public virtual Guid teamId { get; set; }

        public virtual String teamName { get; set; }

        public virtual DateTime? lastActivityDate { get; set; }

        public virtual String teamType { get; set; }

        public virtual bool isDeleted { get; set; }

        /// <summary>
        /// Not mapped to any column; only the counters that Transform copies out of it are stored.
        /// </summary>
        public virtual List<Dictionary<String, int>> details { get; set; }

        // values in the details list of class Dictionary<String, int>
        public virtual int activeSharedChannels { get; set; }

        public virtual int activeExternalUsers { get; set; }

        public virtual int activeUsers { get; set; }

        public virtual int activeChannels { get; set; }

        public virtual int channelMessages { get; set; }

        public virtual int reactions { get; set; }

        public virtual int meetingsOrganized { get; set; }

        public virtual int postMessages { get; set; }

        public virtual int replyMessages { get; set; }

        public virtual int urgentMessages { get; set; }

        public virtual int mentions { get; set; }

        public virtual int guests { get; set; }

        // id 자리에 tenantId, reportRefreshDate, teamId가 들어가야 함
        public override bool Equals(object obj)
        {
            // Any exception inside returns false, including InvalidCastException when obj is some
            // other type, or a NullReferenceException reached after the null-conditional first
            // comparison.
            try
            {
                var other = (TeamsTeamActivityDetail)obj;
                return ((other?.tenantId == this.tenantId)
                    && other.reportRefreshDate == this.reportRefreshDate
                    && other.teamId == this.teamId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // id의 hash로 진행
        public override int GetHashCode()
        {
            
            // Joins the same three fields that Equals compares with "|" separators, so objects
            // that Equals treats as the same give the same string and therefore the same hash.
            var RepresentativeKey = tenantId + "|" + reportRefreshDate + "|" + teamId;
            return RepresentativeKey.GetHashCode();
        }

        // details에서 필요한 데이터만 가져오기
        public override void Transform()
        {
            // Each dictionary overwrites all twelve counters, so with several entries the last one
            // wins. An empty list leaves the counters unchanged, a missing key throws
            // KeyNotFoundException, and a null list makes foreach throw NullReferenceException.
            foreach (Dictionary<String, int> map in details)
            {
                activeSharedChannels = map["activeSharedChannels"];
                activeExternalUsers = map["activeExternalUsers"];
                activeUsers = map["activeUsers"];
                activeChannels = map["activeChannels"];
                channelMessages = map["channelMessages"];
                reactions = map["reactions"];
                meetingsOrganized = map["meetingsOrganized"];
                postMessages = map["postMessages"];
                replyMessages = map["replyMessages"];
                urgentMessages = map["urgentMessages"];
                mentions = map["mentions"];
                guests = map["guests"];
            }
        }
    }
}
