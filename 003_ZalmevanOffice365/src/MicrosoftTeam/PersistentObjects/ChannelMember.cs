/*
 * Defines a per-channel member record for reports and its NHibernate mapping. Transform fills a
 * deserialized member from its team and channel: it copies their ids and names, stores the roles
 * as text with a numeric role flag, and marks members from another tenant as external. The
 * composite key (TenantId, partitionId, id, channelId) is the same in the mapping, Equals and
 * GetHashCode, so each member is one row per channel.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Newtonsoft.Json;
using NHibernate;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class ChannelMembers : ReportsAPI, IPartitionRecord
    {
        public virtual long partitionId { get; set; }

        /// <summary>
        /// The JSON "tenantId" value is a GUID and lands here, not in the inherited integer
        /// TenantId, which is the sub-partition key.
        /// </summary>
        [JsonProperty("tenantId")]
        public virtual Guid tenantGuid { get; set; }

        public virtual string displayName { get; set; }

        public virtual Guid userId { get; set; }

        public virtual string email { get; set; }

        public virtual string channelId { get; set; }
        public virtual string channelName { get; set; }
        public virtual Guid GroupId { get; set; }
        public virtual string groupName { get; set; }
        /// <summary>
        /// Not mapped; only its serialized form in T_roles reaches the table.
        /// </summary>
        public virtual List<string> roles { get; set; }
        public virtual string T_roles { get; set; }
        public virtual string id { get; set; }
        public virtual DateTime visibleHistoryStartDateTime { get; set; }
        public virtual bool isExternalMember { get; set; }
        public virtual int roleFlags { get; set; }
        public virtual string extDomain { get; set; }

        public virtual string GetTableName()
        {
            return ChannelMembersMap.tableName;
        }

        /// <summary>
        /// Expects a Teams and a TeamsChannels instance; any other argument type makes the casts
        /// throw InvalidCastException. This is the only shown code that sets T_roles, roleFlags,
        /// isExternalMember and extDomain.
        /// </summary>
        public override void Transform(object team, object channels)
        {
            GroupId = ((Teams)team).id;
            groupName = ((Teams)team).displayName;
            channelId = ((TeamsChannels)channels).id;
            channelName = ((TeamsChannels)channels).displayName;
            T_roles = roles?.ToJsonString();            
            // Substring test on the serialized roles, with owner (either case) checked before
            // guest: ["owner","guest"] gives 1, ["guest"] gives 2, and null roles or an empty list
            // give 3.
            if (T_roles != null && (T_roles.Contains("owner") || T_roles.Contains("Owner")))
                roleFlags = 1;
            else if (T_roles != null && T_roles.Contains("guest"))
                roleFlags = 2;
            else
                roleFlags = 3;
            // Only ever sets true; a record already marked external stays external even when the
            // GUIDs match.
            if(tenantGuid!= ScopeInfoCache<TenantInfo>.GetScopeGuid(TenantId, false))
                isExternalMember = true;
            if (isExternalMember && email!= null)
                extDomain =email.Split('@')[1];

        }

        /// <summary>
        /// Equality uses TenantId, partitionId, id and channelId, matching the mapped key.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            else
            {
                if (obj is ChannelMembers)
                {
                    ChannelMembers t = (ChannelMembers)obj;
                    if (TenantId == t.TenantId && this.partitionId == t.partitionId && this.id == t.id && this.channelId == t.channelId )
                        return true;
                }
                return false;
            }
        }

        public override int GetHashCode()
        {
            // Uses the same four fields as Equals, joined without separators; e.g. partitionId 5,
            // TenantId 12, id "a" and channelId "c" hash the string "512ac".
            return ((this.partitionId).ToString() + TenantId.ToString() + id + channelId).GetHashCode();
        }

    }

    public class ChannelMembersMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<ChannelMembers>
    {
        public ChannelMembersMap()
        {
            this.Table(tableName);

            // NHibernate composite key, kept consistent with the Equals and GetHashCode overrides,
            // which compare the same four properties.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.id);
                map.Property(x => x.channelId);

            });



            Property(x => x.tenantGuid);            
            Property(x => x.channelName);
            Property(x => x.GroupId);
            Property(x => x.groupName);           
            Property(x => x.displayName);           
            Property(x => x.userId);
            Property(x => x.email);            
            Property(x => x.T_roles, mapping => { mapping.Length(4001); });
            Property(x => x.roleFlags);
            Property(x => x.visibleHistoryStartDateTime);
            Property(x => x.isExternalMember);
            Property(x => x.extDomain);

        }

        /// <summary>
        /// Built the same way as ReportsAPI.GetTableName(typeof(ChannelMembers)), so it carries the
        /// shared report prefix.
        /// </summary>
        public static string tableName = ReportsAPI.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ChannelMembers).Name);
    }
}
