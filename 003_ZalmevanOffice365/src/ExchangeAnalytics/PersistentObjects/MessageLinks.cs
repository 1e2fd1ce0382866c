/*
 * Describes one link found in a mailbox message and how that link is classified. Transform copies
 * tenant, mailbox, delivery and address context from a MailboxMessages object and stores the link
 * and its host. It fills linkCategory through getLinkCategory and linkType through
 * AcceptedDomainCache. getLinkCategory maps the host to a fixed numeric category by substring
 * checks, first against a series of Microsoft 365 service hosts and then against
 * listOfSocialMediaDomains. Only link, linkDomain, linkCategory, linkType and safeLink are
 * serialized to JSON, because every other instance property carries JsonIgnore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Type;
using Zalmevan.Common.Utils;
using System.ComponentModel.DataAnnotations;
using Microsoft.Graph;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalmevan.Common.Extensions;
using Microsoft.Graph.Models;
using NHibernate.Dialect.Schema;
using Zalmevan.Common;
using System.Linq.Expressions;
using MessageRecipient = Microsoft.Graph.Models.Recipient;
using NHibernate.Tool.hbm2ddl;
using Microsoft.Graph.Communications;
using Microsoft.Graph.Models.Security;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public class MessageLinks
    {
        [JsonIgnore]
        public virtual int tenantId { get; set; }

        [JsonIgnore]
        public virtual Guid mailboxId { get; set; }

        [JsonIgnore]
        public virtual bool isSent { get; set; }

        [JsonIgnore]
        public virtual bool isReceived { get; set; }

        [JsonIgnore]
        public virtual int EmailType { get; set; }

        [JsonIgnore]
        public virtual int deliveryStatus { get; set; }

        [JsonIgnore]
        public virtual DateTime receivedDateTime { get; set; }

        [JsonIgnore]
        public virtual DateTime receivedDate { get; set; }

        public virtual string link { get; set; }

        public virtual string linkDomain { get; set; }

        public virtual int linkCategory { get; set; }

        public virtual int linkType { get; set; }

        public virtual bool safeLink { get; set; }

        [JsonIgnore]
        public virtual string senderAddress { get; set; }

        [JsonIgnore]
        public virtual string senderRootDomain { get; set; }

        [JsonIgnore]
        public virtual string senderDomain { get; set; }

        [JsonIgnore]
        public virtual int senderDomainType { get; set; }

        [JsonIgnore]
        public virtual string senderTld { get; set; }

        [JsonIgnore]
        public virtual string senderTldType { get; set; }

        [JsonIgnore]
        public virtual string allRecipients { get; set; }

        [JsonIgnore]
        public virtual string allRecipientsDomains { get; set; }

        [JsonIgnore]
        public virtual string allRecipientsRootDomains { get; set; }

        [JsonIgnore]
        public virtual string allRecipientsTld { get; set; }

        [JsonIgnore]
        public virtual string allRecipientsTldType { get; set; }

        [JsonIgnore]
        public virtual string userAddress { get; set; }

        [JsonIgnore]
        public virtual string userRootDomain { get; set; }

        [JsonIgnore]
        public virtual string userDomain { get; set; }

        [JsonIgnore]
        public virtual string userTld { get; set; }

        [JsonIgnore]
        public virtual string userTldType { get; set; }

        /// <summary>
        /// getLinkCategory checks these hosts after the Microsoft 365 checks, and any host
        /// containing one of these strings gets category 14; the list is static and shared by all
        /// instances.
        /// </summary>
        public static List<string> listOfSocialMediaDomains =
           new List<string>()
              {
                    "whatsapp.com",
                    "facebook.com",
                    "instagram.com",
                    "linkedin.com",
                    "twitter.com",
                    "reddit.com",
                    "youtube.com",
                    "tiktok.com",
                    "discord.com",
                    "pinterest.com",
                    "vk.com",
                    "messenger.com",
                    "telegram.org",
                    "snapchat.com",
                    "ok.ru",
                    "zhihu.com",
                    "namu.wiki",
                    "slack.com"
              };


        /// <summary>
        /// Fills this instance and returns it, so a caller can write new
        /// MessageLinks().Transform(...). isSent, isReceived and receivedDate are not set here and
        /// keep whatever values they had. If anything throws, for example because message is null,
        /// the error is logged and null is returned, so callers must check the result.
        /// </summary>
        public virtual MessageLinks Transform(MailboxMessages message, string link, string hostName,bool isSafeLink)
        {
            try
            {
                this.tenantId = message.tenantId;
                this.mailboxId = message.mailboxId;
                this.EmailType = message.EmailType;
                this.receivedDateTime = message.receivedDateTime;
                this.deliveryStatus = message.deliveryStatus;
                this.link = link;
                this.linkDomain = hostName;
                this.safeLink = (isSafeLink ? true : false);
                // getLinkCategory catches its own errors, so a null hostName gives category 15 at
                // this step.
                this.linkCategory = getLinkCategory(hostName);
                // The domain type is looked up per tenant, which is why tenantId has to be
                // assigned before this call.
                this.linkType = AcceptedDomainCache.ClassifyDomainTypeFromAddressOrHostDomain(this.tenantId, hostName, true);
                this.senderAddress=message.senderAddress;
                this.senderDomain=message.senderDomain;
                this.senderDomainType=message.senderDomainType;
                // The source property is spelled senderAddressRootDomian on the message, and it
                // feeds senderRootDomain here.
                this.senderRootDomain=message.senderAddressRootDomian;
                this.senderTld=message.senderTld; 
                this.senderTldType=message.senderTldType;
                this.userAddress=message.userAddress;
                this.userDomain=message.userDomain;
                this.userRootDomain=message.userRootDomain; 
                this.userTld=message.userTld;
                this.userTldType=message.userTldType;
                this.allRecipients=message.allRecipients;
                this.allRecipientsDomains=message.allRecipientsDomains;
                this.allRecipientsRootDomains=message.allRecipientsRootDomains;
                this.allRecipientsTld=message.allRecipientsTld;
                this.allRecipientsTldType=message.allRecipientsTldType;

                return this;
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Error("Link transform failed " + ex.ToJsonString());
                return null;
            }
        }

        /// <summary>
        /// Returns the first matching category: 1 to 13 for specific Microsoft 365 hosts in the
        /// order checked below, 14 for social media and 15 for anything else. Matching uses a
        /// case-sensitive ordinal substring test, so 'Teams.Microsoft.com' is not recognised unless
        /// the caller lowercases the host. A host that contains two patterns gets the earlier code.
        /// </summary>
        public virtual int getLinkCategory(string hostName)
        {
            try
            {

                if (hostName.Contains("teams.microsoft.com"))
                {
                    return 1;
                }


                if (hostName.Contains("sharepoint.com"))
                {
                    return 2;
                }


                if (hostName.Contains("forms.office.com"))
                {
                    return 3;
                }

                if (hostName.Contains("to-do.microsoft.com"))
                {
                    return 4;
                }
                if (hostName.Contains("tasks.office.com"))
                {
                    return 5;
                }
                if (hostName.Contains("insights.viva.office.com"))
                {
                    return 6;
                }
                if (hostName.Contains("app.powerbi.com"))
                {
                    return 7;
                }
                if (hostName.Contains("sway.cloud.microsoft"))
                {
                    return 8;
                }
                if (hostName.Contains("yammer.com"))
                {
                    return 9;
                }
                if (hostName.Contains("learning.cloud.microsoft"))
                {
                    return 10;
                }
                if (hostName.Contains("apps.powerapps.com"))
                {
                    return 11;
                }
                if (hostName.Contains("loop.microsoft.com"))
                {
                    return 12;
                }
                if (hostName.Contains("powerautomate.com"))
                {
                    return 13;
                }
                // Substring matching also catches subdomains and longer names: 'm.facebook.com'
                // gives 14, and so does 'book.ru', because it contains 'ok.ru'.
                foreach (string socialMedia in listOfSocialMediaDomains)
                {
                    if (hostName.Contains(socialMedia))
                    {
                        return 14;
                    }
                }

                // Default category when no pattern matched.
                return 15;

            }
            catch (Exception ex)
            {
                // An exception, such as a NullReferenceException from a null hostName, is logged
                // with the same text Transform uses and treated like an unmatched host.
                ExchAnalyticsLogger.ExchLog.Error("Link transform failed " + ex.ToJsonString());
                return 15;
            }
        }
    }
}
