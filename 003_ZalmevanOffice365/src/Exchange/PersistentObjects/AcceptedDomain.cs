/*
 * Holds one Exchange accepted domain of a tenant as an NHibernate-persisted record, with virtual
 * properties so the ORM can proxy them. Identity rests on partitionId, TenantId and Guid, which
 * both Equals and GetHashCode use. GetTableName returns the name kept on AcceptedDomainMap, and
 * Transform fills IsDefault from Default.
 */
namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    using Zalmevan.Configurations.Entities;
    using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
    using Zalmevan.ProductCore.Essentials.Reporting.Util;
    using NHibernate.Proxy.Map;
    using System;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Implementing IPartitionRecord and having a public parameterless constructor lets this type
    /// serve as T in ExchangeClient.CollectByConfig&lt;T&gt;.
    /// </summary>
    public class AcceptedDomain : IPartitionRecord, ITransformRecord
    {
        /// <summary>
        /// Part of the equality key together with TenantId and Guid.
        /// </summary>
        public virtual long partitionId { get; set; }
        [SubPartitionId]
        public virtual int TenantId { get; set; }
        public virtual Guid Guid { get; set; }
        public virtual string DomainName { get; set; }
        public virtual string CatchAllRecipientID { get; set; }
        public virtual int DomainType { get; set; }
        public virtual bool MatchSubDomains { get; set; }
        public virtual bool AddressBookEnabled { get; set; }
        public virtual bool Default { get; set; }
        /// <summary>
        /// Nothing in this class reads it from a source; Transform sets it from Default.
        /// </summary>
        public virtual bool IsDefault { get; set; }
        public virtual int AuthenticationType { get; set; }
        public virtual int LiveIdInstanceType { get; set; }
        public virtual bool PendingRemoval { get; set; }
        public virtual bool PendingCompletion { get; set; }
        public virtual string FederatedOrganizationLink { get; set; }
        public virtual string MailFlowPartner { get; set; }
        public virtual bool OutboundOnly { get; set; }
        public virtual bool PendingFederatedAccountNamespace { get; set; }
        public virtual bool PendingFederatedDomain { get; set; }
        public virtual bool IsCoexistenceDomain { get; set; }
        public virtual bool PerimeterDuplicateDetected { get; set; }
        public virtual bool IsDefaultFederatedDomain { get; set; }
        public virtual bool EnableNego2Authentication { get; set; }
        public virtual bool InitialDomain { get; set; }
        public virtual string AdminDisplayName { get; set; }
        public virtual string Item { get; set; }
        public virtual string ExchangeVersion { get; set; }
        public virtual string Name { get; set; }
        public virtual string DistinguishedName { get; set; }
        public virtual string Identity { get; set; }
        public virtual string ObjectCategory { get; set; }
        public virtual string ObjectClass { get; set; }
        public virtual DateTime WhenChanged { get; set; }
        public virtual DateTime WhenCreated { get; set; }
        /// <summary>
        /// The UTC values are separate properties; nothing in this class converts between them and
        /// WhenChanged or WhenCreated.
        /// </summary>
        public virtual DateTime WhenChangedUTC { get; set; }
        public virtual DateTime WhenCreatedUTC { get; set; }
        public virtual string OrganizationId { get; set; }
        public virtual string Id { get; set; }
        public virtual string OriginatingServer { get; set; }
        public virtual bool IsValid { get; set; }
        public virtual string ObjectState { get; set; }
        public virtual bool EmailOnly { get; set; }
        public virtual bool ExternallyManaged { get; set; }

        #region To Support Default Methods
        public AcceptedDomain() { }

        /// <summary>
        /// Copies the domain's data fields but not partitionId, TenantId, IsDefault, ObjectState,
        /// EmailOnly or ExternallyManaged, which keep their default values. A copy therefore equals
        /// its source only when the source's partitionId and TenantId are both 0.
        /// </summary>
        public AcceptedDomain(AcceptedDomain source)
        {
            this.DomainName = source.DomainName;
            this.CatchAllRecipientID = source.CatchAllRecipientID;
            this.DomainType = source.DomainType;
            this.MatchSubDomains = source.MatchSubDomains;
            this.AddressBookEnabled = source.AddressBookEnabled;
            this.Default = source.Default;            
            this.AuthenticationType = source.AuthenticationType;
            this.LiveIdInstanceType = source.LiveIdInstanceType;
            this.PendingRemoval = source.PendingRemoval;
            this.PendingCompletion = source.PendingCompletion;
            this.FederatedOrganizationLink = source.FederatedOrganizationLink;
            this.MailFlowPartner = source.MailFlowPartner;
            this.OutboundOnly = source.OutboundOnly;
            this.PendingFederatedAccountNamespace = source.PendingFederatedAccountNamespace;
            this.PendingFederatedDomain = source.PendingFederatedDomain;
            this.IsCoexistenceDomain = source.IsCoexistenceDomain;
            this.PerimeterDuplicateDetected = source.PerimeterDuplicateDetected;
            this.IsDefaultFederatedDomain = source.IsDefaultFederatedDomain;
            this.EnableNego2Authentication = source.EnableNego2Authentication;
            this.InitialDomain = source.InitialDomain;
            this.AdminDisplayName = source.AdminDisplayName;
            this.Item = source.Item;
            this.ExchangeVersion = source.ExchangeVersion;
            this.Name = source.Name;
            this.DistinguishedName = source.DistinguishedName;
            this.Identity = source.Identity;
            this.Guid = source.Guid;
            this.ObjectCategory = source.ObjectCategory;
            this.ObjectClass = source.ObjectClass;
            this.WhenChanged = source.WhenChanged;
            this.WhenCreated = source.WhenCreated;
            this.WhenChangedUTC = source.WhenChangedUTC;
            this.WhenCreatedUTC = source.WhenCreatedUTC;
            this.OrganizationId = source.OrganizationId;
            this.Id = source.Id;
            this.OriginatingServer = source.OriginatingServer;
            this.IsValid = source.IsValid;
        }
        #endregion

        #region overrided methods
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            AcceptedDomain AcceptedDomain = (AcceptedDomain)obj;
            // Two records are equal when all three keys match; other fields, such as DomainName,
            // take no part.
            if (this.partitionId == AcceptedDomain.partitionId && this.TenantId == AcceptedDomain.TenantId && this.Guid == AcceptedDomain.Guid)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            // Builds the hash from the concatenated key strings, so records equal under Equals
            // always hash alike. For example, partitionId 12 with TenantId 3 and partitionId 1
            // with TenantId 23 both give "123" followed by the guid, and share a hash, while
            // Equals still tells them apart.
            return (this.partitionId.ToString() + this.TenantId.ToString() + this.Guid.ToString()).GetHashCode();
        }

        public virtual string GetTableName()
        {
            // Returns the table name kept on AcceptedDomainMap, so callers can find the table
            // through the record.
            return AcceptedDomainMap.tableName;
        }

        /// <summary>
        /// Until this runs, IsDefault keeps its own value, false on a new instance, whatever
        /// Default holds.
        /// </summary>
        public virtual void Transform()
        {
            IsDefault = Default;
        }

            #endregion
        }
}
