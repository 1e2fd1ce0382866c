/*
 * Keeps Active Directory computer records in the database and in two static lookups: one keyed by
 * tenant and then by object GUID string, and one keyed by machine id. Initialize rebuilds both
 * lookups from every stored row, and Get and GetComputersByMachineId call it again whenever a key
 * is missing. updateComputer turns directory search results into stored rows, inserting a stub
 * with a fresh machine id for unseen GUIDs, and records an audit delta per computer.
 * UpdateMachineId seeds the machine-id counter from the stored maximum. UpdateMachineType later
 * classifies each of a tenant's rows from its trust flags and operating system.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Net.Sockets;
using System.Collections;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Collections.Generic;

using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;

using Zalmevan.Configurations.Entities;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Persistence;

using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.ADEntities;
using ActiveDirectory.Operations.Delegation;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.ActiveDirectory.Constants;
using ComputerMachineType = Zalmevan.ActiveDirectory.Operations.Activity.Schema.MachineType;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using NHibernate.Criterion;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    /// <summary>
    /// Persistent row for one directory computer; most properties hold copied attribute values or
    /// flags, while ScopeType, ScopeId and Ids are computed and ignore assignment.
    /// </summary>
    public class ADComputers : ADDirectoryObject, IEntity
    {
        private static IFormatProvider value;

        /// <summary>
        /// Counter handed out by GetMachineId; it stays 0 until UpdateMachineId seeds it, so ids
        /// issued before seeding start from 0.
        /// </summary>
        private static int machineId = 0;

        /// <summary>
        /// Tenant id to a map from ObjectGuid.ToString() to the computer; a GUID that appears twice
        /// under one tenant keeps the first row read.
        /// </summary>
        private static Dictionary<int, Dictionary<string, ADComputers>> adComputers;

        /// <summary>
        /// Machine id to computer; when rows share a machine id, the first row read wins.
        /// </summary>
        private static Dictionary<int, ADComputers> adComputersByMachineId;

        /// <summary>
        /// Any failure is only logged, leaving whatever was added before the exception in the
        /// freshly created dictionaries.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                // Both maps are replaced rather than cleared, so a reload drops rows that were
                // deleted since the last load.
                adComputers = new Dictionary<int, Dictionary<string, ADComputers>>();

                adComputersByMachineId = new Dictionary<int, ADComputers>();

                List<ADComputers> adComputersList = DBService.GetSession()
                    .CreateCriteria<ADComputers>()
                    .List<ADComputers>().ToList();

                foreach (ADComputers adCom in adComputersList)
                {
                    // A known tenant gets the GUID added only if absent; an unseen tenant gets a
                    // new inner map seeded with this computer.
                    if (adComputers.ContainsKey(adCom.TenantId))
                    {
                        if (!adComputers[adCom.TenantId].ContainsKey(adCom.ObjectGuid.ToString()))
                            adComputers[adCom.TenantId].Add(adCom.ObjectGuid.ToString(), adCom);
                    }
                    else
                    {
                        adComputers.Add(adCom.TenantId, new Dictionary<string, ADComputers>
                        {
                            { adCom.ObjectGuid.ToString(), adCom }
                        });
                    }

                    // Indexed here in the same pass, so both lookups reflect the same database
                    // read.
                    if (adComputersByMachineId.NotContainsKey(adCom.MachineId)) adComputersByMachineId.Add(adCom.MachineId, adCom);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public virtual string Name { get; set; }
        public virtual string OU { get; set; }
        public virtual string OUParent { get; set; }
        public virtual string ObjectClass { get; set; }
        public virtual string AdsPath { get; set; }
        public virtual string DistinguishedName { get; set; }
        public virtual DateTime? WhenCreated { get; set; }
        public virtual int WhenCreatedInDaysCount { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual string SamAccountName { get; set; }
        public virtual string DnsHostName { get; set; }
        public virtual DateTime? PwdLastSet { get; set; }
        public virtual int PwdLastSetInDaysCount { get; set; }
        public virtual string SamAccountType { get; set; }
        public virtual string CountryCode { get; set; }
        public virtual DateTime? LastlogonTimestamp { get; set; }
        public virtual DateTime? lastLogon { get; set; }
        public virtual DateTime? badPasswordTime { get; set; }
        public virtual DateTime? whenChanged { get; set; }
        public virtual DateTime? msLAPS_PasswordExpirationTime { get; set; }
        public virtual int LastlogonTimestampInDaysCount { get; set; }
        public virtual int lastLogonInDaysCount { get; set; }
        public virtual int badPasswordTimeInDaysCount { get; set; }
        public virtual int whenChangedInDaysCount { get; set; }
        public virtual int msLAPS_PasswordExpirationTimeInDaysCount { get; set; }
        public virtual string OperatingSystemVersion { get; set; }
        public virtual string ObjectSid { get; set; }
        public virtual DateTime? AccountExpires { get; set; }
        public virtual int UserAccountControl { get; set; }

        [JsonIgnore]
        public virtual string[] ServicePrincipalNameBlob { get; set; }
        private string[] _servicePrincipalName;

        /// <summary>
        /// The getter prefers a value assigned through this property and falls back to
        /// ServicePrincipalNameBlob when that is null; the blob itself is left out of Newtonsoft
        /// JSON output by JsonIgnore.
        /// </summary>
        public virtual string[] ServicePrincipalName { get => _servicePrincipalName ?? ServicePrincipalNameBlob; set => _servicePrincipalName = value; }

        public virtual string OperatingSystem { get; set; }
        public virtual string osMajorVersion { get; set; }
        public virtual string ScriptPath { get; set; }
        public virtual string Description { get; set; }
        public virtual string UserworkStations { get; set; }
        public virtual string HomeDrive { get; set; }
        public virtual string Comment { get; set; }
        public virtual string ProfilePath { get; set; }
        public virtual byte[] LogonHours { get; set; }
        public virtual string decodeStrLogonHours { get; set; }
        public virtual int ntSecurityDescriptor { get; set; }
        public virtual int BadPwdCount { get; set; }
        public virtual int LogonCount { get; set; }
        public virtual int memberOf { get; set; }
        public virtual string HomeDirectory { get; set; }
        public virtual bool AccountDisabled { get; set; }
        public virtual bool TrustedToAuthForDelegation { get; set; }
        public virtual bool DontReqPreAuth { get; set; }
        public virtual bool UseDesKeyOnly { get; set; }
        public virtual bool NotDelegated { get; set; }
        public virtual bool TrustedForDelegation { get; set; }
        public virtual bool SmartCardRequired { get; set; }
        public virtual bool mnsLogonAccount { get; set; }
        public virtual bool DontExpirePassword { get; set; }
        public virtual bool ServerTrustAccount { get; set; }
        public virtual bool WorkstationTrustAccount { get; set; }
        public virtual bool InterDomainTrustAccount { get; set; }
        public virtual bool NormalAccount { get; set; }
        public virtual bool TempDuplicateAccount { get; set; }
        public virtual bool EncryptedTextPasswordAllowed { get; set; }
        public virtual bool PasswdCantChange { get; set; }
        public virtual bool PasswDnotReqd { get; set; }
        public virtual bool HomeDirRequired { get; set; }
        public virtual bool Script { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual bool isProtectAccidentalDeletion { get; set; }
        public virtual string ParentGuid { get; set; }
        public virtual byte[] rawSecuritydescriptor { get; set; }
        public virtual string msradius_framedinterfaceid { get; set; }
        public virtual string msradius_framedipv6prefix { get; set; }
        public virtual string msRadiusFramedIpAddress { get; set; }
        public virtual string msRadiusCallBackNumber { get; set; }
        public virtual int msNpAllowDialin { get; set; }
        public virtual string msNPSavedCallingStationID { get; set; }
        public virtual string msRADIUSFramedRoute { get; set; }
        public virtual string MsRADIUS_FramedIpv6Route { get; set; }
        public virtual string msNPCallingStationID { get; set; }
        public virtual string msDS_AllowedToDelegateTo { get; set; }
        public virtual string msDS_SiteName { get; set; }
        public virtual string Location { get; set; }
        public virtual string ManagedBy { get; set; }
        public virtual string operatingSystemServicePack { get; set; }
        public virtual string ms_Mcs_AdmPwd { get; set; }
        public virtual string primaryGroupName { get; set; }
        public virtual int PrimaryGroupid { get; set; }

        public virtual int ScopeType
        {
            // Any nonzero tenant id yields the tenant delegation scope id; tenant 0 yields 0. The
            // empty setter discards assigned values.
            get => TenantId != 0 ? ActiveDirectoryDelegationControl.Tenant.id : 0;
            set { }
        }

        public virtual int ScopeId
        {
            // The tenant id is exposed as the scope only when ScopeType resolved to the tenant
            // scope; otherwise it is 0.
            get => ScopeType == ActiveDirectoryDelegationControl.Tenant.id ? TenantId : 0;
            set { }
        }

        /// <summary>
        /// Always recomputed from the entity through EntityExtension.Ids; assigned values are
        /// discarded.
        /// </summary>
        public virtual string Ids { get => EntityExtension.Ids(this); set { } }

        public virtual int AccountExpiresStatus { get; set; }

        public virtual bool bitLockerIsenable { get; set; }
        public virtual bool isManaged { get; set; }
        public virtual string siDHistory { get; set; }
        public virtual int MachineTypeId { get; set; }
        public virtual string MachineType { get; set; }
        public virtual string lastKnownParent { get; set; }
        public virtual string memberOfNames { get; set; }
        public virtual bool isServiceAccount { get; set; }
        public virtual bool isLockedOut { get; set; }

        /// <summary>
        /// Post-increment: after UpdateMachineId sets the counter to 8, this returns 8 and the next
        /// call returns 9.
        /// </summary>
        public static int GetMachineId()
        {
            return machineId++;
        }

        public static ADComputers Get(int tenantId, string objectGuid)
        {
            try
            {
                // A miss on either the tenant or the GUID triggers a full reload from the database
                // before the lookup.
                if (!adComputers.ContainsKey(tenantId) || !adComputers[tenantId].ContainsKey(objectGuid)) Initialize();

                // If the key is still absent after reloading, the indexer throws, the catch logs
                // both keys, and null is returned.
                return adComputers[tenantId][objectGuid];
            }
            catch (Exception e)
            {
                Log.Exception(e, $"{tenantId} and {objectGuid}");
            }

            return default;
        }

        public static ADComputers GetComputersByMachineId(int machineId)
        {
            try
            {
                // Same reload-on-miss rule as Get; an id absent even after reloading is logged and
                // returns null.
                if (adComputersByMachineId.NotContainsKey(machineId)) Initialize();

                return adComputersByMachineId[machineId];
            }
            catch (Exception e)
            {
                Log.Exception(e, $"{machineId}");
            }

            return default;
        }

        /// <summary>
        /// For each search result, finds or creates the stored row for its object GUID under the
        /// domain's tenant, fills it from the result's attributes, and queues it for one bulk
        /// write. The static lookups are not touched here; later Get calls pick up new rows through
        /// their reload on a miss.
        /// </summary>
        public static void updateComputer(List<SearchResult> results, int domainid, Dictionary<string, Attributes> attributeDetails, bool bitlookerFlow = false, bool isCookiesFlow = false)
        {
            // The domain row is deep-copied from the table cache, and its id is used as the tenant
            // id both in every query and on inserted rows.
            var domBase = TableCache.Get<ADDomains>(domainid.ToString()).DeepCopy();
            var tenantFilter = ScopeInfoCache<AdTenantInfo>.Get(domainid, false);
            try
            {
                var adaccMach = new List<ADComputers>();
                foreach (SearchResult result in results)
                {
                    // The GUID is built from the first raw byte value of the object GUID
                    // attribute.
                    var GuidData = new Guid(((byte[])result.Properties[ADCommonFunctions.oguidAttri][0]));
                    var computers = DBService.GetSession().CreateCriteria<ADComputers>().Add
                        (Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domBase.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, GuidData)))
                        .List<ADComputers>();

                    bool isNew = false;

                    // A GUID with no stored row gets a stub insert carrying a fresh machine id,
                    // and is then queried again so the loop continues with the stored instance.
                    if (computers.Count == 0)
                    {
                        isNew = true;
                        ADComputers newComputer = new ADComputers
                        {
                            TenantId = domBase.id,
                            ObjectGuid = GuidData,
                            MachineId = GetMachineId()
                        };
                        DBService.Insert(newComputer);
                        computers = DBService.GetSession().CreateCriteria<ADComputers>().Add
                            (Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, domBase.id), Restrictions.Eq(ADCommonFunctions.oguidAttri, GuidData)))
                            .List<ADComputers>();
                    }
                    ADComputers computer = computers.FirstOrDefault();
                    // This deep copy is taken before any attribute is applied; it serves as the
                    // "before" side of the audit delta.
                    ADComputers oldComputer = computer.DeepCopy();
                    // The result path and domain distinguished name give two strings: index 0 is
                    // stored as OU and index 1 as OUParent.
                    string[] oup = (string[])ADCommonFunctions.PrepereOUwithADSPathHelp((result.Path.ToString()), domBase.DistinguishedName);
                    computer.OU = oup[0];
                    computer.OUParent = oup[1];
                    // Copies the requested attribute values from the search result onto the row
                    // under the "Computer" object class; the returned object is what gets written.
                    var updated = (ADComputers)ADCommonFunctions.updateObjectClassValueDB<ADComputers>(result, attributeDetails, computer, domainid, "Computer", isCookiesFlow);
                    
                    // The cookies flow refreshes accidental-deletion protection and the parent
                    // container GUID, while the other flow recomputes only the lockout state.
                    if (isCookiesFlow)
                    {
                        updated.isProtectAccidentalDeletion = ADObjectTransformer.updateAccidentalDeletion(result, domainid, GuidData, "computer");
                        try
                        {
                            // Both directory entries are disposed after the parent's GUID is read.
                            using (var entry = result.GetDirectoryEntry())
                            using (var parentEntry = entry.Parent)
                                updated.ParentId = parentEntry.Guid;
                        }
                        catch
                        {
                            // Any failure while binding the entry or its parent leaves ParentId as
                            // Guid.Empty instead of aborting the batch.
                            updated.ParentId = Guid.Empty;
                        }
                    }
                    else
                        updated.isLockedOut = ADObjectTransformer.IsLockedOut(domBase, GuidData, "computer", tenantFilter, result);

                    // Every computer written here is marked unmanaged, whatever was stored before.
                    updated.isManaged = false;
                    adaccMach.Add(updated);

                    // For audit log
                    ChangeTrackPuRule.TriggerChangeTrackForDeltaPersistent(new Dictionary<string, object>(), oldComputer, computer, typeof(ADComputers), AuditDataModule.AD, isNew);
                }
                // Changes are written in one bulk call after the loop, so an exception mid-loop
                // leaves earlier computers unsaved, except for rows already inserted as new. Each is
                // an update of its stored row.
                DBService.BulkInsertOrUpdate(adaccMach, true, true);

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Seeds the counter to one above the highest stored machine id, or to 1 when there are no
        /// rows; for example, stored ids 3 and 7 give 8. It reads every row, not one tenant's rows.
        /// </summary>
        public static void UpdateMachineId()
        {
            List<ADComputers> adComputers = DBService.FetchDatabaseItems<ADComputers>().ToList<ADComputers>();

            if (adComputers.Count > 0)
            {
                machineId = (adComputers.Select(x => x.MachineId).ToList().Max()) + 1;
            }
            else
            {
                machineId = 1;
            }
        }

        /// <summary>
        /// Reclassifies every stored computer of one tenant, writing both the numeric type and its
        /// display text. A matching ADComputersEntity row found by tenant and machine id also gets
        /// the numeric type.
        /// </summary>
        public static void UpdateMachineType(int tenantId)
        {
            IList<ADComputers> adComputersList = DBService.GetSession()
                .CreateCriteria<ADComputers>()
                .Add(Restrictions.Eq("TenantId", tenantId))
                .List<ADComputers>();

            foreach (ADComputers com in adComputersList)
            {
                try
                {
                    // The companion entity is looked up before classification; when none exists,
                    // only the computer row is updated.
                    var comPersistent = DBService.GetSession().CreateCriteria<ADComputersEntity>().Add(Restrictions.And(
                                Restrictions.Eq("TenantId", tenantId), Restrictions.Eq("MachineId", com.MachineId)))
                                .List<ADComputersEntity>().FirstOrDefault();

                    // Deleted rows take DeletedObject whatever their flags; the other branches
                    // apply only to rows that are not deleted.
                    if (!com.isDeleted)
                    {
                        // ServerTrustAccount is checked first, so a row with both trust flags set
                        // is classed as a domain controller.
                        if (com.ServerTrustAccount)
                        {
                            com.MachineTypeId = (int)ComputerMachineType.DomainController;
                        }
                        else if (com.WorkstationTrustAccount && !string.IsNullOrWhiteSpace(com.OperatingSystem))
                        {
                            // Contains is case-sensitive, so an operating system such as "Windows
                            // Server 2019" makes a member server, while any other non-blank text
                            // makes a workstation; a blank operating system falls through to
                            // Unknown.
                            if (com.OperatingSystem.Contains("Server"))
                            {
                                com.MachineTypeId = (int)ComputerMachineType.MemberServer;
                            }
                            else
                            {
                                com.MachineTypeId = (int)ComputerMachineType.Workstation;
                            }
                        }
                        else
                        {
                            com.MachineTypeId = (int)ComputerMachineType.Unknown;
                        }
                    }
                    else
                    {
                        com.MachineTypeId = (int)ComputerMachineType.DeletedObject;
                    }
                    if (comPersistent != null)
                    {
                        comPersistent.MachineType = com.MachineTypeId;
                        DBService.Update(comPersistent, true);
                    }
                    // The regex puts a space before each capital letter that follows a word
                    // character, so "MemberServer" becomes "Member Server" and "DomainController"
                    // becomes "Domain Controller".
                    com.MachineType = Regex.Replace(((ComputerMachineType)com.MachineTypeId).ToString(), @"(\B[A-Z])", " $1");
                    DBService.Update(com, true);
                }
                catch (Exception e)
                {
                    // A failure on one computer is logged at info level and the loop moves on to
                    // the next, so earlier updates stay written.
                    Log.Info(e.ToString());
                }
            }
        }
    }
}
