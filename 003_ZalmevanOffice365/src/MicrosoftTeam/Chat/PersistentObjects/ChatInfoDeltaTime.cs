/*
 * Holds, per tenant and chat, the time of the last synced message. The ChatWindow constructor
 * copies tenant, chat id and chat type, while the sync time is set separately. GetTableName
 * returns the name from the map class.
 */
using Zalmevan.Common.Utils;
using FluentNHibernate.Mapping;
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    #region ChatInfoDeltaTime
    public class zChatInfoDeltaTime
    {
        public virtual int tenantId { get; set; }
        public virtual String chatId { get; set; }
        public virtual int chatType { get; set; }
        /// <summary>
        /// Both constructors leave this at default(DateTime), which is DateTime.MinValue, until a
        /// caller sets it.
        /// </summary>
        public virtual DateTime lastSyncedMessageDateTime { get; set; }

        public zChatInfoDeltaTime()
        {
        }
        /// <summary>
        /// Throws NullReferenceException if obj is null.
        /// </summary>
        public zChatInfoDeltaTime(ChatWindow obj)
        {
            tenantId = obj.TenantId;
            chatId = obj.id;
            chatType = obj.chatTypeInt;
        }

        public virtual String GetTableName()
        {
            return ChatInfoDeltaTimeMap.tableName;
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // chatType is not hashed, but the sync time is, so updating that time changes the hash
            // of the same object.
            return (this.tenantId + "|" + this.chatId + "|" + this.lastSyncedMessageDateTime).GetHashCode();
        }
    }

    public class ChatInfoDeltaTimeMap
    {
        public static string tableName = BaseObject.tablePrefix + typeof(zChatInfoDeltaTime).Name.CamelCaseToUnderscroreCase();
    }
    #endregion ChatInfoDeltaTime
}
