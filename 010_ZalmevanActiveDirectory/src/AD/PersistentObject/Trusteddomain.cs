/*
 * Stores trusted-domain directory objects as rows keyed by tenant id and object GUID.
 * UpdateTrustDomainBatch takes a batch of search results and loads the matching rows in one query.
 * It fills each row through the shared attribute updater and, in the cookies flow, derives summary
 * fields such as topology, SID filtering and encryption flags. It then raises change tracking and
 * bulk-writes new and existing rows separately. GetTrustType classifies a trust as realm, child,
 * parent, shortcut, forest or external, and TrustedDomainDetailsMap maps every field to the table.
 */
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.AD.Operations;
using Zalmevan.ActiveDirectory.Operations.Helper;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    /// <summary>
    /// Most flag fields are filled from the directory result. The fields from TrustTopology to
    /// KerberosCapableTrust and TrustAccountSamName are derived in UpdateTrustDomainBatch.
    /// </summary>
    public class TrustedDomainDetails : ADDirectoryObject
    {
	    public virtual string trustPartner { get; set; }
		public virtual int trustType { get; set; }
		public virtual int TrustTopology { get; set; }
		public virtual int trustDirection { get; set; }
		public virtual int trustAttributes { get; set; }
		public virtual bool NonTransitive { get; set; }
        public virtual bool UplevelOnly { get; set; }
        public virtual bool QuaratinedDomain { get; set; }
        public virtual bool ForestTransitive { get; set; }
        public virtual bool CrossOrganization { get; set; }
        public virtual bool WithinForest { get; set; }
        public virtual bool TreatAsExternal { get; set; }
        public virtual bool RC4Encryption { get; set; }
        public virtual bool UsesAesKeys { get; set; }
        public virtual bool CrossOrganizationNoTGTDelegation { get; set; }
        public virtual bool PIMTrust { get; set; }
        public virtual bool CrossOrganizationEnableTGTDelegation { get; set; }
        public virtual bool DisableAuthTargetValidation { get; set; }
        public virtual int msDS_SupportedEncryptionTypes { get; set; }
        public virtual bool DES_CBC_CRC { get; set; }
        public virtual bool DES_CBC_MD5 { get; set; }
        public virtual bool RC4 { get; set; }
        public virtual bool AES_128 { get; set; }
        public virtual bool AES_256 { get; set; }
        /// <summary>
        /// Nullable because it has no value for trusts inside the forest, or for topologies other
        /// than External and Forest.
        /// </summary>
        public virtual bool? SidFilteringEnforced { get; set; }
        public virtual bool TgtDelegationBlocked { get; set; }
        public virtual bool AesEncryptionEnabled { get; set; }
        public virtual bool WeakEncryptionDisabled { get; set; }
        public virtual bool KerberosCapableTrust { get; set; }
        public virtual bool isTransitive { get; set; }
        public virtual string flatName { get; set; }
		public virtual string TrustAccountSamName { get; set; }
		public virtual string securityidentifier { get; set; }

		public virtual string Cn { get; set; }
		public virtual string DistinguishedName { get; set; }
		public virtual bool isProtectAccidentalDeletion { get; set; }
        public virtual DateTime? WhenCreated { get; set; }
        public virtual DateTime? whenChanged { get; set; }
        public virtual bool isDeleted { get; set; }

        public static void UpdateTrustDomainBatch(List<SearchResult> objectResult, int domainId, Dictionary<string, Attributes> attributeDetails, bool isCookiesFlow)
        {
            try
            {
                // A private copy of the cached domain record is used here. Only its DomainName is
                // read later, as the local side for topology classification.
                ADDomains adobjectdetails = Zalmevan.Common.Extensions.GenericExtension.DeepCopy(TableCache.Get<ADDomains>(domainId.ToString()));
                List<TrustedDomainDetails> listinsert = new List<TrustedDomainDetails>();
                List<TrustedDomainDetails> listupdate = new List<TrustedDomainDetails>();

                // Fetch existing trust domain details in bulk
                Dictionary<Guid, TrustedDomainDetails> existingTrustDomains = new Dictionary<Guid, TrustedDomainDetails>();
                List<Guid> objectGuids = new List<Guid>();

                // Results whose objectGuid cannot be read are logged and left out of the lookup.
                // The second pass fails on the same read and skips them as well.
                foreach (SearchResult result in objectResult)
                {
                    try
                    {
                        Guid objectGuid = new Guid((byte[])result.Properties["objectGuid"][0]);
                        objectGuids.Add(objectGuid);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }

                if (objectGuids.Count > 0)
                {
                    // Every GUID is looked up in one query, filtered by tenant. Any exception
                    // thrown here reaches the outer handler, and nothing from the batch is
                    // written.
                    using (ISession session = DBService.GetSession())
                    {
                        existingTrustDomains = session.CreateCriteria<TrustedDomainDetails>()
                            .Add(NHibernate.Criterion.Restrictions.Eq(ADCommonFunctions.TenantID, domainId))
                            .Add(NHibernate.Criterion.Restrictions.In(ADCommonFunctions.oguidAttri, objectGuids))
                            .List<TrustedDomainDetails>()
                            .ToDictionary(t => t.ObjectGuid);
                    }
                }

                foreach (SearchResult result in objectResult)
                {
                    try
                    {
                        // An object counts as already deleted only when isDeleted is present, has
                        // a value, and that value is true.
                        bool isAlreadyDeleted = result.Properties.Contains("isDeleted") && result.Properties["isDeleted"].Count > 0 && (bool)result.Properties["isDeleted"][0];

                        Guid objectGuid = new Guid((byte[])result.Properties["objectGuid"][0]);
                        // aduser is either the stored row or, when absent, a new row carrying the
                        // composite key.
                        bool isInsert = !existingTrustDomains.TryGetValue(objectGuid, out TrustedDomainDetails aduser);

                        if (isInsert)
                            aduser = new TrustedDomainDetails { TenantId = domainId, ObjectGuid = objectGuid };

                        // The snapshot is taken before the updater runs, so change tracking
                        // receives the prior state.
                        TrustedDomainDetails olduser = aduser.DeepCopy();
                        TrustedDomainDetails newuser = (TrustedDomainDetails)ADCommonFunctions.updateObjectClassValueDB(result, attributeDetails, aduser, domainId, "trustedDomain", isCookiesFlow);

                        // Derived fields are recomputed only in the cookies flow. They are skipped
                        // for objects already deleted, except when the object is new, so a deleted
                        // row keeps its last derived values.
                        if (isCookiesFlow && (!isAlreadyDeleted || isInsert))
                        {
                            newuser.isTransitive = !newuser.NonTransitive;
                            // TrustTopology must be set before SidFilteringEnforced, which reads
                            // it.
                            newuser.TrustTopology = (int)GetTrustType(newuser.trustType, newuser.WithinForest, newuser.ForestTransitive, adobjectdetails.DomainName, newuser.trustPartner);
                            // A flatName of "PARTNER" gives "PARTNER$". An empty or missing
                            // flatName gives null.
                            newuser.TrustAccountSamName = string.IsNullOrEmpty(newuser.flatName) ? null : newuser.flatName + "$";
                            // Within the forest the value is null. For External it mirrors
                            // QuaratinedDomain, for Forest it is the inverse of TreatAsExternal,
                            // and for any other topology it is null.
                            newuser.SidFilteringEnforced = newuser.WithinForest ? null : newuser.TrustTopology == (int)TrustTopologyType.External ? (bool?)newuser.QuaratinedDomain : newuser.TrustTopology == (int)TrustTopologyType.Forest ? (bool?)!newuser.TreatAsExternal : null;
                            // Delegation counts as blocked unless the enable flag is set and the
                            // no-delegation flag is clear.
                            newuser.TgtDelegationBlocked = newuser.CrossOrganizationNoTGTDelegation || !newuser.CrossOrganizationEnableTGTDelegation;
                            newuser.AesEncryptionEnabled = newuser.AES_256 || newuser.AES_128;
                            newuser.WeakEncryptionDisabled = !newuser.DES_CBC_CRC && !newuser.DES_CBC_MD5;
                            // Every trustType except 1 is treated as Kerberos-capable, including
                            // the realm types 3 and 4.
                            newuser.KerberosCapableTrust = newuser.trustType != 1;

                        }
					
                        // Objects already deleted are not checked for accidental-deletion
                        // protection. A deleted object inserted here keeps false.
                        if (isCookiesFlow && !isAlreadyDeleted)
                        {
                            newuser.isProtectAccidentalDeletion = ADObjectTransformer.updateAccidentalDeletion(result, domainId, newuser.ObjectGuid, "trustedDomain");
                            
                        }
                        
                        // Whether the object goes to the insert or the update list depends only on
                        // whether a stored row was found, not on deletion state.
                        if (isInsert)
                            listinsert.Add(newuser);
                        else
                            listupdate.Add(newuser);

                        // Change tracking is raised for each object before the bulk writes, with
                        // an empty extra-data dictionary. A failure for one object is logged, and
                        // the object is still in its list if it was added above.
                        ChangeTrackPuRule.TriggerChangeTrackForDeltaPersistent(new Dictionary<string, object>(), olduser, newuser, typeof(TrustedDomainDetails), AuditDataModule.AD, isInsert);
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }
                // Inserts and updates go through separate bulk calls, and each call runs only when
                // its list is non-empty.
                if (listinsert.Count > 0)
                    DBService.BulkInsertOrUpdate(listinsert, false, true);

                if (listupdate.Count > 0)
                    DBService.BulkInsertOrUpdate(listupdate, true, true);
            }
            catch (Exception e)
            {
                // Only the message is logged here, unlike the per-object handlers, which log the
                // full exception.
                Log.Error(e.Message);
            }
        }

        /// <summary>
        /// The checks are ordered. Trust types 3 and 4 are always Realm. Within the forest, current
        /// "corp.com" with partner "eu.corp.com" gives Child, and the reverse gives Parent. When
        /// the last two labels match, "a.corp.com" with "b.corp.com" gives Shortcut, while
        /// "corp.com" with "other.net" gives Forest. Outside the forest, ForestTransitive gives
        /// Forest and anything else gives External.
        /// </summary>
        public static TrustTopologyType GetTrustType(int trustType, bool isWithinForest, bool isForestTransitive, string currentDomain, string trustDomain)
        {
            if (trustType == 3 || trustType == 4)
                return TrustTopologyType.Realm;
            else if (isWithinForest)
            {
                // An in-forest trust with either name missing cannot be compared, so it falls back
                // to Forest.
                if (string.IsNullOrEmpty(trustDomain) || string.IsNullOrEmpty(currentDomain))
                    return TrustTopologyType.Forest;
                else if (trustDomain.EndsWith("." + currentDomain, StringComparison.OrdinalIgnoreCase))
                    return TrustTopologyType.Child;
                else if (currentDomain.EndsWith("." + trustDomain, StringComparison.OrdinalIgnoreCase))
                    return TrustTopologyType.Parent;
                else
                {
                    string[] currentDomainParts = currentDomain.Split('.');
                    string[] trustDomainParts = trustDomain.Split('.');
                    // Both names need at least two labels. The last two are compared
                    // case-insensitively, so identical names also give Shortcut.
                    if (currentDomainParts.Length >= 2 && trustDomainParts.Length >= 2 &&
                        currentDomainParts[currentDomainParts.Length - 1].Equals(trustDomainParts[trustDomainParts.Length - 1], StringComparison.OrdinalIgnoreCase) &&
                        currentDomainParts[currentDomainParts.Length - 2].Equals(trustDomainParts[trustDomainParts.Length - 2], StringComparison.OrdinalIgnoreCase))
                        return TrustTopologyType.Shortcut;
                    else
                        return TrustTopologyType.Forest;
                }
            }
            else if (isForestTransitive)
                return TrustTopologyType.Forest;
            else
                return TrustTopologyType.External;
        }
    }

    /// <summary>
    /// The composite id of TenantId and ObjectGuid matches the tenant-and-GUID query and the
    /// GUID-keyed lookup in UpdateTrustDomainBatch.
    /// </summary>
    public class TrustedDomainDetailsMap : ClassMapping<TrustedDomainDetails>
    {
		/// <summary>
		/// The table name comes from ADDirectoryObject.GetTableName for this type, not from a
		/// literal.
		/// </summary>
		public static String TableName = ADDirectoryObject.GetTableName(typeof(TrustedDomainDetails));
        public TrustedDomainDetailsMap()
        {
            base.Table(TableName);

            base.ComposedId(map => {
                map.Property(p => p.TenantId);
                map.Property(p => p.ObjectGuid);
            });
			// Each persisted field needs its own Property entry here. A field left out is not
			// stored.
			base.Property(p => p.securityidentifier);
			base.Property(p => p.Cn);
			base.Property(p => p.DistinguishedName);
			base.Property(p => p.trustPartner);
			base.Property(p => p.trustType);
			base.Property(p => p.TrustTopology);
			base.Property(p => p.trustDirection);
			base.Property(p => p.trustAttributes);
			base.Property(p => p.NonTransitive);
			base.Property(p => p.UplevelOnly);
			base.Property(p => p.QuaratinedDomain);
			base.Property(p => p.ForestTransitive);
			base.Property(p => p.CrossOrganization);
			base.Property(p => p.WithinForest);
			base.Property(p => p.TreatAsExternal);
			base.Property(p => p.RC4Encryption);
			base.Property(p => p.UsesAesKeys);
			base.Property(p => p.CrossOrganizationNoTGTDelegation);
			base.Property(p => p.PIMTrust);
			base.Property(p => p.CrossOrganizationEnableTGTDelegation);
			base.Property(p => p.DisableAuthTargetValidation);
			base.Property(p => p.msDS_SupportedEncryptionTypes);
			base.Property(p => p.DES_CBC_CRC);
			base.Property(p => p.DES_CBC_MD5);
			base.Property(p => p.RC4);
			base.Property(p => p.AES_128);
			base.Property(p => p.AES_256);
			base.Property(p => p.SidFilteringEnforced);
			base.Property(p => p.TgtDelegationBlocked);
			base.Property(p => p.AesEncryptionEnabled);
			base.Property(p => p.WeakEncryptionDisabled);
			base.Property(p => p.KerberosCapableTrust);
			base.Property(p => p.isTransitive);
			base.Property(p => p.flatName);
			base.Property(p => p.TrustAccountSamName);
			base.Property(p => p.isProtectAccidentalDeletion);
			base.Property(p => p.WhenCreated);
			base.Property(p => p.whenChanged);
			base.Property(p => p.isDeleted);
		}
	}
}
