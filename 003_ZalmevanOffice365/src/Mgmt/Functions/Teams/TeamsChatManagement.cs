/*
 * Prepares and sends Teams chat requests over HTTP. A constructor fixes the tenant, chat and
 * membership ids and derives the chat and chat-member endpoint URLs from them. Each action method
 * records an action name and, where needed, fills the request payload in objectToUpdate or member.
 * Execute then switches on that recorded name, sends the matching POST, PATCH, DELETE or GET, and
 * stores the reply in OutputObject, member, members or OutputMembershipId. Get, GetMember and
 * GetMembers call Execute themselves and return null on failure, while the create, rename, delete,
 * add and remove methods only prepare state and need a later Execute call.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Mgmt.ManagementEnums;
using Zalmevan.Office365.Mgmt.ManagementObjects;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Zalmevan.Office365.Mgmt.Functions.Teams
{
    /// <summary>
    ///     This management function used for managing Team Chat objects.
    /// </summary>
    public class TeamsChatManagement : IManagementFunction<Office365.Mgmt.ManagementObjects.Chat>
    {
        /// <summary>
        /// Tenant, chat and membership ids are set only in Initialize, and the two endpoint fields
        /// below are derived from them there, so the URLs stay fixed for the life of the instance.
        /// </summary>
        private int tenantId;
        private string chatId;
        private string membershipId;
        private string action; //Stores the action name, which will be used later in execute function.

        private string chatEndPoint; //This field holds the end point URL of given chat
        private string chatMemberEndpoint; //This field holds the end point URL of given chat member    

        /// <summary>
        /// Request body for CreateChat and UpdateGroupChatName; Initialize creates it empty, and
        /// only Members, ChatType and Topic are filled by the action methods.
        /// </summary>
        public ManagementObjects.Chat objectToUpdate { get; set; }
        public ManagementObjects.Chat targetObject { get; set; }
        /// <summary>
        /// Set by Execute from the create, rename and Get replies; it keeps any earlier value when
        /// a later action fails or does not assign it.
        /// </summary>
        public ManagementObjects.Chat OutputObject { get; set; }
        /// <summary>
        /// Membership id read after AddMemberInGroupChat from the Location header of the reply; it
        /// is left unchanged when that header has no id after its last slash.
        /// </summary>
        public string OutputMembershipId { get; set; }

        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }

        /// <summary>
        /// Serves both as the request body for AddMemberInGroupChat and as the result slot for
        /// GetMember, so a GetMember call overwrites a prepared add.
        /// </summary>
        public Office365.Mgmt.ManagementObjects.Member member { get; set; }
        public List<Office365.Mgmt.ManagementObjects.Member> members { get; set; }

        /// <summary>
        ///     This constructor used when action is Get.
        /// </summary>
        /// <param name="tenantId">Tenant Id</param>
        public TeamsChatManagement(int tenantId)
        {
            Initialize(tenantId);
        }


        /// <summary>
        ///     This constructor used when every other actions apart from Get.
        /// </summary>
        /// <param name="tenantId">Tenant Id</param>
        /// <param name="chatId">Chat Id</param>
        public TeamsChatManagement(int tenantId, string chatId)
        {
            Initialize(tenantId, chatId);
        }

        /// <summary>
        ///     This constructor used when action is about chat member.
        /// </summary>
        /// <param name="tenantId">Tenant Id</param>
        /// <param name="chatId">Chat Id</param>
        /// <param name="membershipId">Membership Id</param>
        public TeamsChatManagement(int tenantId, string chatId, string membershipId)
        {
            Initialize(tenantId, chatId, membershipId);
        }

        /// <summary>
        ///     Initialize required variables and objects for further uses.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="chatId"></param>
        private void Initialize(int tenantId, string chatId = null, string membershipId = null)
        {
            this.tenantId = tenantId;
            this.chatId = chatId;
            this.membershipId = membershipId;
            objectToUpdate = new ManagementObjects.Chat();
            chatEndPoint = MicrosoftEndpointUtil.GetTeamChatEndpoint(tenantId).FormatWith(chatId);
            // A null membershipId interpolates as an empty string, giving a URL ending in
            // "/members/", which AddMemberInGroupChat and GetMembers use; with an id it addresses
            // one membership for GetMember and RemoveMemberInGroupChat.
            chatMemberEndpoint = $"{chatEndPoint}/members/{membershipId}";
        }

        public void CreateOneOnOneChat(string firstUserUpn, string secondUserUpn)
        {
            // Both UPNs become members with the role "owner".
            CreateChat(ChatType.OneOnOne, new List<string> { firstUserUpn, secondUserUpn });
        }

        public void CreateGroupChat(string name, List<string> recipients)
        {
            CreateChat(ChatType.Group, recipients, null, name);
        }

        public void CreateGroupChatWithGuestUsers(string name, List<string> recipients, List<string> guestRecipients)
        {
            CreateChat(ChatType.Group, recipients, guestRecipients, name);
        }

        private void CreateChat(ChatType teamsChatType, List<string> recipients,
            List<string> guestRecipients = null, string name = null)
        {
            action = "CreateChat";
            // Regular recipients come first with role "owner", then guest recipients with role
            // "guest"; a null guest list adds no guests, but a null recipients list makes Select
            // throw ArgumentNullException.
            objectToUpdate.Members = recipients.Select(r => CreateMember(r, "owner"))
                .Concat(guestRecipients?.Select(gr => CreateMember(gr, "guest")) ?? Enumerable.Empty<Member>()).ToList();
            // The enum name is sent as the chat type, for example "OneOnOne" or "Group"; Topic
            // stays null for one-on-one chats.
            objectToUpdate.ChatType = teamsChatType.ToString();
            objectToUpdate.Topic = name;
        }

        private Member CreateMember(string recipient, string role)
        {
            // Each member is bound to a user by URL, the tenant's users endpoint formatted with
            // the recipient, and carries exactly one role.
            return new Member
            {
                ODataType = "#microsoft.graph.aadUserConversationMember",
                Roles = new List<string> { role },
                UserODataBind = MicrosoftEndpointUtil.GetUsersEndpoint(tenantId).FormatWith(recipient)
            };
        }

        public void UpdateGroupChatName(string name)
        {
            action = "UpdateGroupChatName";
            objectToUpdate.Topic = name;
        }

        public void DeleteChat()
        {
            action = "DeleteChat";
        }

        public void AddOrgMemberInGroupChat(string recipient, GroupChatHistroy chatHistroyOption, int days = 0)
        {
            AddMemberInGroupChat(recipient, MemberType.Owner, chatHistroyOption, days);
        }

        public void AddGuestMemberInGroupChat(string recipient, GroupChatHistroy chatHistroyOption, int days = 0)
        {
            AddMemberInGroupChat(recipient, MemberType.Guest, chatHistroyOption, days);
        }

        private void AddMemberInGroupChat(string recipient, MemberType role, GroupChatHistroy chatHistroyOption,
            int days = 0)
        {
            action = "AddMemberInGroupChat";
            // The role is the enum name in lowercase, for example "owner" or "guest", as used at chat creation.
            member = CreateMember(recipient, role.ToString().ToLowerInvariant());
            // IncludeAllHistory sets the earliest possible DateTime; IncludeNDaysHistory counts
            // back from now in UTC, so days = 7 starts seven days before the call and days = 0
            // starts at the current moment; any other option leaves the start time unset.
            if (chatHistroyOption == GroupChatHistroy.IncludeAllHistory)
                member.VisibleHistoryStartDateTime = DateTime.MinValue;
            else if (chatHistroyOption == GroupChatHistroy.IncludeNDaysHistory)
                member.VisibleHistoryStartDateTime = DateTime.UtcNow.AddDays(-days);
        }

        public void RemoveMemberInGroupChat()
        {
            action = "RemoveMemberInGroupChat";
        }

        public Member GetMember(string recipient)
        {
            action = "GetMember";
            // Execute runs at once; the fetched membership, or null on any failure, is returned.
            return Execute() ? member : null;
        }

        public List<Member> GetMembers()
        {
            action = "GetMembers";
            return Execute() ? members : null;
        }

        public ManagementObjects.Chat Get()
        {
            action = "Get";
            return Execute() ? OutputObject : null;
        }

        /// <summary>
        ///     This function updated OutputMembershipId from HttpResponseMessage
        /// </summary>
        /// <param name="httpResponse">HttpResponseMessage</param>
        private void UpdateOutputMembershipId(HttpResponseMessage httpResponse)
        {
            // Check if the response contains a "location" header
            if (httpResponse.Headers.TryGetValues("location", out var location))
            {
                // Only the first Location value is used.
                var locationValue = location.FirstOrDefault();
                // Ensure the location header has valid value
                if (!string.IsNullOrEmpty(locationValue))
                {
                    // For example, a Location ending in "/members/abc" yields "abc"; a value with
                    // no slash, or one ending in a slash, leaves OutputMembershipId as it was.
                    var lastSlashIndex = locationValue.LastIndexOf('/');
                    // If last slash exists and not at last position        
                    if (lastSlashIndex != -1 && lastSlashIndex < locationValue.Length - 1)
                    {
                        // Extract the id value after the last slash
                        OutputMembershipId = locationValue.Substring(lastSlashIndex + 1);
                    }
                }
            }
        }

        public bool Execute()
        {
            try
            {
                // A null action, set by no method yet, or any unrecognised name falls to default
                // and returns false without sending a request.
                switch (action)
                {
                    case "CreateChat":
                        OutputObject = HttpClientUtil.Post<ManagementObjects.Chat>(chatEndPoint, tenantId,
                            objectToUpdate);
                        break;

                    case "UpdateGroupChatName":
                        OutputObject = HttpClientUtil.Patch<ManagementObjects.Chat>(chatEndPoint, tenantId,
                            objectToUpdate);
                        break;

                    case "DeleteChat":
                        // The delete reply is not kept; reaching break counts as success.
                        HttpClientUtil.Delete<string>(chatEndPoint, tenantId);
                        break;

                    case "AddMemberInGroupChat":
                        // This Post overload's reply is passed on as the HttpResponseMessage so
                        // the new membership id can be read from its Location header.
                        UpdateOutputMembershipId(
                            HttpClientUtil.Post(chatMemberEndpoint, tenantId, member, null, null, true));
                        break;

                    case "RemoveMemberInGroupChat":
                        HttpClientUtil.Delete<string>(chatMemberEndpoint, tenantId);
                        break;

                    case "GetMembers":
                        // The list reply wraps the members, and only its value list is kept.
                        members = HttpClientUtil.Get<GraphResponse<Office365.Mgmt.ManagementObjects.Member>>(
                            chatMemberEndpoint, tenantId, true).value;
                        break;

                    case "GetMember":
                        member = HttpClientUtil.Get<Office365.Mgmt.ManagementObjects.Member>(chatMemberEndpoint,
                            tenantId, true);
                        break;

                    case "Get":
                        OutputObject = HttpClientUtil.Get<ManagementObjects.Chat>(chatEndPoint, tenantId, true);
                        break;

                    default:
                        return false;
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception from a request is logged with the action name and turned into
                // false, so callers see only success or failure.
                Log.Exception(e, $"Error occurred while executing the {action} action");
                return false;
            }
        }
    }
}
