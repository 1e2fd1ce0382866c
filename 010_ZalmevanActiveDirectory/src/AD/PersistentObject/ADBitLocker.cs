/*
 * Syncs BitLocker recovery entries from Active Directory search results into the database, one row
 * per tenant and object GUID, and maps that row to its table. For each result, updateBitlocker
 * finds the row or creates it, copies the directory attributes onto it and saves it. It then
 * derives the path of the owning computer with GetComputerAdspath and reads that computer's cn and
 * objectGUID. It marks the matching ADComputers row as BitLocker-enabled and stores the cn on the
 * BitLocker row. A failed computer lookup is confined to its own result, while any other failure
 * stops the loop and is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using Zalmevan.ActiveDirectory.Constants;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Extensions;
using NHibernate.Linq;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;



namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public class ADBitLocker : ADDirectoryObject
    {
        /*
        *Class Name : ADBitLocker
        *Purpose : To load the Active Directory ADBitLocker data from directory.
        */

        /*
        *Method Name : ADBitLockerMapping
        *Purpose : To map the class attributes to database table
        *Input : nill
        *Return : nill
        */
        public class ActiveDirectoryBitLockerMaping : ClassMapping<ADBitLocker>
        {
            /// <summary>
            /// Holds the table name resolved from the entity type in the constructor, so the
            /// mapping and the type stay tied together.
            /// </summary>
            private string tableName;
            public ActiveDirectoryBitLockerMaping()
            {
                tableName = GetTableName(typeof(ADBitLocker));
                Table(tableName);
                // The key is composite: a row is identified by the pair of TenantId and
                // ObjectGuid, which updateBitlocker queries by.
                ComposedId(map =>
                {
                    map.Property(p => p.TenantId);
                    map.Property(p => p.ObjectGuid);
                });
                Property(p => p.msFVE_RecoveryGuid);
                Property(p => p.msFVE_RecoveryPassword);
                Property(p => p.msFVE_VolumeGuid);
                Property(p => p.name, mapping => { mapping.Length(4001); });
                Property(p => p.AdsPath, mapping => { mapping.Length(4001); });
                Property(p => p.computerCN, mapping => { mapping.Length(4001); });
            }
        }


        /// <summary>
        /// Members are virtual so NHibernate can build proxies for this entity.
        /// </summary>
        public virtual string name { get; set; }
        public virtual string AdsPath { get; set; }
        public virtual Guid msFVE_VolumeGuid { get; set; }
        public virtual Guid msFVE_RecoveryGuid { get; set; }
        public virtual string msFVE_RecoveryPassword { get; set; }
        public virtual string computerCN { get; set; }

        /// <summary>
        /// attributeDetails is passed through to ADCommonFunctions.updateObjectClassValueDB, which
        /// fills the entity from each result for the "msfve_recoveryinformation" object class.
        /// </summary>
        public static void updateBitlocker(List<SearchResult> results, int domainid, System.Collections.Generic.Dictionary<string, Attributes> attributeDetails)
        {
            // The domain is fetched from TableCache by its id as a string key, and its id becomes
            // the TenantId of every row written here.
            ADDomains domainInfo = TableCache.Get<ADDomains>(domainid.ToString()).DeepCopy();

            // Any exception outside the inner computer-lookup block ends processing of the
            // remaining results and is only logged.
            try
            {
                foreach (SearchResult result in results)
                {
                    Guid guid = new Guid((Byte[])result.Properties[ADCommonFunctions.oguidAttri][0]);
                    // Looks up the existing row by the same TenantId and objectGUID pair that
                    // forms the composite key.
                    IList<ADBitLocker> dbList = DBService.GetSession().CreateCriteria<ADBitLocker>().Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domainInfo.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, guid))).List<ADBitLocker>();
                    // When there is no row yet, one holding only the key is inserted and then
                    // queried again, so the update below always works on a persisted row.
                    if (dbList.Count == 0)
                    {
                        ADBitLocker newObject = new ADBitLocker() { TenantId = domainInfo.id, ObjectGuid = guid };
                        bool success = DBService.Insert(newObject);
                        dbList = DBService.GetSession().CreateCriteria<ADBitLocker>().Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domainInfo.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, guid))).List<ADBitLocker>();
                    }
                    ADBitLocker dbObject = dbList.FirstOrDefault();
                    // The object returned is a cast of what updateObjectClassValueDB gives back
                    // and is what gets saved. The later computerCN write goes to dbObject instead.
                    ADBitLocker newADObject = (ADBitLocker)ADCommonFunctions.updateObjectClassValueDB(result, attributeDetails, dbObject, domainid, "msfve_recoveryinformation", true);
                    DBService.Update(newADObject);

                    // Isolates each result's computer lookup, so an unreachable or missing
                    // computer does not stop the loop over the other recovery entries.
                    try
                    {
                        var computerPath = GetComputerAdspath(result.Properties["adspath"][0].ToString());
                        // The search is rooted at the computer entry derived from this entry's
                        // adspath, and FindOne's first result is treated as that computer.
                        using (DirectoryEntry de = ADCommonFunctions.rootEntry(domainInfo, computerPath))
                        {
                            using (DirectorySearcher ds = new DirectorySearcher(de))
                            {
                                ds.PropertiesToLoad.Add("cn");
                                ds.PropertiesToLoad.Add("objectGUID");
                                var res = ds.FindOne();
                                Guid guids = new Guid((Byte[])res.Properties[ADCommonFunctions.oguidAttri][0]);
                                // Finds the computer row by tenant and the GUID read from the
                                // directory, then flags bitLockerIsenable on it.
                                IList<ADComputers> dbLists = DBService.GetSession().CreateCriteria<ADComputers>().Add(Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domainInfo.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, guids))).List<ADComputers>();
                                ADComputers dbObjects = dbLists.FirstOrDefault();
                                dbObjects.bitLockerIsenable = true;
                                DBService.Update(dbObjects);
                                // Stores the computer's common name on the BitLocker row, which
                                // needs a second update after the one above.
                                dbObject.computerCN = res.Properties["cn"][0].ToString();
                                DBService.Update(dbObject);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The server's "no such object" error is expected when the derived
                        // computer path does not exist, so only other errors are logged.
                        if (e.Message != "There is no such object on the server.")
                        {
                            Log.Exception(e);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
        static string GetComputerAdspath(string input)
        {
            string[] parts = input.Split(',');
            string firstPart = parts[0];
            // If the first segment has no '/', the index is -1 and Substring throws. In
            // updateBitlocker that goes to the inner catch and is logged.
            int lastSlashIndex = firstPart.LastIndexOf("/");
            string beforeFirstSlash = firstPart.Substring(0, lastSlashIndex);
            string result = string.Join("/", beforeFirstSlash, string.Join(",", parts, 1, parts.Length - 1));

            return result;
        }
    }
}
