/*
 * Holds one MailTraffic report row whose identity is tenant, date, direction id and event type id;
 * Equals and GetHashCode compare and hash that same set of values.
 */
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailTraffic : BaseReportObject
    {
        #region Virtual Properties
        public virtual DateTime Date { get; set; }
        public virtual int DirectionId { get; set; }
        public virtual string Domain { get; set; }
        public virtual int EventTypeId { get; set; }
        public virtual int MessageCount { get; set; }
        public virtual int Period { get; set; }
        #endregion

        #region Mapped Properties
        public virtual string Action { get; set; }
        public virtual string Organization { get; set; }
        public virtual string Direction { get; set; }
        public virtual string EventType { get; set; }
        #endregion

        #region Overridden methods
        public override bool Equals(object obj)
        {
            // Pass only MailTraffic or null, because the direct cast throws InvalidCastException
            // for any other type. For a non-null TenantId, a null argument fails the first test,
            // so the && chain stops before it reads any further members.
            MailTraffic MailTraffic = (MailTraffic)obj;
            if (MailTraffic?.TenantId == TenantId &&
                MailTraffic.Date == Date &&
                MailTraffic.DirectionId == DirectionId &&
                MailTraffic.EventTypeId == EventTypeId)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Joins the key values with "|" and hashes the string. For tenant 5, direction id 1
            // and event type id 2 this gives "5|<date text>|1|2", with the date text formatted in
            // the current culture.
            return string.Join("|",
                new List<object>() {
                    TenantId,
                    Date,
                    DirectionId,
                    EventTypeId
                }).GetHashCode();
        }
        #endregion
    }
}
