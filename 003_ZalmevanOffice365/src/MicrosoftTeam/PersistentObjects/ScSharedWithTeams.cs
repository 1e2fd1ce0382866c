/*
 * Records, for a team channel, another team it is shared with. Deserialized JSON fills the linked
 * team's id, tenant and name, and Transform then adds the host team and channel ids. Equality is
 * keyed on TenantId, partitionId, ChannelId and LinkedTeamId.
 */
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Newtonsoft.Json;
using NHibernate;
using System;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class ScSharedWithTeams : ReportsAPI, IPartitionRecord
    {

        public virtual Guid TeamId { get; set; }
        public virtual string ChannelId { get; set; }

        /// <summary>
        /// The JSON "id", "tenantId" and "displayName" describe the linked team, so they go to
        /// these Linked* fields, not to the inherited Id and TenantId.
        /// </summary>
        [JsonProperty("id")]
        public virtual Guid LinkedTeamId { get; set; }

        [JsonProperty("tenantId")]
        public virtual Guid LinkedTenantId { get; set; }

        [JsonProperty("displayName")]
        public virtual string LinkedTeamdisplayName { get; set; }

        public virtual bool isHostTeam { get; set; }      

        public virtual string GetTableName()
        {
            return ScSharedWithTeamsMap.tableName;
        }

        /// <summary>
        /// Expects a Teams and a TeamsChannels instance; any other type makes the casts throw.
        /// </summary>
        public override void Transform(object team, object channels)
        {
            TeamId = ((Teams)team).id;
            ChannelId = ((TeamsChannels)channels).id;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            else
            {
                // Casts without a type check before comparing the four key fields.
                ScSharedWithTeams t = (ScSharedWithTeams)obj;
                if (TenantId == t.TenantId && this.partitionId == t.partitionId && this.ChannelId == t.ChannelId && LinkedTeamId==t.LinkedTeamId)
                    return true;
                return false;
            }
        }

        public override int GetHashCode()
        {
            // Uses the same fields that Equals compares.
            return ((this.partitionId).ToString() + TenantId.ToString() + ChannelId+LinkedTeamId.ToString()).GetHashCode();
        }

    }
}
