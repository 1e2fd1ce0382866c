using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.PropertyNotifications;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Followups
{
    /// <summary>
    /// A persisted followup rule. frequencies, mailSettings and dynamicProperties are stored as
    /// JSON columns.
    /// </summary>
    public class FollowupRule
    {
        public virtual int id { get; set; }
        public virtual int authorType { get; set; }
        public virtual bool repeatMode { get; set; }
        public virtual string callBackClass { get; set; }
        public virtual string callBackMethod { get; set; }
        
        /// <summary>
        /// This is used as default time to find followups to execute, this time can be used in callback method.(i.e) think if you opened a followup rule at morning and task is to send mail next day at noon. In such case you can create a followup rule with followupTime at 12:00PM.
        /// </summary>
        public virtual DateTime followupTime { get; set; }
        public virtual List<FollowupInfo> frequencies { get; set; }
        public virtual string defaultReferId { get; set; }
        public virtual bool isActive { get; set; }
        public virtual Dictionary<int, MailTemplateSettings> mailSettings { get; set; }
        /// <summary>
        /// The rule's global properties given to FollowupHandler.AddRule. ScheduleFollowups puts
        /// them into every instance's dynamicProperties.
        /// </summary>
        public virtual Dictionary<string, object> dynamicProperties { get; set; }
        /// <summary>
        /// InitMailSettings sets this to true whenever the user content is not empty.
        /// </summary>
        public virtual bool repeatMailContent { get; set; } = false; // Send same email until it's complete. Like reminders

        /// <summary>
        /// These private members are not in the class mapping, so InitMailSettings reads them only
        /// as they stand on this instance.
        /// </summary>
        private int mailId { get; set; }
        private string userCommonContent { get; set; }
        private string adminCommonContent { get; set; }

        public virtual void InitMailSettings()
        {
            var userTemplate = new MailTemplateSettings()
            {
                mailTemplateId = mailId,
                mailContent = userCommonContent,
                type = MailTemplateType.followup,
            };

            var adminTemplate = new MailTemplateSettings()
            {
                mailTemplateId = mailId,
                mailContent = adminCommonContent,
                type = MailTemplateType.recipientFollowup,
            };
            // The dictionary is keyed by the MailUserType value cast to int, matching the int keys
            // used in the JSON column.
            mailSettings = new Dictionary<int, MailTemplateSettings>()
            {
                [(int)MailUserType.user] = userTemplate,
                [(int)MailUserType.admin] = adminTemplate,
            };

            if (!userCommonContent.IsNullOrEmpty())
                repeatMailContent = true;
        }
    }

    /// <summary>
    /// defaultReferId is not mapped here, so it is not saved.
    /// </summary>
    public class FollowupRuleMap : ClassMapping<FollowupRule>
    {
        public FollowupRuleMap()
        {
            Id(x => x.id);
            Property(x => x.authorType);
            Property(x => x.repeatMode);
            Property(x => x.isActive);
            Property(x => x.followupTime);
            Property(x => x.callBackClass);
            Property(x => x.callBackMethod);
            Property(x => x.mailSettings, map =>
            {
                map.Type<AutomatedDataCollection.JsonCustomNhibernateType.JsonType<Dictionary<int, MailTemplateSettings>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.frequencies, map=>
            {
                map.Type<AutomatedDataCollection.JsonCustomNhibernateType.JsonType<List<FollowupInfo>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.dynamicProperties, map =>
            {
                map.Type<AutomatedDataCollection.JsonCustomNhibernateType.JsonType<Dictionary<string, object>>>();
                map.Column(col => col.SqlType("json"));
            });
        }
    }
}
