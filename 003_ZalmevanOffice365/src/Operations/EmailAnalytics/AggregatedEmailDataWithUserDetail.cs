/*
 * Represents one row read from the view named by AggregatedEmailDataWithUserDetailMap.viewName:
 * integer sent and received fields for a user, period and date, joined with that user's directory
 * profile fields. A record's identity is the four values Period, TenantId, Date and UserMailId.
 * Equals and GetHashCode both use exactly these four, so two rows that differ only in profile or
 * mail fields count as the same key in hash-based collections.
 */
using System;


using Zalmevan.ProductCore.Essentials.Reporting.Util;

using Zalmevan.Common.Utils;

using Zalmevan.Office365.PersistentObjects;

namespace Zalmevan.Office365.Operations.EmailAnalytics
{
    public class AggregatedEmailDataWithUserDetail
    {
        public virtual int Period { get; set; }
        [SubPartitionId]
        public virtual int TenantId { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual string UserMailId { get; set; }
        public virtual DateTime DateInfo0 { get; set; }
        public virtual int DateInfo1 { get; set; }
        public virtual int DateInfo2 { get; set; }
        public virtual int DateInfo3 { get; set; }
        public virtual int IsSent { get; set; }
        public virtual int IsReceived { get; set; }
        public virtual int IsExternalSent { get; set; }
        public virtual int IsExternalReceived { get; set; }
        public virtual int IsInternalSent { get; set; }
        public virtual int IsInternalReceived { get; set; }
        public virtual int IsSelf { get; set; }
        public virtual string AlternateEmailAddresses { get; set; }
        public virtual string AlternateMobilePhones { get; set; }
        public virtual string AlternativeSecurityIds { get; set; }
        public virtual string City { get; set; }
        [Obsolete("Property deprecated due to Graph migration.")]
        public virtual int CloudExchangeRecipientDisplayType { get; set; }
        public virtual string Country { get; set; }
        public virtual string Department { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual string Fax { get; set; }
        public virtual string FirstName { get; set; }
        public virtual string ImmutableId { get; set; }
        public virtual int IsLicensed { get; set; }
        public virtual string LastName { get; set; }
        public virtual string LiveId { get; set; }
        public virtual long MSExchRecipientTypeDetails { get; set; }
        public virtual string MSRtcSipDeploymentLocator { get; set; }
        public virtual string MSRtcSipPrimaryUserAddress { get; set; }
        public virtual string MobilePhone { get; set; }
        public virtual string Office { get; set; }
        public virtual string PhoneNumber { get; set; }
        public virtual string PostalCode { get; set; }
        public virtual string PreferredDataLocation { get; set; }
        public virtual string PreferredLanguage { get; set; }
        public virtual string ProxyAddresses { get; set; }
        public virtual string PrimarySmtpAddress { get; set; }
        public virtual string SignInName { get; set; }
        public virtual string State { get; set; }
        public virtual string StreetAddress { get; set; }
        public virtual string Title { get; set; }
        public virtual string UsageLocation { get; set; }
        public virtual string UserPrincipalName { get; set; }
        public virtual int ValidationStatus { get; set; }
        public virtual DateTime WhenCreated { get; set; }
        public virtual string DomainName { get; set; }
        public virtual bool isAdmin { get; set; }
        public virtual int UserSource { get; set; }
        public virtual long RecipientTypeDetails { get; set; }

        /// <summary>
        /// Reads the name from AggregatedEmailDataWithUserDetailMap.viewName instead of keeping its
        /// own copy.
        /// </summary>
        public virtual string GetTableName()
        {
            return AggregatedEmailDataWithUserDetailMap.viewName;
        }

        /// <summary>
        /// obj must be null or an AggregatedEmailDataWithUserDetail, because the direct cast throws
        /// InvalidCastException for any other type instead of returning false.
        /// </summary>
        public override bool Equals(Object obj)
        {
            AggregatedEmailDataWithUserDetail record = (AggregatedEmailDataWithUserDetail)obj;

            // For a null obj, record?.Period yields a null int?, which compares unequal to Period,
            // so the && chain stops before record.TenantId is read and the method returns false.
            // Profile fields and the Is* values play no part in equality.
            if (record?.Period == this.Period && record.TenantId == this.TenantId && record.Date == this.Date && record.UserMailId == this.UserMailId)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Joins the same four identity fields with '|', so records that are equal under Equals
            // hash alike. For example, Period 7, TenantId 12 and UserMailId 'a@x' give '7|12|<date
            // text>|a@x'. Date is formatted with the current culture, and string hash codes need
            // not match across processes, so the value only holds within one run.
            var combinedHash = (Period.ToString() + "|" + TenantId.ToString() + "|" + Date.ToString() + "|" + UserMailId);
            return combinedHash.GetHashCode();
        }
    }
}
