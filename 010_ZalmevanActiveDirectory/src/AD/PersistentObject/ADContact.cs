/*
 * Copies Active Directory contact objects from directory search results into a per-tenant database
 * table, and defines that table's NHibernate mapping and index. ADContact has one property per
 * stored contact attribute. Its static updateContact walks a batch of SearchResult items and finds
 * or creates the row keyed by tenant id and object GUID. It fills that row through shared AD
 * helper routines, records the change for tracking, and at the end writes the whole batch in one
 * bulk insert-or-update. ADContactMapping maps the properties to the table named by
 * ADDirectoryObject.GetTableName, keyed on the same tenant and GUID pair, and CreateIndexes adds a
 * lowercase name index through a batch tracker so that later calls skip work already done.
 */
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Type;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Zalmevan.ProductCore.Essentials.CommonSettings.Attributes;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    /// <summary>
    /// Properties are virtual so NHibernate can build lazy-loading proxies; TenantId, ObjectGuid,
    /// ParentId and isInAnyGroup are inherited from ADDirectoryObject.
    /// </summary>
    public class ADContact : ADDirectoryObject
    {
        public virtual string AdsPath { get; set; }
        public virtual string OU { get; set; }
        public virtual string OUParent { get; set; }
        public virtual string Mail { get; set; }
        public virtual string ObjectClass { get; set; }
        public virtual string TelephoneNumber { get; set; }
        public virtual string Cn { get; set; }
        public virtual string Name { get; set; }
        public virtual string Url { get; set; }
        public virtual string WwwHomePage { get; set; }
        public virtual string OtherTelephone { get; set; }
        public virtual string PhysicalDeliveryOfficeName { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual string Sn { get; set; }
        public virtual string Initials { get; set; }
        public virtual string GivenName { get; set; }
        public virtual string StreetAddress { get; set; }
        public virtual string PostOfficeBox { get; set; }
        public virtual string l { get; set; }
        public virtual string PostalCode { get; set; }
        public virtual string C { get; set; }
        public virtual string St { get; set; }
        public virtual string DirectReports { get; set; }
        public virtual int DirectReportsCount { get; set; }
        public virtual string Manager { get; set; }
        public virtual string Company { get; set; }
        public virtual string Department { get; set; }
        public virtual string Title { get; set; }
        public virtual string Info { get; set; }
        public virtual string IpPhone { get; set; }
        public virtual string FacsimileTelephoneNumber { get; set; }
        public virtual string OtherMobile { get; set; }
        public virtual string Pager { get; set; }
        public virtual string HomePhone { get; set; }
        public virtual string OtherHomePhone { get; set; }
        public virtual string OtherPager { get; set; }
        public virtual string Mobile { get; set; }
        public virtual string OtherFacsimileTelephoneNumber { get; set; }
        public virtual string OtherIpPhone { get; set; }
        public virtual string MiddleName { get; set; }
        public virtual string Description { get; set; }
        public virtual string DistinguishedName { get; set; }
        public virtual string CountryCode { get; set; }
        public virtual string employeeID { get; set; }
        public virtual string proxyAddresses { get; set; }
        public virtual int memberOf { get; set; }
        public virtual DateTime? WhenCreated { get; set; }
        public virtual DateTime? whenChanged { get; set; }
        public virtual int WhenCreatedInDaysCount { get; set; }
        public virtual int whenChangedInDaysCount { get; set; }
        public virtual int ntSecurityDescriptor { get; set; }
        public virtual byte[] rawSecurityDescriptor { get; set; }
        public virtual byte[] thumbnailPhoto { get; set; }
        [CommonAlias("HasPhoto")]
        public virtual bool isDeleted { get; set; }
        public virtual bool isProtectAccidentalDeletion { get; set; }
        public virtual bool isManager { get; set; }
        public virtual bool isManaged { get; set; }
        public virtual string objectcategory { get; set; }
        public virtual string lastKnownParent { get; set; }
        public virtual string memberOfNames { get; set; }
        static IFormatProvider value;

        /// <summary>
        /// NHibernate needs a parameterless constructor to materialise rows, and updateContact uses
        /// it to build skeleton rows for new GUIDs.
        /// </summary>
        public ADContact()
        {
        }

        /// <summary>
        /// Results are handled in order, with one database read per result, and the cached domain's
        /// id becomes the TenantId of every row touched. Any exception, from one result or from the
        /// bulk write, is logged and ends the call. Results after it are skipped and nothing
        /// collected so far is bulk-written, though skeleton rows already inserted for new GUIDs
        /// stay in the table.
        /// </summary>
        public static void updateContact(List<SearchResult> results, int domainid, Dictionary<string, Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes> attributeDetails, bool isCookiesFlow)
        {
            // Reads a deep copy of the cached ADDomains entry rather than the shared cache object
            // itself.
            var domain = Zalmevan.Common.Extensions.GenericExtension.DeepCopy(TableCache.Get<ADDomains>(domainid.ToString()));
            try
            {
                Guid oguid;
                var addContactsAll = new List<ADContact>();
                foreach (SearchResult r in results)
                {
                    // The GUID comes from the raw bytes of the first value of the GUID attribute.
                    // A result without that attribute, or with a value that is not 16 bytes,
                    // throws and stops the batch through the outer catch.
                    oguid = new Guid((byte[])r.Properties[ADCommonFunctions.oguidAttri][0]);
                    // Looks the contact up by the same tenant-and-GUID pair that forms the mapped
                    // composite key.
                    var con = DBService.GetSession().CreateCriteria(typeof(ADContact)).
                            Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domain.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, oguid))).List<ADContact>();
                    bool isNewRecord = false;
                    // With no existing row, a skeleton holding only the key is inserted and read
                    // back. The rest of the loop then works on a session-loaded entity, and
                    // isNewRecord tells change tracking to treat the row as a creation.
                    if (con.Count == 0)
                    {
                        isNewRecord = true;
                        var newRecord = new ADContact() { TenantId = domain.id, ObjectGuid = oguid };
                        bool result = DBService.Insert(newRecord);
                        con = DBService.GetSession().CreateCriteria(typeof(ADContact)).
                            Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domain.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, oguid))).List<ADContact>();
                        
                    }
                    var user = con.FirstOrDefault();
                    // The snapshot is taken before any field changes so that change tracking can
                    // compare the old values with the new ones.
                    var prevRecord = user.DeepCopy();
                    // Splits the result's path against the domain distinguished name; element 0
                    // becomes OU and element 1 becomes OUParent.
                    string[] value = (string[])ADCommonFunctions.PrepereOUwithADSPathHelp(r.Path.ToString(), domain.DistinguishedName);
                    user.OU = value[0];
                    user.OUParent = value[1];
                    // The shared routine copies the search result's attributes onto the entity as
                    // described by attributeDetails, and returns it as an object that is cast back
                    // to ADContact.
                    var cont = (ADContact)ADCommonFunctions.updateObjectClassValueDB(r, attributeDetails, user, domainid, "Contact", isCookiesFlow);
                    // Only the cookie flow refreshes accidental-deletion protection and ParentId,
                    // which needs the result's DirectoryEntry and its parent to be bound.
                    // Otherwise both keep whatever value the entity already has after
                    // updateObjectClassValueDB.
                    if (isCookiesFlow)
                    {
                        cont.isProtectAccidentalDeletion = ADObjectTransformer.updateAccidentalDeletion(r, domainid, oguid, "contact");
                        try
                        {
                            using (var entry = r.GetDirectoryEntry())
                            {
                                using (var parentEntry = entry.Parent)
                                {
                                    cont.ParentId = parentEntry.Guid;
                                }
                            }
                        }
                        catch
                        {
                            // Any failure while binding the entry or its parent stores Guid.Empty
                            // instead of aborting the batch.
                            cont.ParentId = Guid.Empty;
                        }
                    }
                    // Both flags are reset to false on every update, and nothing in this method
                    // sets them to true.
                    cont.isManager = false;
                    cont.isManaged = false;
                    addContactsAll.Add(cont);
                    // Change tracking receives an empty extra-data dictionary, the pre-change
                    // snapshot, the updated entity, the AD audit module and the new-record flag.
                    ChangeTrackPuRule.TriggerChangeTrackForDeltaPersistent(new Dictionary<string, object>(), prevRecord, user, typeof(ADContact), Zalmevan.ProductCore.Essentials.PropertyUpdateRules.AuditDataModule.AD, isNewRecord);
                }
                // A single bulk write runs after the loop. Rows for new GUIDs were already
                // inserted one by one as skeletons, so this write is what stores their filled-in
                // attributes.
                DBService.BulkInsertOrUpdate<ADContact>(addContactsAll, true, true);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }

    public class ADContactMapping : ClassMapping<ADContact>
    {
        /// <summary>
        /// Computed once from the entity type and shared by Table and CreateIndexes, so the mapping
        /// and the index address the same table.
        /// </summary>
        public static string tableName = ADDirectoryObject.GetTableName(typeof(ADContact));

        public ADContactMapping()
        {
            Table(tableName);
            // Composite key of tenant and object GUID, so one directory GUID can have one row per
            // tenant, matching the lookup in updateContact.
            ComposedId(map =>
            {
                map.Property(p => p.TenantId);
                map.Property(p => p.ObjectGuid);
            });
            Property(p => p.ParentId);
            // Columns mapped with length 4001 and the Other* phone fields typed StringClob are set
            // up for long text, while the remaining strings use the default length.
            Property(p => p.ObjectClass, mapping => { mapping.Length(4001); });
            Property(x => x.Description, mapping => { mapping.Length(4001); });
            Property(p => p.AdsPath, mapping => { mapping.Length(4001); });
            Property(p => p.OU, mapping => { mapping.Length(4001); });
            Property(p => p.OUParent, mapping => { mapping.Length(4001); });
            Property(p => p.Mail);
            Property(p => p.TelephoneNumber);
            Property(p => p.Cn, mapping => { mapping.Length(4001); });
            Property(p => p.Name, mapping => { mapping.Length(4001); });
            Property(p => p.Url, mapping => { mapping.Length(4001); });
            Property(p => p.WwwHomePage, mapping => { mapping.Length(4001); });
            Property(p => p.OtherTelephone, map => map.Type(NHibernateUtil.StringClob));
            Property(p => p.PhysicalDeliveryOfficeName);
            Property(p => p.DisplayName, mapping => { mapping.Length(4001); });
            Property(p => p.Sn);
            Property(p => p.GivenName, mapping => { mapping.Length(4001); });
            Property(p => p.Initials);
            Property(p => p.StreetAddress, mapping => { mapping.Length(4001); });
            Property(p => p.PostOfficeBox);
            Property(p => p.l, mapping => { mapping.Length(4001); });
            Property(p => p.PostalCode);
            Property(p => p.C, mapping => { mapping.Length(4001); });
            Property(p => p.St, mapping => { mapping.Length(4001); });
            Property(p => p.DirectReports, mapping => { mapping.Length(4001); });
            Property(p => p.DirectReportsCount);
            Property(p => p.Manager);
            Property(p => p.Company);
            Property(p => p.Department);
            Property(p => p.Title, mapping => { mapping.Length(4001); });
            Property(p => p.Info, mapping => { mapping.Length(4001); });
            Property(p => p.IpPhone);
            Property(p => p.FacsimileTelephoneNumber);
            Property(p => p.OtherMobile, map => map.Type(NHibernateUtil.StringClob));
            Property(p => p.Pager);
            Property(p => p.HomePhone);
            Property(p => p.WhenCreated);
            Property(p => p.OtherHomePhone, map => map.Type(NHibernateUtil.StringClob));
            Property(p => p.OtherPager, map => map.Type(NHibernateUtil.StringClob));
            Property(p => p.Mobile);
            Property(p => p.OtherFacsimileTelephoneNumber, map => map.Type(NHibernateUtil.StringClob));
            Property(p => p.OtherIpPhone, map => map.Type(NHibernateUtil.StringClob));
            Property(p => p.MiddleName);
            Property(p => p.objectcategory);
            Property(p => p.ntSecurityDescriptor);
            Property(p => p.CountryCode);
            Property(p => p.rawSecurityDescriptor);
            Property(p => p.whenChanged);
            Property(p => p.DistinguishedName, mapping => { mapping.Length(4001); });
            Property(p => p.isDeleted);
            // isInAnyGroup and ParentId are base-class properties; updateContact never assigns
            // isInAnyGroup.
            Property(p => p.isInAnyGroup);
            Property(p => p.WhenCreatedInDaysCount);
            Property(p => p.whenChangedInDaysCount);
            Property(p => p.isProtectAccidentalDeletion);
            Property(p => p.memberOf);
            Property(p => p.isManager);
            Property(p => p.isManaged);
            Property(p => p.memberOfNames, mapping => { mapping.Length(4001); });
            Property(p => p.lastKnownParent);
            Property(p => p.employeeID);
            Property(p => p.proxyAddresses,mapping => { mapping.Length(4001); });
            Property(p => p.thumbnailPhoto);
        }
        /// <summary>
        /// Returns true once the index step has completed, whether in an earlier call or in this
        /// one.
        /// </summary>
        public static bool CreateIndexes()
        {
            BatchExecutionTracker tracker = new BatchExecutionTracker("AD_DBIndex_ADContact");
            // With no pending task the index already exists from an earlier run, so no database
            // work is done.
            if (!tracker.HasAnyPendingTask())
            {
                return true;
            }
            // A case-insensitive index on the underscore form of Name, for example lower(name).
            tracker.Execute(tableName + "_name", () => DBService.CreateIndex(tableName, columnData: new List<string> { "lower(" + StringUtil.CamelCaseToUnderscroreCase("Name") + ")" }, indexName: "indx_4_name_lower"));

            // The result is read back from the tracker after Done. If the step did not complete, a
            // task stays pending, the method returns false, and the next call passes the early
            // return and runs Execute again.
            tracker.Done();
            bool trackingResult = !tracker.HasAnyPendingTask();
            Log.Info($"DBIndex Status: {trackingResult}");
            return trackingResult;
        }
    }
}
