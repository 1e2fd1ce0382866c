/*
 * Defines the stored form of one chat message reaction and its NHibernate mapping. A row's
 * identity is a six-part composed key: tenant, message, chat type, chat, reacting user and
 * reaction type. Equals and GetHashCode compare the same six fields, so NHibernate can tell
 * composite-id instances apart. The map also carries a static createIndex routine that adds a
 * descending index on the reaction date through a batch tracker.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;
using System.Runtime.CompilerServices;
using Zalmevan.Common;
using System.Linq.Expressions;
using NHibernate.Mapping.ByCode;


namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class Reactions : CommonProperty.IChatInfo
    {
        public virtual int TenantId { get; set; }
        public virtual int syncType { get; set; }
        public virtual string messageId { get; set; }
        public virtual string chatId { get; set; }
        public virtual string chatCustomTopic { get; set; }
        public virtual string chatTopic { get; set; }
        public virtual string TeamName { get; set; }
        public virtual string ChannelName { get; set; }
        public virtual int chatType { get; set; }
        public virtual Guid TeamId { get; set; }
        public virtual string ChannelId { get; set; }
        public virtual Guid userId { get; set; }
        public virtual string userUpn { get; set; }
        public virtual Guid reactedUserId { get; set; }
        public virtual string reactedUserUpn { get; set; }
        public virtual int reactionType { get; set; }
        public virtual int basicReactionType { get; set; }
        public virtual string reactionTypeString { get; set; }
        public virtual string reactionName { get; set; }
        public virtual DateTime date { get; set; }
        public virtual DateTime localDate { get; set; }
        public virtual long positiveScore { get; set; }
        public virtual long negativeScore { get; set; }
        /// <summary>
        /// The value is always computed as positiveScore plus negativeScore, and the setter
        /// discards what it is given. Because the map below lists it as a property, the column is
        /// written from the sum, and a loaded value is ignored. For example, positiveScore 5 and
        /// negativeScore 2 read back as 7.
        /// </summary>
        public virtual long totalScore { get { return positiveScore + negativeScore; } set { } }
        public virtual string reactedUserMailId { get; set; }
        public virtual string userMailId { get; set; }
        public virtual DateTime messageLastModifiedDateTime { get; set; }
        public virtual string reactionContentUrl { get; set; }
        public virtual string GetTableName()
        {
            return BaseTableAllMessageReactionsMap.tableName;
        }
        /// <summary>
        /// Equality uses exactly the six composed-id fields, so two instances with the same key are
        /// equal even when their topics, dates or scores differ.
        /// </summary>
        public override bool Equals(object obj)
        {

            if (obj == null)
                return false;

            Reactions otherObj = (Reactions)obj;

            if (this.TenantId == otherObj.TenantId && this.chatId == otherObj.chatId && this.chatType == otherObj.chatType && this.reactedUserId == otherObj.reactedUserId && this.messageId == otherObj.messageId && this.reactionType == otherObj.reactionType)
                return true;
            else
                return false;
        }
        public override int GetHashCode()
        {
            // The hash joins the same six key fields with "|". For example, tenant 1, chat "a",
            // type 2, message "m", reaction 3 and a user guid give "1|a|2|m|3|<guid>". Equal
            // objects therefore get equal hashes, which keeps Equals and GetHashCode consistent.
            return (this.TenantId.ToString() + "|" + this.chatId + "|" + this.chatType.ToString() + "|" + this.messageId + "|" + this.reactionType.ToString() + "|" + this.reactedUserId.ToString()).GetHashCode();
        }

       
    }

    public class BaseTableAllMessageReactionsMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<Reactions>
    {
        /// <summary>
        /// The name is the shared prefix, then "Base_Table_All_Message_", then the underscore form
        /// of the class name. It is static so that GetTableName and createIndex refer to the same
        /// table.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + "Base_Table_All_Message_" + StringUtil.CamelCaseToUnderscroreCase(nameof(Reactions));
        public BaseTableAllMessageReactionsMap()
        {
            Table(tableName);

            // Any change to these key fields must also be made in Equals and GetHashCode so that
            // identity stays in step.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.messageId);
                map.Property(x => x.chatType);
                map.Property(x => x.chatId);
                map.Property(x => x.reactedUserId);
                map.Property(x => x.reactionType);
            });

            Property(x => x.syncType);
            Property(x => x.chatCustomTopic);
            Property(x => x.chatTopic);
            Property(x => x.TeamName);
            Property(x => x.ChannelName);
            Property(x => x.userId);
            Property(x => x.userUpn);
            Property(x => x.reactedUserUpn);
            Property(x => x.TeamId);
            Property(x => x.ChannelId);
            Property(x => x.date);
            Property(x => x.localDate);
            Property(x => x.basicReactionType);
            Property(x => x.reactionTypeString);
            Property(x => x.reactionName);
            Property(x => x.positiveScore);
            Property(x => x.negativeScore);
            Property(x => x.totalScore);
            Property(x => x.reactedUserMailId);
            Property(x => x.userMailId);
            Property(x => x.messageLastModifiedDateTime);
            Property(x => x.reactionContentUrl);

        }
        /// <summary>
        /// Returns true at once when the tracker reports no pending task. Otherwise it runs one
        /// task, named after the table plus "_date", that builds the index, and it returns that
        /// task's result.
        /// </summary>
        public static bool createIndex()
        {
            BatchExecutionTracker tracker = new BatchExecutionTracker("DBIndex_Reactions");
            if (!tracker.HasAnyPendingTask()) return true;
            // The column name comes from the same underscore conversion applied to the date
            // property, with " desc" added so the index is ordered newest first.
            bool result=tracker.Execute(tableName + "_date", () => { return Zalmevan.ProductCore.Persistence.DBService.CreateIndex(tableName, new List<string>() { StringUtil.CamelCaseToUnderscroreCase(nameof(Reactions.date)) + " desc" }, tableName + "_date",false); });
            // Done is called after Execute whatever Execute returned, and the result is passed
            // back afterwards.
            tracker.Done();
            return result;
        }
    }
    
}
