/*
 * Defines the stored record of one activity on a mailbox message, together with its NHibernate
 * mapping. Each row holds message details such as subject, sender and times, the folder or value
 * before and after the change, and the flag status and times. The composite key is tenantId,
 * mailboxId, messageId, comments and updatedTime. Equals and GetHashCode compare exactly those
 * five values, so two instances with the same key count as one entity in NHibernate sessions and
 * in hash-based collections.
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
    /// <summary>
    /// Every property is virtual so NHibernate can create lazy-loading proxies for the class.
    /// </summary>
    public class MessageActivities
    {

        public virtual DateTime updatedTime { get; set; }

        public virtual DateTime modifiedTime { get; set; }
        public virtual DateTime sentTime { get; set; }

        public virtual DateTime receivedTime { get; set; }

        public virtual int tenantId { get; set; }

        public virtual Guid mailboxId { get; set; }

        public virtual Guid Guid { get; set; }
        public virtual string messageId { get; set; }
        public virtual string subject { get; set; }

        public virtual string bodyPreview { get; set; }
        public virtual string fromAddress { get; set; }

        public virtual int activityType { get; set; }
        public virtual string comments { get; set; }
        public virtual string oldFolder { get; set; }
        public virtual string newFolder { get; set; }
        public virtual string oldValue { get; set; }
        public virtual string changedValue { get; set; }
        /// <summary>
        /// The flag fields are nullable and start as null, so a row with no flag data stores nulls;
        /// the start and due times also keep a previous value beside the current one.
        /// </summary>
        public virtual string flagStatus { get; set; } = null;
        public virtual DateTime? flagStartTime { get; set; } = null;
        public virtual DateTime? flagDueTime { get; set; } = null;
        public virtual DateTime? flagCompleteTime { get; set; } = null;
        public virtual DateTime? previousFlagStartTime { get; set; } = null;
        public virtual DateTime? previousFlagDueTime { get; set; } = null;

        /// <summary>
        /// Two records are equal only when all five composite-key values match; other properties,
        /// such as subject or activityType, are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            MessageActivities messageVersion = obj as MessageActivities;
            int? _tenantId = messageVersion?.tenantId;
            int tenantId = this.tenantId;
            // When obj is null or not a MessageActivities, _tenantId is null and GetValueOrDefault
            // gives 0, so a record with tenantId 0 passes the first test; the HasValue check then
            // yields false before messageVersion is dereferenced.
            if (_tenantId.GetValueOrDefault() == tenantId && _tenantId.HasValue && messageVersion.mailboxId == mailboxId && messageVersion.messageId == messageId && messageVersion.comments == comments && messageVersion.updatedTime == updatedTime) { return true; }
            else { return false; }
        }

        /// <summary>
        /// Joins the same five key values with '|' and hashes the string, so objects that are equal
        /// under Equals always get the same hash; DateTime.ToString() follows the current culture,
        /// so the hash is meant for in-memory use.
        /// </summary>
        public override int GetHashCode()
        {
            return
            (tenantId.ToString() + "|" + mailboxId.ToString() + "|" + messageId + "|" + comments + "|" + updatedTime.ToString())
                .GetHashCode();
        }

        
    }
    public class MessageVersionMap : ClassMapping<MessageActivities>
    {

        /// <summary>
        /// The table name is 'Email_' followed by the class name passed through
        /// StringUtil.CamelCaseToUnderscroreCase; it is public and static, so it can be read
        /// without an instance.
        /// </summary>
        public static string tableName = "Email_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MessageActivities).Name);
        public MessageVersionMap()
        {
            Table(tableName);
            // These five columns form the primary key and must match the fields used by Equals and
            // GetHashCode; changing one side without the other breaks NHibernate's identity
            // handling.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.mailboxId);
                map.Property(x => x.messageId);
                map.Property(x => x.comments);
                map.Property(x => x.updatedTime);
            });
            
            // Each remaining property of MessageActivities is mapped as an ordinary column, and
            // the free-text ones get length 4001.
            Property(x => x.Guid);
            Property(x => x.newFolder);
            Property(x => x.sentTime);
            Property(x => x.receivedTime);
            Property(x => x.subject, mapping => { mapping.Length(4001); });
            Property(x => x.fromAddress, mapping => { mapping.Length(4001); });
            Property(x => x.bodyPreview, mapping => { mapping.Length(4001); });
            Property(x => x.oldFolder, mapping => { mapping.Length(4001); });
            Property(x => x.modifiedTime);
            Property(x => x.oldValue, mapping => { mapping.Length(4001); }); 
            Property(x => x.changedValue, mapping => { mapping.Length(4001); });
            Property(x => x.activityType);
            Property(x => x.flagStatus, mapping => { mapping.Length(4001); }); ;
            Property(x => x.flagStartTime);
            Property(x => x.flagDueTime);
            Property(x => x.flagCompleteTime);
            Property(x => x.previousFlagStartTime);
            Property(x => x.previousFlagDueTime);
        }


    }
}
