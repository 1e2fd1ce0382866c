/*
 * Represents one forwarding target seen for one mailbox, keyed by partition, tenant, target
 * address and the mailbox's user principal name. The constructor takes tenant, mailbox and domain
 * from a Mailbox, and callers assign the counters and flags afterwards. Equals, GetHashCode and
 * the mapping's composed id all use the same four fields, so an instance's identity matches its
 * table key.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System;
using System.Net.Mail;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Office365.Operations.Setup.Tenant;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    public class ForwardingRecipient : IPartitionRecord
    {
        public virtual long  partitionId { get; set; }
        [SubPartitionId]
        public virtual int TenantId { get; set; }     
        public virtual string RecipientAddress { get; set; }           
        public virtual string DomainName { get; set; }              
        public virtual int RecipientDomainType { get; set; }           
        public virtual int MailboxForwardingVia { get; set; }
        public virtual int InboxRuleCount { get; set; }   
        public virtual int InboxRuleForwardingMethod { get; set; }
        public virtual string ConfiguredMailbox { get; set; }       
        public virtual int ForwardToCount { get; set; }        
        public virtual int ForwardAsAttachmentToCount { get; set; }       
        public virtual int RedirectToCount { get; set; }
        public virtual bool IsGenericDomain { get; set; }

        public virtual bool DeliverToMailboxAndForward { get; set; }

        public ForwardingRecipient (string forwardEmail, Mailbox mailbox)
        {
            TenantId = mailbox.TenantId;
            ConfiguredMailbox = mailbox.UserPrincipalName;
            RecipientAddress = forwardEmail;
            DomainName = forwardEmail.Contains('@') ? new MailAddress(forwardEmail.ToLower()).Host : TenantInfo.GetInitialDomain(mailbox.TenantId);
        }

        /// <summary>
        /// NHibernate needs this parameterless constructor to build loaded rows.
        /// </summary>
        public ForwardingRecipient()
        {
        }

        public override bool Equals(Object obj)
        {
            var recipient = (ForwardingRecipient)obj;
            // With a null obj, the ?. compares a null partitionId to a number, which is false, so
            // the remaining comparisons never run.
            return (recipient?.partitionId == partitionId 
                    && recipient.TenantId == TenantId 
                    && recipient.RecipientAddress == RecipientAddress 
                    && recipient.ConfiguredMailbox == ConfiguredMailbox);
        }

        public override int GetHashCode()
        {
            return String.Join("|",
                    new System.Collections.Generic.List<object>
                    {
                        partitionId,
                        TenantId,
                        RecipientAddress,
                        ConfiguredMailbox
                    }
                    ).GetHashCode();
        }

        public virtual string GetTableName()
        {
            return ForwardingRecipientMap.tableName;
        }
    }


	public class ForwardingRecipientMap : ClassMapping<ForwardingRecipient>
	{
		public static string tableName = Operations.DevHelper.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(ForwardingRecipient).Name);

		public ForwardingRecipientMap()
		{
		    Table(tableName);

		    ComposedId(map =>
		    {
		        map.Property(x => x.partitionId);
		        map.Property(x => x.TenantId);
		        map.Property(x => x.RecipientAddress);
		        map.Property(x => x.ConfiguredMailbox);
		    });

            // The non-key columns use default property mapping, and the integer fields are stored
            // as plain numbers.
            Property(x=>x.DomainName);
            Property(x=>x.DeliverToMailboxAndForward);
            Property(x => x.RecipientDomainType);
            Property(x => x.IsGenericDomain); 
		    Property(x=>x.MailboxForwardingVia);
		    Property(x=>x.InboxRuleCount);
	        Property(x=>x.InboxRuleForwardingMethod);
		    Property(x=>x.ForwardToCount); 
		    Property(x=>x.ForwardAsAttachmentToCount); 
		    Property(x=>x.RedirectToCount);
		}
	}
}
