/*
 * Holds one member of one team for the reports store and derives its stored fields from the raw
 * ones. Transform fills TeamId, T_roles, roleFlags, isExternalMember and extDomain. TeamMembersMap
 * then persists those derived fields rather than the roles list. Equals and GetHashCode use the
 * same four fields as the map's composite key, so equal objects match equal rows.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Models;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Wrappers;
using Microsoft.SharePoint.Client;
using NHibernate;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class TeamMembers : ReportsAPI, IPartitionRecord
    {

        public virtual long partitionId { get; set; }
        public virtual string id { get; set; }
        public virtual List<string> roles { get; set; }
        public virtual string displayName { get; set; }
        public virtual DateTime visibleHistoryStartDateTime { get; set; }
        public virtual Guid userId { get; set; }
        public virtual string email { get; set; }


        [JsonProperty("tenantId")]
        public virtual Guid tenantGuid { get; set; }

        public virtual Guid TeamId { get; set; }
        public virtual string T_roles { get; set; }


        public virtual bool isExternalMember { get; set; } = false;

        /// <summary>
        /// 1 - Owner, 2 - Guest, 3 - Member
        /// </summary>
        public virtual int roleFlags { get; set; }

        public virtual string extDomain { get; set; }

        public virtual string GetTableName()
        {
            return TeamMembersMap.tableName;
        }

        /// <summary>
        /// The steps run in order inside one try block. An exception, such as an unparsable team
        /// value or an external member whose email has no '@', is logged at info level and leaves
        /// every later field in this method unchanged.
        /// </summary>
        public override void Transform(object team,object channels)
        {
            try
            {
                TeamId = Guid.Parse(team.ToString());
                T_roles = roles?.ToJsonString();
                // Owner is checked before guest, so roles ["owner","guest"] give 1, ["guest"]
                // gives 2, and null or empty roles give 3. The test is a substring match on the
                // serialized T_roles text, not on individual entries.
                if (T_roles != null && (T_roles.Contains("owner") || T_roles.Contains("Owner")))
                {
                    roleFlags = 1;
                }
                else if (T_roles != null && T_roles.Contains("guest"))
                {
                    roleFlags = 2;
                }
                else
                {
                    roleFlags = 3;
                }
                if (!this.tenantGuid.Equals(ScopeInfoCache<TenantInfo>.GetScopeGuid(this.TenantId)))
                {
                    this.isExternalMember = true;
                }
                if (this.isExternalMember && email != null)
                {
                    this.extDomain = email.Split('@')[1];
                }
            }
            catch (Exception e) {
                Log.Info("TeamMember Transform" + e.ToJsonString());
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            else
            {
                if (obj is TeamMembers)
                {
                    TeamMembers member = (TeamMembers)obj;
                    if (this.TenantId == member.TenantId && this.partitionId == member.partitionId &&  this.TeamId == member.TeamId && this.id == member.id)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public override int GetHashCode()
        {
            return (this.partitionId.ToString() + this.TenantId.ToString() + this.TeamId.ToString() + this.id).GetHashCode();
        }

    }
}
