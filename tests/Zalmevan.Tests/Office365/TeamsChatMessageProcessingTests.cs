using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    [Collection("Product start")]
    public class TeamsChatMessageProcessingTests
    {
        public TeamsChatMessageProcessingTests(ProductStart start) { }

        // The chat collector hands each message of a chat, as Graph sends it, to Messages.Collect: the
        // message is stored with its chat's topic, its sender's mail from the chat members, its link
        // and reaction counts, and one reaction row per reacting user.
        [Fact]
        public void ChatMessageIsStoredWithItsLinkAndReactionCountsAndReactionRows()
        {
            using (DelegationContext.App)
            {
                const int tenantId = 932;
                var chatId = "19:" + Guid.NewGuid().ToString("N") + "@thread.v2";
                var sender = Guid.NewGuid();
                var reactor = Guid.NewGuid();
                var chat = new ChatWindow
                {
                    id = chatId,
                    TenantId = tenantId,
                    chatTypeInt = (int)ChatType.group,
                    topic = "Launch plan",
                    members = new List<ChatWindowMember>
                    {
                        new ChatWindowMember { userId = sender.ToString(), userGuid = sender, memberUpn = "adele@contoso.example" },
                        new ChatWindowMember { userId = reactor.ToString(), userGuid = reactor, memberUpn = "lee@contoso.example" }
                    }
                };

                var message = (@"{
                    ""id"": ""1702468800000"",
                    ""etag"": ""1702468800000"",
                    ""messageType"": ""message"",
                    ""createdDateTime"": ""2023-12-13T12:00:00Z"",
                    ""lastModifiedDateTime"": ""2023-12-13T12:00:00Z"",
                    ""lastEditedDateTime"": null,
                    ""deletedDateTime"": null,
                    ""subject"": null,
                    ""chatId"": """ + chatId + @""",
                    ""importance"": ""normal"",
                    ""channelIdentity"": null,
                    ""eventDetail"": null,
                    ""from"": { ""application"": null, ""device"": null, ""user"": { ""@odata.type"": ""#microsoft.graph.teamworkUserIdentity"", ""id"": """ + sender + @""", ""displayName"": ""Adele Vance"", ""userIdentityType"": ""aadUser"" } },
                    ""body"": { ""contentType"": ""html"", ""content"": ""<p>The plan is on <a href=\""https://contoso.example/plan\"">the site</a></p>"" },
                    ""attachments"": [],
                    ""mentions"": [],
                    ""reactions"": [
                        { ""reactionType"": ""heart"", ""displayName"": ""Heart"", ""createdDateTime"": ""2023-12-13T12:05:00Z"",
                          ""user"": { ""application"": null, ""device"": null, ""user"": { ""@odata.type"": ""#microsoft.graph.teamworkUserIdentity"", ""id"": """ + reactor + @""", ""displayName"": null, ""userIdentityType"": ""aadUser"" } } }
                    ]
                }").DeserializeFromJson<Messages>(false, true);

                Assert.True(message.Collect(tenantId, chat, m => true, m => true));

                var stored = DBService.FetchDatabaseItems<Messages>(Restrictions.And(Restrictions.Eq("TenantId", tenantId), Restrictions.Eq("chatId", chatId))).Single();
                Assert.Equal("1702468800000", stored.id);
                Assert.Equal("Launch plan", stored.ChatTopic);
                Assert.Equal((int)ChatType.group, stored.chatType);
                Assert.Equal(sender.ToString(), stored.fromEntityId);
                Assert.Equal("adele@contoso.example", stored.fromUsermailId);
                Assert.True(stored.hasHyperLink);
                Assert.Equal(1, stored.linkSharedCount);
                Assert.Equal(1, stored.reactionCount);
                Assert.Equal(1, stored.HeartreactionCount);
                Assert.Equal(0, stored.AngryreactionCount);

                var reaction = DBService.FetchDatabaseItems<Reactions>(Restrictions.And(Restrictions.Eq("TenantId", tenantId), Restrictions.Eq("chatId", chatId))).Single();
                Assert.Equal(sender, reaction.userId);
                Assert.Equal("adele@contoso.example", reaction.userUpn);
                Assert.Equal(reactor, reaction.reactedUserId);
                Assert.Equal("lee@contoso.example", reaction.reactedUserUpn);
            }
        }
    }
}
