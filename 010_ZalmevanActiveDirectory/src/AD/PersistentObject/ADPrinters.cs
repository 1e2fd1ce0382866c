/*
 * Keeps Active Directory printer (print-queue) objects as NHibernate-persisted rows keyed by
 * tenant and object GUID, and syncs those rows from directory search results. UpdateADPrinter
 * resolves the domain from TableCache, then handles each search result in turn. For each result it
 * loads the matching row, inserting a key-only row first when none exists. It sets the OU fields,
 * passes the row and the result to ADCommonFunctions for attribute values, and raises a
 * change-tracking event against a snapshot taken before any change. All updated objects go to the
 * database in one bulk call at the end. ActiveDirectoryPrintersMap defines the table, the
 * composite key and the column types that these reads and writes rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.Common.Extensions;
using NHibernate;
using NHibernate.Criterion;
using System.Collections;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Caching;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject;

/// <summary>
/// Every property is virtual, as NHibernate needs for the proxies it builds over mapped entities.
/// </summary>
public class ADPrinters : ADDirectoryObject
{
    #region "Properties"

    
    public virtual string AdsPath { get; set; }
    
    
    public virtual string Name { get; set; }
    
    
    public virtual string ServerName { get; set; }
    
    
    public virtual string PrintShareName { get; set; }
    
    
    public virtual string ShortServerName { get; set; }
    
    
    public virtual string PrinterName { get; set; }
    
    
    public virtual string Cn { get; set; }
    
    
    public virtual string DriverName { get; set; }
    
    
    public virtual string Location { get; set; }
    
    
    public virtual string UncName { get; set; }
    
    
    public virtual string Priority { get; set; }
    
    
    public virtual string Url { get; set; }
    
    
    public virtual string PrintBinNames { get; set; }
    
    
    public virtual int PrintMinXExtent { get; set; }
    
    
    public virtual int PrintMinYExtent { get; set; }
    
    
    public virtual string Flags { get; set; }
    
    
    public virtual bool PrintDuplexSupported { get; set; }
    
    
    public virtual bool PrintColor { get; set; }
    
    
    public virtual string UsnCreated { get; set; }
    
    
    public virtual string ObjectClass { get; set; }
    
    
    public virtual string DistinguishedName { get; set; }
    
    
    public virtual string PortName { get; set; }
    
    
    public virtual string Description { get; set; }
    
    
    public virtual string PrintStartTime { get; set; }
    
    
    public virtual string PrintMediaSupported { get; set; }
    
    
    public virtual int VersionNumber { get; set; }
    
    
    public virtual string PrintMediaReady { get; set; }
    
    
    public virtual string InstanceType { get; set; }
    
    
    public virtual bool PrintCollate { get; set; }
    
    
    public virtual string ObjectCategory { get; set; }
    
    
    public virtual int PrintMaxXExtent { get; set; }
    
    
    public virtual int PrintMaxYExtent { get; set; }
    
    
    public virtual string PrintRateUnit { get; set; }
    
    
    public virtual string PrintOrientationsSupported { get; set; }
    
    
    public virtual DateTime? WhenChanged { get; set; }
    
    
    public virtual long UsnChanged { get; set; }
    
    
    public virtual DateTime? WhenCreated { get; set; }
    
    
    public virtual int DriverVersion { get; set; }
    
    
    public virtual DateTime? DsCorePropagationData { get; set; }
    
    
    public virtual bool PrintStaplingSupported { get; set; }
    
    
    public virtual string PrintEndTime { get; set; }
    
    
    public virtual bool PrintKeepPrintedJobs { get; set; }
    
    
    public virtual string PrintSpooling { get; set; }
    
    
    public virtual string PrintMaxResolutionSupported { get; set; }

    
    /// <summary>
    /// OU and OUParent are not directory attributes; UpdateADPrinter derives them from the result's
    /// ADsPath and the domain's distinguished name.
    /// </summary>
    public virtual string OU { get; set; }
    
    
    public virtual string OUParent { get; set; }
    
    
    public virtual int WhenCreatedInDaysCount { get; set; }
    
    
    public virtual int WhenChangedInDaysCount { get; set; }
    
    
    public virtual int DsCorePropagationDataInDaysCount { get; set; }
    
    
    public virtual bool isDeleted { get; set; }
    #endregion


    /// <summary>
    /// NHibernate needs a parameterless constructor, and UpdateADPrinter uses it to build the
    /// key-only row for a printer seen for the first time.
    /// </summary>
    public ADPrinters() 
    {
    }

    #region Persistence
    /// <summary>
    /// domainid is used as a string key into TableCache. attributeDetails is passed unchanged to
    /// ADCommonFunctions.updateObjectClassValueDB for each result.
    /// </summary>
    public static void UpdateADPrinter(List<SearchResult> results, int domainid, Dictionary<string, Attributes> attributeDetails)
    {
        // The cached domain supplies two values: its id becomes TenantId on every row and query,
        // and its DistinguishedName is used to split out OU paths. If this lookup throws, the
        // outer catch logs the error and nothing is written.
        ADDomains ADDomains = GenericExtension.DeepCopy(TableCache.Get<ADDomains>(domainid.ToString()));
        try
        {
            // Objects are collected here and written once after the loop, so a result that fails
            // in the inner try is simply left out of the batch.
            List<ADPrinters> lstbatch = new List<ADPrinters>();

            foreach (SearchResult result in results)
            {
                // The GUID is read from the first value of the object-GUID attribute. This line
                // sits outside the inner try, so a result without that value throws to the outer
                // catch, which ends the whole run before the bulk write.
                Guid ObjectGuid = new Guid((byte[])result.Properties[ADCommonFunctions.oguidAttri][0]);

                try
                {
                    // Each result gets its own session lookup. Filtering on TenantID and GUID
                    // matches the composite key declared in the mapping below, so at most one row
                    // is expected.
                    ISession session = DBService.GetSession();
                    IList<ADPrinters> objADprinters = session.CreateCriteria(typeof(ADPrinters)).Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, ADDomains.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, ObjectGuid))).List<ADPrinters>();

                    bool isNew = false;
                    // A printer with no row yet gets one holding only its key. The re-query then
                    // returns that persisted row, so every later step works the same for new and
                    // existing printers.
                    if (objADprinters.Count == 0)
                    {
                        isNew = true;
                        ADPrinters objPrinter = new ADPrinters() {
                            TenantId = ADDomains.id,
                            ObjectGuid = ObjectGuid
                        };
                        bool result1 = DBService.Insert(objPrinter);
                        objADprinters = DBService.GetSession().CreateCriteria(typeof(ADPrinters)).Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, ADDomains.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, ObjectGuid))).List<ADPrinters>();
                    }

                    // If the re-query still finds nothing, old is null and the next line throws.
                    // The inner catch logs it and skips this result.
                    ADPrinters old = objADprinters.FirstOrDefault();
                    // The snapshot is taken before OU and attribute values are changed, so change
                    // tracking can compare the before and after states.
                    var oldObj = old.DeepCopy();
                    // The helper returns an object that is cast to a string array. Element 0 is
                    // the printer's OU and element 1 its parent.
                    var OUDetails = (string[])ADCommonFunctions.PrepereOUwithADSPathHelp(result.Path.ToString(), ADDomains.DistinguishedName);
                    old.OU = OUDetails[0];
                    old.OUParent = OUDetails[1];
                    // "PrintQueue" is the object class passed for printers. The object returned
                    // here, not old, is the one queued for the bulk write.
                    var niewObj = (ADPrinters)ADCommonFunctions.updateObjectClassValueDB<ADPrinters>(result, attributeDetails, old, domainid, "PrintQueue", true);

                    lstbatch.Add(niewObj);
                    // Tracking compares oldObj with old, the instance mutated above. isNew tells
                    // it whether this printer was just inserted.
                    ChangeTrackPuRule.TriggerChangeTrackForDeltaPersistent(new Dictionary<string, object>(), oldObj, old, typeof(ADPrinters), AuditDataModule.AD, isNew);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
            // This single call persists every collected object. Results that failed are absent,
            // and an empty list still reaches the call.
            DBService.BulkInsertOrUpdate(lstbatch);
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }
    }

    #endregion
}

/// <summary>
/// Required for mapping the persistent properties to the database table 
/// </summary>
public class ActiveDirectoryPrintersMap : ClassMapping<ADPrinters>
{

    /// <summary>
    /// Computed once when the type is initialised, from ADPrinters' type, and used by Table in the
    /// constructor.
    /// </summary>
    public static string tableName = ADDirectoryObject.GetTableName(typeof(ADPrinters));


    public ActiveDirectoryPrintersMap()
    {

        Table(tableName);

        // Rows are keyed by TenantId plus ObjectGuid, so the same directory object can exist once
        // per tenant.
        ComposedId(map =>
        {
            map.Property(p => p.TenantId);
            map.Property(p => p.ObjectGuid);
        });
        // Text columns that can hold long values use StringClob or an explicit length of 4001
        // instead of the default string length.
        Property(p => p.AdsPath, map => map.Type(NHibernate.NHibernateUtil.StringClob));
        Property(p => p.Name, mapping => { mapping.Length(4001); });
        // ObjectGuid is mapped here as an ordinary property as well as in the composite key above.
        Property(p => p.ObjectGuid);
        Property(p => p.ServerName);
        Property(p => p.PrintShareName);
        Property(p => p.ShortServerName);
        Property(p => p.PrinterName);
        Property(p => p.Cn, map => map.Type(NHibernate.NHibernateUtil.StringClob));
        Property(p => p.DriverName);
        Property(p => p.Location);
        Property(p => p.UncName, map => map.Type(NHibernate.NHibernateUtil.StringClob));
        Property(p => p.Priority);
        Property(p => p.Url, map => map.Type(NHibernate.NHibernateUtil.StringClob));
        Property(p => p.PrintBinNames, mapping => { mapping.Length(4001); });
        Property(p => p.PrintMinXExtent);
        Property(p => p.PrintMinYExtent);
        Property(p => p.Flags);
        Property(p => p.PrintDuplexSupported);
        Property(p => p.PrintColor);
        Property(p => p.UsnCreated);
        Property(p => p.ObjectClass);
        Property(p => p.DistinguishedName, map => map.Type(NHibernate.NHibernateUtil.StringClob));
        Property(p => p.PortName);
        Property(p => p.Description, map => map.Type(NHibernate.NHibernateUtil.StringClob));
        Property(p => p.PrintStartTime);
        Property(p => p.PrintMediaSupported, mapping => { mapping.Length(4001); });
        Property(p => p.VersionNumber);
        Property(p => p.PrintMediaReady, mapping => { mapping.Length(4001); });
        Property(p => p.InstanceType);
        Property(p => p.PrintCollate);
        Property(p => p.ObjectCategory, map => map.Type(NHibernate.NHibernateUtil.StringClob));
        Property(p => p.PrintMaxXExtent);
        Property(p => p.PrintMaxYExtent);
        Property(p => p.PrintRateUnit);
        Property(p => p.PrintOrientationsSupported, mapping => { mapping.Length(4001); });
        Property(p => p.WhenChanged);
        Property(p => p.UsnChanged);
        Property(p => p.WhenCreated);
        Property(p => p.DriverVersion);
        Property(p => p.DsCorePropagationData);
        Property(p => p.PrintStaplingSupported);
        Property(p => p.PrintEndTime);
        Property(p => p.PrintKeepPrintedJobs);
        Property(p => p.PrintSpooling);
        Property(p => p.PrintMaxResolutionSupported);
        Property(p => p.OU, mapping => { mapping.Length(4001); });
        Property(p => p.OUParent, mapping => { mapping.Length(4001); });
        Property(p => p.WhenCreatedInDaysCount);
        Property(p => p.WhenChangedInDaysCount);
        Property(p => p.DsCorePropagationDataInDaysCount);
        Property(p => p.isDeleted);
    }


}
