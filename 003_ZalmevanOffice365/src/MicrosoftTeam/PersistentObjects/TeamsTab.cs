/*
 * Stores one Teams channel tab as a reporting record mapped with NHibernate. Transform fills the
 * tab from its owning team and channel, copies the configuration and teamsApp dictionaries into
 * JSON text fields, lifts four app fields out of teamsApp, and URL-decodes the display name. The
 * dictionaries themselves are not mapped, so only the values Transform writes reach the table.
 * TeamsTabMap names the table and declares a composite key of four parts.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class TeamsTab : ReportsAPI, IPartitionRecord
    {
        public virtual string groupName { get; set; }
        public virtual string channelName { get; set; }
        public virtual string displayName { get; set; }
        public virtual Guid id { get; set; }
        public virtual string webUrl { get; set; }
        /// <summary>
        /// configuration and teamsApp are kept in memory only; their persisted form is the T_
        /// string that follows each of them.
        /// </summary>
        public virtual Dictionary<string, object> configuration { get; set; }
        public virtual string T_configuration { get; set; }
        public virtual Dictionary<string, object> teamsApp { get; set; }
        public virtual string T_teamsApp { get; set; }
        public virtual string teamsAppId { get; set; }
        public virtual string externalId { get; set; }
        public virtual string teamsAppDisplayName { get; set; }
        public virtual string distributionMethod { get; set; }
        public virtual string channelId { get; set; }
        public virtual Guid GroupId { get; set; }
        public virtual int count { get; set; }

        public virtual string GetTableName()
        {
            return TeamsTabMap.tableName;
        }

        /// <summary>
        /// Both arguments are hard-cast, team to Teams and channels to TeamsChannels, so any other
        /// type throws InvalidCastException.
        /// </summary>
        public override void Transform(object team, object channels)
        {
            this.channelId = ((TeamsChannels)channels).id;
            this.channelName = ((TeamsChannels)channels).displayName;
            this.GroupId = ((Teams)team).id;
            this.groupName = ((Teams)team).displayName;
            // The null-conditional leaves the T_ strings null when a dictionary is absent.
            this.T_configuration = this.configuration?.ToJsonString(false);
            this.T_teamsApp = this.teamsApp?.ToJsonString(false);
            // A tab without teamsApp leaves the app fields unset. The four keys read below must be
            // present in the app data.
            if (this.teamsApp != null)
            {
                // Passes the app data through JSON again so that its values come back as strings
                // for the string fields below.
                var teamsAppData = this.teamsApp.ToJsonString(false).DeserializeFromJson<Dictionary<object, string>>(true, false);
                this.teamsAppId = teamsAppData["id"];
                this.externalId = teamsAppData["externalId"];
                this.teamsAppDisplayName = teamsAppData["displayName"];
                this.distributionMethod = teamsAppData["distributionMethod"];
            }
            // Decoding happens on every call, so calling Transform twice decodes twice. For
            // example, 'A%2520B' becomes 'A%20B' and then 'A B'.
            this.displayName = System.Web.HttpUtility.UrlDecode(this.displayName);
        }

        public override bool Equals(object obj)
        {
            // A null obj is unequal. Any other type throws at the cast below.
            if (obj == null) return false;
            TeamsTab _objCast = (TeamsTab)obj;
            // Compares tenant, partition and tab id only; channelId, which is part of the mapped
            // key, is not compared.
            if (this.TenantId == _objCast.TenantId && this.partitionId == _objCast.partitionId && this.id == _objCast.id) return true;
            else return false;
        }

        public override int GetHashCode()
        {
            // Concatenates partitionId, TenantId and id in that order with no separator, which
            // covers the same fields that Equals compares.
            return (this.partitionId.ToString() + this.TenantId.ToString() + this.id.ToString()).GetHashCode();
        }
    }

    public class TeamsTabMap : ClassMapping<TeamsTab>
    {
        /// <summary>
        /// The name is ReportsAPI.tablePrefix followed by CamelCaseToUnderscroreCase applied to
        /// "TeamsTab".
        /// </summary>
        public static string tableName = ReportsAPI.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(TeamsTab));

        public TeamsTabMap()
        {
            Table(tableName);
            // Rows are keyed by partition, tenant, channel and tab id together, so the same tab id
            // can be stored once for each channel.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.TenantId);
                map.Property(x => x.channelId);
                map.Property(x => x.id);
            });
            Property(x => x.groupName);
            Property(x => x.channelName);
            Property(x => x.GroupId);
            Property(x => x.displayName);
            // Long text columns get a length of 4001, and the JSON columns are given the same
            // length.
            Property(x => x.webUrl, mapping => mapping.Length(4001));
            Property(x => x.T_configuration, mapping => mapping.Length(4001));
            Property(x => x.T_teamsApp, mapping => mapping.Length(4001));
            Property(x => x.teamsAppId);
            Property(x => x.externalId);
            Property(x => x.teamsAppDisplayName);
            Property(x => x.distributionMethod);
            Property(x => x.count);
        }
    }
}
