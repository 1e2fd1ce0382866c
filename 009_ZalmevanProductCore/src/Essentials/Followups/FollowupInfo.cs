/*
 * One step of a followup rule: its number, the day interval before the step after it, and its mail
 * content. The rules are stored as a JSON list on FollowupRule.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Followups
{
    public class FollowupInfo
    {
        private string userMailContent { get; set; }
        private string adminMailContent { get; set; }
        public virtual int ruleId { get; set; }
        public virtual int no { get; set; }
        public virtual int value { get; set; }
        public virtual Dictionary<int, string> mailContent { get; set; }
        public FollowupPeriod period { get; set; }

        public FollowupInfo()
        {
        }
        public FollowupInfo(int _no, int _val, FollowupPeriod _period)
        {
            no = _no;
            value = _val;
            period = _period;
        }

        public virtual void InitMailContent()
        {
            mailContent = new Dictionary<int, string>()
            {
                [(int) MailUserType.user] = userMailContent,
                [(int) MailUserType.admin] = adminMailContent,
            };
        }
        
        /// <summary>
        /// A month is counted as the real number of days from now, so one month is 31 days from 10
        /// January and 28 from 10 February in a non-leap year. Any other period gives 0 days.
        /// </summary>
        public virtual int GetNoOfDaysToAdd()
        {
            switch (period)
            {
                case FollowupPeriod.Day:
                    return value;
                case FollowupPeriod.Week:
                    return 7 * value;
                case FollowupPeriod.Month:
                    return Convert.ToInt32((DateTime.UtcNow.AddMonths(value) - DateTime.UtcNow).TotalDays);
            }

            return 0;
        }
        public virtual DateTime GetNextExecutionDate()
        {
            // A ruleId of 0 means no rule is linked, and MinValue is returned.
            if(ruleId != 0)
                return FollowupHandler.GetNextExecutionDate(FollowupHandler.GetRule(ruleId), no);
            return DateTime.MinValue;
        }
    }
}
