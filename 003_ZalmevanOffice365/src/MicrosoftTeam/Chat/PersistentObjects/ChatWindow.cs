/*
 * Keeps one Teams chat as loaded from Microsoft Graph and prepares it for storage. Transform fills
 * the derived fields after deserialization. StartMemberSync either compares the stored member list
 * with a fresh Graph page set, marking members as added, readded or removed, or re-tallies the
 * stored list on an initial sync. Along the way it keeps the guest and external counters and the
 * display alias current. Persist then writes the chat and each member.
 * InitializeMessageVisibilitySettings separately loads each member's content-visibility flag from
 * the database, once per instance.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects.CommonProperty;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using System.Reflection;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Graph;
using Newtonsoft.Json;
using TeamworkOnlineMeetingInfo = Microsoft.Graph.Models.TeamworkOnlineMeetingInfo;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// Persisted chat record for one group or one-to-one chat; equality and the hash code both use
    /// TenantId, id and chatTypeInt.
    /// </summary>
    public class ChatWindow: IGenericLastActivityStats, CommonProperty.IResilienceChatDataCollection
    {
        /// <summary>
        /// Cap used by UpdateCustumTopicAlias: a name is taken only while the summed name lengths
        /// stay below this value; the commas are not counted.
        /// </summary>
        public static int CustomTopicAliasLength = 30;

        /// <summary>
        /// An alias starting with this prefix is left untouched by UpdateCustumTopicAlias.
        /// </summary>
        public static string customNameByUserPrefix = "```";

        public static int membersDisplayNameListLength = 30;


        public virtual string id { get; set; }

        public virtual string chatType { get; set; }
        /// <summary>
        /// Derived from chatType in Transform; the value 1 selects the one-to-one handling in
        /// StartMemberSync and processMember.
        /// </summary>
        public virtual int chatTypeInt { get; set; }
        public virtual DateTime createdDateTime { get; set; }
        public virtual DateTime lastUpdatedDateTime { get; set; }

        public virtual TeamworkOnlineMeetingInfo onlineMeetingInfo { get; set; }

        /// <summary>
        /// Filled by Transform from onlineMeetingInfo, so it holds the JSON of whatever that object
        /// was at transform time.
        /// </summary>
        public virtual string onlineMeetingInfoJson { get; set; }


        /// <summary>
        /// Serialized as "tenantId", separate from the integer TenantId below, which is the key
        /// used for cache, Graph and database lookups.
        /// </summary>
        [JsonProperty("tenantId")]
        public virtual Guid tenantGuid { get; set; }

        /// <summary>
        /// One of the three fields compared by Equals and hashed by GetHashCode.
        /// </summary>
        public virtual int TenantId { get; set; }

        public virtual string topic { get; set; }
        public virtual string CustomTopicAlias { get; set; }

        public virtual string webUrl { get; set; }

        /// <summary>
        /// Collects any JSON properties that have no matching member on this class.
        /// </summary>
        [JsonExtensionData]
        public virtual IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>
        /// Gets or sets the OData Type.
        /// DotNet named this property ODataType since a property named oDataType is reserved, 
        /// but the serialized name is @odata.type
        /// </summary>
        [JsonProperty(@"@odata.type")]
        public virtual string ODataType { get; set; }
        public virtual List<ChatWindowMember> members { get; set; }

        /// <summary>
        /// Both counters change step by step: processMember increments them and the removal loop in
        /// StartMemberSync decrements them.
        /// </summary>
        public virtual int ExternalUserCount { get; set; }
        public virtual int GuestUserCount { get; set; }

        public virtual int totalMembersCount { get; set; }
        public virtual DateTime NextChatSyncLastModifiedMessageDateTime { get; set; }

        public virtual LastMessagePreview lastMessagePreview { get; set; }

        public virtual string lastMessagePreviewId { get; set; }
        public virtual string lastMessageId { get; set; }

        public virtual DateTime lastMessageCreatedDateTime { get; set; }
        public virtual int lastmessageType { get; set; }

        public virtual string LastMessageEventDetailJson { get; set; }

        public virtual string lastMessage_body_contenttype { get; set; }
        public virtual string lastMessage_body_content { get; set; }
        public virtual string lastMessage_fromEntityid { get; set; }
        public virtual int lastMessage_fromEntityType { get; set; }

        public virtual string lastMentionedEntityId { get; set; }

        public virtual string lastMentionedMessageId { get; set; }
        public virtual int lastMentionedEntityType { get; set; }
        public virtual DateTime lastMentionedCreatedDateTime { get; set; }

        public virtual Guid lastReactedUserGuid { get; set; }

        public virtual DateTime lastReactionCreatedDateTime { get; set; }
        public virtual int lastReactionType { get; set; }

        public virtual string lastReactionMessageId { get; set; }
        public virtual string lastMentionedEntityDisplayName { get; set; }

        public virtual string lastReactedUserDisplayName { get; set; }

        public virtual string lastMessage_fromEntityDisplayName { get; set; }
        public virtual string lastMessage_fromEntityUpn { get; set; }
        public virtual string lastReactedUserUpn { get; set; }
        public virtual string lastMentionedEntityUpn { get; set; }

        public virtual bool isExternalUserPresentInaChat { get; set; }


        public virtual bool isGuestUserPresentInaChat { get; set; }


        public virtual bool isChatMessagesSyncHappened { get; set; }

        /// <summary>
        /// Set by Transform to webUrl with its query string removed.
        /// </summary>
        public virtual string webUrlWithoutQuery { get; set; }
        public virtual DateTime maxLastModifiedDateTimeInChat { get; set; }

        /// <summary>
        /// Builds messageVisibilitySettingsByMembers only once per instance. Each member guid maps
        /// to 1 when its TeamsUserEntity row has chatContentVisibility set, 0 when it is cleared,
        /// and -1 when no row was found. Any exception is logged and swallowed. In that case the
        /// flag below stays false, so a later call tries again.
        /// </summary>
        public virtual void InitializeMessageVisibilitySettings()
        {
            try
            {
                if (!IsMemberVisibilitySettingsInitialized)
                {
                    // The map is replaced, not merged, so entries from an earlier partial attempt
                    // are discarded.
                    messageVisibilitySettingsByMembers = new Dictionary<System.Guid, int>();
                    if (members != null)
                    {
                        var memberGuids = members
                                            .Where(x => x != null)
                                            .Select(x => x.userGuid)
                                            .ToArray();
                        if (memberGuids.Any())
                        {
                            // Builds the tree x => x.ScopeId == this.TenantId, with the ScopeId
                            // getter taken from MonitoringEntity by reflection. Because it is a
                            // Constant(this) property access, TenantId is read when the criterion
                            // is evaluated.
                            var param = System.Linq.Expressions.Expression.Parameter(typeof(TeamsUserEntity), "x");
                            var itemList = DBService.
                                            FetchDatabaseItems<TeamsUserEntity>(
                                                    NHibernate.Criterion.Restrictions
                                                        .And(
                                                            NHibernate.Criterion.Restrictions.Where<TeamsUserEntity>(
                                                                System.Linq.Expressions.Expression.Lambda<Func<TeamsUserEntity, bool>>(
                                                                    System.Linq.Expressions.Expression.Equal(
                                                                        System.Linq.Expressions.Expression.Property(param,
                                                                            typeof(MonitoringEntity).GetMethod("get_ScopeId",
                                                                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0],
                                                                            null)),
                                                                        System.Linq.Expressions.Expression.Property(System.Linq.Expressions.Expression.Constant(this), typeof(ChatWindow).GetMethod("get_TenantId", new Type[0]))
                                                                        )
                                                                    ,param)),
                                                            NHibernate.Criterion.Restrictions.In(nameof(TeamsUserEntity.userId), memberGuids)),
                                                    top: 1000);

                            // The query returns at most 1000 rows, so guids beyond that limit fall
                            // through to -1 in the next loop.
                            foreach (var item in itemList)
                            {
                                messageVisibilitySettingsByMembers[item.userId] = item.chatContentVisibility ? 1 : 0;
                            }
                            // Example: members A, B and C, with rows returned for A (visible) and
                            // B (not visible), give A=1, B=0, C=-1.
                            foreach (var member in memberGuids)
                            {
                                if (messageVisibilitySettingsByMembers.NotContainsKey(member))
                                    messageVisibilitySettingsByMembers[member] = -1;
                            }
                        }
                    }

                    // Reached only if the query and both loops completed without throwing.
                    IsMemberVisibilitySettingsInitialized = true;
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public virtual Dictionary<Guid, int> messageVisibilitySettingsByMembers { get; set; } = new Dictionary<Guid, int>();



        public virtual bool IsMemberVisibilitySettingsInitialized { get; set; } = false;
        public virtual DateTime AggregationStartTime { get; set; }

        public virtual bool IsAggregated { get; set; }
        public virtual string GetTableName()
        {
            return ChatInfoMap.tableName;
        }

        /// <summary>
        /// Identity is the triple TenantId, id and chatTypeInt. Other fields, including members,
        /// play no part.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            var chat = (ChatWindow)obj;
            if (this.TenantId == chat.TenantId && this.id == chat.id && this.chatTypeInt == chat.chatTypeInt)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hashes the same triple joined with '|'; for example TenantId 7, id "abc" and type 1 hash
        /// the string "7|abc|1". This keeps it consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return (this.TenantId + "|" + this.id + "|" + this.chatTypeInt).GetHashCode();
        }

        /// <summary>
        /// Must run before members are processed, because StartMemberSync and processMember read
        /// TenantId and chatTypeInt. An unrecognised chatType parses to ChatType.unKnown.
        /// </summary>
        public virtual void Transform(int tenantId)
        {
            TenantId = tenantId;
            chatTypeInt = chatType.intEnumParser(ChatType.unKnown, true);
            onlineMeetingInfoJson = JsonConvert.SerializeObject(onlineMeetingInfo);
            if (webUrl != null)
            {
                webUrl = System.Web.HttpUtility.UrlDecode(webUrl);
                var uri = new UriBuilder(System.Web.HttpUtility.UrlDecode(webUrl));
                uri.Query = "";
                webUrlWithoutQuery = uri.Uri.ToString();
            }
        }

        /// <summary>
        /// Reverses the encoding applied by MaskMessageContent on the last message body.
        /// </summary>
        public virtual void UnMaskMessageContent()
        {
            this.lastMessage_body_content = SecurityCryptoMask.DecodeMaskValue(this.lastMessage_body_content);
        }

        /// <summary>
        /// Replaces the body with SecurityCryptoMask's encoded form, controlled by shouldEncrypt
        /// and displayText.
        /// </summary>
        public virtual void MaskMessageContent(bool shouldEncrypt, string displayText)
        {
            this.lastMessage_body_content = SecurityCryptoMask.GetEncodedText(this.lastMessage_body_content, shouldEncrypt, displayText);

        }

        public virtual DateTime messageCollectionStartTime { get; set; }
        /// <summary>
        /// Copies only the preview id, lastUpdatedDateTime and topic from another instance. Persist
        /// calls it before writing.
        /// </summary>
        public virtual void CopyPropertiesOf(ChatWindow chat)
        {
            lastMessagePreviewId = chat.lastMessagePreview?.id;
            lastUpdatedDateTime = chat.lastUpdatedDateTime;

            topic = chat.topic;

        }

        /// <summary>
        /// When members is null, or this is not an initial sync, it fetches every member page from
        /// Graph and compares it with the stored list. Otherwise it re-tallies the stored members.
        /// In both cases a chat with no members, or a type-1 chat with a single member, ends with
        /// topic and alias set to "UnKnown_" plus id.
        /// </summary>
        public virtual void StartMemberSync(string uri, bool isInitialSync, bool forceSync = false)
        {
            // This local shadows the tenantGuid property. processMember compares it with each
            // member's tenantIdGuid to detect external users.
            Guid tenantGuid = ScopeInfoCache<TenantInfo>.GetScopeGuid(TenantId);
            if (members == null || !isInitialSync)
            {
                var refreshedMembers = GraphClient.GetWithNextLink<ChatWindowMember>(TenantId, uri, null, preferHeader: ChatDatCollector.preferHeader, scope: MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(TenantId)).ToList();
                if (refreshedMembers == null)
                    return;
                if (members == null)
                    members = new List<ChatWindowMember>();
                // These queries are deferred and re-read members on every Contains call, so
                // members added in the loop below count too. A userId that appears twice in the
                // refresh is therefore added only once.
                var lastSyncedMemberidList = members.Where(x => !x.IsRemovedMember).Select(x => x.userId);
                var removedMemberids = members.Where(x => x.IsRemovedMember).Select(x => x.userId);
                var refreshedMemberids = refreshedMembers.Select(x => x.userId);


                // A member is treated as new when it is not currently active, which includes
                // previously removed members who have returned.
                foreach (var mem in refreshedMembers.Where(x => !lastSyncedMemberidList.Contains(x.userId)))
                {
                    mem.actionType = ActionTypeToChatWindow.added;
                    // For a type-1 chat the counterpart is the first other refreshed member with a
                    // non-null userId.
                    processMember(mem, tenantGuid, (1 == this.chatTypeInt) ? refreshedMembers.Where(x => x.userId != mem.userId && x.userId != null).FirstOrDefault() : null);
                    members.Add(mem);
                    // For a returning member, First() finds the old removed record, which precedes
                    // the one just added. That record is marked stale so Persist skips it, and the
                    // new record is marked readded so Persist updates rather than inserts.
                    if (removedMemberids.Contains(mem.userId))
                    {
                        members.Where(x => x.userId == mem.userId).First().isStaleStat = true;
                        mem.actionType = ActionTypeToChatWindow.readded;
                    }
                }

                // Active members missing from the refresh are flagged removed, and the guest or
                // external counters are decremented once for each.
                foreach (var m in members.Where(x => !x.IsRemovedMember && !refreshedMemberids.Contains(x.userId))) {
                    m.IsRemovedMember = true;
                    m.actionType = ActionTypeToChatWindow.removed;
                    if (m.IsGuestUser)
                        this.GuestUserCount--;
                    if (m.isExternalUser)
                        this.ExternalUserCount--;
                }

                // Counts only active members; UpdateCustumTopicAlias uses this value for its "+N"
                // suffix.
                totalMembersCount = members.Where(x => !x.IsRemovedMember).Count();
                UpdateCustumTopicAlias();

            }
            else
            {
                // Counters are reset before processMember increments them, because processMember
                // adds to them on every call. totalMembersCount here includes entries flagged
                // removed.
                if(members != null & isInitialSync)
                {
                        this.GuestUserCount = 0;
                        this.ExternalUserCount = 0;
                        this.totalMembersCount = members.Count;
                        foreach (var member in members) {
                        if (member.IsRemovedMember) {
                            continue;
                        }
                        processMember(member, tenantGuid, (1 == this.chatTypeInt) ? members.Where(x => x.userId != member.userId && x.userId != null).FirstOrDefault() : null);
                   }
                        UpdateCustumTopicAlias();

                }
            }
            // Runs after the alias update, so this fallback overrides both topic and alias.
            if (members == null || members.Count == 0 || (1 == this.chatTypeInt && members.Count == 1))
            {
                this.topic = "UnKnown_" + id;
                this.CustomTopicAlias = "UnKnown_" + id;
            }

        }
        /// <summary>
        /// Stamps the member with tenant, guid, UPN, domain and chat fields, and marks it active
        /// and due for persisting. A "guest" role takes precedence over the tenant comparison, so a
        /// guest from another tenant raises only GuestUserCount.
        /// </summary>
        public virtual void processMember(ChatWindowMember member, Guid thistenantGuid, ChatWindowMember oneOnOneMemberIfany) {

            member.needToPersist = true;
            member.TenantId = this.TenantId;

            member.userGuid = ExceptionUtil.Try(() => new System.Guid(member.userId));

            ExceptionUtil.Try(() => member.memberUpn = UserIdCache.getUpn(member.TenantId, new System.Guid(member.userId), member.memberUpn));

            if (member.roles != null && member.roles.Contains("guest"))
            {
                member.IsGuestUser = true;
                this.GuestUserCount++;
            }
            else if(thistenantGuid != member.tenantIdGuid) {
                member.isExternalUser = true;
                this.ExternalUserCount++;
            }
            if (!string.IsNullOrEmpty(member.memberUpn))
                member.domainName = ExceptionUtil.JustTry(() => ParseUtil.GetDomainNameFromEmail(member.memberUpn));

            member.chatId = id;
            member.chatType = chatTypeInt;
            member.chatTopic = topic;
            member.IsRemovedMember = false;

            if(member.roles != null)
                member.rolesString = string.Join(",", member.roles.ToArray());

            // For a one-to-one chat the counterpart gets the same guest-or-external rule, and its
            // details are copied onto this member. A null counterpart leaves those fields null or
            // false.
            if (1 == chatTypeInt)
            {
                if (oneOnOneMemberIfany?.roles != null && oneOnOneMemberIfany.roles.Contains("guest"))
                {
                    oneOnOneMemberIfany.IsGuestUser = true;
                }
                else if (oneOnOneMemberIfany != null && thistenantGuid != oneOnOneMemberIfany.tenantIdGuid)
                {
                    oneOnOneMemberIfany.isExternalUser = true;
                }
                member.oneOnOneMemberUpn = oneOnOneMemberIfany != null ? oneOnOneMemberIfany.memberUpn : null;
                member.oneOnOneMemberuserId = oneOnOneMemberIfany != null ? oneOnOneMemberIfany.userId : null;
                member.oneOnOneMemberIsExternal = oneOnOneMemberIfany != null ? oneOnOneMemberIfany.isExternalUser : false;
                member.oneOnOneMemberIsGuest = oneOnOneMemberIfany != null ? oneOnOneMemberIfany.IsGuestUser : false;
                member.oneOnOneMemberDisplayName = oneOnOneMemberIfany != null ? oneOnOneMemberIfany.displayName : null;
                member.oneOnOneMemberDomainName = oneOnOneMemberIfany != null ? oneOnOneMemberIfany.domainName : null;
            }

        }
        /// <summary>
        /// A user-set alias is kept. A non-empty topic becomes the alias. Otherwise the alias is
        /// built from active members' display names in sorted order.
        /// </summary>
        public virtual void UpdateCustumTopicAlias()
        {
            if (CustomTopicAlias != null && CustomTopicAlias.StartsWith(customNameByUserPrefix))
                return;
            if (string.IsNullOrEmpty(this.topic))
            {
                this.CustomTopicAlias = string.Empty;
                var custTopic = new List<string>(members.Where(x => !x.IsRemovedMember && x.displayName != null).Select(x => x.displayName));
                custTopic.Sort();
                int length = 0;
                int AlieasedDisplayNamesCount = 0;
                // The lambda runs as string.Join enumerates, once per name. A long name is
                // skipped, but a shorter one after it can still fit. Example: sorted names of
                // lengths 15, 3 and 19 with totalMembersCount 3 give 0+15<30 taken, 15+3=18<30
                // taken, 18+19=37 rejected. The result is the first two names plus "+1".
                this.CustomTopicAlias = string.Join(",", custTopic.Where(x =>
                {
                    if ((length + x.Length) < CustomTopicAliasLength)
                    {
                        AlieasedDisplayNamesCount++;
                        length += x.Length;
                        return true;
                    }
                    else
                        return false;
                }));

                this.CustomTopicAlias += (AlieasedDisplayNamesCount < totalMembersCount) ? "+" + (totalMembersCount - AlieasedDisplayNamesCount).ToString() : "";
                // Every member gets the alias, including those flagged removed.
                foreach (ChatWindowMember m in members)
                    m.chatCustomTopic = this.CustomTopicAlias;
            }
            else
                this.CustomTopicAlias = this.topic;

        }

        /// <summary>
        /// Copies the shown fields from chat and upserts this row. Each member then takes the
        /// chat's properties and is skipped if stale, inserted if it is due for persisting and not
        /// readded, and updated otherwise.
        /// </summary>
        public virtual void Persist(ChatWindow chat)
        {
            this.CopyPropertiesOf(chat);
            DBService.TryInsertOrUpdate(this);

            if (members != null)
            {
                foreach (var mem in members)
                {
                    mem.CopyPropertiesOf(this);
                    if (mem.isStaleStat)
                    {

                    }else if (mem.needToPersist && mem.actionType != ActionTypeToChatWindow.readded)
                        DBService.Insert(mem, false);
                    else
                        DBService.Update(mem, true);
                }
            }

        }

        /// <summary>
        /// Only active members count; a guest or external member who has been removed does not set
        /// the flags.
        /// </summary>
        public virtual void populateUserTypesStats()
        {
            if (members == null)
                return;
            isExternalUserPresentInaChat = members.Any(x => x.isExternalUser && !x.IsRemovedMember);
            isGuestUserPresentInaChat = members.Any(x => x.IsGuestUser && !x.IsRemovedMember);
        }

        /// <summary>
        /// Returns the UPN of the first member whose userId matches, or null when members is null
        /// or no member matches.
        /// </summary>
        public virtual string GetMemberEmail(string entityId)
        {
            return members?.Where(x => x.userId == entityId)?.FirstOrDefault()?.memberUpn;
        }

    }
}
