/*
 * Persists, through NHibernate and DBService, one row per bot conversation keyed by tenant,
 * recipient object id and recipient type, and defines the result type returned when the bot is
 * installed into a conversation. Messaging code records each send through
 * UpdateBotInteractionDetails, which finds the row by conversation id. Lookups by recipient use
 * the composite-key query, and both lookup paths log and return null on database errors. Writes go
 * through UpdateConversationInfo, which checks for an existing row and then inserts or updates.
 * The NotInConversation error code decides whether a row is marked unavailable.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Config
{
    public class BotInstallationResponse
    {
        public BotInstallationStatus Status { get ; set ; }
        public string StatusMessage { get; set; }
        /// <summary>
        /// Both Installed and AlreadyInstalled count as success, so callers treat a bot that was
        /// already present the same as a new install.
        /// </summary>
        public bool IsSuccess => Status.EqualsAnyOf(BotInstallationStatus.Installed, BotInstallationStatus.AlreadyInstalled); 

        public BotInstallationResponse() { }
        public BotInstallationResponse(BotInstallationStatus status, string statusMessage)
        {
            Status = status;
            StatusMessage = statusMessage;
        }
    }

    public class BotConversationInfo
    {
        public virtual int TenantId { get; set; }
        public virtual string ObjectId { get; set; }
        public virtual TeamsRecipientType RecipientType { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual string ConversationId { get; set; }
        public virtual bool AppAvailableStatus { get; set; } // App is available or only installed.
        public virtual int TotalMessageSent { get; set; }
        public virtual DateTime LastInteractionTime { get; set; }

        public BotConversationInfo() { }

        /// <summary>
        /// Availability comes from whether the recipient already has a conversation id: a null or
        /// empty id stores false, and any other value stores true.
        /// </summary>
        public BotConversationInfo(RecipientDetail recipientDetail)
        {
            TenantId = recipientDetail.TenantId;
            ObjectId = recipientDetail.ObjectId;
            RecipientType = recipientDetail.Type;
            DisplayName = recipientDetail.DisplayName;
            ConversationId = recipientDetail.ConversationId;
            AppAvailableStatus = recipientDetail.ConversationId.IsNullOrEmpty() ? false : true;
        }

        /// <summary>
        /// True when a row with the same tenant, object id and type exists; a database error also
        /// gives false, because the lookup then returns null.
        /// </summary>
        public static bool IsBotConversationAvailable(RecipientDetail recipientDetail)
        {
            return GetBotConversationInfo(recipientDetail) == null ? false : true;
        }

        public static bool UpdateConversationInfo(RecipientDetail recipientDetail)
        {
            BotConversationInfo botConversationInfo = new BotConversationInfo(recipientDetail);
            return UpdateConversationInfo(botConversationInfo);
        }

        public static bool UpdateConversationInfo(BotConversationInfo botConversationInfo)
        {
            // Builds a probe RecipientDetail with a null conversation id; the existence lookup
            // filters only on the three key columns, so the id is not needed there.
            if (!IsBotConversationAvailable(new RecipientDetail(botConversationInfo.TenantId, botConversationInfo.ObjectId, botConversationInfo.DisplayName, botConversationInfo.RecipientType, null)))
            {
                // Inserts for a new key and updates for an existing one; the bool result comes
                // straight from DBService.
                return DBService.Insert(botConversationInfo);
            }
            else
            {
                return DBService.Update(botConversationInfo);
            }
        }

        public static void UpdateBotInteractionDetails(BotResponse botResponse, string conversationId, DateTime lastInteractionTime, bool increaseSentMessage)
        {
            // The lookup is by conversation id, so a row stored without one is never found here,
            // and only the error is logged.
            BotConversationInfo botConversationInfo = GetBotConversationInfo(conversationId);

            if (botConversationInfo != null)
            {
                //Found an error in the conversation roster
                if (botResponse.Error != null && botResponse.Error.Code == BotErrorCodes.NotInConversation)
                {
                    // A NotInConversation error marks the bot as out of the roster but leaves the
                    // interaction time and message counter unchanged.
                    botConversationInfo.AppAvailableStatus = false;
                }
                else
                {
                    // Any other outcome, including other error codes, counts as available and
                    // stamps the time; two successful sends with increaseSentMessage true move
                    // TotalMessageSent from 3 to 5.
                    botConversationInfo.AppAvailableStatus = true;
                    botConversationInfo.LastInteractionTime = lastInteractionTime;

                    if (increaseSentMessage)
                    {
                        botConversationInfo.TotalMessageSent++;
                    }
                }

                // Writes back through the insert-or-update path; the row exists at this point, so
                // this ends in an update.
                UpdateConversationInfo(botConversationInfo);
            }
            else
            {
                Log.Error("botConversationInfo details not found for conversation id:" + conversationId);
            }
        }

        public static void CleanUp()
        {
            try
            {
                // Exceptions are logged and swallowed, so callers get no failure signal; the info
                // line appears only when the returned count is above zero.
                int deleted = DBService.DeleteTableData(typeof(BotConversationInfo), "");

                if (deleted > 0)
                {
                    Log.Info("Deleted all conversation info data because the bot has changed");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static BotConversationInfo GetBotConversationInfo(RecipientDetail recipientDetail)
        {
            try
            {
                // The three conditions are the composite id columns in BotConversationInfoMap,
                // combined by NHibernate's && operator into a single AND criterion.
                AbstractCriterion searchCriteria = Restrictions.Eq("TenantId", recipientDetail.TenantId)
                    && Restrictions.Eq("ObjectId", recipientDetail.ObjectId)
                    && Restrictions.Eq("RecipientType", recipientDetail.Type);

                return DBService.FetchDatabaseFirstItem<BotConversationInfo>(searchCriteria);

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Conversation id is not part of the key, so this query takes the first row the database
        /// returns for it.
        /// </summary>
        public static BotConversationInfo GetBotConversationInfo(string conversationId)
        {
            try
            {
                AbstractCriterion searchCriteria = Restrictions.Eq("ConversationId", conversationId);

                return DBService.FetchDatabaseFirstItem<BotConversationInfo>(searchCriteria);

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        public static List<BotConversationInfo> GetBotConversationInfoForTenant(int tenantId)
        {
            try
            {
                AbstractCriterion searchCriteria = Restrictions.Eq("TenantId", tenantId);

                // On error this returns null rather than an empty list, so callers must check for
                // null before iterating.
                return DBService.FetchDatabaseItems<BotConversationInfo>(searchCriteria, null, 1000).ToList();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        public static string GetConversationId(RecipientDetail recipientDetail)
        {
            return GetBotConversationInfo(recipientDetail).ConversationId;
        }

        /// <summary>
        /// Rebuilds a RecipientDetail from the stored row, so mapping a conversation id back to
        /// tenant, object and type works only for rows saved with that id.
        /// </summary>
        public static RecipientDetail GetRecipientsDetail(string conversationId)
        {
            BotConversationInfo botConversationInfo = GetBotConversationInfo(conversationId);

            if (botConversationInfo != null)
            {
                RecipientDetail recipientDetail = new RecipientDetail(botConversationInfo.TenantId, botConversationInfo.ObjectId, botConversationInfo.DisplayName, botConversationInfo.RecipientType, botConversationInfo.ConversationId);
                return recipientDetail;
            }

            Log.Info("ConversationInfo not found. ID:"+ conversationId);
            return null;
        }

        /// <summary>
        /// Equality ignores ConversationId, matching the composite key in the mapping below.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = (BotConversationInfo)obj;
            if (item?.TenantId == TenantId && item?.ObjectId == ObjectId && item?.RecipientType == RecipientType)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hashes the same three fields that Equals compares, joined with "|": tenant 5, object
        /// "abc" and type User give the string "5|abc|User". Equal objects therefore hash alike, as
        /// NHibernate needs for composite ids.
        /// </summary>
        public override int GetHashCode()
        {
            var combinedHashString = string.Join("|", new List<object> { TenantId, ObjectId, RecipientType });
            return combinedHashString.GetHashCode();
        }
    }
    public class BotConversationInfoMap : ClassMapping<BotConversationInfo>
    {
        /// <summary>
        /// The name is the prefix plus the class name run through the underscore conversion, so
        /// renaming either changes the table the mapping reads.
        /// </summary>
        public static string TableName = BotConfiguration.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(nameof(BotConversationInfo));//Don't change it.
        public BotConversationInfoMap()
        {
            this.Table(TableName);
            // ConversationId is kept out of the key, so an update that sets or changes it still
            // matches the stored row.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.ObjectId);
                map.Property(x => x.RecipientType);
            });
            // Mapped as a plain column, so a stored row may have it null; only the conversation-id
            // queries match on it.
            Property(x => x.ConversationId);
            Property(x => x.DisplayName);
            Property(x => x.AppAvailableStatus);
            Property(x => x.TotalMessageSent);
            Property(x => x.LastInteractionTime);
        }
    }
}

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Config
{
    /// <summary>
    /// String codes compared against error codes in bot responses; BotAlreadyRegistered holds
    /// message text rather than a code.
    /// </summary>
    public class BotErrorCodes
    {
        public const string ExpiredToken = "Bot Expired Token Code";
        public const string ManifestVersionExists = "TenantAppDefinitionManifestVersionAlreadyExists";
        public const string AppDefinitionExits = "AppDefinitionAlreadyExists";

        public const string NotInConversation = "BotNotInConversationRoster";
        public const string NotRegister = "BotNotRegistered";
        public const string DisabledByAdmin = "BotDisabledByAdmin";
        public const string ConversationBlockedByUser = "BotNotInConversationRoster";
        public const string ForbittenOperation = "ForbiddenOperationException";
        public const string InvalidBotApiHost = "InvalidBotApiHost";
        public const string NotEnoughPermissions = "NotEnoughPermissions";
        public const string ActivityNotFoundInConversation = "ActivityNotFoundInConversation";
        public const string ConversationNotFound = "ConversationNotFound";
        public const string MessageSizeTooBig = "MessageSizeTooBig";
        public const string Throttled = "Throttled";

        public const string BotAlreadyRegistered = "The bot name is already registered to another bot application.";
    }
}
