/*
 * Maps the ADComputers entity to its database table with NHibernate by-code mapping, and creates
 * that table's indexes. The table name comes from ADDirectoryObject.GetTableName and is held in a
 * static field, so the mapping and CreateIndexes always use the same table. CreateIndexes runs its
 * index builds through a BatchExecutionTracker, which decides which builds are still pending. The
 * mapping constructor sets up a composite key, explicit lengths on long text columns, a jsonb
 * column for service principal names, and CLOB storage for two large string properties.
 */
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Configurations;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{


    /// <summary>
    /// NHibernate builds this class when the session factory is configured, so every mapping call
    /// runs once in its constructor.
    /// </summary>
    public class ADComputerMap : ClassMapping<ADComputers>
    {
        /// <summary>
        /// Returns true when no index task is left pending, either before any work starts or after
        /// the tracker has run the three builds.
        /// </summary>
        public static bool CreateIndexes()
        {
            // The tracker key names this table's index batch, and the tracker uses it to find
            // tasks that are still pending.
            var batchExecutionTracker = new BatchExecutionTracker("AD_DBIndex_ADComputers");

            // If the tracker reports no pending task, the method returns at once and no index is
            // built again.
            if (!batchExecutionTracker.HasAnyPendingTask()) return true;

            // Builds a case-insensitive lookup index on the expression lower(column), where the
            // column is the Name property converted from camel case to underscore case; the task
            // key is the table name plus "_name".
            batchExecutionTracker.Execute(tableName + "_name", () =>
            DBService.CreateIndex(tableName, new List<string>() { "lower(" + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(ADComputers.Name)) + ")" }, "indx_2_name_lower", false, null, "BTree"), 0);

            // Same pattern for SamAccountName, so searches on the lower-cased account name can use
            // the index named indx_1_sam_account_name_lower.
            batchExecutionTracker.Execute(tableName + "_sam_account_name", () =>
            DBService.CreateIndex(tableName, new List<string>() { "lower(" + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(ADComputers.SamAccountName)) + ")" }, "indx_1_sam_account_name_lower", false, null, "BTree"), 0);

            // A plain BTree index on the machine id column; a null index name is passed here, and
            // the ?? "" keeps a null column name out of the list.
            batchExecutionTracker.Execute(tableName + "_machine_id", () =>
            DBService.CreateIndex(tableName, new List<string>() { Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(nameof(ADComputers.MachineId)) ?? "" }, null, false, null, "BTree"), 0);

            // Marks the batch finished, and only then is the pending state read back, so the
            // result covers all three builds.
            batchExecutionTracker.Done();

            // Any build still pending makes the status false; the caller gets that value, and it
            // is also logged.
            bool status = !batchExecutionTracker.HasAnyPendingTask();

            Zalmevan.Common.Utils.Log.Info($"DBIndex Status: {status}");
            return status;
        }

        /// <summary>
        /// Public, static and writable; it is set once when the class is first used, and both the
        /// mapping and CreateIndexes read it, so changing it moves both to another table.
        /// </summary>
        public static string tableName = ADDirectoryObject.GetTableName(typeof(ADComputers));
        public ADComputerMap()
        {
            Table(tableName);

            // Rows are keyed by tenant, object GUID and machine id together, so the same directory
            // object can be stored once per tenant and machine.
            ComposedId((map) =>
            {
                map.Property(p => p.TenantId);
                map.Property(p => p.ObjectGuid);
                map.Property(p => p.MachineId);
            });

            // The free-text directory attributes get an explicit length of 4001; properties with
            // no length keep NHibernate's default.
            Property(p => p.Name, mapping => mapping.Length(4001));
            Property(x => x.ObjectClass, mapping => mapping.Length(4001));
            Property(p => p.ParentId);
            Property(p => p.AdsPath, mapping => mapping.Length(4001));
            Property(p => p.OU, mapping => mapping.Length(4001));
            Property(p => p.OUParent, mapping => mapping.Length(4001));
            Property(p => p.WhenCreated);
            Property(p => p.DisplayName, mapping => mapping.Length(4001));
            Property(p => p.SamAccountName, mapping => mapping.Length(4001));
            Property(p => p.DnsHostName);
            Property(p => p.PwdLastSet);
            Property(p => p.SamAccountType);
            Property(p => p.CountryCode);
            Property(p => p.LastlogonTimestamp);
            Property(p => p.OperatingSystemVersion);
            Property(p => p.ObjectSid);
            Property(p => p.AccountExpires);
            Property(p => p.UserAccountControl);
            // The string array is stored as JSON through JsonType in a jsonb column named
            // service_principal_name_json.
            Property(p => p.ServicePrincipalName, map =>
            {
                map.Type<JsonType<string[]>>();
                map.Column(col =>
                {
                    col.Name("service_principal_name_json");
                    col.SqlType("jsonb");
                });
            });
            // The blob form of the same attribute keeps the plain column name
            // service_principal_name, so the two forms never share a column.
            Property(p => p.ServicePrincipalNameBlob, map => map.Column("service_principal_name"));
            Property(p => p.OperatingSystem);
            Property(p => p.ScriptPath);
            Property(p => p.Description, mapping => mapping.Length(4001));
            Property(p => p.UserworkStations);
            Property(p => p.HomeDrive);
            Property(p => p.Comment);
            Property(p => p.ProfilePath, mapping => mapping.Length(4001));
            Property(p => p.LogonHours);
            // Stored as a string CLOB rather than a length-limited string column.
            Property(p => p.decodeStrLogonHours, map => map.Type(NHibernate.NHibernateUtil.StringClob));
            Property(p => p.AccountDisabled);
            Property(p => p.TrustedToAuthForDelegation);
            Property(p => p.DontReqPreAuth);
            Property(p => p.UseDesKeyOnly);
            Property(p => p.NotDelegated);
            Property(p => p.TrustedForDelegation);
            Property(p => p.SmartCardRequired);
            Property(p => p.mnsLogonAccount);
            Property(p => p.DontExpirePassword);
            Property(p => p.ServerTrustAccount);
            Property(p => p.WorkstationTrustAccount);
            Property(p => p.InterDomainTrustAccount);
            Property(p => p.NormalAccount);
            Property(p => p.TempDuplicateAccount);
            Property(p => p.EncryptedTextPasswordAllowed);
            Property(p => p.PasswdCantChange);
            Property(p => p.PasswDnotReqd);
            Property(p => p.HomeDirRequired);
            Property(p => p.Script);
            Property(p => p.ParentGuid);
            Property(p => p.ntSecurityDescriptor);
            Property(p => p.rawSecuritydescriptor);
            Property(p => p.HomeDirectory);
            Property(p => p.lastLogon);
            Property(p => p.badPasswordTime);
            Property(p => p.whenChanged);
            Property(p => p.BadPwdCount);
            Property(p => p.LogonCount);
            Property(p => p.DistinguishedName, mapping => mapping.Length(4001));
            Property(p => p.msRadiusCallBackNumber);
            Property(p => p.msradius_framedinterfaceid);
            Property(p => p.msRadiusFramedIpAddress);
            Property(p => p.msradius_framedipv6prefix);
            Property(p => p.msNpAllowDialin);
            Property(p => p.msNPSavedCallingStationID);
            Property(p => p.msRADIUSFramedRoute);
            Property(p => p.MsRADIUS_FramedIpv6Route);
            Property(p => p.msNPCallingStationID);			
            Property(p => p.isDeleted);
            Property(p => p.Location);
            Property(p => p.ManagedBy);
            // Delegation targets are also mapped as a string CLOB, like the decoded logon hours.
            Property(p => p.msDS_AllowedToDelegateTo, map => map.Type(NHibernate.NHibernateUtil.StringClob));
            Property(p => p.operatingSystemServicePack);
            Property(p => p.msLAPS_PasswordExpirationTime);
            Property(p => p.ms_Mcs_AdmPwd);
            Property(p => p.bitLockerIsenable);
            Property(p => p.isInAnyGroup);
            Property(p => p.LastlogonTimestampInDaysCount);
            Property(p => p.PwdLastSetInDaysCount);
            Property(p => p.WhenCreatedInDaysCount);
            Property(p => p.lastLogonInDaysCount);
            Property(p => p.badPasswordTimeInDaysCount);
            Property(p => p.whenChangedInDaysCount);
            Property(p => p.msLAPS_PasswordExpirationTimeInDaysCount);
			Property(p => p.isProtectAccidentalDeletion);
            Property(p => p.primaryGroupName);
            Property(p => p.PrimaryGroupid);
            Property(p => p.siDHistory, mapping => mapping.Length(4001));
            Property(p => p.MachineTypeId);
            Property(p => p.MachineType);
            Property(p => p.memberOf);
            Property(p => p.isManaged);
            Property(p => p.memberOfNames,mapping => mapping.Length(4001));
            Property(p => p.msDS_SiteName);
            Property(p => p.lastKnownParent);
            Property(p => p.AccountExpiresStatus);
            Property(p => p.UserAccountControl);
            Property(p => p.isServiceAccount);
            Property(P => P.osMajorVersion);
            Property(P => P.isLockedOut);
        }
    }
}
