/*
 * Represents one Microsoft Teams team as a stored report row, built from Graph JSON and filled in
 * further from its directory group. The static constructor registers a JSON parser for the "Teams"
 * key with GraphClient. Transform receives the matching group object and does three things: it
 * turns the team's settings dictionaries into JSON text columns and boolean columns, adds disabled
 * settings and enabled guest settings to the ModifiedSettings bitmask, and copies group attributes
 * and member counts. The static helpers work on stored data. One writes per-group counts of
 * enabled guests into the group table. One deletes a team when a change snapshot marks it deleted.
 * One loads a team by tenant and id. Equals and GetHashCode both use TenantId, partitionId and id.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam;
using Zalmevan.Office365.MicrosoftTeam.Data;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence;
using Group = Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.GroupsDetails;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class Teams : ReportsAPI, IPartitionRecord
    {
        /// <summary>
        /// Runs once, before the first use of the Teams type. The "Teams" parsing function is
        /// therefore registered with GraphClient only after some code first touches this class.
        /// </summary>
        static Teams()
        {
            GraphClient.RegisterParsingFunction("Teams", PreParsingHandler);
        }
        /// <summary>
        /// Returns null instead of throwing when Newtonsoft cannot map the JSON onto Teams. The
        /// exception is discarded without logging, so callers must treat null as a row that failed
        /// to parse.
        /// </summary>
        public static Teams PreParsingHandler(string value)
        {
            try
            {
                var instance = JsonConvert.DeserializeObject<Teams>(value);
                return instance;
            }
            catch (Exception)
            {
                return null;
            }
        }
        public virtual Guid id { get; set; }
        public virtual DateTime? deletedDateTime { get; set; }
        public virtual bool? isAssignableToRole { get; set; }
        public virtual string securityIdentifier { get; set; }
        public virtual string classification { get; set; }
        public virtual DateTime? createdDateTime { get; set; }
        /// <summary>
        /// Filled only from JSON. The matching creationOptionsFlag is not computed from this list;
        /// Transform copies it from the group.
        /// </summary>
        public virtual List<string> creationOptions { get; set; }
        public virtual long creationOptionsFlag { get; set; }
        public virtual string description { get; set; }
        public virtual string displayName { get; set; }
        public virtual List<string> groupTypes { get; set; }
        public virtual long groupTypesFlag { get; set; }
        public virtual string mail { get; set; }
        public virtual bool mailEnabled { get; set; }
        public virtual string mailNickName { get; set; }
        public virtual DateTime? onPremisesLastSyncDateTime { get; set; }
        public virtual string onPremisesSecurityIdentifier { get; set; }
        public virtual bool? onPremisesSyncEnabled { get; set; }
        public virtual string preferredDataLocation { get; set; }
        public virtual List<string> proxyAddresses { get; set; }
        /// <summary>
        /// Transform sets this from the group's proxyAddresses, not from this class's
        /// proxyAddresses list. It stays null when the group has none.
        /// </summary>
        public virtual string T_proxyAddresses { get; set; }
        public virtual DateTime? renewedDateTime { get; set; }
        public virtual List<object> resourceBehaviorOptions { get; set; }
        public virtual long resourceBehaviorOptionsFlag { get; set; }
        public virtual List<string> resourceProvisioningOptions { get; set; }
        public virtual long resourceProvisioningOptionsFlag { get; set; }
        public virtual bool securityEnabled { get; set; }
        public virtual string visibility { get; set; }
        public virtual List<object> onPremisesProvisioningErrors { get; set; }
        public virtual string T_onPremisesProvisioningErrors { get; set; }
        public virtual string onPremisesDomainName { get; set; }
        public virtual string onPremisesNetBiosName { get; set; }
        public virtual string onPremisesSamAccountName { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual int ownersCount { get; set; }
        public virtual int memberCount { get; set; }
        public virtual int externalUsercount { get; set; }
        public virtual int totalMemberCount { get; set; }
        public virtual string internalId { get; set; }
        public virtual string specialization { get; set; }
        public virtual string webUrl { get; set; }
        public virtual bool isArchived { get; set; }
        /// <summary>
        /// Raw Graph settings keyed by setting name, with string values. Transform stores the whole
        /// dictionary as JSON in t_DiscoverySettings and reads single keys into boolean columns.
        /// </summary>
        public virtual Dictionary<string, string> discoverySettings { get; set; }
        public virtual string t_DiscoverySettings { get; set; }
        public virtual bool showInTeamsSearchAndSuggestions { get; set; }
        public virtual Dictionary<string, string> memberSettings { get; set; }
        public virtual string t_MemberSettings { get; set; }
        public virtual bool allowCreateUpdateChannels { get; set; }
        public virtual bool allowCreatePrivateChannels { get; set; }
        public virtual bool allowDeleteChannels { get; set; }
        public virtual bool allowAddRemoveApps { get; set; }
        public virtual bool allowCreateUpdateRemoveTabs { get; set; }
        public virtual bool allowCreateUpdateRemoveConnectors { get; set; }
        public virtual Dictionary<string, string> guestSettings { get; set; }
        public virtual string t_GuestSettings { get; set; }
        /// <summary>
        /// Filled from the guestSettings keys allowCreateUpdateChannels and allowDeleteChannels.
        /// These share their names with member settings, so the properties carry a Guest prefix to
        /// keep them apart.
        /// </summary>
        public virtual bool allowGuestCreateUpdateChannels { get; set; }
        public virtual bool allowGuestDeleteChannels { get; set; }
        public virtual Dictionary<string, string> messagingSettings { get; set; }
        public virtual string t_MessagingSettings { get; set; }
        public virtual bool allowUserEditMessages { get; set; }
        public virtual bool allowUserDeleteMessages { get; set; }
        public virtual bool allowOwnerDeleteMessages { get; set; }
        public virtual bool allowTeamMentions { get; set; }
        public virtual bool allowChannelMentions { get; set; }
        public virtual Dictionary<string, string> funSettings { get; set; }
        public virtual string t_FunSettings { get; set; }
        public virtual bool allowGiphy { get; set; }
        /// <summary>
        /// Copied from funSettings as the raw string, not converted to a boolean like the other fun
        /// settings.
        /// </summary>
        public virtual string giphyContentRating { get; set; }
        public virtual bool allowStickersAndMemes { get; set; }
        public virtual bool allowCustomMemes { get; set; }

        public virtual bool isMembershipLimitedToOwners { get; set; }
        public virtual int privateChannel { get; set; }
        public virtual int sharedChannel { get; set; }
        public virtual int hostedSharedChannel { get; set; }
        public virtual int incomingSharedChannel { get; set; }
        public virtual int publicChannel { get; set; }
        public virtual int favouriteChannel { get; set; }
        public virtual int channelCount { get; set; }
        public virtual int appsCount { get; set; }
        /// <summary>
        /// Holds the numeric value of the TeamsVisibility member whose name matches visibility, or
        /// 0 when the name does not parse.
        /// </summary>
        public virtual int visibilityCode { get; set; }
        public virtual int nonOwnerPrivateChannelsCount { get; set; }
        public virtual int nonOwnerSharedChannelsCount { get; set; }
        /// <summary>
        /// Built by Transform with bitwise OR only. It gains one TeamsSettings bit for each
        /// discovery, fun, member or messaging setting that is off, and one for each guest setting
        /// that is on. Bits are never cleared there, so the result also keeps any bits the property
        /// held before Transform ran.
        /// </summary>
        public virtual Int64 ModifiedSettings { get; set; }
        /// <summary>
        /// Set by Transform only when the group's creationOptions holds one exact entry. Otherwise
        /// it keeps its prior value.
        /// </summary>
        public virtual string SharePointSiteName { get; set; }
        public virtual Dictionary<string, int> summary { get; set; }
        /// <summary>
        /// Transform stores the summary dictionary here as JSON without splitting it into separate
        /// columns.
        /// </summary>
        public virtual string t_summary { get; set; }
        /// <summary>
        /// The table name comes from the mapping class TeamsMap, so it can only be changed there.
        /// </summary>
        public virtual string GetTableName()
        {
            return TeamsMap.tableName;
        }

        /// <summary>
        /// Works in a fixed order: settings dictionaries first, then group attributes. Everything
        /// sits in one try block. The first failure, such as a missing dictionary key, a null
        /// dictionary or a group argument that is not GroupsDetails, is logged, and every later
        /// assignment is skipped. The row is left partly filled.
        /// </summary>
        public override void Transform(object group, object channels)
        {
            try
            {
                t_DiscoverySettings = discoverySettings.ToJsonString();

                // Only the exact lowercase string "true" counts as true. A value of "True" reads
                // as false and sets the bit below. A missing key makes the indexer throw, which
                // jumps to the outer catch.
                this.showInTeamsSearchAndSuggestions = discoverySettings["showInTeamsSearchAndSuggestions"] == "true" ? true : false;

                // Parsing a member's own name with Enum.Parse returns that same member, so this
                // step just ORs in the showInTeamsSearchAndSuggestions flag value. The same
                // pattern repeats for every setting below.
                if (!this.showInTeamsSearchAndSuggestions)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.showInTeamsSearchAndSuggestions.ToString());

                this.t_FunSettings = funSettings.ToJsonString();
                this.allowGiphy = funSettings["allowGiphy"] == "true" ? true : false;
                this.giphyContentRating = funSettings["giphyContentRating"];
                this.allowStickersAndMemes = funSettings["allowStickersAndMemes"] == "true" ? true : false;
                this.allowCustomMemes = funSettings["allowCustomMemes"] == "true" ? true : false;

                // Each fun flag that is off adds its own bit. For example, allowGiphy "false" with
                // the other two "true" adds only the allowGiphy bit.
                if (!this.allowGiphy)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowGiphy.ToString());
                if (!this.allowStickersAndMemes)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowStickersAndMemes.ToString());
                if (!this.allowCustomMemes)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowCustomMemes.ToString());


                // The guest bits are the reverse of the rest: a bit is added when the guest
                // permission is on. For example, guests allowed to create channels but not delete
                // them add only the allowGuestCreateUpdateChannels bit.
                this.t_GuestSettings = guestSettings.ToJsonString(); ;
                this.allowGuestCreateUpdateChannels = guestSettings["allowCreateUpdateChannels"] == "true" ? true : false;
                this.allowGuestDeleteChannels = guestSettings["allowDeleteChannels"] == "true" ? true : false;

                if (this.allowGuestCreateUpdateChannels)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowGuestCreateUpdateChannels.ToString());
                if (this.allowGuestDeleteChannels)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowGuestDeleteChannels.ToString());


                // All six member keys must be present, or the indexer throws before any member bit
                // is set. Each permission that is off adds its bit. For example,
                // allowDeleteChannels "false" with the others "true" adds just that one bit.
                this.t_MemberSettings = memberSettings.ToJsonString(); ;
                this.allowCreateUpdateChannels = memberSettings["allowCreateUpdateChannels"] == "true" ? true : false;
                this.allowDeleteChannels = memberSettings["allowDeleteChannels"] == "true" ? true : false;
                this.allowAddRemoveApps = memberSettings["allowAddRemoveApps"] == "true" ? true : false;
                this.allowCreateUpdateRemoveTabs = memberSettings["allowCreateUpdateRemoveTabs"] == "true" ? true : false;
                this.allowCreateUpdateRemoveConnectors = memberSettings["allowCreateUpdateRemoveConnectors"] == "true" ? true : false;
                this.allowCreatePrivateChannels = memberSettings["allowCreatePrivateChannels"] == "true" ? true : false;

                if (!this.allowCreatePrivateChannels)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowCreatePrivateChannels.ToString());
                if (!this.allowCreateUpdateChannels)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowCreateUpdateChannels.ToString());
                if (!this.allowDeleteChannels)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowDeleteChannels.ToString());
                if (!this.allowAddRemoveApps)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowAddRemoveApps.ToString());
                if (!this.allowCreateUpdateRemoveTabs)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowCreateUpdateRemoveTabs.ToString());
                if (!this.allowCreateUpdateRemoveConnectors)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowCreateUpdateRemoveConnectors.ToString());


                // Works like the member settings: each of the five messaging permissions adds its
                // bit when its value is anything other than "true".
                this.t_MessagingSettings = messagingSettings.ToJsonString(); ;
                this.allowUserEditMessages = messagingSettings["allowUserEditMessages"] == "true" ? true : false;
                this.allowUserDeleteMessages = messagingSettings["allowUserDeleteMessages"] == "true" ? true : false;
                this.allowOwnerDeleteMessages = messagingSettings["allowOwnerDeleteMessages"] == "true" ? true : false;
                this.allowTeamMentions = messagingSettings["allowTeamMentions"] == "true" ? true : false;
                this.allowChannelMentions = messagingSettings["allowChannelMentions"] == "true" ? true : false;

                if (!this.allowUserEditMessages)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowUserEditMessages.ToString());
                if (!this.allowUserDeleteMessages)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowUserDeleteMessages.ToString());
                if (!this.allowOwnerDeleteMessages)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowOwnerDeleteMessages.ToString());
                if (!this.allowTeamMentions)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowTeamMentions.ToString());
                if (!this.allowChannelMentions)
                    ModifiedSettings = ModifiedSettings | (Int64)Enum.Parse(typeof(TeamsSettings), TeamsSettings.allowChannelMentions.ToString());

                this.t_summary = summary.ToJsonString();

                // The cast throws unless group is a GroupsDetails or a type derived from it. In
                // that case the outer catch is reached before any group field is copied, but the
                // settings work above is kept.
                var gr = (Group)group;

                this.deletedDateTime = gr.deletedDateTime;
                this.isAssignableToRole = gr.isAssignableToRole;
                this.createdDateTime = gr.createdDateTime;
                this.securityIdentifier = gr.securityIdentifier;
                this.groupTypesFlag = gr.groupTypesFlag;
                this.mail = gr.mail;
                this.mailEnabled = gr.mailEnabled;
                this.mailNickName = gr.mailNickname;
                this.onPremisesLastSyncDateTime = gr.onPremisesLastSyncDateTime;
                this.onPremisesSecurityIdentifier = gr.onPremisesSecurityIdentifier;
                this.onPremisesSyncEnabled = gr.onPremisesSyncEnabled;
                this.preferredDataLocation = gr.preferredDataLocation;
                this.T_proxyAddresses = gr.proxyAddresses?.ToJsonString();
                this.renewedDateTime = gr.renewedDateTime;
                this.resourceBehaviorOptionsFlag = gr.resourceBehaviorOptionsFlag;
                this.resourceProvisioningOptionsFlag = gr.resourceProvisioningOptionsFlag;
                this.securityEnabled = gr.securityEnabled;
                this.visibility = gr.visibility;
                // Owner, member and guest counts are copied as the group holds them. They are not
                // recounted here.
                this.ownersCount = gr.activeOwners;
                this.memberCount = gr.activeMembers;
                this.externalUsercount = gr.activeGuestUsers;
                // Guests are left out. For example, 2 owners, 10 members and 3 guests give a
                // totalMemberCount of 12.
                this.totalMemberCount = this.ownersCount + this.memberCount;

                /* Visibility code */
                try
                {
                    // The name is matched without regard to case. An unrecognised name throws and
                    // ends in the catch below with code 0. This inner try keeps a bad visibility
                    // name from skipping the remaining group fields.
                    this.visibilityCode = (int)Enum.Parse(typeof(TeamsVisibility), visibility.ToUpperInvariant(), true);
                }
                catch (Exception ex)
                {
                    Log.Info("Missing Visibility : " + visibility.ToString());
                    Log.Warn("Exception Occured : " + ex.GetBaseException());
                    this.visibilityCode = 0;
                }

                this.T_onPremisesProvisioningErrors = gr.onPremisesProvisioningErrors?.ToJsonString();
                this.onPremisesDomainName = gr.onPremisesDomainName;
                this.onPremisesNetBiosName = gr.onPremisesNetBiosName;
                this.onPremisesSamAccountName = gr.onPremisesSamAccountName;
                this.creationOptionsFlag = gr.creationOptionsFlag;

                // List.Contains needs an exact, case-sensitive match. The name comes from this
                // team's displayName, not from the group.
                if (gr.creationOptions != null)
                    if (gr.creationOptions.Contains("SPSiteLanguage:1033"))
                        this.SharePointSiteName = this.displayName;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        }


        /// <summary>
        /// For one tenant, counts the enabled guest members of each group and writes each count
        /// into the group table's active guest users column, with one SQL UPDATE per group. A group
        /// with no enabled guest gets no result row, so its stored count is left as it was and is
        /// not reset to 0. Any failure is logged and stops the loop. Updates already executed are
        /// not rolled back here.
        /// </summary>
        public static void UpdateExternalUserCountForTeams(int tenantId)
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    var groupIdPropertyName = "groupId";
                    // Projects groupId as a GROUP BY column plus a row count. Each result is
                    // therefore an object array holding the groupId at index 0 and the count at
                    // index 1, as read below.
                    var projectionList = Projections.ProjectionList()
                                                   .Add(Projections.GroupProperty(groupIdPropertyName))
                                                   .Add(Projections.RowCount());

                    // All three conditions must hold for a row to be counted: the given tenant, a
                    // guest user and an enabled account.
                    var junction = new Conjunction().Add(Restrictions.Eq("tenantId", tenantId))
                                                              .Add(Restrictions.Eq("isGuestUser", true))
                                                              .Add(Restrictions.Eq("accountEnabled", true));

                    var guestCounts = DBService.FetchDatabaseItemsByProjection<GroupMembersView>(junction, projectionList).Cast<object>().ToList();
                    foreach (var countObj in guestCounts)
                    {
                        var guestCountForGroup = (object[])countObj;
                        // Skips null or empty result rows, so a missing projection never reaches
                        // the index reads.
                        if (guestCountForGroup != null && guestCountForGroup.Length != 0)
                        {
                            // The table name comes from DirectoryObject for the Group type. Column
                            // names come from property names through CamelCaseToUnderscroreCase,
                            // so the table's columns must follow that naming. The count is
                            // inserted as a bare number and the group id as a quoted literal.
                            var groupsQuery = $"update {Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject.GetTableName(typeof(Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Group))} set {StringUtil.CamelCaseToUnderscroreCase("activeGuestUsers")} = {guestCountForGroup[1]} where {StringUtil.CamelCaseToUnderscroreCase("tenantId")} = {tenantId} and {StringUtil.CamelCaseToUnderscroreCase("objectId")} = '{guestCountForGroup[0]}'";
                            var groupQueryList = session.CreateSQLQuery(groupsQuery);
                            var exportedGroupsCount = groupQueryList.ExecuteUpdate();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception in External User Count Updation");
                Log.Warn($"{ex.GetBaseException()}");
            }
        }

        /// <summary>
        /// Handles a change-tracking update for one attribute. It acts only when attributeName is
        /// isDeleted, in any letter case, and the snapshot value parses to true. Any other
        /// attribute, or false, does nothing. There is no catch block, so parse errors reach the
        /// caller.
        /// </summary>
        public static void TeamsChangesByCM(object snapshotRow, string attributeName, object persistentRow)
        {
            var type = snapshotRow.GetType();
            var descriptor = PropertyDescriptorCollectionCache.Get(type);

            // Reads the changed value from the snapshot property whose name is given by
            // SnapshotConfig.ATTRIBUTE_VALUE.
            var propValue = descriptor.Find(SnapshotConfig.ATTRIBUTE_VALUE, false).GetValue(snapshotRow);

            if (attributeName.Equals("isDeleted", StringComparison.OrdinalIgnoreCase))
            {
                // bool.Parse accepts "true" or "false" in any case with surrounding whitespace. It
                // throws a FormatException for anything else, such as "1".
                var isDeleted = bool.Parse(propValue.ToString());
                if (isDeleted)
                {
                    // TenantId and id are read by name from the snapshot's type. If either
                    // property is missing, Parse receives null and throws.
                    var tenantId = int.Parse(descriptor.Find("TenantId", false)?.GetValue(snapshotRow)?.ToString());
                    var teamsId = Guid.Parse(descriptor.Find("id", false)?.GetValue(snapshotRow)?.ToString());

                    // With no loaded row, this deletes by criteria, which removes every Teams row
                    // that matches the tenant and id. Otherwise it deletes only the given object.
                    if (persistentRow == null)
                    {
                        ICriterion criteria = Restrictions.And(Restrictions.Eq("TenantId", tenantId), Restrictions.Eq("id", teamsId));
                        DBService.DeleteDatabaseItemsByCriteria<Teams>(criteria);
                    }
                    else
                    {
                        DBService.Delete(persistentRow);
                    }

                }
            }
        }

        /// <summary>
        /// Returns the first row that matches both tenant and id. If the query throws, the
        /// exception is logged and null is returned.
        /// </summary>
        public static Teams GetTeams(int tenantId, Guid teamsId)
        {
            try
            {
                AbstractCriterion criteria = Restrictions.Eq("TenantId", tenantId);
                return DBService.FetchDatabaseFirstItem<Teams>(criteria && Restrictions.Eq("id", teamsId));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Requires the exact Teams type, so an instance of any derived type compares unequal even
        /// when its three key values match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != typeof(Teams))
                return false;

            var other = (Teams)obj;
            return TenantId == other.TenantId && partitionId == other.partitionId && id == other.id;
        }

        /// <summary>
        /// Uses the same three values as Equals, so equal objects always hash alike. The strings
        /// are joined with no separator, so different key triples can share a hash, which only
        /// affects lookup speed, not correctness.
        /// </summary>
        public override int GetHashCode()
        {
            return (partitionId.ToString() + TenantId.ToString() + id.ToString()).GetHashCode();
        }
    }
}
