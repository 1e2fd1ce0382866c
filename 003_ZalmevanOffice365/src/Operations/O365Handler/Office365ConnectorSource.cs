/*
 * Implements the product-core Office 365 connector by forwarding each override to local helpers.
 * Token requests go to the service application cache, the Azure app authenticator, the delegated
 * token generator or the bot token manager, and tenant lookups go to the tenant and scope caches.
 * Two methods do real work of their own: one finds a user's tenant by reading each tenant's
 * verified domains from Microsoft Graph, and one expands Teams users, channels and chats into a
 * deduplicated list of recipient identities. The class keeps no state.
 */
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Mgmt.Functions;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.TeamsBot.Authenticator;
using Zalmevan.Office365.Operations.TeamsBot.Config;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Notification;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using NHibernate.Criterion;
using NHibernate.Mapping;
using Quartz.Impl.Triggers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management.Automation;
using Zalmevan.ProductCore.Utils;
using Microsoft.Graph.Models;

namespace Zalmevan.Office365.Operations.O365Handler
{
    public class Office365ConnectorSource: Zalmevan.ProductCore.Essentials.Office365Handler.Office365Connector
    {
        /// <summary>
        /// Gets the token from ServiceApplicationInfoCache for the tenant's full Microsoft Graph
        /// scope, passing the literal boolean flags through unchanged.
        /// </summary>
        public override string GetServiceAppAuthToken(int tenantId)

        {

            return ServiceApplicationInfoCache.GetAuthToken(tenantId, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), false,
            ServiceApplicationName.ZalmeVanServiceApplication, true);
        }

        /// <summary>
        /// Uses the FirstApp application through AzureAppAuthenticator instead of the service
        /// application, with the same Graph scope.
        /// </summary>
        public override string GetFirstAppAuthToken(int tenantId)

        {

            return AzureAppAuthenticator.GetAccessToken(tenantId, AzureAppInfo.FirstApp, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId),false);
        }

        /// <summary>
        /// Both ints are cast to the DelegatedServiceApp enums without a range check, and id goes
        /// to the tenant or the user token generator depending on the scope.
        /// </summary>
        public override string GetDelegatedServiceAppAuthToken(int id, int module, int authScope)
        {
            if (authScope == (int)DelegatedServiceApp.AuthScope.Tenant) 
            {
                return DelegatedServiceAppTokenGenerator.GetAccessTokenForTenant(id, (DelegatedServiceApp.Module)module);
            }
            else if (authScope == (int)DelegatedServiceApp.AuthScope.Profile)
            {

                return DelegatedServiceAppTokenGenerator.GetAccessTokenForUser(id, (DelegatedServiceApp.Module)module);
            }
            else
            {
                // An authScope that matches neither Tenant nor Profile gives null, so callers must
                // handle a missing token.
                return null;
            }

        }

        public override List<int> GetTenantIds(bool ignoreDeleteScheduled = true)
        {
            return TenantInfo.GetAllTenantIds(ignoreDeleteScheduled);
        }

        /// <summary>
        /// Makes one blocking Graph "organization" request per tenant and returns the first tenant
        /// whose verified domains include the domain part of the UPN, paired with that user's
        /// object id as a string.
        /// </summary>
        public override KeyValuePair<int, object> GetObjectIdOfUserByUpn(string userPricipalName)
        {
            var domain = userPricipalName.GetDomainFromEmail();
            foreach (var tenantId in TenantInfo.GetAllTenantIds())
            {
                var tenantDetailUri = MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "organization";

                // .Result blocks until the body is read, and a null response from
                // HttpClientUtil.Get turns into a null string that is handed to the deserializer.
                var tenantResponse = HttpClientUtil.Get(tenantDetailUri, tenantId)?.Content.ReadAsStringAsync().Result;
                var tenantDetail = tenantResponse.DeserializeFromJson<Newtonsoft.Json.Linq.JObject>();

                var verifiedDomains = new List<string>();
                // Reads only the first organization entry in "value"; a missing or empty array
                // skips this tenant.
                var firstOrganization = tenantDetail?["value"]?.FirstOrDefault();
                if (firstOrganization == null)
                {
                    continue;
                }
                var verifiedDomain = firstOrganization["verifiedDomains"];

                // Collects the "name" of each verifiedDomains entry.
                foreach (var verifiedDomainValue in verifiedDomain)
                {
                    verifiedDomains.Add(verifiedDomainValue["name"].ToString());
                }

                // List.Contains compares strings ordinally and case-sensitively, so a domain that
                // differs only in letter case does not match.
                if (verifiedDomains.Count > 0 && verifiedDomains.Contains(domain))
                {
                    var objectId = Office365.Azure.Msol.PersistentObjects.MsolUser.GetUser(tenantId, userPricipalName).ObjectId.ToString();
                    return new KeyValuePair<int, object>(tenantId, objectId);
                }
            }
            // With no matching tenant the result is the default pair: key 0 and value null.
            return default(KeyValuePair<int, object>);
        }

        public override List<string> GetDomains(int tenantId, bool onlyVerified)
        {
            DomainManagement domainManagement = new DomainManagement(tenantId);
            if (onlyVerified)
            {
                // Returns each domain's Id, with only the verified domains kept when onlyVerified
                // is set.
                return domainManagement.GetAllVerifiedDomains().Select(x=>x.Id).ToList();
            }
            else
            {
                return domainManagement.GetAllDomains().Select(x => x.Id).ToList();

            }
        }

        public override Guid GetTenantGuidBySeqId(int tenantId)
        {
            try
            {
                return ServiceApplicationInfoCache.GetTenantGuid(tenantId);
            }
            catch (Exception)
            {
                // Any failure in the cache lookup becomes Guid.Empty, so callers cannot tell an
                // unknown tenant from an error.
                return Guid.Empty;
            }
        }

        public override int GetTenantIdByGuid(Guid tenantId)
        {

            try
            {
                return ScopeInfoCache<TenantInfo>.GetScopeId(tenantId);
            }
            catch (Exception)
            {
                // Any failure becomes 0, the same key that GetObjectIdOfUserByUpn returns when it
                // finds no tenant.
                return 0;
            }

        }

        public override string GetTeamsBotAccessToken(bool forceNewToken)
        {
            return BotTokenManager.GetProductBotAccessToken(forceNewToken);
        }

        public override void UpdateTeamsAppInfo()
        {
            TeamsBotController teamsBotController = new TeamsBotController();
            teamsBotController.UpdateTeamsAppInfo();
        }

        public override bool GetBotConfiguredStatus()
        {
            // The bot counts as configured whenever any configuration record is returned.
            return BotConfigDetails.Get() != null;
        }

        public override string GetTenantname(int tenantId)
        {
            return ScopeInfoCache<TenantInfo>.GetFriendlyName(tenantId);
        }

        /// <summary>
        /// Works in three passes over the input, in this order: user entries, then group entries,
        /// then chat entries. Group and chat recipients that cannot be resolved are flagged with
        /// IsRecipientFound = false on the caller's own objects.
        /// </summary>
        public override List<RecipientIdentity> GetAllRecipientsIdentityByRecipientsInfo(List<TeamsRecipientsInfo> teamsRecipientsInfos)
        {
            List<RecipientIdentity> recipientIdentities = new List<RecipientIdentity>();
            RecipientIdentity recipientIdentity = null;

            // The Select lambda writes the entry's TenantId onto each caller-owned recipient
            // object. ToList forces this assignment to happen here, and the list created above is
            // discarded.
            recipientIdentities = teamsRecipientsInfos
                                  .Where(info=>info.RecipientType == TeamsRecipientType.User)
                                  .SelectMany(info =>
                                  {
                                      return info.Recipients.Select(recipient =>
                                      {
                                          recipient.TenantId = info.TenantId;
                                          return recipient;
                                      });
                                  })
                                  .ToList();

            foreach (var teamsGroups in teamsRecipientsInfos.Where(info=>info.RecipientType == TeamsRecipientType.Group))
            {
                foreach (var teamsGroup in teamsGroups.Recipients)
                {
                    // The recipient's ObjectId is treated as a channel id, and the team is then
                    // loaded through that channel's TeamsId.
                    TeamsChannels channel = MicrosoftTeam.PersistentObjects.TeamsChannels.GetTeamsChannel(teamsGroups.TenantId, teamsGroup.ObjectId);
                    Teams team = MicrosoftTeam.PersistentObjects.Teams.GetTeams(teamsGroups.TenantId, channel.TeamsId);
                    // A team with no mail address cannot be addressed, so it is flagged as not
                    // found and adds nothing.
                    if (team.mail.IsNotNullOrNonEmpty())
                    {
                        recipientIdentity = new RecipientIdentity()
                        {
                            Email = team.mail,
                            TenantId = team.TenantId
                        };
                        recipientIdentities.Add(recipientIdentity);
                    }
                    else
                    {
                        teamsGroup.IsRecipientFound = false;
                    }
                }
            }

            foreach (var teamsGroups in teamsRecipientsInfos.Where(info=>info.RecipientType == TeamsRecipientType.Chat))
            {
                foreach (var teamsGroup in teamsGroups.Recipients)
                {
                    // Each member of the chat becomes one identity, with memberUpn used as the
                    // email address.
                    var chatWindowMembers = ChatWindowMember.GetChatWindowMembers(teamsGroups.TenantId,teamsGroup.ObjectId);
                    if (chatWindowMembers.Count() > 0)
                        recipientIdentities.AddRange(chatWindowMembers.Select(
                                                    chatWindow => new RecipientIdentity() 
                                                    { TenantId = chatWindow.TenantId,Email = chatWindow.memberUpn}));
                    else
                        teamsGroup.IsRecipientFound = false;
                }
            }
            
            // The anonymous key compares TenantId and Email by value and is case-sensitive on
            // Email, and the first occurrence wins. For example, a user listed directly and also
            // found as a chat member with the same tenant and address appears only once, in the
            // position from the user pass.
            var distinctRecipients = recipientIdentities.DistinctBy(r => new { r.TenantId, r.Email }).ToList();
            return distinctRecipients;
        }

        public override void RemoveEmailAccountFunctionalityMapper(long accountId)
        {
            // Removes the Mail-module functionality mapping stored for the account.
            DelegatedServiceAppFunctionalityMapper.RemoveFunctionalityMapper(accountId, DelegatedServiceApp.Module.Mail);
        }

        public override string GetServicePlanFriendlyname(string skuId)
        {
            return Office365.Configurations.ServicePlansInfo.GetFriendlyName(skuId);
        }
    }
}
