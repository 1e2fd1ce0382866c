/*
 * Maps a read-only reporting view that adds chat topics and team and channel names to per-chat
 * activity statistics, and builds that view in the database. The constructor gives NHibernate the
 * view's columns and key. The static CreateView method clears the name and issues the CREATE OR
 * REPLACE VIEW statement. Both use the shared static view name.
 */
using System; 
using System.Linq;

#pragma warning disable 1591
namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects {
	using NHibernate.Mapping.ByCode.Conformist;
	using NHibernate.Mapping.ByCode;
	using NHibernate.Type;
	using NHibernate;
	using System.Linq.Expressions;
	using Zalmevan.Common.Utils;
	using Zalmevan.Common.Extensions;
	using Zalmevan.ProductCore.Persistence;
	using Zalmevan.ProductCore.Essentials.Reporting.Util;
	using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
	
    
    
	public class ChatidActivityStatsChatInfoViewMap : ClassMapping<ChatidActivityStatsChatInfoView> {
	
		/// <summary>
		/// Built from the table prefix plus the underscore form of the view class name. Table() and
		/// CreateView both use it, so the mapping and the database object stay matched.
		/// </summary>
		public static string viewName = BaseObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ChatidActivityStatsChatInfoView).Name);
	
		public ChatidActivityStatsChatInfoViewMap() {
		
			// SchemaAction.None keeps NHibernate's schema tools from creating or dropping this
			// object, because CreateView builds it as a view.
			SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
			Table(viewName);
				
				// No single column identifies a row, so all five properties together form the key
				// NHibernate uses to tell rows apart.
				ComposedId(map =>{map.Property(x => x.period);
				map.Property(x =>x.TenantId);
				map.Property(x =>x.chatId);
				map.Property(x =>x.chatType);
				map.Property(x =>x.date);
				});
	
				Property(x => x.TeamName); 
				Property(x => x.ChannelName); 
				Property(x => x.chatTopic); 
				Property(x => x.chatCustomTopic); 
				Property(x => x.teamName1); 
				Property(x => x.channelName1); 
				Property(x => x.teamId); 
				Property(x => x.channelId); 
				Property(x => x.MessageCount); 
				Property(x => x.PostMessageCount); 
				Property(x => x.ReplyMessageCount); 
				Property(x => x.TotalLink); 
				Property(x => x.TotalSentWordCount); 
				Property(x => x.TotalSentLetterCount); 
				Property(x => x.CopyPasteMessageCount); 
				Property(x => x.totalMentionsCount); 
				Property(x => x.mentionedToUsersCount); 
				Property(x => x.mentionedToAppCount); 
				Property(x => x.mentionedToTeamCount); 
				Property(x => x.mentionedToChannelCount); 
				Property(x => x.mentionedToTagsCount); 
				Property(x => x.InfluencedmentionedToCount); 
				Property(x => x.LikeReactionCount); 
				Property(x => x.SadReactionCount); 
				Property(x => x.SurprisedReactionCount); 
				Property(x => x.LaughReactionCount); 
				Property(x => x.HeartReactionCount); 
				Property(x => x.AngryReactionCount); 
				Property(x => x.ReactionsCount); 
				Property(x => x.OtherReactionsCount); 
				Property(x => x.attachmentsSentCount); 
				Property(x => x.StartedThreadCount); 
				Property(x => x.sentHighImportanceMessagesCount); 
				Property(x => x.sentUrgentImportanceMessagesCount); 
				Property(x => x.message_PositiveScore); 
				Property(x => x.message_NegativeScore); 
				Property(x => x.message_TotalScore); 
				Property(x => x.reaction_positiveScore); 
				Property(x => x.reaction_negativeScore); 
				Property(x => x.reaction_totalScore); 
				Property(x => x.conversationDuration); 
				Property(x => x.conversationParticipationCount); 
				Property(x => x.callStarted); 
				Property(x => x.callParticipated); 
				Property(x => x.callTime); 
				Property(x => x.writingTime); 
				Property(x => x.readingTime); 
				Property(x => x.totalTime); 
				Property(x => x.referenceAttachmentCount); 
		}
		public static bool CreateView(bool dropViewIfExists = true)
		{
			try
			{

				// A table may already hold the view name. It is dropped first so that CREATE VIEW
				// can take the name.
				if (DBService.CheckTableExists(viewName))
					DBService.DropTable(viewName);

				// When dropViewIfExists is false, an existing view is kept, and CREATE OR REPLACE
				// overwrites it.
				if (dropViewIfExists && DBService.CheckViewExists(viewName))
					DBService.DropView(viewName);

				Log.Info("Creating View '" + viewName + "'...");
				// Left joins keep every stats row, and the added columns are null where nothing
				// matches. Chat info joins only for chat types 1 to 3, and channels only for chat
				// type 4, with channel ids compared case-insensitively. The partition id is
				// written into the SQL text, so the view filters on that value until it is created
				// again.
				var query = @"CREATE OR REPLACE VIEW {0} 
                      AS SELECT
                      {1}.* ,{2}.topic as chat_topic,{2}.custom_topic_alias as chat_custom_topic,{3}.group_name as team_name1,{3}.display_name as channel_name1
                      from {1} 
                      left join {2} on {2}.tenant_id = {1}.tenant_id AND {2}.id = {1}.chat_id and {1}.chat_type in (1,2,3)
                      left join {3} on {3}.tenant_id = {1}.tenant_id AND {3}.teams_id = {1}.team_id AND lower({3}.id) = lower({1}.channel_id) and {1}.chat_type = {4}  AND {3}.partition_id = {5}
"
                    .FormatWith(viewName, ChatidActivityStatsMap.tableName, ChatInfoMap.tableName, TeamsChannelsMap.tableName, 4, PartitionRecordManager.GetUpdatedPartitionId<TeamsChannels>(-1));

				DBService.CreateView(typeof(ChatidActivityStatsChatInfoView), query);
			}
			catch (Exception ex)
			{
				// Any failure, including one in the drops, is logged and returned as false instead
				// of being thrown. A drop that already succeeded is not undone.
				Log.Exception(ex);
				return false;
			}
			return true;
		}
	}
}
#pragma warning restore 1591
