/*
 * Holds ATP mail-detail records keyed by tenant, date, message trace, recipient, direction id and
 * verdict source id, with operations on that table. Transform turns the Direction and
 * VerdictSource text into the numeric ids used by equality. CleanUpData deletes a tenant's rows
 * from a date onward, both here and in MailTrafficSummaryTransform. PatchOldData builds ATP rows
 * from stored MailDetailSpam and MailDetailMalware records.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.Config;
using NHibernate.Criterion;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MailDetailATP : BaseReportObject
    {
        public virtual string Action { get; set; }

        public virtual DateTime Date { get; set; }

        public virtual DateTime LocalTime
        {
            get
            {
                // Derived on every read from Date, converted to the local time zone of the running
                // machine.
                return Date.ToLocalTime();
            }
            set
            {
            }
        }

        public virtual string Direction { get; set; }

        public virtual int DirectionId { get; set; }

        public virtual string Domain { get; set; }

        public virtual string EventType { get; set; }

        public virtual string FileName { get; set; }

        public virtual string MalwareName { get; set; }

        public virtual string MessageId { get; set; }

        public virtual int MessageSize { get; set; }

        public virtual Guid MessageTraceId { get; set; }

        public virtual string Organization { get; set; }

        public virtual string RecipientAddress { get; set; }

        public virtual string SenderAddress { get; set; }

        public virtual string Subject { get; set; }

        public virtual string VerdictSource { get; set; }

        public virtual int VerdictSourceId { get; set; }

        public virtual string FileHash { get; set; }

        public override bool Equals(object obj)
        {
            MailDetailATP _object = (MailDetailATP)obj;
            // Matches only when TenantId, Date, MessageTraceId, RecipientAddress, DirectionId and
            // VerdictSourceId all agree, and a null argument gives false. Text fields such as
            // Direction are not compared, so the ids must be set before comparing.
            return _object != null && _object.TenantId == TenantId && _object.Date == Date && _object.MessageTraceId == MessageTraceId
                && _object.RecipientAddress == RecipientAddress && _object.DirectionId == DirectionId && _object.VerdictSourceId == VerdictSourceId;
        }

        public override int GetHashCode()
        {
            // Joins the six equality fields with "|" and hashes the result. For example, TenantId
            // 3, DirectionId 0 and VerdictSourceId 2 give "3|…|0|2", with the date, trace id and
            // recipient in between.
            return string.Join("|", new List<object> { TenantId, Date, MessageTraceId, RecipientAddress, DirectionId, VerdictSourceId }).GetHashCode();
        }

        public override void Transform(params object[] parameters)
        {
            try
            {
                // Unknown is passed as the fallback for each parse, and the results overwrite the
                // ids used by Equals and GetHashCode.
                DirectionId = EnumUtil.intEnumParser<MailDirection>(Direction, MailDirection.Unknown, true, false);
                VerdictSourceId = EnumUtil.intEnumParser<MailVerdictSources>(VerdictSource, MailVerdictSources.Unknown, true, false);

            }
            catch (Exception ex)
            {
                // A failed parse is logged and swallowed. If the second parse fails, DirectionId
                // has already been updated while VerdictSourceId keeps its earlier value.
                Log.Error("Exception thrown when tranforming the MailDetailATP object");
                Log.Exception(ex);

            }
        }

        public override void CleanUpData(int tenantId, DateTime deleteFrom)
        {
            try
            {
                Log.Info($"Cleaning up data for MailDetailATP table from {deleteFrom}");

                // Deletes this tenant's rows whose Date is at or after deleteFrom, so deleteFrom
                // is inclusive. The returned count is logged.
                int averageDB = DBService.DeleteDatabaseItems<MailDetailATP>(Restrictions.And(Restrictions.Eq("TenantId", tenantId), Restrictions.Ge("Date", deleteFrom)));
                Log.Info($"No. of records cleared in MailDetailATP table:{averageDB}");

                // Runs only if the first delete did not throw, because both deletes share one try
                // block. The same tenant and date filter applies here.
                averageDB = DBService.DeleteDatabaseItems<MailTrafficSummaryTransform>(Restrictions.And(Restrictions.Eq("TenantId", tenantId), Restrictions.Ge("Date", deleteFrom)));
                Log.Info($"No. of records cleared in MailTrafficSummaryTransform table:{averageDB}");
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Exception thrown when trying to cleaning up the data in MailDetailATP");
            }
        }

        /// <summary>
        /// A tenantId of 0 copies records from every tenant; any other value limits the copy to
        /// that tenant.
        /// </summary>
        public static void PatchOldData(DateTime fetchFrom, int tenantId = 0)
        {
            ExceptionUtil.Try(() =>
            {
                var criterion = tenantId == 0 ? Restrictions.Ge("Date", fetchFrom) : Restrictions.And(Restrictions.Ge("Date", fetchFrom), Restrictions.Eq("TenantId", tenantId));
                foreach (MailDetailSpam item in DBService.FetchDatabaseItems<MailDetailSpam>(criterion, null, 1000))
                {
                    // DirectionId is 0 only when Direction is exactly "Inbound", so "inbound",
                    // null or any other text gives 1. VerdictSourceId 2 is fixed alongside the
                    // text "Spam", and FileHash stays unset.
                    DBService.Insert(new MailDetailATP
                    {
                        TenantId = item.TenantId,
                        Date = item.Date,
                        RecipientAddress = item.RecipientAddress,
                        MessageTraceId = item.MessageTraceId,
                        DirectionId = item.Direction == "Inbound" ? 0 : 1,
                        VerdictSourceId = 2,
                        Subject = item.Subject,
                        SenderAddress = item.SenderAddress,
                        Direction = item.Direction,
                        EventType = item.EventType,
                        VerdictSource = "Spam",
                        Action = item.Action,
                        MalwareName = null,
                        Domain = item.Domain,
                        MessageId = item.MessageId,
                        MessageSize = item.MessageSize,
                        Organization = item.Organization
                    }, false);
                }

                criterion = tenantId == 0 ? Restrictions.Ge("Date", fetchFrom) : Restrictions.And(Restrictions.Ge("Date", fetchFrom), Restrictions.Eq("TenantId", tenantId));
                foreach (MailDetailMalware item in DBService.FetchDatabaseItems<MailDetailMalware>(criterion, null, 1000))
                {
                    // Same copy for malware records, with VerdictSourceId 4 and the source's
                    // MalwareName. Because VerdictSourceId is part of the key, a message found in
                    // both sources yields two distinct ATP rows.
                    DBService.Insert(new MailDetailATP
                    {
                        TenantId = item.TenantId,
                        Date = item.Date,
                        RecipientAddress = item.RecipientAddress,
                        MessageTraceId = item.MessageTraceId,
                        DirectionId = item.Direction == "Inbound" ? 0 : 1,
                        VerdictSourceId = 4,
                        Subject = item.Subject,
                        SenderAddress = item.SenderAddress,
                        Direction = item.Direction,
                        EventType = item.EventType,
                        VerdictSource = "Malware",
                        Action = item.Action,
                        MalwareName = item.MalwareName,
                        Domain = item.Domain,
                        MessageId = item.MessageId,
                        MessageSize = item.MessageSize,
                        Organization = item.Organization
                    }, false);
                }
            });
        }
    }
}
