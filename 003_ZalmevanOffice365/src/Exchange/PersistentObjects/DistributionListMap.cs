/*
 * Maps the DistributionList entity to its table with NHibernate's by-code mapping and exposes a
 * static createIndex hook for that table. The static tableName is computed once from
 * DevHelper.TablePrefix and the entity type name. The constructor maps to it and
 * DistributionList.GetTableName returns it, so entity and mapping name the same table. The key is
 * a four-part composite whose fields are the ones the entity's Equals and GetHashCode compare.
 * Unlike CASMailboxMap.createIndex, this createIndex runs no Execute step before closing its
 * tracker.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.Operations;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{	
   public class DistributionListMap : ClassMapping<DistributionList>
  	{	
		     /// <summary>
		     /// This field is shared with DistributionList.GetTableName, so a new value changes the
		     /// table name both report. It only takes effect on the mapping if set before the
		     /// mapping is built.
		     /// </summary>
		     public static string tableName = DevHelper.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(DistributionList).Name);
       
		     /// <summary>
		     /// success starts true and nothing alters it, so the method returns true on both
		     /// paths. When the tracker has pending tasks, its only effect is the Done(false,
		     /// false) call.
		     /// </summary>
		     public static bool createIndex()
		     {
			       bool success = true;
			       // Keyed "DBIndex_DistributionList", which is distinct from the name the
			       // CASMailbox tracker uses.
			       BatchExecutionTracker indexBatchTracker = new BatchExecutionTracker("DBIndex_DistributionList", false);

			       // Returns at once when nothing is pending, so Done is not called in that case.
			       if (!indexBatchTracker.HasAnyPendingTask()) return true;
      
			       indexBatchTracker.Done(false, false);
			       return success;
		     }
		  
		    /// <summary>
		    /// Every column is declared explicitly. A property added to DistributionList is not
		    /// stored until a matching Property line is added here.
		    /// </summary>
		    public DistributionListMap () 
		    {
	       		Table(tableName);
	       		// These four fields must stay in step with DistributionList.Equals and
	       		// GetHashCode, which compare exactly these. A key field added here but not there
	       		// would make records with different keys compare equal.
	       		ComposedId(map =>  
				     {
					      map.Property(x => x.partitionId);
					      map.Property(x => x.TenantId);
					      map.Property(x => x.Guid);
					      map.Property(x => x.ExternalDirectoryObjectId);
				     });

		        Property(x => x.GroupType);
		        Property(x => x.SamAccountName);
		        Property(x => x.BypassNestedModerationEnabled);
		        Property(x => x.IsDirSynced);
		        Property(x => x.ManagedBy);
		        Property(x => x.ExpansionServer);
		        Property(x => x.MemberJoinRestriction);
		        Property(x => x.MemberDepartRestriction);
		        Property(x => x.MigrationToUnifiedGroupInProgress);
		        Property(x => x.HiddenGroupMembershipEnabled);
		        Property(x => x.AcceptMessagesOnlyFromWithDisplayNames);
		        Property(x => x.AcceptMessagesOnlyFromSendersOrMembersWithDisplayNames);
		        Property(x => x.AcceptMessagesOnlyFromDLMembersWithDisplayNames);
		        Property(x => x.BypassModerationFromSendersOrMembersWithDisplayNames);
		        Property(x => x.GrantSendOnBehalfToWithDisplayNames);
		        Property(x => x.ModeratedByWithDisplayNames);
		        Property(x => x.RejectMessagesFromSendersOrMembersWithDisplayNames);
		        Property(x => x.ReportToManagerEnabled);
		        Property(x => x.ReportToOriginatorEnabled);
		        Property(x => x.SendOofMessageToOriginatorEnabled);
		        Property(x => x.Description);
		        Property(x => x.BccBlocked);
		        Property(x => x.AcceptMessagesOnlyFrom);
		        Property(x => x.AcceptMessagesOnlyFromDLMembers);
		        Property(x => x.AcceptMessagesOnlyFromSendersOrMembers);
		        Property(x => x.AddressListMembership);
		        Property(x => x.Alias);
		        Property(x => x.ArbitrationMailbox);
		        Property(x => x.BypassModerationFromSendersOrMembers);
		        Property(x => x.OrganizationalUnit);
		        Property(x => x.CustomAttribute1);
		        Property(x => x.CustomAttribute10);
		        Property(x => x.CustomAttribute11);
		        Property(x => x.CustomAttribute12);
		        Property(x => x.CustomAttribute13);
		        Property(x => x.CustomAttribute14);
		        Property(x => x.CustomAttribute15);
		        Property(x => x.CustomAttribute2);
		        Property(x => x.CustomAttribute3);
		        Property(x => x.CustomAttribute4);
		        Property(x => x.CustomAttribute5);
		        Property(x => x.CustomAttribute6);
		        Property(x => x.CustomAttribute7);
		        Property(x => x.CustomAttribute8);
		        Property(x => x.CustomAttribute9);
		        Property(x => x.ExtensionCustomAttribute1);
		        Property(x => x.ExtensionCustomAttribute2);
		        Property(x => x.ExtensionCustomAttribute3);
		        Property(x => x.ExtensionCustomAttribute4);
		        Property(x => x.ExtensionCustomAttribute5);
		        Property(x => x.DisplayName);
		        // Only EmailAddresses and PrimarySmtpAddress get Length 4001 in this map; every
		        // other string column keeps NHibernate's default length.
		        Property(x => x.EmailAddresses, mapping => { mapping.Length(4001);});
		        Property(x => x.GrantSendOnBehalfTo);
		        Property(x => x.HiddenFromAddressListsEnabled);
		        Property(x => x.LastExchangeChangedTime);
		        Property(x => x.LegacyExchangeDN);
		        Property(x => x.MaxSendSize);
		        Property(x => x.MaxReceiveSize);
		        Property(x => x.ModeratedBy);
		        Property(x => x.ModerationEnabled);
		        Property(x => x.PoliciesIncluded);
		        Property(x => x.PoliciesExcluded);
		        Property(x => x.EmailAddressPolicyEnabled);
		        Property(x => x.PrimarySmtpAddress, mapping => { mapping.Length(4001);});
		        Property(x => x.RecipientType);
		        Property(x => x.RecipientTypeDetails);
		        Property(x => x.RejectMessagesFrom);
		        Property(x => x.RejectMessagesFromDLMembers);
		        Property(x => x.RejectMessagesFromSendersOrMembers);
		        Property(x => x.RequireSenderAuthenticationEnabled);
		        Property(x => x.SimpleDisplayName);
		        Property(x => x.SendModerationNotifications);
		        Property(x => x.UMDtmfMap);
		        Property(x => x.WindowsEmailAddress);
		        Property(x => x.MailTip);
		        Property(x => x.MailTipTranslations);
		        Property(x => x.Identity);
		        Property(x => x.IsValid);
		        Property(x => x.Item);
		        Property(x => x.ExchangeVersion);
		        Property(x => x.Name);
		        Property(x => x.DistinguishedName);
		        Property(x => x.ObjectCategory);
		        Property(x => x.ObjectClass);
		        Property(x => x.WhenChanged);
		        Property(x => x.WhenCreated);
		        Property(x => x.WhenChangedUTC);
		        Property(x => x.WhenCreatedUTC);
		        Property(x => x.Id);
		        Property(x => x.OrganizationalUnitRoot);
		        Property(x => x.OriginatingServer);
		        Property(x => x.AdministrativeUnits);
		        Property(x => x.ObjectState);
		        // Stored as an ordinary column, but its value is set by DistributionList.Transform
		        // from ManagedBy. It holds the owner count only if Transform ran before the record
		        // was saved.
		        Property(x => x.OwnersCount);
	  	   }
   }
}
