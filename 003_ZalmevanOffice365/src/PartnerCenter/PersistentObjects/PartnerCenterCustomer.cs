/*
 * Stores one Partner Center customer of a partner tenant as a record in the partitioned table
 * named by GetTableName. Create fills it from an API customer; Transform later copies the tenant
 * id, enabled state and delete schedule from TenantInfo; the remaining flags are set by the
 * Partner Center service provider. Identity is the pair of partner tenant id and customer id.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System;
namespace Zalmevan.Office365.PartnerCenter.PersistentObjects
{
    public class PartnerCenterCustomer : IPartitionRecord
    {
        public virtual long partitionId { get; set; }
        public virtual int partnerTenantId { get; set; }
        public virtual string customerId { get; set; }
        /// <summary>
        /// Computed from customerId on every read, and the setter discards its value; new Guid
        /// throws FormatException when customerId is not a GUID.
        /// </summary>
        public virtual Guid customerGuid
        {
            get { return new Guid(customerId); }
            set { }
        }
        public virtual string customerIdString { get; set; }
        /// <summary>
        /// Set by Transform from TenantInfo.TenantId and stays 0 until then.
        /// </summary>
        public virtual int customerIdInt { get; set; }
        public virtual bool customerTenantEnabled { get; set; }
        public virtual bool IsDeleteScheduled { get; set; }
        public virtual string relationshipToPartner { get; set; }
        public virtual string domain { get; set; }
        public virtual string companyName { get; set; }
        public virtual bool addedToProduct { get; set; }
        public virtual bool partnerAppAuthError { get; set; }
        public virtual bool serviceAppCreated { get; set; }
        public virtual bool serviceAppAuthorized { get; set; }
        public virtual bool firstAppConsented { get; set; }
        public virtual bool isGdapCustomer { get; set; }
        public virtual bool isDapCustomer { get; set; }
        public virtual bool isEligibleForSilentApplicationConsent { get; set; }
        public virtual string GetTableName()
        {
            return PartnerCenterCustomerMap.tableName;
        }

        /// <summary>
        /// Two records are equal when partner tenant id and customer id match; all other fields are
        /// ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            PartnerCenterCustomer partnerCenterCustomer = (PartnerCenterCustomer)obj;
            if (partnerTenantId == partnerCenterCustomer.partnerTenantId && customerId == partnerCenterCustomer.customerId)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Hashes the same two fields joined as text, for example customer "abc" under partner 7
        /// hashes "abc7".
        /// </summary>
        public override int GetHashCode()
        {
            return (customerId + partnerTenantId.ToString()).GetHashCode();
        }
        /// <summary>
        /// A null companyProfile leaves customerIdString, domain and companyName null; every flag
        /// starts false.
        /// </summary>
        internal static PartnerCenterCustomer Create(int tenantId, PartnerCustomer customer)
        {
            return new PartnerCenterCustomer()
            {
                partnerTenantId = tenantId,
                customerId = customer.id,
                customerIdString = customer.companyProfile?.tenantId,
                relationshipToPartner = customer.relationshipToPartner,
                domain = customer.companyProfile?.domain,
                companyName = customer.companyProfile?.companyName,
            };
        }

        /// <summary>
        /// Exceptions are logged, not rethrown, and fields assigned before a failure keep their new
        /// values.
        /// </summary>
        public virtual void Transform(TenantInfo tenantInfo)
        {
            try
            {
                customerIdInt = tenantInfo.TenantId;
                customerTenantEnabled = tenantInfo.IsEnabled;
                IsDeleteScheduled = tenantInfo.IsDeleteScheduled;
            }
            catch (Exception e) { Log.Exception(e); }
        }
    }
}
