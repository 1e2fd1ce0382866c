/*
 * Stores Active Directory data in NHibernate-mapped tables: one row for each access rule on an
 * object's security descriptor, and one row for each domain controller of a domain. For security
 * data, each search result is handled on its own. The object's old rows are deleted, its access
 * rules are read through its DirectoryEntry, and one new row per rule is filled by reflection and
 * bulk inserted. For domain controllers, a DirSync search over computer accounts upserts each
 * controller and saves the sync cookie. It then reads back the stored controllers of the domain
 * and returns them keyed by host name. Exceptions in both paths are logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Extensions;
using Zalmevan.ActiveDirectory.AD.Operations.Sync;
using Zalmevan.ActiveDirectory.Constants;
using static Zalmevan.ActiveDirectory.AD.Operations.Sync.ActiveDirectorySync;
using Zalmevan.ProductCore.Essentials.Caching;
using System.Reflection;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.DirectoryServices.AccountManagement;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject;

/// <summary>
/// Persistance Object Class for user SecurityDiscriptor
/// </summary>
public class ADUserSecurityDescriptor : ADDirectoryObject
{
    #region Class Data Members
    //Database Prefixes for precomputed fields
    /// <summary>
    /// unique ID for AD user security discriptor .
    /// </summary>
    public virtual int Id { get; set; }
    /// <summary>
    /// GUID of the directory object that owns the rule; updateSecurity deletes and rebuilds all
    /// rows sharing this value.
    /// </summary>
    public virtual Guid ObjectId { get; set; }

    public virtual string objectType { get; set; }
    public virtual string ObjectName { get; set; }
    public virtual string Owner { get; set; }
    /// <summary>
    /// Holds the rule's IdentityReference as an NTAccount string; this and the other string fields
    /// below are ToString forms of access-rule values.
    /// </summary>
    public virtual string Trustees { get; set; }
    public virtual string Inherits { get; set; }
    public virtual string InheritedObjectType { get; set; }
    public virtual string ObjectFlags { get; set; }
    public virtual string AccessControlType { get; set; }
    public virtual string ActiveDirectoryRights { get; set; }    
    public virtual string IsInherited { get; set; }
    public virtual string PropagationFlags { get; set; }
    /// <summary>
    /// Filled from SID lookups in updateSecurity, unlike Owner, which keeps the raw SID string.
    /// </summary>
    public virtual string DisplayOwnerName { get; set; }
    public virtual string DisplayTrusteName { get; set; }

    public virtual byte[] ThumbnailPhoto { get; set; }
    #endregion Class Data Members

    #region Constructor

    /// <summary>
    ///  Constructor for ADUserSecurityDescriptor summary class
    /// </summary>
    public ADUserSecurityDescriptor()
    {
    }

    #endregion Constructor

    /// <summary>
    /// Mapping for user  SecurityDiscriptor database
    /// </summary>
    public class ADUserSecurityDescriptorMapping : ClassMapping<ADUserSecurityDescriptor>
    {
        private string tableName;
        public ADUserSecurityDescriptorMapping()
        {
            // Set the table name
            tableName = GetTableName(typeof(ADUserSecurityDescriptor));
            // The table name comes from GetTableName on the entity type, not from a literal.
            Table(tableName);

            // The database assigns Id on insert, so objects built in updateSecurity leave it at
            // its default.
            Id(p => p.Id, map => map.Generator(Generators.Identity));
            Property(p => p.TenantId);
            Property(p => p.ObjectId);
            Property(p => p.ObjectName);
            Property(p => p.Owner);
            Property(p => p.Trustees);
            Property(p => p.AccessControlType);
            Property(p => p.Inherits);
            Property(p => p.objectType);
            Property(p => p.InheritedObjectType);
            Property(p => p.ObjectFlags);
            Property(p => p.ActiveDirectoryRights);
            Property(p => p.IsInherited);
            Property(p => p.PropagationFlags);
            Property(p => p.DisplayOwnerName);
            Property(p => p.DisplayTrusteName);
            Property(p => p.ThumbnailPhoto);
        }
    }

    #region SecurityDetails
    /// <summary>
    /// Handles each result separately through updateSecurity, so a failure on one object is logged
    /// there and the loop goes on with the next.
    /// </summary>
    public static void UpdateSecurityDescriptor(SearchResultCollection results, int DomainId)
    {
        var batches = new List<SearchResult>();

        foreach (SearchResult result in results)
        {
            updateSecurity<ADUserSecurityDescriptor>(result, DomainId);
        }
    }

    /// <summary>
    /// Runs the same per-result update over an already collected list.
    /// </summary>
    private static void ProcessBatch(List<SearchResult> batch, int DomainId)
    {
        foreach (SearchResult result in batch)
        {
            updateSecurity<ADUserSecurityDescriptor>(result, DomainId);
        }
    }

    /// <summary>
    /// T must expose writable public properties with the names passed to SetProperty; names it
    /// lacks are skipped silently, so one generic routine can fill any matching row type.
    /// </summary>
    public static void updateSecurity<T>(SearchResult result, int domainId) where T : new()
    {
        try
        {
            // A result without objectGUID throws here and ends this object through the catch
            // below.
            var objectId = new Guid((byte[])result.Properties["objectGUID"][0]);

            var existingRecords = DBService.GetSession().CreateCriteria(typeof(T))
                                 .Add(Restrictions.Eq("ObjectId", objectId))
                                 .List<T>();

            if (existingRecords.Any())
            {
                // Old rows are removed first so a repeat run replaces the object's rules instead
                // of duplicating them; the query above only decides whether a delete is needed.
                DBService.DeleteTableData(typeof(T), $"object_id = '{objectId}'");
            }
            // Rows are written only when both the descriptor and samaccountname were loaded;
            // otherwise the object is left with no rows after the delete.
            if (result.Properties.Count != 0 && result.Properties["ntSecurityDescriptor"].Count != 0 && result.Properties["samaccountname"].Count != 0 )
            {
                var ntSecurityDescriptor = (byte[])result.Properties["ntSecurityDescriptor"][0];

                if (ntSecurityDescriptor == null) return;

                AuthorizationRuleCollection acl;
                // The rules come from the live DirectoryEntry rather than the raw bytes;
                // GetAccessRules(true, true, ...) returns explicit and inherited rules with
                // identities as NTAccount.
                using (var dirEntry = result.GetDirectoryEntry()) // Get the raw DirectoryEntry from the SearchResult
                {
                    acl = dirEntry.ObjectSecurity.GetAccessRules(true, true, typeof(NTAccount));
                }

                // The raw descriptor, parsed from offset 0, is used only to read the owner SID.
                var descriptor = new RawSecurityDescriptor(ntSecurityDescriptor, 0);

                var owner = descriptor.Owner;//SID
                //Security Descriptor Details
                var objects = new List<T>();

                // ObjectSecurity on a DirectoryEntry is ActiveDirectorySecurity, so each rule in
                // the collection is an ActiveDirectoryAccessRule.
                foreach (ActiveDirectoryAccessRule rule in acl)
                {             
                    var obj = new T();

                    // TenantId receives the domain id passed in.
                    SetProperty(obj, "TenantId", domainId);
                    SetProperty(obj, "ObjectId", objectId);
                    SetProperty(obj, "ObjectName", result.Properties["samaccountname"][0].ToString());
                    SetProperty(obj, "Owner",owner.ToString());
                    SetProperty(obj, "Trustees",rule.IdentityReference.ToString());
                    SetProperty(obj, "AccessControlType",rule.AccessControlType.ToString());
                    SetProperty(obj, "Inherits",rule.InheritanceType.ToString());                    
                    SetProperty(obj, "objectType",rule.ObjectType.ToString());                    
                    SetProperty(obj, "InheritedObjectType",rule.InheritedObjectType.ToString());                    
                    SetProperty(obj, "ObjectFlags",rule.ObjectFlags.ToString());
                    SetProperty(obj, "ActiveDirectoryRights",rule.ActiveDirectoryRights.ToString());
                    SetProperty(obj, "IsInherited",rule.IsInherited.ToString());
                    SetProperty(obj, "PropagationFlags",rule.PropagationFlags.ToString());
                    // The owner SID is resolved to a display name for this domain.
                    SetProperty(obj, "DisplayOwnerName",ADObjectTransformer.SidToNameTransfer(owner.ToString(), domainId));
                    // The trustee is resolved by its SID; one the domain does not hold (e.g. NT AUTHORITY\SELF)
                    // keeps its account name.
                    var trusteeSid = rule.IdentityReference.Translate(typeof(SecurityIdentifier)).ToString();
                    var trusteeName = ADObjectTransformer.SidToNameTransfer(trusteeSid, domainId);
                    // For example, a lookup that returns null or the SID string itself stores the
                    // account name from the rule, not the SID.
                    SetProperty(obj, "DisplayTrusteName", trusteeName == null || trusteeName == trusteeSid ? rule.IdentityReference.ToString() : trusteeName);

                    objects.Add(obj);
                }
                if (objects.Any())
                {
                    // All rows for one object go in as one bulk insert, and only when the ACL held
                    // at least one rule.
                    DBService.BulkInsert<T>(objects);
                }
            }            
        }
        catch (Exception ex)
        {
            // Any failure, including after the delete above, is logged and this object is skipped.
            Log.Exception(ex);
        }
    }

    /// <summary>
    /// Looks up a public instance property on the runtime type and sets it only when it exists and
    /// is writable. A value of the wrong type makes SetValue throw, which the caller's catch
    /// handles.
    /// </summary>
    private static void SetProperty<T>(T obj, string propertyName, object value)
    {
        PropertyInfo property = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);

        if (property != null && property.CanWrite)
        {
            property.SetValue(obj, value);
        }
    }
    #endregion




}

/// <summary>
/// Persistance Object Class for domain controllers.
/// </summary>
public class DomainControllers : ADDirectoryObject
{
    #region Class Data Members
    /// <summary>
    /// Neither ID nor DomainId appears in the mapping below, so they are not persisted.
    /// </summary>
    public virtual int ID { get; set; }
    public virtual int DomainId { get; set; }
    public virtual string DomainControllerName { get; set; }
    public virtual string DomainControllerHostName { get; set; }

    public virtual Dictionary<string, EventBookmark> Eventbookmark { get; set; }



    #endregion Class Data Members

    #region Constructors

    public DomainControllers()
    {

    }

    #endregion


    #region Mapping class for DomainControllerList
    /// <summary>
    ///  Domain Controller List Persistent Mapping to Database
    /// </summary>
    public class DomainControllerListMapping : ClassMapping<DomainControllers>
    {
        public static string tableName = GetTableName(typeof(DomainControllers));
        public DomainControllerListMapping()
        {
            // Set the table name
            Table(tableName);
            // A row is identified by tenant and object GUID, so TryInsertOrUpdate on the same
            // controller updates it.
            ComposedId(map =>
            {
                map.Property(p => p.TenantId); // First part of the composite key
                map.Property(p => p.ObjectGuid);
            });

            Property(p => p.DomainControllerHostName);
            Property(p => p.DomainControllerName);
            Property(p => p.Eventbookmark);
        }
    }
    #endregion

    /// <summary>
    /// Returns a dictionary with one key, "DCList", mapping host name to stored controller, or null
    /// if anything throws.
    /// </summary>
    public static object DomainContrllersUpdate(string DomainName, string username, string password)
    {
        try
        {
            // The domain row is matched by name. If none exists, table is null, and the table.id
            // access below throws and returns null.
            var table = DBService.GetSession().CreateCriteria<ADDomains>().Add(Restrictions.Eq("DomainName", DomainName)).List<ADDomains>().FirstOrDefault();

            using (var dirEntry = ADCommonFunctions.directoryEntry(DomainName, username, password))
            using (var search = new DirectorySearcher(dirEntry))
            { 

            var sc = new DirectorySynchronization();
            sc = new DirectorySynchronization();

            // With a fresh DirectorySynchronization and no cookie, the search returns all matching
            // objects.
            search.DirectorySynchronization = sc;
            // The matching-rule OID performs a bitwise AND on userAccountControl, so only computer
            // objects with the 8192 bit set match.
            search.Filter = $"(&(objectCategory=computer)(userAccountControl:1.2.840.113556.1.4.803:=8192))";
            search.PropertiesToLoad.Add("name");
            search.PropertiesToLoad.Add("DnsHostName");
            search.PropertiesToLoad.Add("ObjectGuid");
            // The domain comes from the cache and is deep-copied before use.
            var adDomain = TableCache.Get<ADDomains>(table.id.ToString()).DeepCopy();


            byte[] cookie = adDomain.domainControllerCookie;

            //preparing the cookie for huge searches (sync completed searches)
            byte[] dirsyncCookie = ActiveDirectorySync.prepareCookie(search, adDomain.NormalUser, adDomain, "");
            // After the initial sync, the stored domain-controller cookie is used so the search
            // returns only changes since then.
            if (adDomain.initialSyncIsDone) search.DirectorySynchronization = setDirectorySync(adDomain.NormalUser, cookie);

            using SearchResultCollection results = search.FindAll();

            // A result missing name or DnsHostName throws, which leaves the method before the
            // cookie is saved.
            foreach (SearchResult sp in results)
            {
                var DcController = new DomainControllers
                {
                    TenantId = table.id,
                    DomainControllerName = sp.Properties["name"][0].ToString(),
                    DomainControllerHostName = sp.Properties["DnsHostName"][0].ToString(),
                    ObjectGuid = new Guid((byte[])sp.Properties[ADCommonFunctions.oguidAttri][0])
                };

                DBService.TryInsertOrUpdate(DcController);
            }
           
            
            // The cookie is stored under the "domainController" key for this domain's id.
            ActiveDirectorySync.setCookie(dirsyncCookie, (int)adDomain.id, "domainController");

            var ResultValue = new Dictionary<string, Dictionary<string, object>>();

            ResultValue["DCList"] = new Dictionary<string, object>();

            // The returned list is read back from the database, not built from the search results,
            // so it includes controllers stored on earlier runs. At most 1000 rows are read.
            var contrlrs = DBService.FetchDatabaseItems<DomainControllers>(
                Restrictions.Eq("TenantId", table.id),
                null
                , 1000);


            foreach (var control in contrlrs)
            {

                // Keyed by host name, so a later row with the same host name replaces an earlier
                // one.
                ResultValue["DCList"][control.DomainControllerHostName] = control;
            }
            return ResultValue;

            }
        }
        catch (Exception e)
        {
            Log.Error("the DC collect error : " + e.ToString());
            // Callers receive null on any failure; the error text is only logged.
            return null;
        }
    }

}
