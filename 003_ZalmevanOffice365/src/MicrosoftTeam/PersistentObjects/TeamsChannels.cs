/*
 * Models one Teams channel record and how it is filled and kept up to date for reporting.
 * Transform fills team-derived fields from a Teams object and decodes the membership type, plus
 * moderation settings for shared channels, into numeric codes. It also extracts the host team from
 * the channel's OData id to classify shared and external channels. GetTeamsChannel reads one
 * stored channel by tenant and channel id, and ChannelChangesByCM reacts to change-tracking
 * snapshots by deleting the stored channel when its isDeleted attribute becomes true. ScopeType,
 * ScopeId, Ids and Name are computed from other values and ignore writes, and equality rests on
 * TenantId, partitionId and id.
 */
using NHibernate;
using NHibernate.Criterion;

using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Office365.PersistentObjects;
using System.Dynamic;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;

using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.Office365.MicrosoftTeam.Data;
using Microsoft.Graph.Models;
using Newtonsoft.Json;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class TeamsChannels : ReportsAPI, IPartitionRecord, IEntity
    {
        #region Property
        /// <summary>
        /// Property
        /// </summary>
        public virtual string groupName { get; set; }
        public virtual string displayName { get; set; }
        public virtual string description { get; set; }
        public virtual string email { get; set; }
        public virtual string webUrl { get; set; }
        public virtual Guid TeamsId { get; set; }
        public virtual string teamsInternalId { get; set; }
        public virtual string membershipType { get; set; }
        public virtual bool? isFavoriteByDefault { get; set; }
        public virtual string id { get; set; }
        public virtual bool isArchived { get; set; }
        public virtual int tabsCount { get; set; }
        public virtual int totalMemberCount { get; set; }
        public virtual int ownerCount { get; set; }
        public virtual int memberCount { get; set; }
        public virtual int guestCount { get; set; }
        public virtual int membershipTypeCode { get; set; }
        public virtual bool isnonOwnerPrivateChannel { get; set; }
        public virtual bool isnonOwnerSharedChannel { get; set; }
        public virtual Dictionary<string, object> moderationSettings { get; set; }
        public virtual int userNewMessageRestriction { get; set; }
        public virtual int replyRestriction { get; set; }
        public virtual bool allowNewMessageFromBots { get; set; }
        public virtual bool allowNewMessageFromConnectors { get; set; }
        public virtual DateTime createdDateTime { get; set; }
        public virtual string filesFolderWebUrl { get; set; }
        public virtual string channelSiteUri { get; set; }

        [JsonProperty("@odata.id")]
        public virtual string odata { get; set; }
        public virtual int sharedChannelTypeCode { get; set; }
        public virtual int externalMemberCount { get; set; }
        public virtual bool isDeleted { get; set; }
        /// <summary>
        /// Equals Office365DelegationControl.Tenant.id for any nonzero TenantId and 0 otherwise.
        /// The setter discards writes, so the value always follows TenantId.
        /// </summary>
        public virtual int ScopeType
        {
            get
            {
                return (TenantId != 0) ? Office365.Operations.Delegation.Office365DelegationControl.Tenant.id : 0;
            }
            set
            {
                // no need to set this as it is calculated based on the other property
            }
        }
        /// <summary>
        /// Yields TenantId when ScopeType is the tenant scope, so a record with TenantId 7 has
        /// ScopeId 7 and one with TenantId 0 has ScopeId 0.
        /// </summary>
        public virtual int ScopeId
        {
            get
            {
                return (ScopeType == Office365.Operations.Delegation.Office365DelegationControl.Tenant.id) ? TenantId : 0;
            }
            set
            {
                // no need to set this as it is calculated based on the other property
            }
        }
        /// <summary>
        /// Computed by the IEntity Ids() call on this instance; writes are ignored.
        /// </summary>
        public virtual string Ids
        {
            get
            {
                return (this as IEntity).Ids();
            }
            set
            {
                // we need not set this property as this is just a representation using NHibernate mapping
            }
        }
        public virtual string Name
        {
            get
            {
                return displayName;
            }
            set
            {
                // we need not set this property as this is just a representation using NHibernate mapping
            }
        }
        public virtual Guid HostTeamId { get; set; }

        /// <summary>
        /// Bound to the JSON "tenantId" property as a Guid and kept separate from the integer
        /// TenantId. Transform compares it with the cached scope Guid for TenantId.
        /// </summary>
        [JsonProperty("tenantId")]
        public virtual Guid tenantGuid { get; set; }
        public virtual bool IsExternalChannel { get; set; }
        public virtual int InternalTeamCount { get; set; }
        public virtual int ExternalTeamCount { get; set; }
        #endregion

        public virtual string GetTableName() => TeamsChannelsMap.tableName;
        /// <summary>
        /// Returns the first stored channel whose TenantId and id match. If the fetch throws, it
        /// logs the exception and returns null.
        /// </summary>
        public static TeamsChannels GetTeamsChannel(int tenantId, string id)
        {
            try
            {
                return DBService.FetchDatabaseFirstItem<TeamsChannels>(
                                ((Restrictions.Eq("TenantId", tenantId)) && 
                                (Restrictions.Eq("id", id))), null);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }
        /// <summary>
        /// teamsObject must be a Teams instance. membershipType, moderationSettings, odata and
        /// tenantGuid must already be set on this record before the call, because the steps below
        /// read them.
        /// </summary>
        public override void Transform(object teamsObject, object channel)
        {
            Teams team = (Teams)teamsObject;
            TeamsId = team.id;
            teamsInternalId = team.internalId;
            groupName = team.displayName;
            try
            {
                // Upper-casing and then parsing with case ignored maps, for example, "private" to
                // PRIVATE. A null or unknown membershipType throws, and the outer catch handles
                // it.
                membershipTypeCode = (int)Enum.Parse(typeof(ChannelVisibility), (membershipType).ToUpperInvariant(), true);
                // Moderation values are decoded only for SHARED channels that have a settings
                // dictionary. All four keys must be present, or the KeyNotFoundException sends
                // control to the outer catch.
                if (membershipTypeCode == (int)ChannelVisibility.SHARED && moderationSettings != null)
                {
                    userNewMessageRestriction = (int)Enum.Parse(typeof(ChannelSettings), moderationSettings["userNewMessageRestriction"].ToString().ToUpperInvariant(), true);
                    replyRestriction = (int)Enum.Parse(typeof(ChannelSettings), moderationSettings["replyRestriction"].ToString().ToUpperInvariant(), true);
                    allowNewMessageFromBots = Convert.ToBoolean(moderationSettings["allowNewMessageFromBots"]);
                    allowNewMessageFromConnectors = Convert.ToBoolean(moderationSettings["allowNewMessageFromConnectors"]);
                }
                // Takes the segment after "teams": for an id shaped ".../teams/G/channels/C" it
                // yields G. If there is no "teams" segment, IndexOf returns -1 and the first
                // segment is taken instead.
                string hostTeamID = (odata.Split('/')[Array.IndexOf(odata.Split('/'), "teams") + 1]);
                // A host id that is not a Guid, or a failing scope lookup, is swallowed here so
                // that the membership classification below still runs. In that case HostTeamId and
                // IsExternalChannel keep their previous values.
                try
                {
                    HostTeamId = Guid.Parse(hostTeamID);

                    // The channel counts as external when the tenant Guid from the channel JSON
                    // differs from the Guid cached for this record's TenantId.
                    IsExternalChannel = (tenantGuid != ScopeInfoCache<Office365.Operations.Setup.Tenant.TenantInfo>.GetScopeGuid(TenantId)) ? true : false;

                }
                catch { }

                // The host segment is compared as text with TeamsId.ToString(), which is the
                // lowercase hyphenated form. A differing segment marks the channel HOSTED and a
                // match marks it HOST.
                if (membershipTypeCode == (int)ChannelVisibility.SHAREDWITHTEAM)
                {
                    if (hostTeamID != TeamsId.ToString())
                        sharedChannelTypeCode = (int)SharedChannelType.HOSTED;
                    else
                        sharedChannelTypeCode = (int)SharedChannelType.HOST;
                }
            }
            catch (Exception exp)
            {
                // membershipType may be null here; concatenation logs it as empty text.
                Log.Info("Missing Membership Type : " + membershipType);
                Log.Warn($"Exception Occured : {exp.GetBaseException()}");
                // Overrides any code assigned earlier in the try block; fields set before the
                // failure, such as TeamsId and groupName, keep their values.
                membershipTypeCode = (int)ChannelVisibility.UNKNOWN;
            }
        }
        /// <summary>
        /// Acts only on the isDeleted attribute (matched ignoring case), and only when its new
        /// value parses as true; any other attribute or a false value leaves the database
        /// untouched. bool.Parse throws for text other than true or false, and that exception is
        /// not caught here.
        /// </summary>
        public static void ChannelChangesByCM(object snapshotRow, string attributeName, object persistentRow)
        {
            var rowDataType = snapshotRow.GetType();
            // Properties are read through cached descriptors because snapshotRow's type is known
            // only at run time.
            var propertyDescriptors = PropertyDescriptorCollectionCache.Get(rowDataType);

            var newValue = propertyDescriptors.Find(SnapshotConfig.ATTRIBUTE_VALUE, false).GetValue(snapshotRow);

            if ((attributeName).Equals("isDeleted", StringComparison.OrdinalIgnoreCase))
            {
                var newVal = bool.Parse((newValue).ToString());
                if (newVal)
                {
                    // Without a loaded row, this deletes every TeamsChannels record matching the
                    // snapshot's TenantId, TeamsId and id. int.Parse and Guid.Parse throw if those
                    // values are missing or malformed.
                    if (persistentRow == null)
                    {
                        int tenantId = int.Parse(propertyDescriptors.Find("TenantId", false)?.GetValue(snapshotRow)?.ToString());
                        Guid teamsId = Guid.Parse(propertyDescriptors.Find("TeamsId", false)?.GetValue(snapshotRow)?.ToString());
                        string id = propertyDescriptors.Find("id", false)?.GetValue(snapshotRow)?.ToString();
                        var criterion = NHibernate.Criterion.Restrictions.And(NHibernate.Criterion.Restrictions.And(Restrictions.Eq("TenantId", tenantId), Restrictions.Eq("TeamsId", teamsId)), Restrictions.Eq("id", id));
                        DBService.DeleteDatabaseItemsByCriteria<TeamsChannels>(criterion);
                    }
                    else
                    {
                        // A loaded row is deleted directly.
                        DBService.Delete(persistentRow);
                    }
                }
            }

        }

        /// <summary>
        /// Null or any other type gives false; two TeamsChannels rows are equal when TenantId,
        /// partitionId and id all match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            else if (obj is TeamsChannels channel)
                if (TenantId == channel.TenantId && partitionId == channel.partitionId && id == channel.id)
                    return true;
            return false;
        }
        /// <summary>
        /// Concatenates the values without a separator. partitionId 1 with TenantId 23 and
        /// partitionId 12 with TenantId 3 both give text starting "123", so such rows share a hash
        /// while Equals still tells them apart.
        /// </summary>
        public override int GetHashCode() => (partitionId.ToString() + TenantId.ToString() + id).GetHashCode();
    }
}
