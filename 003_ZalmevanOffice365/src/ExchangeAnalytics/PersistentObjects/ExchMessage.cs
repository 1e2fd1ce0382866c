/*
 * Holds one mail message as deserialized from JSON, along with flat columns derived from its
 * nested parts. Base_Transform must run after Flag, body, sender, from, the recipient lists and
 * replyTo are filled. It copies flag fields and converts flag dates to UTC, and maps flag status
 * and importance to integers. It then splits each recipient list through SplitNameAddress and
 * GetDomainName into deduplicated, JSON-serialized name, address and domain strings. The To, Cc
 * and Bcc sets are merged into instance-level HashSets, which ProcessTLDandRootDomain turns into
 * TLD, TLD type and root-domain columns. The static ...ForPurule methods read one property of a
 * table row by reflection, derive a domain, root domain, TLD or TLD type from it, and return an
 * empty string on failure.
 */
using System;
using System.Net.Mail;
using Newtonsoft.Json;
using System.Linq;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects {
    public class Message {

        /// <summary>
        /// Keys that begin with '@' and contain dots cannot be C# identifiers, so JsonProperty maps
        /// them onto these properties.
        /// </summary>
        [JsonProperty("@odata.context")]
        public virtual string odatacontext { get; set; }
        [JsonProperty("@odata.type")]
        public virtual string odatatype { get; set; }
        [JsonProperty("@odata.etag")]
        public virtual string odataetag { get; set; }
        public virtual string id { get; set; }
        public virtual DateTime? createdDateTime { get; set; }
        public virtual DateTime? lastModifiedDateTime { get; set; }
        public virtual string changeKey { get; set; }
        public virtual List<string> categories { get; set; }
        /// <summary>
        /// JSON text of categories written by Base_Transform; a null categories list becomes the
        /// four-character string "null", not a null column.
        /// </summary>
        public virtual string emailCategories { get; set; }
        public virtual DateTime receivedDateTime { get; set; }
        public virtual DateTime sentDateTime { get; set; }
        public virtual bool? hasAttachments { get; set; }
        public virtual string internetMessageId { get; set; }
        public virtual string subject { get; set; }
        public virtual string bodyPreview { get; set; }
        public virtual string importance { get; set; }
        /// <summary>
        /// 1 = low, 2 = normal, 3 = high, set by Base_Transform; any other importance text leaves
        /// the current value, which is 0 on a new object.
        /// </summary>
        public virtual int importanceFlag { get; set; }
        public virtual string parentFolderId { get; set; }
        public virtual string conversationId { get; set; }
        public virtual string conversationIndex { get; set; }
        public virtual bool? isDeliveryReceiptRequested { get; set; }
        public virtual bool? isReadReceiptRequested { get; set; }
        public virtual bool isRead { get; set; }
        public virtual bool isDraft { get; set; }
        public virtual string webLink { get; set; }
        public virtual string inferenceClassification { get; set; }

        public virtual EmailBody body { get; set; }
        public virtual string body_contentType { get; set; }
        public virtual string body_content { get; set; }

        public virtual List<ToCcBccReplyTo> toRecipients { get; set; }
        /// <summary>
        /// For each of To, Cc and Bcc, the Name, Address and unique domain columns are JSON arrays
        /// of distinct values; Name is null when no names were found, and Address and domain are
        /// null when no addresses were found.
        /// </summary>
        public virtual string toRecipientsName { get; set; }
        public virtual string toRecipientsAddress { get; set; }
        public virtual string uniqueToRecipientsDomain { get; set; }
        public virtual int toRecipientsDomainCount { get; set; }
        public virtual List<ToCcBccReplyTo> ccRecipients { get; set; }
        public virtual string ccRecipientsName { get; set; }
        public virtual string ccRecipientsAddress { get; set; }

        public virtual string uniqueCcRecipientsDomain { get; set; }
        public virtual int ccRecipientsDomainCount { get; set; }
        public virtual List<ToCcBccReplyTo> bccRecipients { get; set; }
        public virtual string bccRecipientsName { get; set; }
        public virtual string bccRecipientsAddress { get; set; }

        public virtual string uniqueBccRecipientsDomain { get; set; }
        public virtual int bccRecipientsDomainCount { get; set; }
        public virtual List<ToCcBccReplyTo> replyTo { get; set; }
        public virtual string replyToName { get; set; }
        public virtual string replyToAddress { get; set; }
        public virtual Flag Flag { get; set; }
        /// <summary>
        /// Numeric FlagStatus value of Flag.flagStatus; it stays unchanged when the flag or its
        /// text is missing or is not one of the three known values.
        /// </summary>
        public virtual int flagStatus { get; set; }
        public virtual DateTime? flagDueDateTime { get; set; }
        public virtual string flagDueTimeZone { get; set; }
        public virtual DateTime? flagStartDateTime { get; set; }
        public virtual string flagStartTimeZone { get; set; }
        public virtual DateTime? flagCompletedDateTime { get; set; }
        public virtual string flagCompletedTimeZone { get; set; }
        /// <summary>
        /// UTC versions of the flag times; each stays unset unless both the time and its zone name
        /// are present.
        /// </summary>
        public virtual DateTime? flagStartDateTimeInUtc { get; set; }
        public virtual DateTime? flagDueDateTimeInUtc { get; set; }
        public virtual DateTime? flagCompleteDateTimeInUtc { get; set; }
        public virtual ToCcBccReplyTo sender { get; set; }
        public virtual string senderName { get; set; }
        public virtual string senderAddress { get; set; }
        public virtual string senderAddressRootDomian { get; set; }
        public virtual string senderDomain { get; set; }
        public virtual int senderDomainType { get; set; }
        public virtual string senderTld { get; set; }
        public virtual string senderTldType { get; set; }
        public virtual ToCcBccReplyTo from { get; set; }
        public virtual string fromName { get; set; }
        public virtual string fromAddress { get; set; }
        public virtual string fromAddressRootDomian { get; set; }
        public virtual string fromDomain { get; set; }
        public virtual string fromTld { get; set; }
        public virtual string fromTldType { get; set; }

        public virtual string allRecipients { get; set; }
        public virtual string allRecipientsDomains { get; set; }
        public virtual string allRecipientsRootDomains { get; set; }
        public virtual string allRecipientsTld { get; set; }
        public virtual string allRecipientsTldType { get; set; }
        /// <summary>
        /// Starts empty so Base_Transform can merge into it straight away. Each merge replaces it
        /// with a new set, and nothing clears it between calls, so a second Base_Transform adds to
        /// the earlier contents.
        /// </summary>
        public virtual HashSet<string> allRecipientsList { get; set; } = new HashSet<string>();
        public virtual HashSet<string> allRecipientsDomainsList { get; set; } = new HashSet<string>();
        public virtual HashSet<string> allRecipientsRootDomainsList { get; set; } = new HashSet<string>();
        public virtual HashSet<string> allRecipientsTldList { get; set; } = new HashSet<string>();
        public virtual HashSet<string> allRecipientsTldTypeList { get; set; } = new HashSet<string>();

        /// <summary>
        /// Counts of distinct lower-cased addresses per list. allRecipientsCount counts an address
        /// once even if it appears in both To and Cc, so it can be less than the sum of the three.
        /// </summary>
        public virtual int toRecipientCount { get; set; }
        public virtual int ccRecipientCount { get; set; }
        public virtual int bccRecipientCount { get; set; }
        public virtual int allRecipientsCount { get; set; }

        public virtual void Base_Transform() {
            // The outer catch logs any exception and abandons every step after the one that threw,
            // leaving later columns at their previous values.
            try {
                //Flag
                if (this.Flag?.flagStatus == "flagged") {
                    // Matching is exact and case-sensitive, so "Flagged" falls through all three
                    // branches.
                    flagStatus = (int)FlagStatus.flagged;
                }
                else if (this.Flag?.flagStatus == "notFlagged") {
                    flagStatus = (int)FlagStatus.notFlagged;
                }
                else if (this.Flag?.flagStatus == "complete") {
                    flagStatus = (int)FlagStatus.complete;
                }
                // FlagDateTime.dateTime is not nullable; the null-conditional chain lifts it to
                // DateTime?, so a missing flag or a missing due date gives null.
                flagDueDateTime = this.Flag?.dueDateTime?.dateTime;
                flagDueTimeZone = this.Flag?.dueDateTime?.timeZone;
                flagStartDateTime = this.Flag?.startDateTime?.dateTime;
                flagStartTimeZone = this.Flag?.startDateTime?.timeZone;
                flagCompletedDateTime = this.Flag?.completedDateTime?.dateTime;
                flagCompletedTimeZone = this.Flag?.completedDateTime?.timeZone;

                //Converting Flag dates to UTC
                if (flagStartDateTime != null && flagStartTimeZone != null) {
                    // A zone named UTC, in any letter case, is copied unchanged. Any other name is
                    // looked up as a system time zone id, and an unknown id throws into the outer
                    // catch, which skips all later steps. Example: 09:00 in "Pacific Standard
                    // Time" during July becomes 16:00 UTC.
                    flagStartDateTimeInUtc = (!flagStartTimeZone.Equals("UTC", StringComparison.OrdinalIgnoreCase)) ? TimeZoneInfo.ConvertTime((DateTime)flagStartDateTime, TimeZoneInfo.FindSystemTimeZoneById(flagStartTimeZone), TimeZoneInfo.Utc) : flagStartDateTime;
                }
                if (flagDueDateTime != null && flagDueTimeZone != null) {
                    flagDueDateTimeInUtc = (!flagDueTimeZone.Equals("UTC", StringComparison.OrdinalIgnoreCase)) ? TimeZoneInfo.ConvertTime((DateTime)flagDueDateTime, TimeZoneInfo.FindSystemTimeZoneById(flagDueTimeZone), TimeZoneInfo.Utc) : flagDueDateTime;
                }
                if (flagCompletedDateTime != null && flagCompletedTimeZone != null) {
                    flagCompleteDateTimeInUtc = (!flagCompletedTimeZone.Equals("UTC", StringComparison.OrdinalIgnoreCase)) ? TimeZoneInfo.ConvertTime((DateTime)flagCompletedDateTime, TimeZoneInfo.FindSystemTimeZoneById(flagCompletedTimeZone), TimeZoneInfo.Utc) : flagCompletedDateTime;
                }

                //Email Body
                body_contentType = body?.contentType;
                // Only the content type survives in the flat columns; the body text is nulled on
                // every call, even when body.content was filled.
                body_content = null;

                //Sender Details
                try {
                    senderName = sender?.emailAddress?.name;
                    // Lower-casing before the domain split makes the same mailbox written in
                    // different case group together.
                    senderAddress = sender?.emailAddress?.address?.ToLower();
                    senderDomain = (senderAddress != null) ? GetDomainName(senderAddress) : null;
                    if (senderDomain != null) {
                        senderAddressRootDomian = TopLevelDomainData.GetRootDoamin(senderDomain);
                        senderTld = TopLevelDomainData.GetTld(senderDomain);
                        senderTldType = (senderTld != null) ? TopLevelDomainData.GetTldType(senderTld) : null;
                    }
                    else {
                        // Root domain, TLD and TLD type are cleared together with the domain, so
                        // values from an earlier call do not survive a missing address.
                        senderAddressRootDomian = senderTld = senderTldType = null;
                    }
                    fromName = from?.emailAddress?.name;
                    fromAddress = from?.emailAddress?.address?.ToLower();
                    fromDomain = (fromAddress != null) ? GetDomainName(fromAddress) : null;
                    if (fromDomain != null) {
                        fromAddressRootDomian = TopLevelDomainData.GetRootDoamin(fromDomain);
                        fromTld = TopLevelDomainData.GetTld(fromDomain);
                        fromTldType = (fromTld != null) ? TopLevelDomainData.GetTldType(fromTld) : null;
                    }
                    else {
                        fromAddressRootDomian = fromTld = fromTldType = null;
                    }
                }
                catch (Exception ex) {
                    // This inner catch logs a failure in the sender or from processing with both
                    // addresses, and lets categories, importance and recipients still be
                    // processed.
                    ExchAnalyticsLogger.ExchLog.Exception(ex, $" Exception in Processing sender & form address Details - inputs : {senderAddress}, {fromAddress} : {ex.Message}");
                }

                //Email Categories & Importance type
                emailCategories = JsonConvert.SerializeObject(categories);
                if (importance == "normal") {
                    importanceFlag = 2;
                }
                else if (importance == "high") {
                    importanceFlag = 3;
                }
                else if (importance == "low") {
                    importanceFlag = 1;
                }

                //Recipients Information

                HashSet<string> toNames = new HashSet<string>();
                HashSet<string> toAddress = new HashSet<string>();
                HashSet<string> toRecipientsDomain = new HashSet<string>();
                // SplitNameAddress fills the three sets passed in. A null toRecipients list throws
                // from its foreach, outside the per-recipient try, so the outer catch ends the
                // transform here.
                SplitNameAddress(toRecipients, toNames, toAddress, toRecipientsDomain);
                toRecipientsName = toNames.Count > 0 ? JsonConvert.SerializeObject(toNames) : null;
                toRecipientsAddress = toAddress.Count > 0 ? JsonConvert.SerializeObject(toAddress) : null;
                toRecipientCount = toAddress.Count;
                toRecipientsDomainCount = toRecipientsDomain.Count;
                // This tests the address count because every stored address also adds one domain,
                // so the domain set is empty exactly when the address set is.
                uniqueToRecipientsDomain = toAddress.Count > 0 ? JsonConvert.SerializeObject(toRecipientsDomain) : null;
                allRecipientsList = allRecipientsList.Concat(toAddress).ToHashSet();
                allRecipientsDomainsList = allRecipientsDomainsList.Concat(toRecipientsDomain).ToHashSet();

                //To data
                toNames.Clear();
                // ToHashSet above copied the elements into a new set, so clearing these locals
                // does not empty the merged lists or change the strings already serialized.
                toAddress.Clear();
                toRecipientsDomain.Clear();

                HashSet<string> ccNames = new HashSet<string>();
                HashSet<string> ccAddresses = new HashSet<string>();
                HashSet<string> ccRecipientsDomain = new HashSet<string>();
                SplitNameAddress(ccRecipients, ccNames, ccAddresses, ccRecipientsDomain);
                ccRecipientsName = ccNames.Count > 0 ? JsonConvert.SerializeObject(ccNames) : null;
                ccRecipientsAddress = ccAddresses.Count > 0 ? JsonConvert.SerializeObject(ccAddresses) : null;
                ccRecipientCount = ccAddresses.Count;
                ccRecipientsDomainCount = ccRecipientsDomain.Count;
                uniqueCcRecipientsDomain = ccAddresses.Count > 0 ? JsonConvert.SerializeObject(ccRecipientsDomain) : null;
                allRecipientsList = allRecipientsList.Concat(ccAddresses).ToHashSet();
                allRecipientsDomainsList = allRecipientsDomainsList.Concat(ccRecipientsDomain).ToHashSet();

                //Cc data
                ccNames.Clear();
                ccAddresses.Clear();
                ccRecipientsDomain.Clear();

                HashSet<string> bccNames = new HashSet<string>();
                HashSet<string> bccAddresses = new HashSet<string>();
                HashSet<string> bccRecipientsDomain = new HashSet<string>();
                
                SplitNameAddress(bccRecipients, bccNames, bccAddresses, bccRecipientsDomain);
                bccRecipientsName = bccNames.Count > 0 ? JsonConvert.SerializeObject(bccNames) : null;
                bccRecipientsAddress = bccAddresses.Count > 0 ? JsonConvert.SerializeObject(bccAddresses) : null;
                bccRecipientCount = bccAddresses.Count;
                bccRecipientsDomainCount = bccRecipientsDomain.Count;
                uniqueBccRecipientsDomain = bccAddresses.Count > 0 ? JsonConvert.SerializeObject(bccRecipientsDomain) : null;
                allRecipientsList = allRecipientsList.Concat(bccAddresses).ToHashSet();
                allRecipientsDomainsList = allRecipientsDomainsList.Concat(bccRecipientsDomain).ToHashSet();

                //bcc data
                bccNames.Clear();
                bccAddresses.Clear();
                bccRecipientsDomain.Clear();

                // This is serialized only after To, Cc and Bcc are merged; replyTo addresses are
                // handled afterwards and never join allRecipients or its domains.
                allRecipients = allRecipientsList.Count > 0 ? JsonConvert.SerializeObject(allRecipientsList) : null;
                allRecipientsCount = allRecipientsList.Count;
                allRecipientsDomains = allRecipientsDomainsList.Count > 0 ? JsonConvert.SerializeObject(allRecipientsDomainsList) : null;

                //Reply To detals
                HashSet<string> replyToNames = new HashSet<string>();
                HashSet<string> replyToAdd = new HashSet<string>();
                HashSet<string> replyToDomain = new HashSet<string>();
                SplitNameAddress(replyTo, replyToNames, replyToAdd, replyToDomain);
                // Only one reply-to name and address are kept, each the first its HashSet
                // enumerates. The two need not come from the same entry when some entries lack a
                // name.
                replyToName = replyToNames.Count > 0 ? replyToNames.FirstOrDefault() : null;
                replyToAddress = replyToAdd.Count > 0 ? replyToAdd.FirstOrDefault() : null;

                //reply to data
                replyToNames.Clear();
                replyToAdd.Clear();
                replyToDomain.Clear();

                // With no recipient domains, the TLD, TLD type and root-domain columns keep their
                // previous values, which are null on a new object.
                if (allRecipientsDomainsList.Count > 0) {
                    ProcessTLDandRootDomain(allRecipientsDomainsList);
                }
            }
            catch (Exception ex) {
                ExchAnalyticsLogger.ExchLog.Exception(ex, " Exception in Email BaseTransfrom: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds to the instance TLD, TLD type and root-domain sets in place rather than replacing
        /// them, so values from earlier calls remain; the three strings are then rebuilt from the
        /// whole sets.
        /// </summary>
        public virtual void ProcessTLDandRootDomain(HashSet<string> domains) {
            //calculates TLD List and Root Domain list
            foreach (var domain in domains) {
                // A TLD type is looked up only when a TLD was found; the root-domain lookup below
                // runs whether or not a TLD was found.
                var tld = (domain != null) ? TopLevelDomainData.GetTld(domain) : null;
                if (tld != null) {
                    allRecipientsTldList.Add(tld);
                    var tldType = TopLevelDomainData.GetTldType(tld);
                    if (tldType != null) {
                        allRecipientsTldTypeList.Add(tldType);
                    }
                }

                var doamin = TopLevelDomainData.GetRootDoamin(domain);
                if (doamin != null) {
                    allRecipientsRootDomainsList.Add(doamin);
                }
            }

            // Each column is null when its set is empty, never an empty JSON array.
            allRecipientsTld = allRecipientsTldList.Count > 0 ? JsonConvert.SerializeObject(allRecipientsTldList) : null;
            allRecipientsTldType = allRecipientsTldTypeList.Count > 0 ? JsonConvert.SerializeObject(allRecipientsTldTypeList) : null;
            allRecipientsRootDomains = allRecipientsRootDomainsList.Count > 0 ? JsonConvert.SerializeObject(allRecipientsRootDomainsList) : null;
        }

        /// <summary>
        /// Names and addresses go into separate sets, so their pairing is lost and the counts can
        /// differ. Example: two recipients both named "Sales" with different addresses add one name
        /// and two addresses.
        /// </summary>
        public virtual void SplitNameAddress(List<ToCcBccReplyTo> RecipientsList, HashSet<string> StoreName, HashSet<string> StoreAddress, HashSet<string> StoreDomain) {

            foreach (var Recipients in RecipientsList) {
                // Each recipient has its own try, so one entry that throws is logged and the loop
                // moves on to the next.
                try {
                    string name = Recipients?.emailAddress?.name;
                    string add = Recipients?.emailAddress?.address?.ToLower();
                    if (!name.IsNullOrEmpty()) {
                        StoreName.Add(name);
                    }
                    // An entry with a name but an empty address adds only the name; nothing
                    // reaches the address or domain sets.
                    if (!add.IsNullOrEmpty()) {
                        StoreAddress.Add(add);
                        // The address is already lower-cased and GetDomainName lower-cases the
                        // host too, so domains dedupe regardless of input case.
                        StoreDomain.Add(GetDomainName(add));
                    }
                }
                catch (Exception ex) {
                    ExchAnalyticsLogger.ExchLog.Error(" Exception in processing Recipient Addresses : " + ex.Message + " ");
                }
            }
        }

        public static string GetDomainName(string mailAddress) {
            try {
                return mailAddress != null ? new MailAddress(mailAddress)?.Host?.ToLower() : "";
            }
            catch (FormatException) {
                ExchAnalyticsLogger.ExchLog.Warn("Invalid Email Address format: " + mailAddress);
                return mailAddress;
            }
            catch (Exception ex) {
                ExchAnalyticsLogger.ExchLog.Error(" Exception in Extracting Domain Name : " + ex.Message + " ");
                return mailAddress;
            }
        }

        //PUR Function
        public static object GetRootDomainForPurule(object newValue, object puTableRow, PuRule puRule, object auditRowObject, Type auditLogRecordType) {

            // The property to read is named by the rule's table attribute marked
            // splitValuesToRows; when none is found there, the same rule's execution attributes
            // are searched next.
            try {
                PuRuleTableAttributes puRuleTableAttribute = PuRulesCache.puRuleIdByRuleTableAttribute[puRule.id].Values.Where(x => x.splitValuesToRows).FirstOrDefault();
                if (puRuleTableAttribute == null) {
                    puRuleTableAttribute = PuRulesCache.puRuleExecutionAttributesByPuRuleId[puRule.id].Values.Where(x => x.splitValuesToRows).FirstOrDefault();
                }

                // Reflection reads the named property from whatever row type is passed. A missing
                // cache key, attribute or property, or a null value, throws and is caught below,
                // which gives an empty string.
                var property = puTableRow.GetType().GetProperty(puRuleTableAttribute.attributeName);
                var value = property.GetValue(puTableRow).ToString();

                // A value containing both '[' and ']', such as a serialized list, yields an empty
                // string instead of a lookup.
                if(value.Contains("[") && value.Contains("]")) {
                    return "";
                }
                else {
                    return TopLevelDomainData.GetRootDoamin(value);
                }
            }
            catch (Exception ex) {
                ExchAnalyticsLogger.ExchLog.Error($" Exception in Rule- {puRule.id}: {ex.ToJsonString()} ");
                return "";
            }
        }

        public static object GetDomainForPurule(object newValue, object puTableRow, PuRule puRule, object auditRowObject, Type auditLogRecordType) {

            try {
                // Unlike GetRootDomainForPurule, there is no fallback to the execution attributes,
                // so a rule without a matching table attribute ends in the catch and returns an
                // empty string.
                PuRuleTableAttributes puRuleTableAttribute = PuRulesCache.puRuleIdByRuleTableAttribute[puRule.id].Values.Where(x => x.splitValuesToRows).FirstOrDefault();
                var property = puTableRow.GetType().GetProperty(puRuleTableAttribute.attributeName);
                var value = property.GetValue(puTableRow).ToString();

                if (value.Contains("[") && value.Contains("]")) {
                    return "";
                }
                else {
                    // GetDomainName expects an address here; a value that is already a bare domain
                    // fails MailAddress parsing and is returned unchanged.
                    return GetDomainName(value);
                }
            }
            catch (Exception ex) {
                ExchAnalyticsLogger.ExchLog.Error($" Exception in Rule- {puRule.id} : {ex.ToJsonString()}");
                return "";
            }
        }

        public static object GetTldForPurule(object newValue, object puTableRow, PuRule puRule, object auditRowObject, Type auditLogRecordType) {

            try {
                PuRuleTableAttributes puRuleTableAttribute = PuRulesCache.puRuleIdByRuleTableAttribute[puRule.id].Values.Where(x => x.splitValuesToRows).FirstOrDefault();
                var property = puTableRow.GetType().GetProperty(puRuleTableAttribute.attributeName);
                var value = property.GetValue(puTableRow).ToString();

                if (value.Contains("[") && value.Contains("]")) {
                    return "";
                }
                else {
                    // The whole value goes to GetTld, whereas GetTldTypeForPurule cuts the TLD out
                    // itself.
                    return TopLevelDomainData.GetTld(value);
                }
            }
            catch (Exception ex) {
                ExchAnalyticsLogger.ExchLog.Error($" Exception in Rule- {puRule.id}: {ex.ToJsonString()} ");
                return "";
            }
        }

        public static object GetTldTypeForPurule(object newValue, object puTableRow, PuRule puRule, object auditRowObject, Type auditLogRecordType) {

            try {
                PuRuleTableAttributes puRuleTableAttribute = PuRulesCache.puRuleIdByRuleTableAttribute[puRule.id].Values.Where(x => x.splitValuesToRows).FirstOrDefault();
                var property = puTableRow.GetType().GetProperty(puRuleTableAttribute.attributeName);
                var value = property.GetValue(puTableRow).ToString();

                if (value.Contains("[") && value.Contains("]")) {
                    return "";
                }
                else {
                    // The TLD is taken from the last dot, dot included: "mail.example.co.uk" gives
                    // ".uk", and a value with no dot is passed whole.
                    int lastDotIndex = value.LastIndexOf('.');
                    string tld = lastDotIndex == -1 ? value : value.Substring(lastDotIndex);
                    return TopLevelDomainData.GetTldType(tld);
                }
            }
            catch (Exception ex) {
                ExchAnalyticsLogger.ExchLog.Error($" Exception in Rule- {puRule.id}: {ex.ToJsonString()} ");
                return "";
            }
        }
    }

    /// <summary>
    /// Shape of the nested flag object; Base_Transform flattens its status and three date and zone
    /// pairs into Message columns.
    /// </summary>
    public class Flag {
        public virtual string flagStatus { get; set; }
        public virtual FlagDateTime dueDateTime { get; set; }
        public virtual FlagDateTime startDateTime { get; set; }
        public virtual FlagDateTime completedDateTime { get; set; }
    }

    public class FlagDateTime {
        /// <summary>
        /// Not nullable, so a missing dateTime key leaves DateTime.MinValue, which Base_Transform
        /// copies as a real value.
        /// </summary>
        public virtual DateTime dateTime { get; set; }
        public virtual string timeZone { get; set; }
    }

    public class EmailBody {
        public string contentType { get; set; }
        public string content { get; set; }
    }
    public class EmailAddress {
        public string name { get; set; }
        public string address { get; set; }
    }

    /// <summary>
    /// One entry of a recipient, sender, from or replyTo field; the name and address sit one level
    /// down in emailAddress.
    /// </summary>
    public class ToCcBccReplyTo {
        public EmailAddress emailAddress { get; set; }

        /// <summary>
        /// Keeps an empty instance possible alongside the two-argument constructor; emailAddress
        /// stays null until set.
        /// </summary>
        public ToCcBccReplyTo() { }

        /// <summary>
        /// The mail text is stored as given, with no lower-casing or validation; that happens later
        /// in Base_Transform.
        /// </summary>
        public ToCcBccReplyTo(string name, string mail) {
            emailAddress = new EmailAddress();
            emailAddress.name = name;
            emailAddress.address = mail;
        }
    }
}
