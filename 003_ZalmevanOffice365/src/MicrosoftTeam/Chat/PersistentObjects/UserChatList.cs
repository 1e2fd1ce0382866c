/*
 * Pairs a user id with a chat id within a tenant, one row per triple, and keeps its table name in
 * a map class. Callers can use the empty constructor and fill the properties later, or set all
 * three values at once.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using FluentNHibernate.Mapping;
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    #region zUserChatList
    public class zUserChatList
    {
        public virtual int tenantId { get; set; }
        public virtual Guid userId { get; set; }
        public virtual string chatId { get; set; }

        public zUserChatList() { }

        public zUserChatList(int tenantId, Guid userId, string chatId)
        {
            this.tenantId = tenantId;
            this.userId = userId;
            this.chatId = chatId;
        }
        public virtual String GetTableName()
        {
            return UserChatListMap.tableName;
        }

        public override bool Equals(object obj)
        {
            // Reference equality inherited from object.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // All three fields are hashed, joined by "|"; a null chatId adds an empty segment, as
            // in "2|<user guid>|".
            return (this.tenantId + "|" + this.userId + "|" + this.chatId).GetHashCode();
        }
    }
    public class UserChatListMap 
    {
        /// <summary>
        /// Table name derived from the class name, leading z included.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + typeof(zUserChatList).Name.CamelCaseToUnderscroreCase();
    }
    #endregion UserChatList
}
