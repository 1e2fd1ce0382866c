/*
 * Maps the CASMailbox entity to a database table with NHibernate's by-code mapping, and creates
 * one expression index on that table. The static tableName is computed once from a prefix and the
 * entity type name. Both the mapping constructor and createIndex read it, so the index targets the
 * same table the mapping writes. createIndex is static and separate from the constructor, and it
 * runs its single index step through a BatchExecutionTracker, which reports whether anything is
 * still pending. Rows are identified by a three-part composite key, and a group of text columns
 * gets an explicit length of 4001.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange.Operations;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{	
   public class CASMailboxMap : ClassMapping<CASMailbox>
  	{	
		     /// <summary>
		     /// Assigned once at type initialisation: DevHelper.TablePrefix followed by
		     /// CASMailbox's type name passed through CamelCaseToUnderscroreCase. Being public and
		     /// static, a change only affects the mapping and the index if it happens before either
		     /// one reads the field.
		     /// </summary>
		     public static string tableName = DevHelper.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(CASMailbox).Name);
       
		     /// <summary>
		     /// Returns true when the tracker reports nothing pending or when the index step
		     /// succeeds. A false result from Execute makes the whole call return false, though
		     /// Done is still called first.
		     /// </summary>
		     public static bool createIndex()
		     {
			       bool success = true;
			       // The string is this tracker's key, and DistributionListMap passes a different
			       // one.
			       BatchExecutionTracker indexBatchTracker = new BatchExecutionTracker("DBIndex_CASMailbox", false);

			       // With no pending task the method returns true at once, and both the index step
			       // and the Done call are skipped.
			       if (!indexBatchTracker.HasAnyPendingTask()) return true;
      
			       /**** Create index - lower_display_name *****/
			       success &= indexBatchTracker.Execute(tableName + "_lower_display_name", () =>  DBService.CreateIndex(tableName, new List<string> { "lower(" + StringUtil.CamelCaseToUnderscroreCase("DisplayName") + ")" }, tableName + "_lower_display_name"));
      
			       // Reached whether or not the Execute step succeeded, so a failed index still
			       // closes the tracker here; the two false arguments are passed as they stand.
			       indexBatchTracker.Done(false, false);
			       // Can only be false if the Execute step above returned false, because &= starts
			       // from true.
			       return success;
		     }
		  
		    /// <summary>
		    /// Declares the table, the key and every column in one pass. ClassMapping maps only
		    /// what is listed, so a CASMailbox property left out here is not persisted.
		    /// </summary>
		    public CASMailboxMap () 
		    {
	       		Table(tableName);
	       		// The key is the combination of partitionId, TenantId and Guid, so two rows may
	       		// share a Guid as long as their partition or tenant differs.
	       		ComposedId(map =>  
				     {
					      map.Property(x => x.partitionId);
					      map.Property(x => x.TenantId);
					      map.Property(x => x.Guid);
				     });

		        // Length 4001 is set on this column and on the other longer text columns, such as
		        // the device ID lists, EWS allow and block lists and object class, instead of
		        // NHibernate's default string length.
		        Property(x => x.EmailAddresses, mapping => { mapping.Length(4001);});
		        Property(x => x.LegacyExchangeDN);
		        Property(x => x.LinkedMasterAccount);
		        Property(x => x.PrimarySmtpAddress, mapping => { mapping.Length(4001);});
		        Property(x => x.SamAccountName);
		        Property(x => x.ServerLegacyDN);
		        Property(x => x.ServerName);
		        // createIndex indexes this column through lower(...), using the column name that
		        // CamelCaseToUnderscroreCase produces from DisplayName. Renaming or removing the
		        // property here would leave that index expression pointing at a column the mapping
		        // no longer writes.
		        Property(x => x.DisplayName);
		        Property(x => x.ActiveSyncAllowedDeviceIDs, mapping => { mapping.Length(4001);});
		        Property(x => x.ActiveSyncBlockedDeviceIDs, mapping => { mapping.Length(4001);});
		        Property(x => x.ActiveSyncAllowedDeviceIDsCount);
		        Property(x => x.ActiveSyncBlockedDeviceIDsCount);
		        Property(x => x.ActiveSyncMailboxPolicy);
		        Property(x => x.ActiveSyncMailboxPolicyIsDefaulted);
		        Property(x => x.ActiveSyncDebugLogging);
		        Property(x => x.ActiveSyncEnabled);
		        Property(x => x.HasActiveSyncDevicePartnership);
		        Property(x => x.ExternalImapSettings);
		        Property(x => x.InternalImapSettings);
		        Property(x => x.ExternalPopSettings);
		        Property(x => x.InternalPopSettings);
		        Property(x => x.ExternalSmtpSettings);
		        Property(x => x.InternalSmtpSettings);
		        Property(x => x.OwaMailboxPolicy, mapping => { mapping.Length(4001);});
		        Property(x => x.OWAEnabled);
		        Property(x => x.OWAforDevicesEnabled);
		        Property(x => x.ECPEnabled);
		        Property(x => x.PopEnabled);
		        Property(x => x.PopUseProtocolDefaults);  
		        Property(x => x.PopMessagesRetrievalMimeFormat);
		        Property(x => x.PopEnableExactRFC822Size);
		        Property(x => x.PopSuppressReadReceipt);
		        Property(x => x.PopForceICalForCalendarRetrievalOption);  
		        Property(x => x.ImapEnabled);
		        Property(x => x.ImapUseProtocolDefaults);
		        Property(x => x.ImapMessagesRetrievalMimeFormat);
		        Property(x => x.ImapEnableExactRFC822Size);
		        Property(x => x.ImapSuppressReadReceipt);
		        Property(x => x.ImapForceICalForCalendarRetrievalOption); 
		        Property(x => x.MAPIEnabled);
		        Property(x => x.MapiHttpEnabled);   
		        Property(x => x.MAPIBlockOutlookNonCachedMode);
		        Property(x => x.MAPIBlockOutlookVersions);
		        Property(x => x.MAPIBlockOutlookRpcHttp);
		        Property(x => x.MAPIBlockOutlookExternalConnectivity);  
		        Property(x => x.UniversalOutlookEnabled);
		        Property(x => x.EwsEnabled);
		        Property(x => x.EwsAllowOutlook);
		        Property(x => x.EwsAllowMacOutlook);
		        Property(x => x.EwsAllowEntourage);  
		        Property(x => x.EwsApplicationAccessPolicy);
		        Property(x => x.EwsAllowList, mapping => { mapping.Length(4001);});
		        Property(x => x.EwsBlockList, mapping => { mapping.Length(4001);});  
		        Property(x => x.ShowGalAsDefaultView);
		        Property(x => x.Identity);
		        Property(x => x.IsValid);
		        Property(x => x.Item, mapping => { mapping.Length(4001);});
		        Property(x => x.ExchangeVersion, mapping => { mapping.Length(4001);});
		        Property(x => x.Name);
		        Property(x => x.DistinguishedName);
		        Property(x => x.ObjectCategory, mapping => { mapping.Length(4001);});
		        Property(x => x.ObjectClass, mapping => { mapping.Length(4001);});
		        Property(x => x.WhenChanged);
		        Property(x => x.WhenCreated);
		        Property(x => x.WhenChangedUTC);
		        Property(x => x.WhenCreatedUTC);
		        Property(x => x.OrganizationId, mapping => { mapping.Length(4001);});
		        Property(x => x.Id);
		        Property(x => x.OriginatingServer);
		        Property(x => x.ExternalDirectoryObjectId);
		        Property(x => x.ActiveSyncSuppressReadReceipt);
		        Property(x => x.IsOptimizedForAccessibility);
		        Property(x => x.PopMessageDeleteEnabled);
		        Property(x => x.SmtpClientAuthenticationDisabled);
		        Property(x => x.ObjectState);
		        Property(x => x.RecipientTypeDetails);
	  	   }
   }
}
