/*
 * Builds one aggregated audit record from a positional object[] row, reading columns differently
 * by period and aggregation type, and defines equality on seven key fields so rows that differ
 * only in RecordType or Count compare equal. The constructor's conversions all run inside one try
 * block, so a bad row is logged rather than thrown.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Activity.Statistics
{
    public class AggregatedAuditOperation
    {
        public virtual int TenantId { get; set; }

        public virtual int ResultStatusId { get; set; }

        public virtual int UserId { get; set; }
    
        public virtual int Period { get; set; }

        public virtual DateTime CreationTime { get; set; }

        public virtual int WorkloadId { get; set; }

        public virtual int OperationId { get; set; }

        public virtual int RecordType { get; set; }

        public virtual int Count { get; set; }

        public AggregatedAuditOperation()
        {

        }
        /// <summary>
        /// Columns are read by position: data[0] count, data[1] or data[2] date, data[3] workload,
        /// then data[4] to data[6] by case; a failure part-way leaves earlier fields set and later
        /// ones at defaults.
        /// </summary>
        public AggregatedAuditOperation(int type, int profileId, PeriodType datePeriod, int recordType, int tenantId, object[] data)
        {
            try {
                TenantId = tenantId;
                UserId = profileId;
                Period = (int)datePeriod;
                Count = Convert.ToInt32(data[0]);
                if (datePeriod == PeriodType.Monthly)
                {
                    // Monthly and weekly rows snap data[1] to the first day of its month or week,
                    // so any date within the same month gives one CreationTime; daily rows take
                    // data[2] unchanged.
                    CreationTime = DateRangeUtil.Compute(Convert.ToDateTime(data[1])).firstDayOfThisMonth;
                }
                else if (datePeriod == PeriodType.Daily)
                {
                    CreationTime = Convert.ToDateTime(data[2]);
                }
                else if (datePeriod == PeriodType.Weekly)
                {
                    CreationTime = DateRangeUtil.Compute(Convert.ToDateTime(data[1])).firstDayOfThisWeek;
                }
                else
                {
                    CreationTime = Convert.ToDateTime(data[1]);
                }

                WorkloadId = Convert.ToInt32(data[3]);  
                // Daily rows start with the aggregation type as their status; the branches below
                // may overwrite it.
                if(datePeriod != PeriodType.Daily)
                    ResultStatusId = Convert.ToInt32(data[5]);
                else ResultStatusId = type;

                // ActiveMailUserSummary rows keep status in data[4] and the user in data[5], which
                // is cast directly and so must already be a boxed int.
                if (type == (int)AggregationType.ActiveMailUserSummary)
                {
                    OperationId = 0;
                    RecordType = 999; // "",RecordType are not in use at all
                    ResultStatusId = Convert.ToInt32(data[4]);
                    UserId = (int)data[5];
                }
                else
                { 
                    OperationId = Convert.ToInt32(data[4]);
                    RecordType = recordType;
                    /*For All Aggregation Except Total Statistics*/
                    if (!(type.EqualsAnyOf(new int[] { (int)AggregationType.MailTraffic, (int)AggregationType.TeamsUsageTotalStatistics }) && datePeriod == PeriodType.Daily))
                    {
                        ResultStatusId = type == (int)AggregationType.AccessAndSharing ? (int)AccesstypeStatus.YES: Convert.ToInt32(data[5]);
                        // Daily rows carry a string key in data[6] that is looked up in
                        // profileItems; other periods store the user id itself.
                        UserId = datePeriod == PeriodType.Daily ? DataCruncher.profileItems[(string)data[6]] : (int)data[6];
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
            }
        }

        /// <summary>
        /// RecordType and Count are left out of equality and match GetHashCode; a
        /// non-AggregatedAuditOperation argument throws on the cast.
        /// </summary>
        public override bool Equals(object obj)
        {
            var auditAggData = (AggregatedAuditOperation)obj;
            // With a null argument the lifted comparison on TenantId is false, so Equals returns
            // false instead of throwing.
            if (auditAggData?.TenantId == TenantId && auditAggData.ResultStatusId.Equals(ResultStatusId)
                     && auditAggData.UserId.Equals(UserId) && auditAggData.CreationTime.Equals(CreationTime)
                     && auditAggData.WorkloadId.Equals(WorkloadId) && auditAggData.OperationId.Equals(OperationId)
                     && auditAggData.Period.Equals(Period))
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same seven fields that Equals compares, so equal objects give equal hashes.
            return string.Join("|", new List<object>() { TenantId, ResultStatusId, UserId, CreationTime, WorkloadId, OperationId, Period }).GetHashCode();

        }
    }

}
