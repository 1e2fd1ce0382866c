/*
 * Holds one distribution group record as an entity whose virtual properties NHibernate maps
 * through DistributionListMap. Most properties carry the group's settings as flat values, and
 * ManagedBy holds a JSON array of owners as text. Identity rests on partitionId, TenantId, Guid
 * and ExternalDirectoryObjectId: Equals and GetHashCode use the same four fields that the map
 * declares as its composite key. Transform derives OwnersCount from ManagedBy, and GetTableName
 * hands back the table name that the map computes.
 */
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{	
   /// <summary>
   /// Every member is virtual so NHibernate can create lazy-loading proxies of the class at
   /// runtime.
   /// </summary>
   public class DistributionList : IPartitionRecord, ITransformRecord
   {
		    /// <summary>
		    /// First part of the composite key, compared in Equals and included in GetHashCode.
		    /// </summary>
		    public virtual long partitionId { get; set; }
		 
            /// <summary>
            /// Second key part; the SubPartitionId attribute is attached to this property alone.
            /// </summary>
            [SubPartitionId]
		    public virtual int TenantId { get; set; }
		 
		    /// <summary>
		    /// Third key part; unlike the CAS mailbox key, Guid alone does not end the key here.
		    /// </summary>
		    public virtual Guid Guid { get; set; }
		
		    public virtual string GroupType { get; set; }
		
		    public virtual string SamAccountName { get; set; }
		
		    public virtual bool BypassNestedModerationEnabled { get; set; }
		
		    public virtual bool IsDirSynced { get; set; }
		
		    /// <summary>
		    /// Transform parses this text as a JSON array of strings to count owners, so values
		    /// written here must be in that form or null.
		    /// </summary>
		    public virtual string ManagedBy { get; set; }
		
		    public virtual string ExpansionServer { get; set; }
		
		    public virtual int MemberJoinRestriction { get; set; }
		
		    public virtual int MemberDepartRestriction { get; set; }
		
		    public virtual bool MigrationToUnifiedGroupInProgress { get; set; }
		
		    public virtual bool HiddenGroupMembershipEnabled { get; set; }
		
		    public virtual string AcceptMessagesOnlyFromWithDisplayNames { get; set; }
		
		    public virtual string AcceptMessagesOnlyFromSendersOrMembersWithDisplayNames { get; set; }
		
		    public virtual string AcceptMessagesOnlyFromDLMembersWithDisplayNames { get; set; }
		
		    public virtual string BypassModerationFromSendersOrMembersWithDisplayNames { get; set; }
		
		    public virtual string GrantSendOnBehalfToWithDisplayNames { get; set; }
		
		    public virtual string ModeratedByWithDisplayNames { get; set; }
		
		    public virtual string RejectMessagesFromSendersOrMembersWithDisplayNames { get; set; }
		
		    public virtual bool ReportToManagerEnabled { get; set; }
		
		    public virtual bool ReportToOriginatorEnabled { get; set; }
		
		    public virtual bool SendOofMessageToOriginatorEnabled { get; set; }
		
		    public virtual string Description { get; set; }
		
		    public virtual bool BccBlocked { get; set; }
		
		    public virtual string AcceptMessagesOnlyFrom { get; set; }
		
		    public virtual string AcceptMessagesOnlyFromDLMembers { get; set; }
		
		    public virtual string AcceptMessagesOnlyFromSendersOrMembers { get; set; }
		
		    public virtual string AddressListMembership { get; set; }
		
		    public virtual string Alias { get; set; }
		
		    public virtual string ArbitrationMailbox { get; set; }
		
		    public virtual string BypassModerationFromSendersOrMembers { get; set; }
		
		    public virtual string OrganizationalUnit { get; set; }
		
		    public virtual string CustomAttribute1 { get; set; }
		
		    public virtual string CustomAttribute10 { get; set; }
		
		    public virtual string CustomAttribute11 { get; set; }
		
		    public virtual string CustomAttribute12 { get; set; }
		
		    public virtual string CustomAttribute13 { get; set; }
		
		    public virtual string CustomAttribute14 { get; set; }
		
		    public virtual string CustomAttribute15 { get; set; }
		
		    public virtual string CustomAttribute2 { get; set; }
		
		    public virtual string CustomAttribute3 { get; set; }
		
		    public virtual string CustomAttribute4 { get; set; }
		
		    public virtual string CustomAttribute5 { get; set; }
		
		    public virtual string CustomAttribute6 { get; set; }
		
		    public virtual string CustomAttribute7 { get; set; }
		
		    public virtual string CustomAttribute8 { get; set; }
		
		    public virtual string CustomAttribute9 { get; set; }
		
		    public virtual string ExtensionCustomAttribute1 { get; set; }
		
		    public virtual string ExtensionCustomAttribute2 { get; set; }
		
		    public virtual string ExtensionCustomAttribute3 { get; set; }
		
		    public virtual string ExtensionCustomAttribute4 { get; set; }
		
		    public virtual string ExtensionCustomAttribute5 { get; set; }
		
		    public virtual string DisplayName { get; set; }
		
		    public virtual string EmailAddresses { get; set; }
		
		    public virtual string GrantSendOnBehalfTo { get; set; }
		
		    /// <summary>
		    /// Fourth key part, and a Guid rather than a string, so it is compared by value in
		    /// Equals.
		    /// </summary>
		    public virtual Guid ExternalDirectoryObjectId { get; set; }
		
		    public virtual bool HiddenFromAddressListsEnabled { get; set; }
		
		    public virtual DateTime LastExchangeChangedTime { get; set; }
		
		    public virtual string LegacyExchangeDN { get; set; }
		
		    public virtual long MaxSendSize { get; set; }
		
		    public virtual long MaxReceiveSize { get; set; }
		
		    public virtual string ModeratedBy { get; set; }
		
		    public virtual bool ModerationEnabled { get; set; }
		
		    public virtual string PoliciesIncluded { get; set; }
		
		    public virtual string PoliciesExcluded { get; set; }
		
		    public virtual bool EmailAddressPolicyEnabled { get; set; }
		
		    public virtual string PrimarySmtpAddress { get; set; }
		
		    public virtual int RecipientType { get; set; }
		
		    public virtual long RecipientTypeDetails { get; set; }
		
		    public virtual string RejectMessagesFrom { get; set; }
		
		    public virtual string RejectMessagesFromDLMembers { get; set; }
		
		    public virtual string RejectMessagesFromSendersOrMembers { get; set; }
		
		    public virtual bool RequireSenderAuthenticationEnabled { get; set; }
		
		    public virtual string SimpleDisplayName { get; set; }
		
		    public virtual int SendModerationNotifications { get; set; }
		
		    public virtual string UMDtmfMap { get; set; }
		
		    public virtual string WindowsEmailAddress { get; set; }
		
		    public virtual string MailTip { get; set; }
		
		    public virtual string MailTipTranslations { get; set; }
		
		    public virtual string Identity { get; set; }
		
		    public virtual bool IsValid { get; set; }
		
		    public virtual string Item { get; set; }
		
		    public virtual string ExchangeVersion { get; set; }
		
		    public virtual string Name { get; set; }
		
		    public virtual string DistinguishedName { get; set; }
		
		    public virtual string ObjectCategory { get; set; }
		
		    public virtual string ObjectClass { get; set; }
		
		    public virtual DateTime WhenChanged { get; set; }
		
		    public virtual DateTime WhenCreated { get; set; }
		
		    public virtual DateTime WhenChangedUTC { get; set; }
		
		    public virtual DateTime WhenCreatedUTC { get; set; }
		
		    public virtual string ExchangeObjectId { get; set; }
		
		    public virtual string OrganizationId { get; set; }
		
		    public virtual string Id { get; set; }
		
		    public virtual string OrganizationalUnitRoot { get; set; }
		
		    public virtual string OriginatingServer { get; set; }
		
		    public virtual string AdministrativeUnits { get; set; }
		
		    public virtual string ObjectState { get; set; }
		 
		    /*
		    * @hiddencolumn
		    */
		    public virtual string GetTableName()
		    {
		    	// Reads the static field on DistributionListMap, so the entity and its mapping
		    	// report the same table name.
		    	return DistributionListMap.tableName;
		    }

		    /*
		    * @computedcolumn OwnersCount NUMERIC Owner Count, - NUMERIC
		    */
		    public virtual int OwnersCount { get; set; }

		    /// <summary>
		    /// Two records are equal when all four key fields match, and no other property takes
		    /// part. Records with the same key but different settings compare equal, and a null
		    /// argument returns false.
		    /// </summary>
		    public override bool Equals (object obj)
        {
		        if (obj == null) 
		            return false;
		      
		        DistributionList p = (DistributionList)obj;
		      
		        if (
		          (partitionId == p.partitionId) 
		          && (TenantId == p.TenantId) 
		          && (Guid == p.Guid) 
		          && (ExternalDirectoryObjectId == p.ExternalDirectoryObjectId) 
		          )
		          return true;
		        else
		            return false;
        }

        /// <summary>
        /// Joins the string forms of the four key fields and hashes the result, so records that
        /// Equals treats as equal get the same hash code. For partitionId 7 and TenantId 3, the
        /// string begins "73" and is followed by the two Guid texts.
        /// </summary>
        public override int GetHashCode ()
        {
            return 
            	(partitionId.ToString() + "" + TenantId.ToString() + "" + Guid.ToString() + "" + ExternalDirectoryObjectId.ToString() + "").GetHashCode();
        }

        /// <summary>
        /// Changes only OwnersCount. Because OwnersCount is a mapped column, it holds the owner
        /// count only if this runs before the record is saved; otherwise it keeps whatever value it
        /// already had, 0 by default.
        /// </summary>
        public virtual void Transform()
        {
            // A null ManagedBy or exactly "[]" gives 0 without parsing, and ["a","b"] gives 2. The
            // JSON literal null parses to a null list, which ?. and ?? turn into 0. ?? binds
            // tighter than ?:, so the fallback applies only to the parse branch. Text that is not
            // a JSON array of strings makes DeserializeObject throw.
            OwnersCount = ManagedBy != null && ManagedBy.ToString() != "[]" ? JsonConvert.DeserializeObject<List<string>>(ManagedBy.ToString())
            ?.Count ?? 0 : 0;
        }
   }
 }
