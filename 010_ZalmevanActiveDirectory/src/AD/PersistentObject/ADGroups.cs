/*
 * Keeps a database copy of directory groups, one row per tenant and object GUID, and refreshes it
 * from directory search results. UpdateGroup loads or creates the row for each result and
 * snapshots it. It then fills the OU fields and the directory attributes, and in the cookies flow
 * it also sets deletion protection, manager membership rights, the synced flag and the parent
 * GUID. Each change is recorded against the snapshot, and then all rows are written in a single
 * bulk call. ADGroupMapping defines the composite key and column lengths, and CreateIndexes adds a
 * lower-case name index once, tracked by a batch tracker.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using System.DirectoryServices;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public class ADGroups : ADDirectoryObject
    {
        public static string groupfilter = "group";

        public virtual string AdsPath { get; set; }
        public virtual string OU { get; set; }
        public virtual string OUParent { get; set; }
        public virtual string SamAccountName { get; set; }
        public virtual string Description { get; set; }
        public virtual string Mail { get; set; }
        public virtual string Info { get; set; }
        public virtual string DistinguishedName { get; set; }
        public virtual string LastKnownParent { get; set; }
        public virtual string ObjectCategory { get; set; }
        public virtual string ManagedBy { get; set; }
        public virtual int GroupType { get; set; }
        public virtual string GroupTypeStr { get; set; }
        public virtual string GroupScopeStr { get; set; }
        public virtual string ObjectClass { get; set; }
        public virtual string ParentGuid { get; set; }
        public virtual string AccountNameHistory { get; set; }
        public virtual string AdminDisplayName { get; set; }
        public virtual string Name { get; set; }
        public virtual string WbeMpath { get; set; }
        public virtual string Url { get; set; }
        public virtual string TextEncodedorAddress { get; set; }
        public virtual string AdminDescription { get; set; }
        public virtual string nestedGroup { get; set; }
        public virtual string ProxyAddresses { get; set; }
        public virtual string ObjectSid { get; set; }
        public virtual int ntSecurityDescriptor { get; set; }
        public virtual int NoOfNestedGroups { get; set; }
        public virtual int memberOf { get; set; }
        public virtual DateTime? WhenCreated { get; set; }
        public virtual DateTime? whenChanged { get; set; }
        public virtual int WhenCreatedInDaysCount { get; set; }
        public virtual int whenChangedInDaysCount { get; set; }
        public virtual int SystemFlags { get; set; }
        public virtual bool CannotRemoved { get; set; }
        public virtual bool CannotRenamed { get; set; }
        public virtual bool CannotDelete { get; set; }
        public virtual bool ConfigAllowRename { get; set; }
        public virtual bool ConfigAllowMove { get; set; }
        public virtual bool ConfigAllowLimited { get; set; }
        public virtual bool DisallowMoveOnDelete { get; set; }
        public virtual bool AttrIsRdn { get; set; }
        public virtual bool SchemaBaseObject { get; set; }
        public virtual bool AttrIsOperational { get; set; }
        public virtual bool AttrIsConstructed { get; set; }
        public virtual bool ReqPartialSetMember { get; set; }
        public virtual bool AttrNotReplicated { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual bool isProtectAccidentalDeletion { get; set; }
        public virtual bool isManager { get; set; }
        public virtual bool isManaged { get; set; }
        public virtual int AdminCount { get; set; }
        public virtual int Member { get; set; }
        public virtual int SamAccountType { get; set; }
        public virtual int BadPwdCount { get; set; }
        public virtual int LogonCount { get; set; }
        public virtual byte[] rawSecuritydescriptor { get; set; }
        public virtual string siDHistory { get; set; }
        public virtual string memberOfNames { get; set; }
        public virtual bool MngrUpdateMembership { get; set; }
        public virtual bool isSyncedGroup { get; set; }
        public virtual bool userOnlyGroupMember { get; set; }
        public virtual bool deviceOnlyGroupMember { get; set; }
        public virtual bool userWithDisabledManager { get; set; }
        public ADGroups()
        {

        }
        /// <summary>
        /// The domainid is both the cache key for the domain settings and the value passed on to
        /// the helpers. The attributeDetails only reach updateObjectClassValueDB, and isCookiesFlow
        /// turns on the extra per-group lookups.
        /// </summary>
        public static void UpdateGroup(List<SearchResult> results, int domainid, Dictionary<string, Attributes> attributeDetails, bool isCookiesFlow)
        {
            // This runs outside the try, so a failure here reaches the caller. The method works on
            // a deep copy, not the cached instance, and its id is the tenant value used in every
            // query below.
            ADDomains DomainConfigInfo = GenericExtension.DeepCopy<ADDomains>(TableCache.Get<ADDomains>(domainid.ToString()));
            try
            {
                Guid oGuidValue;
                List<ADGroups> objInsertList = new List<ADGroups>();
                foreach (SearchResult searchResult in results)
                {
                    // This reads the first value of the object GUID attribute as a byte array. A
                    // result without that attribute throws, and the outer catch then ends the
                    // whole batch.
                    oGuidValue = new Guid((byte[])searchResult.Properties[ADCommonFunctions.oguidAttri][0]);
                    // Matches on both tenant and GUID, the same pair that forms the composite key,
                    // so at most one row comes back.
                    IList<ADGroups> GetUser = DBService.GetSession().CreateCriteria<ADGroups>().Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, DomainConfigInfo.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, oGuidValue))).List<ADGroups>();
                    bool user = false;
                    // When no row exists, a row holding only the two key values is inserted and
                    // the query is run again, so the rest of the loop works on a loaded instance.
                    // The flag marks the group as newly created for change tracking.
                    if (GetUser.Count == 0)
                    {
                        user = true;
                        ADGroups CompareObj1 = new ADGroups() { TenantId = DomainConfigInfo.id, ObjectGuid = oGuidValue };
                        bool u = DBService.Insert(CompareObj1);
                        GetUser = DBService.GetSession().CreateCriteria<ADGroups>().Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, DomainConfigInfo.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, oGuidValue))).List<ADGroups>();
                    }
                    ADGroups Obj = GetUser.FirstOrDefault();
                    // This is the before-state snapshot taken prior to any change; it is compared
                    // with Obj at the change-tracking call.
                    ADGroups Obj2 = GenericExtension.DeepCopy<ADGroups>(Obj);

                    // Index 0 of the helper result becomes OU and index 1 becomes OUParent, both
                    // derived from the entry path and the domain's distinguished name.
                    string[] helpstr = (string[])ADCommonFunctions.PrepereOUwithADSPathHelp(searchResult.Path.ToString(), DomainConfigInfo.DistinguishedName);
                    Obj.OU = helpstr[0];
                    Obj.OUParent = helpstr[1];
                    
                    // Directory attributes are copied onto the loaded row according to
                    // attributeDetails for the "Group" class. All later assignments go to the
                    // object this returns.
                    ADGroups resultantObj = (ADGroups)ADCommonFunctions.updateObjectClassValueDB<ADGroups>(searchResult, attributeDetails, Obj, domainid, "Group", isCookiesFlow);
                    // These lookups run only in the cookies flow; otherwise the fields keep the
                    // values the row already had.
                    if (isCookiesFlow)
                    {
                        resultantObj.isProtectAccidentalDeletion = ADObjectTransformer.updateAccidentalDeletion(searchResult, domainid, oGuidValue, "group");
                        resultantObj.MngrUpdateMembership = ADObjectTransformer.ManagerCanUpdateMembership(searchResult.Properties["distinguishedName"][0].ToString(), DomainConfigInfo);
                        // The synced flag is only ever set to true here; a row whose consistency
                        // GUID is empty keeps whatever value it already held.
                        if (resultantObj.ms_DS_ConsistencyGUID != Guid.Empty)
                        {
                            resultantObj.isSyncedGroup = true;
                        }
                        // Both directory entries are disposed by their using blocks. Any failure
                        // while reading the parent, such as a missing parent, is swallowed and
                        // stores Guid.Empty.
                        try
                        {
                            using (DirectoryEntry userEntry = searchResult.GetDirectoryEntry())
                            {
                                using (var userParent = userEntry.Parent)
                                {
                                    resultantObj.ParentId = userParent.Guid;
                                }
                            }
                        }
                        catch
                        {                            
                            resultantObj.ParentId = Guid.Empty;
                        }
                    }
                    // Both flags are reset to false on every refresh, whatever values were stored
                    // before.
                    resultantObj.isManager = false;
                    resultantObj.isManaged = false;
                    objInsertList.Add(resultantObj);
                    // The empty dictionary and the module value are passed as they are. The last
                    // argument tells the tracker whether the row was created in this pass.
                    ChangeTrackPuRule.TriggerChangeTrackForDeltaPersistent(new Dictionary<string, object>(), Obj2, Obj, typeof(ADGroups), ProductCore.Essentials.PropertyUpdateRules.AuditDataModule.AD, user);
                }

                // This single write covers every result in the list. An exception anywhere in the
                // loop skips it, while placeholder rows inserted earlier stay in the table.
                DBService.BulkInsertOrUpdate<ADGroups>(objInsertList, true, true);
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so the caller gets no sign that the
                // batch failed.
                Log.Exception(e);
            }
        }
    }

    public class ADGroupMapping : ClassMapping<ADGroups>
    {
        /// <summary>
        /// Computed once and shared by the mapping and by CreateIndexes, so both use the same
        /// table.
        /// </summary>
        public static string tableName = ADDirectoryObject.GetTableName(typeof(ADGroups));

        public ADGroupMapping()
        {
            Table(tableName);
            // The composite key of tenant and object GUID is the same pair that UpdateGroup
            // searches on, which keeps one row per group per tenant.
            ComposedId(map =>
            {
                map.Property(p => p.TenantId);
                map.Property(p => p.ObjectGuid);
            });

            Property(p => p.ParentId);                

            Property(
            p => p.AdsPath,
            mapping =>
            {
                // Length 4001 is given to the path, name and free-text columns; string columns
                // without a mapping block take the default length.
                mapping.Length(4001);
            });
            Property(
            p => p.OU,
            mapping =>
            {
                mapping.Length(4001);
            });

            Property(
            p => p.OUParent,
            mapping =>
            {
                mapping.Length(4001);
            });

            Property(
            p => p.SamAccountName,
            mapping =>
            {
                mapping.Length(4001);
            });


            Property(
            p => p.Description,
            mapping =>
            {
                mapping.Length(4001);
            });

            Property(p => p.Mail);
            Property(
            p => p.Info,
            mapping =>
            {
                mapping.Length(4001);
            });
            Property(p => p.Member);
            Property(
            p => p.ManagedBy,
            mapping =>
            {
                mapping.Length(4001);
            });

            Property(p => p.ObjectClass);
            Property(p => p.WhenCreated);
            Property(p => p.GroupScopeStr);
            Property(p => p.GroupType);
            Property(p => p.ParentGuid);
            Property(p => p.AccountNameHistory, mapping =>
            {
                mapping.Length(4001);
            });
            Property(p => p.AdminDisplayName);
            Property(p => p.Name);
            Property(p => p.ObjectSid);
            Property(p => p.AdminCount);

            Property(p => p.CannotRenamed);
            Property(p => p.CannotDelete);
            Property(p => p.CannotRemoved);
            Property(p => p.ConfigAllowRename);
            Property(p => p.ConfigAllowMove);

            Property(p => p.ConfigAllowLimited);
            Property(p => p.DisallowMoveOnDelete);
            Property(p => p.AttrIsRdn);
            Property(p => p.SchemaBaseObject);
            Property(p => p.AttrIsOperational);

            Property(p => p.AttrIsConstructed);
            Property(p => p.ReqPartialSetMember);
            Property(p => p.AttrNotReplicated);

            Property(p => p.DistinguishedName, mapping =>
            {
                mapping.Length(4001);
            });
            Property(p => p.LastKnownParent, mapping =>
            {
                mapping.Length(4001);
            });
            Property(p => p.ObjectCategory);
            Property(p => p.SamAccountType);
            Property(p => p.ntSecurityDescriptor);
            Property(p => p.WbeMpath);
            Property(p => p.Url);
            Property(p => p.TextEncodedorAddress);
            Property(
                p => p.AdminDescription,
                mapping =>
                {
                    mapping.Length(4001);
                }
            );

            Property(
               p => p.ProxyAddresses,
               mapping =>
               {
                   mapping.Length(4001);
               }
           );


            Property(p => p.rawSecuritydescriptor);
            Property(p => p.whenChanged);
            Property(p => p.BadPwdCount);
            Property(p => p.LogonCount);
            Property(p => p.nestedGroup, mapping =>
            {
                mapping.Length(4001);
            });
            Property(p => p.NoOfNestedGroups);
            Property(p => p.isDeleted);
            Property(p => p.isInAnyGroup);
            Property(p => p.WhenCreatedInDaysCount);
            Property(p => p.whenChangedInDaysCount);
            Property(p => p.isProtectAccidentalDeletion);
            Property(p => p.siDHistory, mapping =>
            {
                mapping.Length(4001);
            });
            Property(p => p.memberOf);
            Property(p => p.isManager);
            Property(p => p.isManaged);
            Property(p => p.memberOfNames, mapping =>
            {
                mapping.Length(4001);
            });
            Property(p => p.SystemFlags);
            Property(p => p.GroupTypeStr);
            Property(p => p.MngrUpdateMembership);
            Property(p => p.ms_DS_ConsistencyGUID);
            Property(p => p.isSyncedGroup);
            Property(p => p.userOnlyGroupMember);
            Property(p => p.deviceOnlyGroupMember);
            Property(p => p.userWithDisabledManager);
        }

        /// <summary>
        /// When the tracker named for this table has pending tasks, the method creates the index,
        /// marks the batch done, and returns true only if nothing is still pending. When nothing is
        /// pending from the start, it returns true without touching the database.
        /// </summary>
        public static bool CreateIndexes()
        {
            ProductCore.Essentials.Tracking.BatchExecutionTracker validateDBIndex = new ProductCore.Essentials.Tracking.BatchExecutionTracker("AD_DBIndex_ADGroups");
            if (validateDBIndex.HasAnyPendingTask())
            {
                // The column name is converted by StringUtil from camel case and wrapped in
                // lower(...), giving an expression index named indx_3_name_lower. The tracker key
                // is the table name plus "_name".
                validateDBIndex.Execute(tableName + "_name", () => DBService.CreateIndex(tableName, new List<string>() { $"lower({StringUtil.CamelCaseToUnderscroreCase("Name")})" }, $"indx_3_name_lower"));
                validateDBIndex.Done();
                // This is evaluated after Done, so a task that did not complete makes the method
                // return false, and the outcome is also logged.
                bool isCurrentIndexesValid = !validateDBIndex.HasAnyPendingTask();
                Log.Info($"DBIndex Status: {isCurrentIndexesValid}");
                return isCurrentIndexesValid;
            }
            return true;
        }
    }
}
