/*
 * Holds a message trace record and enriches it before storage. Transform lowercases the sender and
 * recipient addresses, sets local and insert times, and passes the object to MessageTraceAnalyze.
 * It then fills country and continent fields from the FromIP and ToIP lookups. Equality and
 * hashing both rest on TenantId, Received, MessageTraceId and RecipientAddress.
 */
using System;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.EmailAnalytics;
using Zalmevan.ProductCore.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class MessageTrace : BaseReportObject
    {
        public virtual string FromIP {get;set;}
        public virtual string MessageId {get;set;}
        public virtual Guid MessageTraceId {get;set;}
        public virtual string Organization {get;set;}
        public virtual DateTime Received {get;set;}
        public virtual DateTime InsertTime {get;set;}
        public virtual string RecipientAddress {get;set;}
        public virtual string SenderAddress {get;set;}
        public virtual int Size {get;set;}
        public virtual string Status {get;set;}
        public virtual string Subject {get;set;}
        public virtual string ToIP {get;set;}
        public virtual DateTime ReceivedLocal {get;set;}
        public virtual object __metadata {get;set;}
        public virtual DateTime StartDate {get;set;}
        public virtual DateTime EndDate {get;set;}
        public virtual int Index {get;set;}
        public virtual int MailDetail{get;set;}
        public virtual string RecipientDomain {get;set;}
        public virtual string SenderDomain { get; set;}
        public virtual int mailCount { get; set;}
        public virtual string FromIp_Country { get; set; }
        public virtual string FromIp_Continent { get; set; }
        public virtual string ToIp_Country { get; set; }
        public virtual string ToIp_Continent { get; set; }

        public override bool Equals(object obj)
        {
            var compareTo = (MessageTrace) obj;
            if (TenantId == compareTo?.TenantId && Received == compareTo.Received && MessageTraceId == compareTo.MessageTraceId
                && RecipientAddress == compareTo.RecipientAddress)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Concatenates the same four fields as Equals, separated by "|", so equal traces get the
        /// same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return (TenantId + "|" + Received + "|" + MessageTraceId + "|" + RecipientAddress).GetHashCode();
        }

        /// <summary>
        /// The parameters array is not read. All steps run inside one try, so an exception at any
        /// step, such as a null SenderAddress or RecipientAddress, skips the steps after it and is
        /// only logged. Fields set before the failure keep their new values.
        /// </summary>
        public override void Transform(params object[] parameters)
        {
            try
            {
                SenderAddress = SenderAddress.ToLower();
                RecipientAddress = RecipientAddress.ToLower();

                // ToLocalTime treats a Received of Unspecified kind as UTC and returns a Local one
                // unchanged.
                ReceivedLocal = Received.ToLocalTime();

                InsertTime = DateTime.Now;

                // Runs after lowercasing and time stamping, so the analysis sees the normalized
                // addresses and the set times.
                MessageTraceAnalyze.Analyze(TenantId, this);

                // Each lookup runs only for a non-empty address. A null lookup result leaves that
                // side's country and continent fields as they were.
                if (!FromIP.IsNullOrEmpty())
                {
                    var ipDetail = IPUtil.IpToCountryConversion(FromIP);

                    if (ipDetail != null)
                    {
                        FromIp_Country = ipDetail["country"];
                        FromIp_Continent = ipDetail["continent"];
                    }
                }

                if (!ToIP.IsNullOrEmpty())
                {
                    var ipDetail = IPUtil.IpToCountryConversion(ToIP);

                    if (ipDetail != null)
                    {
                        ToIp_Country = ipDetail["country"];
                        ToIp_Continent = ipDetail["continent"];
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error("Exception thrown when tranforming the MessageTrace object");
                Log.Exception(exception);
            }
        }
    }
}
