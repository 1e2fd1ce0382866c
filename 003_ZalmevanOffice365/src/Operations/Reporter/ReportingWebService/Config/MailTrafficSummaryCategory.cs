/*
 * Defines a fixed set of mail-traffic summary categories, each with a numeric id, a name and up to
 * four column labels, and registers each one by id and by name. Static field initializers run
 * before the static constructor body, so both dictionaries exist before the eleven categories are
 * built, even though they are declared later. The public constructor registers every instance it
 * creates, so any new category must use an unused id and name.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.Config
{
    public class MailTrafficSummaryCategory
    {
        //
        // Category Items
        //
        public static MailTrafficSummaryCategory InboundDLPHits;
        public static MailTrafficSummaryCategory InboundDLPPolicyRuleHits;
        public static MailTrafficSummaryCategory InboundTransportRuleHits;
        public static MailTrafficSummaryCategory OutboundDLPHits;
        public static MailTrafficSummaryCategory OutboundDLPPolicyRuleHits;
        public static MailTrafficSummaryCategory OutboundTransportRuleHits;
        public static MailTrafficSummaryCategory TopMailSender;
        public static MailTrafficSummaryCategory TopMailRecipient;
        public static MailTrafficSummaryCategory TopMalware;
        public static MailTrafficSummaryCategory TopMalwareRecipient;
        public static MailTrafficSummaryCategory TopSpamRecipient;

        static MailTrafficSummaryCategory()
        {
            // The trailing arguments are column labels; null marks an unused column. The
            // transport-rule categories use three labels, and all the others use two.
            InboundDLPHits = new MailTrafficSummaryCategory(1, "InboundDLPHits", "DLP Rule", "Hit Count", null, null);
            InboundDLPPolicyRuleHits = new MailTrafficSummaryCategory(2, "InboundDLPPolicyRuleHits", "DLP Policy", "DLP Rule", null, null);
            InboundTransportRuleHits = new MailTrafficSummaryCategory(3, "InboundTransportRuleHits", "DLP Rule", "Action", "Hit Count", null);
            OutboundDLPHits = new MailTrafficSummaryCategory(4, "OutboundDLPHits", "DLP Rule", "Hit Count", null, null);
            OutboundDLPPolicyRuleHits = new MailTrafficSummaryCategory(5, "OutboundDLPPolicyRuleHits", "DLP Policy", "DLP Rule", null, null);
            OutboundTransportRuleHits = new MailTrafficSummaryCategory(6, "OutboundTransportRuleHits", "DLP Rule", "Action", "Hit Count", null);
            TopMailSender = new MailTrafficSummaryCategory(7, "TopMailSender", "Email", "Count", null, null);
            TopMailRecipient = new MailTrafficSummaryCategory(8, "TopMailRecipient", "Email", "Count", null, null);
            TopMalware = new MailTrafficSummaryCategory(9, "TopMalware", "Email", "Count", null, null);
            TopMalwareRecipient = new MailTrafficSummaryCategory(10, "TopMalwareRecipient", "Email", "Count", null, null);
            TopSpamRecipient = new MailTrafficSummaryCategory(11, "TopSpamRecipient", "Email", "Count", null, null);
        }

        /// <summary>
        /// These initializers run before the static constructor above, whatever their place in the
        /// text; without them the constructor's Add calls would meet null.
        /// </summary>
        public static Dictionary<int, MailTrafficSummaryCategory> ItemsById = new Dictionary<int, MailTrafficSummaryCategory>();
        public static Dictionary<string, MailTrafficSummaryCategory> ItemsByName = new Dictionary<string, MailTrafficSummaryCategory>();

        public int id;
        public string name;
        public string c1;
        public string c2;
        public string c3;
        public string c4;

        /// <summary>
        /// Add throws ArgumentException on a duplicate. The name is registered first: a duplicate
        /// name leaves both dictionaries unchanged, while a new name with a duplicate id is left in
        /// ItemsByName alone. Thrown inside the static constructor, either error becomes a
        /// TypeInitializationException.
        /// </summary>
        public MailTrafficSummaryCategory(int id, string name, string c1, string c2, string c3, string c4)
        {
            this.id = id; this.name = name;
            this.c1 = c1;
            this.c2 = c2;
            this.c3 = c3;
            this.c4 = c4;
            ItemsByName.Add(name, this);
            ItemsById.Add(id, this);
        }

    }
}
