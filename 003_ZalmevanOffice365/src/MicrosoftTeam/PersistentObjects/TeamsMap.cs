/*
 * Maps the Teams reporting record to its table through NHibernate and creates a supporting index
 * on it. Rows are keyed on tenant, partition and team id. Most other properties map to columns
 * with default settings, while longer text such as the description, the web URL and the t_ and T_
 * fields gets an explicit length of 4001. CreateIndexes is a separate static step that adds a
 * case-insensitive display-name index, using a BatchExecutionTracker so that a finished index task
 * is not run again.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class TeamsMap : ClassMapping<Teams>
    {
        /// <summary>
        /// The same name is reused by CreateIndexes for the target table and as the prefix of the
        /// index name.
        /// </summary>
        public static string tableName = ReportsAPI.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(Teams).Name);

        public TeamsMap()
        {
            Table(tableName);
            // A team id alone is not unique here; a row is identified by tenant, partition and id
            // together, and TeamsApp rows carry that id in their GroupId.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.id);
            });
            Property(x => x.displayName);
            Property(x => x.description, mapping => { mapping.Length(4001); });
            Property(x => x.internalId);
            Property(x => x.classification);
            Property(x => x.specialization);
            Property(x => x.webUrl,mapping => { mapping.Length(4001); });
            Property(x => x.isArchived);
            Property(x => x.t_DiscoverySettings, mapping => { mapping.Length(4001); });
            Property(x => x.showInTeamsSearchAndSuggestions);
            Property(x => x.t_MemberSettings, mapping => { mapping.Length(4001); });
            Property(x => x.allowCreateUpdateChannels);
            Property(x => x.allowCreatePrivateChannels);
            Property(x => x.allowDeleteChannels);
            Property(x => x.allowAddRemoveApps);
            Property(x => x.allowCreateUpdateRemoveTabs);
            Property(x => x.allowCreateUpdateRemoveConnectors);
            Property(x => x.t_GuestSettings,mapping => { mapping.Length(4001); });
            Property(x => x.allowGuestCreateUpdateChannels);
            Property(x => x.allowGuestDeleteChannels);
            Property(x => x.t_MessagingSettings, mapping => { mapping.Length(4001); });
            Property(x => x.allowUserEditMessages);
            Property(x => x.allowUserDeleteMessages);
            Property(x => x.allowOwnerDeleteMessages);
            Property(x => x.allowTeamMentions);
            Property(x => x.allowChannelMentions);
            Property(x => x.t_FunSettings, mapping => { mapping.Length(4001); });
            Property(x => x.allowGiphy);
            Property(x => x.giphyContentRating);
            Property(x => x.allowStickersAndMemes);
            Property(x => x.allowCustomMemes);
            Property(x => x.isMembershipLimitedToOwners);
            Property(x => x.memberCount);
            Property(x => x.totalMemberCount);
            Property(x => x.externalUsercount);
            Property(x =>x.privateChannel);
            Property(x =>x.sharedChannel);
            Property(x =>x.hostedSharedChannel);
            Property(x =>x.incomingSharedChannel);
            Property(x =>x.publicChannel);
            Property(x => x.channelCount);
            Property(x => x.favouriteChannel);
            Property(x => x.appsCount);
            Property(x => x.nonOwnerPrivateChannelsCount);
            Property(x => x.nonOwnerSharedChannelsCount);
            Property(x => x.deletedDateTime);
            Property(x => x.isAssignableToRole);
            Property(x => x.createdDateTime);
            Property(x => x.creationOptionsFlag);
            Property(x => x.securityIdentifier);
            Property(x => x.groupTypesFlag);
            Property(x => x.mail);
            Property(x => x.mailEnabled);
            Property(x => x.mailNickName);
            Property(x => x.onPremisesLastSyncDateTime);
            Property(x => x.onPremisesSecurityIdentifier);
            Property(x => x.onPremisesSyncEnabled);
            Property(x => x.preferredDataLocation);
            Property(x => x.T_proxyAddresses, mapping => { mapping.Length(4001); });
            Property(x => x.renewedDateTime);
            Property(x => x.resourceBehaviorOptionsFlag);
            Property(x => x.resourceProvisioningOptionsFlag);
            Property(x => x.securityEnabled);
            Property(x => x.visibilityCode);
            Property(x => x.T_onPremisesProvisioningErrors, mapping => { mapping.Length(4001); });
            Property(x => x.onPremisesDomainName);
            Property(x => x.onPremisesNetBiosName);
            Property(x => x.onPremisesSamAccountName);
            Property(x => x.ModifiedSettings);
            Property(x => x.isDeleted);
            Property(x => x.ownersCount);
            Property(x => x.SharePointSiteName);

        }
        /// <summary>
        /// Returns true when no index task is left pending, either because all were done earlier or
        /// because this call completed them; false means the tracker still reports pending work.
        /// </summary>
        public static bool CreateIndexes()
        {
            BatchExecutionTracker batchExecutionTracker = new BatchExecutionTracker("DBIndex_Teams");
            // Skips all database work once the batch named DBIndex_Teams has nothing pending, so
            // repeated calls do not touch the database.
            if (!batchExecutionTracker.HasAnyPendingTask())
            {
                return true;
            }

            // The task key and the index name are the same string, tableName plus
            // _lower_display_name. The indexed expression is lower() over the underscore form of
            // displayName, so lookups that compare lower(column) can use it.
            batchExecutionTracker.Execute(tableName + "_lower_display_name", () => DBService.CreateIndex(tableName, new List<string> { "lower(" + StringUtil.CamelCaseToUnderscroreCase("displayName") + ")" }, tableName + "_lower_display_name"));
            // Status is read only after Done, so the result reflects what the tracker still
            // reports as pending once the batch closes.
            batchExecutionTracker.Done();
            bool status = !batchExecutionTracker.HasAnyPendingTask();

            // Logged before returning, so callers that ignore the result still leave a record of
            // the outcome.
            Log.Info("DBIndex Status: " + status);
            return status;
        }
    }
}
