/*
 * Describes one attachment of a mailbox message, as read from Microsoft Graph JSON and held both
 * in an Exchange cache and in a database table. Its identity is the four values tenantId,
 * mailboxId, messageId and the attachment id. The IExchangeCache id joins these four into one
 * string key, Equals and GetHashCode compare them, and AttachementDetailsMap uses them as the
 * composite primary key. The map persists a subset of the properties, and createIndex adds an
 * index on the received-time column through a BatchExecutionTracker.
 */
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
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
using Microsoft.Graph.Communications;
using Zalmevan.Office365.Operations.LocalCache;
using Newtonsoft.Json.Bson;
using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    public class MessageAttachements: IExchangeCache
    {
        [JsonProperty("@odata.type")]
        public virtual string odatatype { get; set; }

        [JsonProperty("@odata.mediaContentType")]
        public virtual string mediaContentType { get; set; }
        public virtual int tenantId { get; set; }

        public virtual string messageId { get; set; }

        public virtual Guid Guid { get; set; }
        public virtual Guid mailboxId { get; set; }

        public virtual DateTime receivedDateTime { get; set; }

        public virtual DateTime sentDateTime { get; set; }

        public virtual int sizeRange { get; set; }

        public virtual int mediaType { get; set; }

        /// <summary>
        /// Attachment id from the source data; the cache key, Equals and the composite id all
        /// combine it with tenant, mailbox and message.
        /// </summary>
        public virtual string id { get; set; }

        public virtual DateTime lastModifiedDateTime { get; set; }

        public virtual string name { get; set; }

        public virtual string contentType { get; set; }

        public virtual long size { get; set; }

        public virtual bool isInline { get; set; }
        public virtual string contentId { get; set; }
        public virtual string contentLocation { get; set; }
        public virtual string contentBytes { get; set; }
        public virtual int attachmentType { get; set; }
        public virtual int attachmentContext { get; set; }
        public virtual int sumCount { get; set; }
        public virtual int deliveryStatus { get; set; }
        public virtual int EmailType { get; set; }
        public virtual int attachmentOwnership { get; set; }
        public virtual bool processPuRule { get; set; }
        public virtual bool includedInStats { get; set; }
        /// <summary>
        /// receivedDate and the sender, recipient and user fields below, like processPuRule and the
        /// two OData fields, have no column in AttachementDetailsMap, so they are not written to
        /// the table.
        /// </summary>
        public virtual DateTime receivedDate { get; set; }
        public virtual string senderAddress { get; set; }
        public virtual string senderAddressRootDomian { get; set; }
        public virtual string senderDomain { get; set; }
        public virtual int senderDomainType { get; set; }
        public virtual string senderTld { get; set; }
        public virtual string senderTldType { get; set; }
        public virtual string allRecipients { get; set; }
        public virtual string allRecipientsDomains { get; set; }
        public virtual string allRecipientsRootDomains { get; set; }
        public virtual string allRecipientsTld { get; set; }
        public virtual string allRecipientsTldType { get; set; }
        public virtual string userAddress { get; set; }
        public virtual string userRootDomain { get; set; }
        public virtual string userDomain { get; set; }
        public virtual int userDomainType { get; set; }
        public virtual string userTld { get; set; }
        public virtual string userTldType { get; set; }


        /// <summary>
        /// Explicit implementation of the cache key: for tenantId 7, messageId 'm1' and id 'a1' it
        /// yields '7:&lt;mailboxId&gt;:m1:a1'. The setter discards any assigned value, because the
        /// key is always rebuilt from the four fields.
        /// </summary>
        string IExchangeCache.id
        {
            get
            {
                return $"{tenantId}:{mailboxId}:{messageId}:{id}";
            }

            set
            {
            }
        }

        public override bool Equals(object obj)
        {
            // Here 'ID' means the four-part key, and any object that is not a MessageAttachements
            // compares unequal.
            if (obj is MessageAttachements)
            {
                MessageAttachements other = (MessageAttachements)obj;

                // Objects are equal if they have the same ID
                if (other?.tenantId == tenantId && other?.mailboxId == mailboxId && other?.messageId == messageId && other?.id == id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Hashes the four key values joined with '|', matching Equals, so equal attachments share
        /// a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return
                (tenantId.ToString() + "|" + mailboxId.ToString() + "|" + messageId + "|" + id)
                .GetHashCode();
        }
    }
    public class AttachementDetailsMap : ClassMapping<MessageAttachements>
    {

        /// <summary>
        /// The table name is 'Email_' plus the class name passed through
        /// StringUtil.CamelCaseToUnderscroreCase; createIndex reuses it both as the index target
        /// and as the prefix of the index name.
        /// </summary>
        public static string tableName = "Email_"+StringUtil.CamelCaseToUnderscroreCase(typeof(MessageAttachements).Name);
        public AttachementDetailsMap()
        {
            Table(tableName);
            // The composite primary key must stay in step with Equals, GetHashCode and the
            // IExchangeCache key.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.mailboxId);
                map.Property(x => x.messageId);
                map.Property(x => x.id);
            });

            Property(x => x.Guid);
            Property(x => x.deliveryStatus);
            Property(x => x.EmailType);
            Property(x => x.receivedDateTime);
            Property(x => x.sentDateTime);
            Property(x => x.sizeRange);
            Property(x => x.mediaType);
            Property(x => x.lastModifiedDateTime);
            Property(x => x.name, mapping => { mapping.Length(4001); });
            Property(x => x.contentType, mapping => { mapping.Length(4001); });
            Property(x => x.size);
            Property(x => x.isInline);
            Property(x => x.contentId, mapping => { mapping.Length(4001); });
            Property(x => x.contentLocation, mapping => { mapping.Length(4001); });
            Property(x => x.contentBytes, mapping => { mapping.Length(4001); });
            Property(x => x.attachmentType, mapping => { mapping.Length(4001); });
            Property(x => x.attachmentContext);
            Property(x => x.sumCount);
            Property(x => x.attachmentOwnership);
            Property(x => x.EmailType);
            Property(x => x.includedInStats);
        }


        /// <summary>
        /// Creates the received-time index through a BatchExecutionTracker keyed
        /// 'DBIndex_MessageAttachements'. When the tracker reports no pending task, the method
        /// returns true without touching the database; otherwise it returns the result of Execute.
        /// </summary>
        public static bool createIndex()
        {
            BatchExecutionTracker executionTracker = new BatchExecutionTracker("DBIndex_MessageAttachements");
            if (!executionTracker.HasAnyPendingTask())
                return true;

            var status = true;
            // The && short-circuits, so Execute runs only while status is still true and further
            // steps can be chained the same way. The column name comes from passing
            // 'receivedDateTime' through CamelCaseToUnderscroreCase, so it must agree with the
            // column the mapping produces.
            status = status && executionTracker.Execute(tableName + "_recieved_date_time", () => DBService.CreateIndex(tableName, new List<string>() { StringUtil.CamelCaseToUnderscroreCase("receivedDateTime") }));

            // Done is called whatever Execute returned, and the status is returned afterwards.
            executionTracker.Done(false);
            return status;
        }
    }
}
