/*
 * Represents an Exchange role group as a persistable record. It carries a partition id and tenant
 * id alongside the group's descriptive attributes. Identity is the triple partitionId, TenantId
 * and Guid, and Equals and GetHashCode are both built only from those three. The copy constructor
 * copies the descriptive data but leaves the partition and tenant parts for the caller to set.
 * GetTableName hands back the table name published by RoleGroupMap, and Transform does nothing.
 */
using System;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Configurations.Entities;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    public class RoleGroup : IPartitionRecord, ITransformRecord
    {
        /// <summary>
        /// First part of the identity triple used by Equals and GetHashCode.
        /// </summary>
        public virtual long partitionId { get; set; }

        [SubPartitionId]
        public virtual int TenantId {get;set;}
        /// <summary>
        /// Third part of the identity triple, and the only one the copy constructor carries over.
        /// </summary>
        public virtual Guid Guid { get; set; }
        public virtual string ManagedBy { get; set; }
        public virtual string RoleAssignments {get;set;}
        public virtual string Roles {get;set;}
        public virtual string DisplayName {get;set;}
        public virtual string ExternalDirectoryObjectId {get;set;}
        public virtual string Members {get;set;}
        public virtual string SamAccountName {get;set;}
        public virtual string Description {get;set;}
        public virtual int RoleGroupType {get;set;}
        public virtual string LinkedGroup {get;set;}
        public virtual string Capabilities {get;set;}
        public virtual string LinkedPartnerGroupId {get;set;}
        public virtual string LinkedPartnerOrganizationId {get;set;}
        public virtual string Identity {get;set;}
        public virtual bool IsValid {get;set;}
        public virtual string Item {get;set;}
        public virtual string ExchangeVersion {get;set;}
        public virtual string Name {get;set;}
        public virtual string DistinguishedName {get;set;}
        public virtual string ObjectCategory {get;set;}
        public virtual string ObjectClass {get;set;}
        public virtual DateTime WhenChanged {get;set;}
        public virtual DateTime WhenCreated {get;set;}
        public virtual DateTime WhenChangedUTC {get;set;}
        public virtual DateTime WhenCreatedUTC {get;set;}
        public virtual string OrganizationId {get;set;}
        public virtual string Id {get;set;}
        public virtual string OriginatingServer {get;set;}
        public virtual string ObjectState {get;set;}

        /// <summary>
        /// NHibernate needs a parameterless constructor to create instances when it loads rows.
        /// </summary>
        public RoleGroup()
        {
        }

        /// <summary>
        /// Copies every descriptive property, including Guid. It does not copy partitionId,
        /// TenantId or ObjectState, so the copy starts with 0, 0 and null for them. The copy
        /// therefore equals its source only if the source also has zero partition and tenant ids. A
        /// null source throws NullReferenceException on the first read.
        /// </summary>
        public RoleGroup(RoleGroup source)
        {
            ManagedBy = source.ManagedBy;
            RoleAssignments = source.RoleAssignments;
            Roles = source.Roles;
            DisplayName = source.DisplayName;
            ExternalDirectoryObjectId = source.ExternalDirectoryObjectId;
            Members = source.Members;
            SamAccountName = source.SamAccountName;
            Description = source.Description;
            RoleGroupType = source.RoleGroupType;
            LinkedGroup = source.LinkedGroup;
            Capabilities = source.Capabilities;
            LinkedPartnerGroupId = source.LinkedPartnerGroupId;
            LinkedPartnerOrganizationId = source.LinkedPartnerOrganizationId;
            Identity = source.Identity;
            IsValid = source.IsValid;
            Item = source.Item;
            ExchangeVersion = source.ExchangeVersion;
            Name = source.Name;
            DistinguishedName = source.DistinguishedName;
            Guid = source.Guid;
            ObjectCategory = source.ObjectCategory;
            ObjectClass = source.ObjectClass;
            WhenChanged = source.WhenChanged;
            WhenCreated = source.WhenCreated;
            WhenChangedUTC = source.WhenChangedUTC;
            WhenCreatedUTC = source.WhenCreatedUTC;
            OrganizationId = source.OrganizationId;
            Id = source.Id;
            OriginatingServer = source.OriginatingServer;
        }

        /// <summary>
        /// Returns the static field on RoleGroupMap. If that field is reassigned, this method
        /// follows the change.
        /// </summary>
        public virtual string GetTableName() {
            return RoleGroupMap.tableName;
        }

        public virtual void Transform()
        {
        }
        /// <summary>
        /// Returns false for null. Any non-null object that is not a RoleGroup makes the cast throw
        /// InvalidCastException rather than returning false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            RoleGroup other = (RoleGroup)obj;
            return partitionId == other.partitionId && TenantId == other.TenantId && Guid == other.Guid;
        }
        public override int GetHashCode()
        {
            // Joins the three key parts with no separator. For example, partitionId 1 with
            // TenantId 23 and partitionId 12 with TenantId 3 both give "123" plus the Guid, so
            // they share a hash code. Equals still tells them apart, and equal keys always produce
            // equal hashes.
            return (partitionId.ToString() + TenantId.ToString() + Guid.ToString()).GetHashCode();
        }
    }
}
