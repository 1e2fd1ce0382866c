/*
 * Holds Teams activity totals for one tenant and report date, and maps them to a table through
 * NHibernate by-code mapping, with tenant and report date as the composite key. The counts are
 * plain ints, so unset values read as zero and no null handling is done here. Equality and hashing
 * both use tenant and report date, the same values as the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using System.Net.Http;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class TeamsTeamActivityCounts : UsageReport
    {
        #region Fields
        public virtual List<TeamsTeamActivityCounts> userCounts { get; set; }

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


        #endregion

        #region Overridden Methods

        public override bool Equals(object obj)
        {
            try
            {
                // A wrong type throws and is caught, and a null fails the first pattern; each
                // gives false. The second pattern matches any non-null object, so it acts as a
                // plain reportDate comparison.
                var that = (TeamsTeamActivityCounts)obj;

                if ((that is { tenantId: var tenantId } && tenantId == this.tenantId)
                    && (that is { reportDate: var reportDate } && reportDate == this.reportDate))
                {
                    return true;
                }
            }
            catch (Exception) { }

            return false;
        }

        public override int GetHashCode()
        {
            // Joins tenant and report date with "|" before hashing, so objects that Equals treats
            // as equal get the same hash.
            return string.Join("|", new List<object>
            {
                tenantId,
                reportDate
            }).GetHashCode();
        }
        #endregion
    }

    public class TeamsTeamActivityCountsMap : ClassMapping<TeamsTeamActivityCounts>
    {
        /// <summary>
        /// The table name comes from UsageReport.tablePrefix plus the underscored class name, and
        /// is fixed once per type.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(TeamsTeamActivityCounts));

        public TeamsTeamActivityCountsMap()
        {
            Table(tableName);
            //Composite id type time
            ComposedId(map =>
            {
                // This key gives one row per tenant per report date; the counts below are ordinary
                // columns.
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);

            });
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
}
