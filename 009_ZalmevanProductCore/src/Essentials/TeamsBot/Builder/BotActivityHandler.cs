/*
 * Sends, replies to, updates and deletes bot messages through a v3/conversations REST API using a
 * bearer token. Each public overload first fills the shared currentRecipientDetail. It does this
 * either from a RecipientDetail whose conversation id is resolved or created, or by looking up a
 * known conversation id. It then calls a private overload that makes the HTTP call, turns the
 * reply into a BotResponse, writes an audit entry and clears the field. Because that field is
 * shared instance state, calls on one instance must not overlap.
 */
using Zalmevan.ProductCore.Essentials.TeamsBot.Config;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Utils;
using System;
using System.Collections.Generic;
using System.Net.Http;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Builder
{
    public class BotActivityHandler
    {
        /// <summary>
        /// Starts true and is only ever set false, inside GetBotResponse; a handler marked inactive
        /// is never revived, so a new one has to be built.
        /// </summary>
        public bool IsAccessTokenActive { get; private set; }

        /// <summary>
        /// Copied onto every parsed BotResponse as TrackStatus.
        /// </summary>
        private bool trackAudit { get; }
        private Dictionary<string, object> authorizationHeader { get; }

        private string baseUri { get; }
        private string conversationUri { get => baseUri + "v3/conversations"; }
        private string specificConversationUriFormat { get => baseUri + "v3/conversations/{0}"; }
        private string specificActivityUriFormat { get => baseUri + "v3/conversations/{0}/Activities/{1}"; }

        /// <summary>
        /// Recipient of the operation in progress; each public method sets it and the private one
        /// clears it at the end, except while a welcome message is sent.
        /// </summary>
        private RecipientDetail currentRecipientDetail { get; set; }

        public BotActivityHandler(string uri, string accessToken, bool trackAudit)
        {
            baseUri = uri;
            // Built once, so the token stays the same for the life of this instance.
            authorizationHeader = new Dictionary<string, object> { { "Authorization", "Bearer " + accessToken } };
            this.trackAudit = trackAudit;
            IsAccessTokenActive = true;
        }

        /// <summary>
        /// Makes sure currentRecipientDetail has a conversation id before a send. A stored
        /// conversation is reused; otherwise the bot is checked and added to the recipient's
        /// roster. If the bot was already installed, a user gets a new conversation from
        /// CreateConversation and other recipient types use their ObjectId as the conversation id.
        /// If the bot was just installed, SendWelcomeMessage sets the id and sends the greeting.
        /// Any other status leaves the id untouched, so the following send may fall back to the
        /// empty-conversation response.
        /// </summary>
        private void UpdateConversationIdInCurrentRecipientDetail()
        {
            if (BotConversationInfo.IsBotConversationAvailable(currentRecipientDetail))
            {
                currentRecipientDetail.ConversationId = BotConversationInfo.GetConversationId(currentRecipientDetail);
            }
            else
            {
                Log.Info($"Conversation not found so creating new conversation. T:{currentRecipientDetail.TenantId}, ObjectId:{currentRecipientDetail.ObjectId}, RecipientType:{currentRecipientDetail.Type}");
                BotInstallationResponse botInstalled = BotConnectorServiceHandler.CheckAndAddBotInConversationRoster(currentRecipientDetail);
                if (botInstalled.Status == BotInstallationStatus.AlreadyInstalled)
                {
                    if (currentRecipientDetail.Type == TeamsRecipientType.User)
                        CreateConversation();
                    else
                        currentRecipientDetail.ConversationId = currentRecipientDetail.ObjectId;
                }
                else if (botInstalled.Status == BotInstallationStatus.Installed)
                {
                    SendWelcomeMessage();
                }
                // Recorded even on failure, so CreateBotResponseForEmptyConversationId can report
                // the reason.
                currentRecipientDetail.BotInstallationStatus = botInstalled.StatusMessage;
                // Only a successful installation is stored; a failed one is not remembered.
                if (botInstalled.IsSuccess)
                {
                    BotConversationInfo.UpdateConversationInfo(currentRecipientDetail);
                }
            }
        }

        /// <summary>
        /// Posts the conversation parameters to the conversations endpoint and takes the returned
        /// Id as the conversation id. Returns null on an exception; a non-success reply still gives
        /// a BotResponse, whose Id may be null.
        /// </summary>
        private string CreateConversation()
        {
            try
            {
                ConversationParameters conversationParameters = BotHelper.GetConversationParameters(currentRecipientDetail.TenantId, currentRecipientDetail.ObjectId, currentRecipientDetail.Type);
                HttpResponseMessage response = HttpClientUtil.Post(conversationUri, conversationParameters, null, null, authorizationHeader);
                BotResponse botResponse = GetBotResponse(response);
                currentRecipientDetail.ConversationId = botResponse.Id;
                BotActivityAudit.UpdateBotActiveAudit(botResponse, currentRecipientDetail, TeamsBotActivityType.CreateConversation);
                return botResponse.Id;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Gets a conversation id the same way as for an already installed bot, then sends the
        /// welcome activity with isWelcomeMessage true. That flag keeps currentRecipientDetail set,
        /// because the caller still needs it to record the install status and to send the original
        /// message.
        /// </summary>
        private string SendWelcomeMessage()
        {
            try
            {
                ConversationParameters conversationParameters = BotHelper.GetConversationParameters(currentRecipientDetail.TenantId, currentRecipientDetail.ObjectId, currentRecipientDetail.Type);
                Activity welcomemessage = BotHelper.GetWelcomeMessage();
                if (currentRecipientDetail.Type == TeamsRecipientType.User)
                {
                    currentRecipientDetail.ConversationId = CreateConversation();
                    SendMessage(welcomemessage, true);
                }
                else
                {
                    currentRecipientDetail.ConversationId = currentRecipientDetail.ObjectId;
                    SendMessage(welcomemessage, true);
                }
                return currentRecipientDetail.ConversationId;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        public BotResponse SendMessage(RecipientDetail recipientDetail, Activity activity)
        {
            currentRecipientDetail = recipientDetail;
            UpdateConversationIdInCurrentRecipientDetail();
            return SendMessage(activity, false);
        }
        
        public BotResponse SendMessage(string conversationId, Activity activity)
        {
            currentRecipientDetail = BotConversationInfo.GetRecipientsDetail(conversationId);
            return SendMessage(activity, false);
        }

        /// <summary>
        /// Used by both public SendMessage overloads and by SendWelcomeMessage. Without a
        /// conversation id nothing is sent, and a BotResponse explaining why is returned instead.
        /// It returns null only when an exception is thrown, and then the clearing step is skipped.
        /// </summary>
        private BotResponse SendMessage(Activity activity, bool isWelcomeMessage)
        {
            try
            {
                BotResponse botResponse = null;
                activity.Type = "message";
                if (!currentRecipientDetail.ConversationId.IsNullOrEmpty())
                {
                    // A new message has no activity id yet, so null fills that slot of the format.
                    string url = specificActivityUriFormat.FormatWith(currentRecipientDetail.ConversationId, null);
                    HttpResponseMessage response = HttpClientUtil.Post(url, activity, null, null, authorizationHeader);
                    botResponse = GetBotResponse(response);
                    botResponse.IsWelcomeMessageResponse = isWelcomeMessage;
                    BotActivityAudit.UpdateBotActiveAudit(botResponse, currentRecipientDetail, TeamsBotActivityType.Sent);
                }
                else
                    botResponse = CreateBotResponseForEmptyConversationId();
                if (!isWelcomeMessage)
                    ClearCurrentRecipientDetail();
                return botResponse;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        public BotResponse SendReplyMessage(string activityId, RecipientDetail recipientDetail, Activity activity)
        {
            currentRecipientDetail = recipientDetail;
            UpdateConversationIdInCurrentRecipientDetail();
            return SendReplyMessage(activityId, activity);
        }

        public BotResponse SendReplyMessage(string activityId, string conversationId, Activity activity)
        {
            currentRecipientDetail = BotConversationInfo.GetRecipientsDetail(conversationId);
            return SendReplyMessage(activityId, activity);
        }

        /// <summary>
        /// Works like SendMessage but sets ReplyToId and posts to the address of activityId, so the
        /// message is sent as a reply to that activity.
        /// </summary>
        private BotResponse SendReplyMessage(string activityId, Activity activity)
        {
            try
            {
                BotResponse botResponse = null;
                activity.Type = "message";
                activity.ReplyToId = activityId;
                if (!currentRecipientDetail.ConversationId.IsNullOrEmpty())
                {
                    string url = specificActivityUriFormat.FormatWith(currentRecipientDetail.ConversationId, activityId);
                    HttpResponseMessage response = HttpClientUtil.Post(url, activity, null, null, authorizationHeader);
                    botResponse = GetBotResponse(response);
                    BotActivityAudit.UpdateBotActiveAudit(botResponse, currentRecipientDetail, TeamsBotActivityType.Reply);
                }
                else
                    botResponse = CreateBotResponseForEmptyConversationId();
                ClearCurrentRecipientDetail();
                return botResponse;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        public BotResponse UpdateMessage(string activityId, RecipientDetail recipientDetail, Activity activity)
        {
            currentRecipientDetail = recipientDetail;
            UpdateConversationIdInCurrentRecipientDetail();
            return UpdateMessage(activityId, activity);
        }

        public BotResponse UpdateMessage(string activityId, string conversationId, Activity activity)
        {
            currentRecipientDetail = BotConversationInfo.GetRecipientsDetail(conversationId);
            return UpdateMessage(activityId, activity);           
        }

        /// <summary>
        /// Sends the given activity with a PUT to the address of activityId; the reply is handled
        /// the same way as in SendMessage.
        /// </summary>
        private BotResponse UpdateMessage(string activityId, Activity activity)
        {
            try
            {
                BotResponse botResponse = null;
                activity.Type = "message";
                if (!currentRecipientDetail.ConversationId.IsNullOrEmpty())
                {
                    string url = specificActivityUriFormat.FormatWith(currentRecipientDetail.ConversationId, activityId);
                    HttpResponseMessage response = HttpClientUtil.Put(url, activity, null, null, authorizationHeader);
                    botResponse = GetBotResponse(response);
                    BotActivityAudit.UpdateBotActiveAudit(botResponse, currentRecipientDetail, TeamsBotActivityType.Update);
                }
                else
                    botResponse = CreateBotResponseForEmptyConversationId();
                ClearCurrentRecipientDetail();
                return botResponse;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        public BotResponse DeleteMessage(string activityId, RecipientDetail recipientDetail)
        {
            currentRecipientDetail = recipientDetail;
            UpdateConversationIdInCurrentRecipientDetail();
            return DeleteMessage(activityId);
        }

        public BotResponse DeleteMessage(string activityId, string conversationId)
        {
            currentRecipientDetail = BotConversationInfo.GetRecipientsDetail(conversationId);
            return DeleteMessage(activityId);
        }

        /// <summary>
        /// Deletes activityId with no request body; the reply is parsed like the others, so an
        /// empty body still gives a BotResponse with the status fields.
        /// </summary>
        private BotResponse DeleteMessage(string activityId)
        {
            try
            {
                BotResponse botResponse = null;
                if (!currentRecipientDetail.ConversationId.IsNullOrEmpty())
                {
                    string url = specificActivityUriFormat.FormatWith(currentRecipientDetail.ConversationId, activityId);
                    HttpResponseMessage response = HttpClientUtil.Delete(url, authorizationHeader);
                    botResponse = GetBotResponse(response);
                    BotActivityAudit.UpdateBotActiveAudit(botResponse, currentRecipientDetail, TeamsBotActivityType.Delete);
                }
                else
                    botResponse = CreateBotResponseForEmptyConversationId();
                ClearCurrentRecipientDetail();
                return botResponse;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Reads the members of any conversation id directly, without using currentRecipientDetail.
        /// The reply body is read twice, once for the log and once to deserialize. This path never
        /// goes through GetBotResponse, so it never changes IsAccessTokenActive.
        /// </summary>
        public MemberInfo[] GetConversationMembers(string conversationId)
        {
            try
            {
                string url = specificConversationUriFormat.FormatWith(conversationId) + "/members";
                HttpResponseMessage response = HttpClientUtil.Get(url, authorizationHeader);
                Log.Info("Members: " + response.Content.ReadAsStringAsync().Result.ToJsonString(true));
                MemberInfo[] members = response.Content.ReadAsStringAsync().Result.DeserializeFromJson<MemberInfo[]>(true);
                return members;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Never returns null: a body that is empty or does not parse gives a new BotResponse that
        /// still gets the status fields. Only the part before the first ';' of Id is kept, so "a;b"
        /// becomes "a".
        /// </summary>
        private BotResponse GetBotResponse(HttpResponseMessage response)
        {
            try
            {
                string responseStr = response.Content.ReadAsStringAsync().Result;
                BotResponse botResponse = responseStr.DeserializeFromJson<BotResponse>(true) ?? new BotResponse();
                botResponse.TrackStatus = trackAudit;
                if (!String.IsNullOrWhiteSpace(botResponse?.Id) && botResponse.Id.Contains(";"))
                {
                    botResponse.Id = botResponse.Id.Split(';')[0];
                }
                // The status code is copied for failures too. The only exception is when the catch
                // returns a bare BotResponse with no status fields.
                botResponse.StatusCode = response.StatusCode;
                if (response.IsSuccessStatusCode)
                {
                    botResponse.StatusMessage = "Successfull";
                }
                else
                {
                    botResponse.StatusMessage = $"Error occured. StatusCode:{response.StatusCode}";
                    if (botResponse.Error != null)
                    {
                        botResponse.StatusMessage += $", ErrorCode:{botResponse.Error.Code}";
                        // The only place the token is marked inactive; it needs an exact string
                        // match on the error code.
                        if (botResponse.Error.Code == "Bot Expired Token Code")
                            IsAccessTokenActive = false;
                    }
                }
                return botResponse;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return new BotResponse();
            }
        }

        /// <summary>
        /// Builds the reply for a recipient without a conversation id; with install status S the
        /// message is "Received empty conversation id, Reason: S". No HTTP call is made, so
        /// StatusCode keeps its default.
        /// </summary>
        private BotResponse CreateBotResponseForEmptyConversationId()
        {
            string statusMessage = "Received empty conversation id";
            if (!currentRecipientDetail.BotInstallationStatus.IsNullOrEmpty())
                statusMessage += $", Reason: {currentRecipientDetail.BotInstallationStatus}";
            return new BotResponse
            {
                StatusMessage = statusMessage
            };
        }

        private void ClearCurrentRecipientDetail() 
        {
            currentRecipientDetail= null;
        }
    }
}
