/*
 * Syncs Active Directory organizational units and containers from directory search results into
 * ADOUList rows for one tenant. For each OU it stores the direct child counts by object class, the
 * parent link, group policy link data and change tracking. UpdateOUList first refreshes the domain
 * root row through UpdateRootOUList. It then loads or creates one row per search result,
 * normalizes its attributes through ADCommonFunctions and writes all rows in a single bulk upsert.
 * UpdatCount is a separate pass over a tenant's stored rows that derives sub-container counts by
 * matching OU strings against OUParent strings. ActiveDirectoryOUListMap maps the entity to a
 * table keyed by TenantId plus ObjectGuid, and CreateIndexes adds lowercase name indexes once
 * through a batch tracker.
 */
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Attributes = Zalmevan.ProductCore.Essentials.Configurations.Attributes;



namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public class ADOUList : ADDirectoryObject
    {
        static string parentid;

        /// <summary>
        /// Inserted as 0 by UpdateOUList and UpdateRootOUList, and filled in by UpdatCount as the
        /// number of non-deleted rows whose OUParent equals this row's OU.
        /// </summary>
        public virtual int Count { get; set; }
        public virtual string AdsPath { get; set; }
        public virtual string OU { get; set; }
        public virtual string OUParent { get; set; }
        public virtual bool isFolder { get; set; }
        public virtual string fileType { get; set; }
        public virtual string Name { get; set; }
        public virtual Guid ParentId { get; set; }
        public virtual string Description { get; set; }
        public virtual string l { get; set; }
        public virtual string St { get; set; }
        public virtual string PostalCode { get; set; }
        public virtual string C { get; set; }
        public virtual string PhysicalDeliveryOfficeName { get; set; }
        public virtual string ManagedBy { get; set; }
        public virtual string displayName { get; set; }
        public virtual int versionNumber { get; set; }
        public virtual int flags { get; set; }
        public virtual string gPCFileSysPath { get; set; }
        public virtual string Company { get; set; }
        public virtual string TelephoneNumber { get; set; }
        public virtual string FacsimileTelephoneNumber { get; set; }
        public virtual string DistinguishedName { get; set; }
        public virtual DateTime WhenCreated { get; set; }
        public virtual DateTime? whenChanged { get; set; }
        public virtual int WhenCreatedInDaysCount { get; set; }
        public virtual int whenChangedInDaysCount { get; set; }
        public virtual bool isProtectAccidentalDeletion { get; set; }
        public virtual bool isManaged { get; set; }
        /// <summary>
        /// Number of direct directory children of every class, counted during sync, as opposed to
        /// Count, which is derived from stored rows.
        /// </summary>
        public virtual int objectCount { get; set; }
        public virtual string schemaClassName { get; set; }
        public virtual bool iscriticalsystemobject { get; set; }
        public virtual string ObjectClass { get; set; }
        public virtual string ObjectCategory { get; set; }
        public virtual string Street { get; set; }
        public virtual string gPLink { get; set; }
        public virtual int gPOptions { get; set; } = 0;
        public virtual int userCount { get; set; } = 0;
        public virtual int groupCount { get; set; } = 0;
        public virtual int computerCount { get; set; } = 0;
        public virtual int contactCount { get; set; } = 0;
        public virtual int ouCount { get; set; } = 0;
        public virtual int otherContainerstCount { get; set; } = 0;
        public virtual int gPLinkCount { get; set; }
        public virtual int inheritedGPOs { get; set; } = 0;
        public virtual bool isDeleted { get; set; }
        public virtual string iconClassName { get; set; }

        public ADOUList() { }

        /// <summary>
        /// Upserts one row per search result for the domain with the given id. Any exception inside
        /// the outer try is logged and ends the whole call before the bulk write, so one bad result
        /// loses every row from this call. Each result must carry the object GUID attribute and a
        /// name value.
        /// </summary>
        public static void UpdateOUList(List<SearchResult> results, int domainid, Dictionary<string, Attributes.Attributes> attributeDetails = null, bool isCookiesFlow = false)
        {
            // This lookup sits outside the try, so an exception thrown by it reaches the caller
            // instead of the log.
            var domain = TableCache.Get<ADDomains>(domainid.ToString());
            try
            {
               
                Log.Info("The AD OU Added Start.....");
                Guid ouguid;
                // The bind uses the domain's stored credentials after decryption. The root entry
                // only feeds the root row refresh that follows.
                using (DirectoryEntry rootde = ADCommonFunctions.directoryEntry(domain.DomainName, domain.UserName, SecurityHelper.Decrypt(domain.PassWord), null))
                {
                    // The root row is written first and on its own, so it is stored even if a
                    // later result fails and the bulk upsert is skipped.
                    UpdateRootOUList(domain.DistinguishedName, ADCommonFunctions.IsIPAddress(domain.DomainName), rootde);
                    List<ADOUList> objectList = new List<ADOUList>();
                    foreach (SearchResult result in results)
                    {

                        // The GUID constructor needs exactly 16 bytes, so a value of any other
                        // length throws and aborts the call as described above.
                        ouguid = new Guid((byte[])result.Properties[ADCommonFunctions.oguidAttri][0]);
                        // Because the mapped key is TenantId plus ObjectGuid, this query finds
                        // either no row or one row.
                        var ADOUList = DBService.GetSession().CreateCriteria<ADOUList>()
                        .Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domain.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, ouguid))).List<ADOUList>();
                        using (DirectoryEntry child = result.GetDirectoryEntry())
                        {
                            int count = 0;
                            int UserCount = 0;
                            int GroupCount = 0;
                            int ComputerCount = 0;
                            int ContactCount = 0;
                            int gPOptions = 0;
                            int protectaccidentialdeletion = 2;
                            try
                            {
                                // A missing attribute or an invalid cast throws here, and the
                                // catch leaves gPOptions at 0.
                                gPOptions = (int)result?.Properties["gPOptions"][0];
                            }
                            catch (Exception)
                            {
                                protectaccidentialdeletion = 2;
                            }
                            // Element 0 becomes OU and element 1 becomes OUParent. UpdatCount
                            // later links rows through exact equality of these two strings.
                            var tasks = (string[])ADCommonFunctions.PrepereOUwithADSPathHelp(result.Path.ToString(), domain.DistinguishedName);

                            int flag = 0;
                            int vercion = 0;

                            Guid pguid = Guid.Empty;
                            string classname;
                            string fileType;
                            try
                            {
                                try
                                {
                                    if (child != null)
                                    {
                                        try
                                        {
                                            // Only direct children are enumerated. Users and
                                            // inetOrgPerson objects both count as users, and count
                                            // includes every child, nested OUs as well. An
                                            // enumeration failure is swallowed and keeps whatever
                                            // partial counts were reached.
                                            foreach (DirectoryEntry children in child.Children)
                                            {
                                                using (children)
                                                {

                                                    if (children.SchemaClassName == "user" || children.SchemaClassName.Equals("inetOrgPerson", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        UserCount++;
                                                    }
                                                    if (children.SchemaClassName == "group")
                                                    {
                                                        GroupCount++;
                                                    }
                                                    if (children.SchemaClassName == "computer")
                                                    {
                                                        ComputerCount++;
                                                    }
                                                    if (children.SchemaClassName == "contact")
                                                    {
                                                        ContactCount++;
                                                    }
                                                    count++;
                                                }

                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                    // Both values are read under one check. If flags is present
                                    // but versionNumber is missing or not an int, the exception is
                                    // swallowed with flag already set and vercion still 0.
                                    if (child.Properties.Contains("flags"))
                                    {
                                        flag = (int)child.Properties["flags"][0];
                                        vercion = (int)child.Properties["versionNumber"][0];
                                    }
                                }
                                catch (Exception) { }

                                // ParentId is taken from the directory parent's GUID, which links
                                // rows into a tree by ObjectGuid. This is separate from the
                                // OU/OUParent string pairing.
                                using (DirectoryEntry parent = child.Parent)
                                {
                                    pguid = parent.Guid;
                                }
                                classname = child.SchemaClassName.ToString();
                                // Any class other than organizationalUnit, such as a builtin
                                // container, is stored with the generic container file type.
                                if (classname != "organizationalUnit")
                                {
                                    fileType = "container";
                                }
                                else
                                {
                                    fileType = "organizationalUnit";
                                }

                            }
                            catch
                            {
                                // This path runs when reading the parent or the schema class
                                // fails. The class is read from the third ObjectClass value, and
                                // the row is marked DeletedOU. If that read works but the parent
                                // lookup then throws, the second ObjectClass value replaces it,
                                // and pguid keeps whatever was set before the failure.
                                try
                                {
                                    classname = result.Properties["ObjectClass"][2].ToString();

                                    using (DirectoryEntry parent = child.Parent)
                                    {
                                        pguid = parent.Guid;
                                    }
                                }
                                catch (Exception)
                                {
                                    classname = result.Properties["ObjectClass"][1].ToString();
                                }
                                fileType = "DeletedOU";
                            }
                            var Objec = new ADOUList();

                            bool isnewobject = false;
                            // New rows are inserted at once and then reloaded, so Objec is the
                            // persisted instance for change tracking and normalization. Count
                            // starts at 0 until UpdatCount runs.
                            if (ADOUList.Count == 0)
                            {
                                isnewobject = true;
                                var Object = new ADOUList
                                {
                                    TenantId = domain.id,
                                    ObjectGuid = ouguid,
                                    OU = tasks[0],
                                    OUParent = tasks[1],
                                    AdsPath = result.Path.ToString(),
                                    isFolder = true,
                                    fileType = fileType,
                                    Name = result.Properties["name"][0].ToString(),
                                    ParentId = pguid,
                                    Count = 0,
                                    objectCount = count,
                                    userCount = UserCount,
                                    groupCount = GroupCount,
                                    computerCount = ComputerCount,
                                    contactCount = ContactCount,
                                    schemaClassName = classname,
                                    gPOptions = gPOptions,
                                    flags = flag,
                                    versionNumber = vercion,
                                    iconClassName = "custom-icon-folder-bold"
                                };
                                bool check = DBService.Insert(Object, false);
                                Objec = DBService.GetSession().CreateCriteria<ADOUList>().Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domain.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, ouguid))).List<ADOUList>().FirstOrDefault();

                            }
                            else
                            {
                                // Existing rows are updated in place. Fields not assigned here,
                                // such as Count, ouCount and isDeleted, keep their stored values.
                                Objec = ADOUList.FirstOrDefault();
                                Objec.OU = tasks[0];
                                Objec.OUParent = tasks[1];
                                Objec.AdsPath = result.Path.ToString();
                                Objec.Name = result.Properties["name"][0].ToString();                            
                                Objec.objectCount = count;
                                Objec.userCount = UserCount;
                                Objec.groupCount = GroupCount;
                                Objec.computerCount = ComputerCount;
                                Objec.contactCount = ContactCount;
                                Objec.ParentId = pguid;
                                Objec.schemaClassName = classname;
                                Objec.fileType= fileType;
                                Objec.gPOptions = gPOptions;
                                Objec.flags = flag;
                                Objec.versionNumber = vercion;
                            }
                                var beforeuhnormalizationobject = Objec;
                            // The deep copy is the before snapshot for change tracking. It is
                            // taken before attribute normalization, so differences produced by
                            // updateObjectClassValueDB are reported as changes.
                            var beforeunnormalizationObjectclone = beforeuhnormalizationobject.DeepCopy();
                            var forestlist = (ADOUList)ADCommonFunctions.updateObjectClassValueDB(result, attributeDetails, beforeuhnormalizationobject, domainid, "organizationalUnit",true);

                            // A null, empty or single-space gPLink is stored as null with a link
                            // count of 0.
                            if (forestlist.gPLink == null || forestlist.gPLink == " " || forestlist.gPLink == "")
                            {
                                forestlist.gPLink = null;
                                forestlist.gPLinkCount = 0;
                            }

                            if (forestlist.gPLink != null)
                            {
                                // gPLink holds bracketed entries. For example, "[a;0][b;2]" splits
                                // on the brackets, empty pieces are dropped, and ["a;0","b;2"]
                                // gives a count of 2.
                                string[] link = forestlist.gPLink.Split(new[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
                                Objec.gPLinkCount = link.Length;

                            }
                            forestlist.isProtectAccidentalDeletion = ADObjectTransformer.updateAccidentalDeletion(result, domainid, ouguid, "organizationalUnit");
                            // isManaged is reset to false on every sync of the OU.
                            forestlist.isManaged = false;
                            objectList.Add(forestlist);
                            // isnewobject tells change tracking whether this is a creation or an
                            // update of Objec compared with the snapshot.
                            ChangeTrackPuRule.TriggerChangeTrackForDeltaPersistent(new Dictionary<string, dynamic>(), beforeunnormalizationObjectclone, Objec, typeof(ADOUList), AuditDataModule.AD, isnewobject );
                        }
                    }

                    // One bulk upsert writes every row collected in this call, and only if no
                    // exception escaped the loop.
                    DBService.BulkInsertOrUpdate(objectList, true, true);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

       
        /// <summary>
        /// Writes the row for the domain root, keyed by the root entry's GUID, with OU and Name
        /// both set to the passed DomainName and no parent. The tenant is found by matching
        /// AdTenantInfo.TenantGuid to that GUID. All exceptions are swallowed, so a null rootDSE or
        /// a missing tenant row simply leaves the root row unwritten.
        /// </summary>
        public static void UpdateRootOUList(string DomainName, bool IsIPSync = false, DirectoryEntry? rootDSE = null)
        {
            try
            {
                IList<AdTenantInfo> domain = DBService.GetSession().CreateCriteria<AdTenantInfo>().Add(Restrictions.Eq("TenantGuid", rootDSE.Guid)).List<AdTenantInfo>();

                var name = DomainName;
                var tenantgetname = domain.FirstOrDefault();
                int count = 0;
                int UserCount = 0;
                int GroupCount = 0;
                int ComputerCount = 0;
                int ContactCount = 0;
                // Unlike UpdateOUList, only the schema class user counts toward UserCount here, so
                // inetOrgPerson objects under the root are counted in count alone.
                foreach (DirectoryEntry children in rootDSE.Children)
                {
                    using (children)
                    {

                        if (children.SchemaClassName == "user")
                        {
                            UserCount++;
                        }
                        if (children.SchemaClassName == "group")
                        {
                            GroupCount++;
                        }
                        if (children.SchemaClassName == "computer")
                        {
                            ComputerCount++;
                        }
                        if (children.SchemaClassName == "contact")
                        {
                            ContactCount++;
                        }

                    }
                    // count is incremented after the using block, once for every child, whatever
                    // its class.
                    count++;
                }

                var Object = new ADOUList
                {
                    TenantId = tenantgetname.TenantId,
                    ObjectGuid = rootDSE.Guid,
                    OU = name,
                    OUParent = null,
                    AdsPath = rootDSE.Path,
                    isFolder = true,
                    fileType = "Folder",
                    Name = DomainName,
                    ParentId = Guid.Empty,
                    Count = 0,
                    objectCount = count,
                    userCount = UserCount,
                    groupCount = GroupCount,
                    computerCount = ComputerCount,
                    contactCount = ContactCount,
                };
                // Inserts the root row on the first sync and updates it by its composite key
                // afterwards.
                DBService.TryInsertOrUpdate(Object);
            }
            catch (Exception)
            {

            }

        }
        /// <summary>
        /// Recomputes Count, ouCount and otherContainerstCount for every row of the tenant by
        /// comparing each row's OU with every row's OUParent, which takes n² comparisons. Matching
        /// is exact string equality. For example, an OU whose children rows are two OUs, one
        /// container and one deleted OU gets Count 3, ouCount 2 and otherContainerstCount 1.
        /// </summary>
        public static void UpdatCount(int id)
        {
            List<ADOUList> outdatelist = new List<ADOUList>();
            IList<ADOUList> tempList = DBService.GetSession().CreateCriteria<ADOUList>()
            .Add(Restrictions.Eq(ADCommonFunctions.TenantID, id)).List<ADOUList>();

            foreach (ADOUList ADouList in tempList)
            {
                int count = 0;
                int oucount = 0;
                int othercount = 0;
                foreach (ADOUList ouList in tempList)
                {
                    if (ADouList.OU == ouList.OUParent)
                    {
                        // Rows flagged isDeleted are skipped entirely, so they add to none of the
                        // three counts.
                        if (!ouList.isDeleted)
                        {
                            if (ouList.schemaClassName == "organizationalUnit")
                            {
                                oucount++;
                            }
                            else
                            {
                                othercount++;
                            }
                            count++;
                        }
                       
                    }
                }
                ADouList.Count = count;
                ADouList.ouCount = oucount;
                ADouList.otherContainerstCount = othercount;
                outdatelist.Add(ADouList);
            }
            // Every row of the tenant is written back, including rows whose counts did not change.
            DBService.BulkInsertOrUpdate(outdatelist, true, true);
        }
    }
    /// <summary>
    /// NHibernate by-code mapping for ADOUList. Long text columns such as paths, distinguished
    /// names and gPLink get a length of 4001.
    /// </summary>
    public class ActiveDirectoryOUListMap : ClassMapping<ADOUList>
    {
        /// <summary>
        /// Computed once when the type initializes, and shared by the constructor and
        /// CreateIndexes.
        /// </summary>
        public static string tableName = ADDirectoryObject.GetTableName(typeof(ADOUList));

        public ActiveDirectoryOUListMap()
        {
            Table(tableName);

            // The composite key of TenantId plus ObjectGuid allows one row per directory object
            // per tenant, which is the uniqueness UpdateOUList's lookup relies on.
            ComposedId(
              map =>
              {
                  map.Property(p => p.TenantId);
                  map.Property(p => p.ObjectGuid);

              });
            Property(p => p.ParentId);
            Property(p => p.OU, mapping => { mapping.Length(4001); });
            Property(p => p.OUParent, mapping => { mapping.Length(4001); });
            Property(p => p.AdsPath, mapping => { mapping.Length(4001); });
            Property(p => p.isFolder);
            Property(p => p.fileType);
            Property(p => p.Name);
            Property(p => p.displayName, mapping => { mapping.Length(4001); });
            Property(p => p.Count);
            Property(p => p.Description, mapping => { mapping.Length(4001); });
            Property(p => p.ObjectClass);
            Property(p => p.ObjectCategory);
            Property(p => p.l);
            Property(p => p.St);
            Property(p => p.PostalCode);
            Property(p => p.C);
            Property(p => p.PhysicalDeliveryOfficeName);
            Property(p => p.ManagedBy);
            Property(p => p.Company);
            Property(p => p.TelephoneNumber);
            Property(p => p.FacsimileTelephoneNumber);
            Property(p => p.DistinguishedName, mapping => { mapping.Length(4001); });
            Property(p => p.isProtectAccidentalDeletion);
            Property(p => p.WhenCreated);
            Property(p => p.whenChanged);
            Property(p => p.WhenCreatedInDaysCount);
            Property(p => p.whenChangedInDaysCount);
            Property(p => p.objectCount);
            Property(p => p.schemaClassName);
            Property(p => p.iscriticalsystemobject);
            Property(p => p.isManaged);
            Property(p => p.Street, mapping => { mapping.Length(4001); });
            Property(p => p.gPLink, mapping => { mapping.Length(4001); });
            Property(p => p.gPOptions);
            Property(p => p.userCount);
            Property(p => p.groupCount);
            Property(p => p.computerCount);
            Property(p => p.contactCount);
            Property(p => p.ouCount);
            Property(p => p.otherContainerstCount);
            Property(p => p.flags);
            Property(p => p.versionNumber);
            Property(p => p.gPCFileSysPath);
            Property(p => p.isDeleted);
            Property(p => p.gPLinkCount);
            Property(p => p.inheritedGPOs);
            Property(p => p.iconClassName);
        }
        /// <summary>
        /// Creates case-insensitive lookup indexes on the name and display-name columns. It returns
        /// true at once when the tracker has no pending task. Each Execute is keyed by a
        /// table-specific name, and the return value reports whether all tasks are complete after
        /// Done.
        /// </summary>
        public static bool CreateIndexes()
        {
            var batchExecutionTracker = new BatchExecutionTracker("AD_DBIndex_ADOUList");
            if (!batchExecutionTracker.HasAnyPendingTask()) return true;
            // The index is built on lower() of the column name produced by
            // CamelCaseToUnderscroreCase, so it supports lowercase comparisons on Name.
            batchExecutionTracker.Execute($"{tableName}_name", () => DBService.CreateIndex(tableName, new List<string> { $"lower({"Name".CamelCaseToUnderscroreCase()})" }, "indx_5_name_lower", false));
            batchExecutionTracker.Execute($"{tableName}_display_name", () => DBService.CreateIndex(tableName, new List<string> { $"lower({"displayName".CamelCaseToUnderscroreCase()})" }, "indx_3_display_name_lower", false));

            batchExecutionTracker.Done();
            var allCompletedFlag = !batchExecutionTracker.HasAnyPendingTask();
            Log.Info($"DBIndex Status: {allCompletedFlag}");
            return allCompletedFlag;
        }
    }
}
