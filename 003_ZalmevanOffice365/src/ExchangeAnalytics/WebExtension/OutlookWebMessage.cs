/*
 * Builds a view of one stored MailboxMessages row. PopulateData copies its fields, then looks up
 * the deepest child level in the conversation and checks whether this is the sender's earliest
 * Inbox message. It also builds a search string for related conversations. With a null item every
 * step is skipped and the properties keep their defaults. Errors in the two database lookups are
 * logged and leave the defaults in place.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate.Criterion;

namespace Zalmevan.Office365.ExchangeAnalytics.WebExtension
{
    public class OutlookWebMessage
    {

        /// <summary>
        /// Set even when mailItem is null, but none of the private steps run in that case.
        /// </summary>
        private MailboxMessages fetchedMailItem;
        public string ConversationId { get; set; }
        public string MessageId { get; set; }
        public string InstanceKey { get; set; }
        public string FolderId { get; set; }
        public long? ComposeTime { get; set; }
        public long? AnsweredAfterTime { get; set; }
        public string Subject { get; set; }
        public int ChildLevel { get; set; }
        public string Location { get; set; }
        public string Language { get; set; }
        public string LocationTimeOffset { get; set; }
        public DateTime? SenderSentTime { get; set; }
        public string FolderName { get; set; }
        public int TotalChildLevel { get; set; }
        public string RelatedConversationFilters { get; set; }
        
        public void PopulateData(MailboxMessages mailItem){
            fetchedMailItem = mailItem;
            if(mailItem!=null){
                SetStaticData();
                GetTotalChildLevel();
                NewMailFinder();
                SetRelatedConversationSearchFilters();
            }
        }
        

        /// <summary>
        /// Stays false unless NewMailFinder finds a match.
        /// </summary>
        public bool NewMail = false;
        

        private void SetStaticData()
        {
            Subject = fetchedMailItem.subject;
            ChildLevel = fetchedMailItem.ChildLevel;
            Location = fetchedMailItem.header_ctry;
            ComposeTime=fetchedMailItem.composeTime;
            AnsweredAfterTime = fetchedMailItem.AnsweredAfter;
            Language = fetchedMailItem.header_lang;
            LocationTimeOffset = fetchedMailItem.senderSentTimeoffset;
            SenderSentTime = fetchedMailItem.senderSentTime;
           
        }


        /// <summary>
        /// Example: mailboxId "m", recipients ["m","a","b"], from "c" gives "to:(a AND b) OR
        /// from:(a AND b) OR from:c OR to:c". An empty result is stored as null.
        /// </summary>
        private void SetRelatedConversationSearchFilters()
        {
            string from = fetchedMailItem.fromAddress;
            
            string mailboxId = fetchedMailItem.mailboxId.ToString();
            // There is no try in this method, so a parse error propagates out of PopulateData.
            List<string> ToAddress = JsonConvert.DeserializeObject<List<string>>(this.fetchedMailItem.toRecipientsAddress);

            string RelevantArchiveQuery ="";
            // Removes only the first entry that exactly matches the mailbox id string.
            ToAddress.Remove(mailboxId);
            if (ToAddress.Count() != 0)
            {
                string ToFilters = "to:" + ToAddress.First();
                // With one recipient "a" the query is "to:a OR from:a".
                string FromFilters = "from:" + ToAddress.First();
                if (ToAddress.Count() > 1)
                {
                    ToFilters = "to:(" + string.Join(" AND ", ToAddress.ToArray()) + ")";
                    FromFilters = "from:(" + string.Join(" AND ", ToAddress.ToArray()) + ")";
                }

                RelevantArchiveQuery = ToFilters + " OR " + FromFilters;

            }
            // The sender is added only when it is not null and differs from the mailbox id string.
            if (from!=null && from != mailboxId)
            {
                if (RelevantArchiveQuery!="")
                {
                    RelevantArchiveQuery = RelevantArchiveQuery + " OR from:" + from + " OR to:" + from;
                }
                else
                {
                    RelevantArchiveQuery = "from:"+from+" OR to:"+from;
                }
            }
            RelatedConversationFilters = RelevantArchiveQuery != "" ? RelevantArchiveQuery : null;
        }

        private void GetTotalChildLevel()
        {
            try
            {
                // Looks only at viewable-folder messages in the same conversation. The descending
                // sort puts the highest ChildLevel first.
                var filter = Restrictions.Eq("conversationId", fetchedMailItem.conversationId)&&Restrictions.Eq("parentFolderType", FolderVisibility.Viewable);
                var order = new List<Order> { Order.Desc(Projections.Property("ChildLevel")) };
                var recordData = DBService.FetchDatabaseItems<MailboxMessages>(filter, order, 1000)?.FirstOrDefault();
                // The value is null only when no row came back, and TotalChildLevel then keeps its
                // default of 0.
                if (recordData?.ChildLevel!=null)
                {
                    TotalChildLevel = recordData.ChildLevel;
                }
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
            }
        }


        private void NewMailFinder()
        {
            try{
                // The filter uses the Inbox folder name and the sender address only.
                ICriterion filter = Restrictions.Eq("parentFolderName","Inbox") && Restrictions.Eq("senderAddress", fetchedMailItem.senderAddress);
                var order = new List<Order> { Order.Asc(Projections.Property("receivedDateTime")) };
                var recordData = DBService.FetchDatabaseItems<MailboxMessages>(filter, order, 1000)?.FirstOrDefault();
                // NewMail is true when the earliest received match is this same message and its
                // ChildLevel is 0.
                if (recordData!=null && recordData.ChildLevel==0 && recordData?.id == fetchedMailItem?.id)
                {
                    NewMail = true;
                }
            }
            catch(Exception ex) {
                Log.Exception(ex);
            }
        }
    }  
}
