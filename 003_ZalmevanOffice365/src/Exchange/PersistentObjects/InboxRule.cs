using Zalmevan.Common.Extensions;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Exchange.Data;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    /// <summary>
    /// One inbox rule of a mailbox as Get-InboxRule returns it, stored per tenant partition. The
    /// fields come from the management record it extends; Transform adds the condition, exception
    /// and action masks, and Analyze works out the forwarding the rules set up for their mailbox.
    /// </summary>
    public class InboxRule : Zalmevan.Office365.Mgmt.ManagementObjects.InboxRule, IPartitionRecord, ITransformRecord
    {
        public virtual string GetTableName()
        {
            return InboxRuleMap.tableName;
        }

        /// <summary>
        /// Identity is the mapped key: partition, tenant, mailbox rule guid and rule id.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is InboxRule rule && rule.partitionId == partitionId && rule.TenantId == TenantId && rule.Guid == Guid && rule.RuleId == RuleId;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(partitionId, TenantId, Guid, RuleId);
        }

        /// <summary>
        /// Sets a bit of each mask for every rule field of the same name that holds a value.
        /// </summary>
        public virtual void Transform()
        {
            inboxRuleConditionConfiguration = GetMask<InboxRuleConditionConfigurations>();
            inboxRuleExceptionConfiguration = GetMask<InboxRuleExceptionConfigurations>();
            inboxRuleActionConfiguration = GetMask<InboxRuleActionConfigurations>();
            inboxForwardingProps = (int)GetMask<InboxRuleForwardingConfigurations>();
            T_fromAddress = JoinAddresses(From);
            T_forwardTo = JoinAddresses(ForwardTo);
            T_forwardAsAttachmentTo = JoinAddresses(ForwardAsAttachmentTo);
            T_redirectTo = JoinAddresses(RedirectTo);
            T_sentTo = JoinAddresses(SentTo);
            T_exceptIfFrom = JoinAddresses(ExceptIfFrom);
            T_exceptIfSentTo = JoinAddresses(ExceptIfSentTo);
        }

        /// <summary>
        /// The plain addresses of a recipient field, comma separated as in ForwardEmail; null when
        /// the field names none.
        /// </summary>
        public virtual string T_fromAddress { get; set; }
        public virtual string T_forwardTo { get; set; }
        public virtual string T_forwardAsAttachmentTo { get; set; }
        public virtual string T_redirectTo { get; set; }
        public virtual string T_sentTo { get; set; }
        public virtual string T_exceptIfFrom { get; set; }
        public virtual string T_exceptIfSentTo { get; set; }

        private static string JoinAddresses(string value)
        {
            var addresses = ParseRecipients(value);
            return addresses.Count > 0 ? string.Join(",", addresses) : null;
        }

        private long GetMask<T>() where T : struct, Enum
        {
            long mask = 0;
            foreach (T value in Enum.GetValues<T>())
            {
                var property = typeof(InboxRule).GetProperty(value.ToString());
                if (property != null && HasValue(property.GetValue(this)))
                    mask |= Convert.ToInt64(value);
            }
            return mask;
        }

        private static bool HasValue(object value)
        {
            if (value is bool flag)
                return flag;
            if (value is string text)
                return !text.IsNullOrEmpty() && text != "[]" && text != "null";
            return false;
        }

        /// <summary>
        /// The address in a recipient as Exchange writes it: "smtp:user@domain",
        /// "\"Name\" [SMTP:user@domain]", or a plain address. A legacy "EX:" address is returned
        /// without its prefix and has no '@'.
        /// </summary>
        public static string ParseEmailId(string recipient)
        {
            if (recipient == null)
                return null;
            var text = recipient.Trim();
            var open = text.LastIndexOf('[');
            if (open >= 0 && text.EndsWith("]"))
                text = text.Substring(open + 1, text.Length - open - 2);
            var colon = text.IndexOf(':');
            if (colon > 0 && text.Substring(0, colon).ToLower().EqualsAnyOf("smtp", "ex"))
                text = text.Substring(colon + 1);
            return text.Trim().Trim('"');
        }

        /// <summary>
        /// The recipients of one forwarding action: the JSON array the parser writes for a list,
        /// or a single recipient.
        /// </summary>
        private static List<string> ParseRecipients(string value)
        {
            if (value.IsNullOrEmpty() || value == "[]" || value == "null")
                return new List<string>();
            List<string> recipients;
            try
            {
                recipients = value.TrimStart().StartsWith("[") ? JsonConvert.DeserializeObject<List<string>>(value) : new List<string> { value };
            }
            catch (JsonException)
            {
                recipients = new List<string> { value };
            }
            return recipients.Where(x => !x.IsNullOrEmpty()).Select(ParseEmailId).Distinct().ToList();
        }

        /// <summary>
        /// Ties the rules to their mailbox, marks the ones that forward mail (ForwardTo,
        /// ForwardAsAttachmentTo, RedirectTo), and adds their recipients to the mailbox's
        /// forwarding sets, counts and ForwardingRecipients. A recipient counts as external when it
        /// has an address outside the tenant's accepted domains, as for the mailbox's own SMTP
        /// forwarding. Only enabled rules add their recipients to the forwarding sets. The rules
        /// are then stored.
        /// </summary>
        public static void Analyze(List<InboxRule> rules, Mailbox mailbox)
        {
            mailbox.ForwardingEmailsSet ??= new HashSet<string>();
            mailbox.ExtForwardingEmailsSet ??= new HashSet<string>();
            mailbox.ForwardingRecipients ??= new Dictionary<string, ForwardingRecipient>();
            mailbox.TotalInboxRules = rules?.Count ?? 0;
            mailbox.TotalForwardingRules = mailbox.TotalExternalForwardingRules = mailbox.TotalInternalForwardingRules = 0;
            mailbox.TotalEnableForwardingRules = mailbox.TotalDisableForwardingRules = mailbox.TotalDisabledExternalForwardingRules = 0;
            if (rules == null || rules.Count == 0)
                return;

            foreach (var rule in rules)
            {
                rule.TenantId = mailbox.TenantId;
                rule.Guid = mailbox.Guid;
                rule.MailboxGuid = mailbox.ExchangeGuid;
                if (Guid.TryParse(mailbox.ExternalDirectoryObjectId, out Guid userId))
                    rule.UserId = userId;
                rule.MailboxName = mailbox.Name;
                rule.MailboxDisplayName = mailbox.DisplayName;
                rule.MailboxUserPrincipalName = mailbox.UserPrincipalName;
                rule.MailboxEmailAddresses = mailbox.EmailAddresses;
                rule.MailboxAlias = mailbox.Alias;
                rule.MailboxRecipientType = mailbox.RecipientType;
                rule.MailboxRecipientTypeDetails = mailbox.RecipientTypeDetails;
                rule.IsMailboxEnabled = mailbox.IsMailboxEnabled;
                if (rule.RuleId == Guid.Empty)
                    rule.RuleId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes($"{mailbox.Guid}|{rule.RuleIdentity ?? rule.Identity}")));
                rule.Transform();

                var actions = new Dictionary<InboxRuleForwardingConfigurations, List<string>>
                {
                    { InboxRuleForwardingConfigurations.ForwardTo, ParseRecipients(rule.ForwardTo) },
                    { InboxRuleForwardingConfigurations.ForwardAsAttachmentTo, ParseRecipients(rule.ForwardAsAttachmentTo) },
                    { InboxRuleForwardingConfigurations.RedirectTo, ParseRecipients(rule.RedirectTo) },
                };
                var emails = actions.Values.SelectMany(x => x).Distinct().ToList();
                rule.IsForwardRule = emails.Count > 0;
                if (!rule.IsForwardRule)
                    continue;

                rule.ForwardEmail = string.Join(",", emails);
                foreach (var action in actions)
                {
                    foreach (var email in action.Value)
                    {
                        bool isExternal = email.Contains('@') && !AcceptedDomainCache.DoesMatchEmailId(mailbox.TenantId, email);
                        if (isExternal)
                            rule.IsExternalForward = true;
                        else
                            rule.IsInternalForward = true;

                        if (rule.Enabled)
                        {
                            if (isExternal)
                                mailbox.ExtForwardingEmailsSet.Add(email);
                            else
                                mailbox.ForwardingEmailsSet.Add(email);
                        }

                        if (!mailbox.ForwardingRecipients.TryGetValue(email, out var recipient))
                        {
                            recipient = new ForwardingRecipient(email, mailbox);
                            mailbox.ForwardingRecipients[email] = recipient;
                        }
                        recipient.MailboxForwardingVia |= (int)MailboxForwardingVia.InboxRuleForwarding;
                        recipient.InboxRuleForwardingMethod |= (int)action.Key;
                        if (action.Key == InboxRuleForwardingConfigurations.ForwardTo)
                            recipient.ForwardToCount++;
                        else if (action.Key == InboxRuleForwardingConfigurations.ForwardAsAttachmentTo)
                            recipient.ForwardAsAttachmentToCount++;
                        else
                            recipient.RedirectToCount++;
                    }
                }
                foreach (var email in emails)
                    mailbox.ForwardingRecipients[email].InboxRuleCount++;

                mailbox.TotalForwardingRules++;
                if (rule.Enabled)
                    mailbox.TotalEnableForwardingRules++;
                else
                    mailbox.TotalDisableForwardingRules++;
                if (rule.IsExternalForward)
                {
                    if (rule.Enabled)
                    {
                        mailbox.TotalExternalForwardingRules++;
                        mailbox.ForwardingSet |= (int)ForwardingType.External | (int)ForwardingTypeExt.Other;
                    }
                    else
                        mailbox.TotalDisabledExternalForwardingRules++;
                }
                if (rule.IsInternalForward && rule.Enabled)
                {
                    mailbox.TotalInternalForwardingRules++;
                    mailbox.ForwardingSet |= (int)ForwardingType.Internal | (int)ForwardingTypeExt.Other;
                }
            }

            mailbox.TotalExternalForwardRecipient = mailbox.ForwardingRecipients.Keys.Count(x => x.Contains('@') && !AcceptedDomainCache.DoesMatchEmailId(mailbox.TenantId, x));
            mailbox.TotalInternalForwardRecipient = mailbox.ForwardingRecipients.Count - mailbox.TotalExternalForwardRecipient;
            if (mailbox.ForwardingEmailsSet.Count > 0)
                mailbox.ForwardingEmails = mailbox.ForwardingEmailsSet.ToJsonString();
            if (mailbox.ExtForwardingEmailsSet.Count > 0)
                mailbox.ExtForwardingEmails = mailbox.ExtForwardingEmailsSet.ToJsonString();

            DBService.BulkInsertOrUpdatePartitionRecord(rules, false, false);
        }
    }
}
