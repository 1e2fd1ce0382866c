/*
 * Defines a report record for members of an external team linked to a shared channel, plus its
 * NHibernate mapping. Transform copies the linked team's id and name from a ScSharedWithTeams
 * object and flattens roles into text and a role flag, using the same rule as channel members. The
 * composite key (TenantId, partitionId, id, ExternalTeamId) is repeated in Equals and GetHashCode,
 * so one person appears once per external team.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Newtonsoft.Json;
using NHibernate;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class ScSharedWithTeamMembers : ReportsAPI, IPartitionRecord
    {
        public virtual long partitionId { get; set; }

        /// <summary>
        /// The JSON "tenantId" GUID is stored here; the inherited int TenantId stays the
        /// sub-partition key.
        /// </summary>
        [JsonProperty("tenantId")]
        public virtual Guid tenantGuid { get; set; }

        public virtual string displayName { get; set; }

        public virtual Guid userId { get; set; }

        public virtual string email { get; set; }

        public virtual Guid ExternalTeamId { get; set; }        
        public virtual string ExternalTeamName { get; set; }
        public virtual List<string> roles { get; set; }
        public virtual string T_roles { get; set; }
        
        public virtual string id { get; set; }
        public virtual DateTime visibleHistoryStartDateTime { get; set; }
        public virtual int roleFlags { get; set; }

        public virtual string GetTableName()
        {
            return ScSharedWithTeamMembersMap.tableName;
        }

        /// <summary>
        /// Only the first argument is read, and it must be a ScSharedWithTeams or the cast throws.
        /// The team id and name it copies are part of the key and the stored columns.
        /// </summary>
        public override void Transform(object Externalteam, object channels)
        {
            ExternalTeamId = ((ScSharedWithTeams)Externalteam).LinkedTeamId;           
            ExternalTeamName = ((ScSharedWithTeams)Externalteam).LinkedTeamdisplayName;
            T_roles = roles?.ToJsonString();
            // Owner in either case gives 1, otherwise lowercase guest gives 2, and anything else,
            // including null roles, gives 3.
            if (T_roles != null && (T_roles.Contains("owner") || T_roles.Contains("Owner")))
                roleFlags = 1;
            else if (T_roles != null && T_roles.Contains("guest"))
                roleFlags = 2;
            else
                roleFlags = 3;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            else
            {
                if (obj is ScSharedWithTeamMembers)
                {
                    ScSharedWithTeamMembers t = (ScSharedWithTeamMembers)obj;
                    if (TenantId == t.TenantId && this.partitionId == t.partitionId && this.id == t.id && ExternalTeamId==t.ExternalTeamId)
                        return true;
                }
                return false;
            }
        }

        public override int GetHashCode()
        {
            // Same fields as Equals concatenated without separators, e.g. partitionId 5, TenantId
            // 12, id "a" plus the team Guid text.
            return ((this.partitionId).ToString() + TenantId.ToString() + id +ExternalTeamId.ToString()).GetHashCode();
        }

    }

    public class ScSharedWithTeamMembersMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<ScSharedWithTeamMembers>
    {
        public ScSharedWithTeamMembersMap()
        {
            this.Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.id);
                // ExternalTeamId is part of the key, so the same member id may appear once for
                // each linked team.
                map.Property(x => x.ExternalTeamId);

            });

            // roles is not mapped; it reaches the table only as T_roles.
            Property(x => x.ExternalTeamName);
            Property(x => x.tenantGuid);
            Property(x => x.displayName);
            Property(x => x.userId);
            Property(x => x.email);
            Property(x => x.T_roles, mapping => { mapping.Length(4001); });
            Property(x => x.roleFlags);
            Property(x => x.visibleHistoryStartDateTime);

        }

        public static string tableName = ReportsAPI.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ScSharedWithTeamMembers).Name);
    }
}
