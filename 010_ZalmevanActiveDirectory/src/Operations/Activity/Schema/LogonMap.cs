/*
 * Maps the Logon audit record to its own table as an NHibernate joined subclass, joined to its
 * parent record row through a five-column key, with each Logon property stored as a column. The
 * constructor builds the mapping. The static CreateIndexes is a separate step that adds an index
 * on the target-user-name column through a BatchExecutionTracker. Both read the shared static
 * tableName, so the index lands on the table the mapping writes to.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class LogonMap : JoinedSubclassMapping<Logon>
    {
        /// <summary>
        /// Built from the class name in underscore case with an "ad_audit_" prefix. The field is
        /// public and writable, and both the constructor and CreateIndexes read it, so changing it
        /// moves both the mapping and the index.
        /// </summary>
        public static string tableName = $"ad_audit_{StringUtil.CamelCaseToUnderscroreCase(nameof(Logon))}";

        #region Map Properties
        public LogonMap()
        {
            Table(tableName);
            Key(k =>
            {
                // The key repeats the parent's composite identity (tenant, machine, computer,
                // event ID, event record ID), so each Logon row joins to one parent row by those
                // five values.
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("MachineId"), c3 => c3.Name("Computer"), c4 => c4.Name("EventID"), c5 => c5.Name("EventRecordID"));
                k.NotNullable(true);
                // With cascade on delete, the database itself removes the Logon row when the
                // matching parent row is deleted.
                k.OnDelete(NHibernate.Mapping.ByCode.OnDeleteAction.Cascade);
                k.Unique(true);
                k.Update(true);
            });

            Property(p => p.TargetUserSid);
            Property(p => p.T_TargetUserSid);
            // Only a few name and list columns here set a length of 4001, and every other property
            // keeps the default mapping length. A longer value in one of those needs its own
            // Length setting here.
            Property(p => p.TargetUserName, mapping => { mapping.Length(4001); });
            Property(p => p.TargetDomainName);
            Property(p => p.T_TargetLogonId);
            Property(p => p.TargetLogonGuid);
            Property(p => p.TargetServerName);
            Property(p => p.TargetInfo);

            Property(p => p.SubjectUserSid);
            Property(p => p.T_SubjectUserSid);
            Property(p => p.SubjectUserName, mapping => { mapping.Length(4001); });
            Property(p => p.SubjectDomainName);
            Property(p => p.T_SubjectLogonId);

            Property(p => p.Status);
            Property(p => p.T_Status);
            Property(p => p.StatusValue, mapping => mapping.Length(4001));
            Property(p => p.FailureReason);
            Property(p => p.T_FailureReason);
            Property(p => p.SubStatus);
            Property(p => p.T_SubStatus);
            Property(p => p.SubStatusValue, mapping => mapping.Length(4001));

            Property(p => p.LogonType);
            Property(p => p.LogonProcessName);
            Property(p => p.AuthenticationPackageName);
            Property(p => p.WorkstationName);
            Property(p => p.LogonGuid);
            Property(p => p.TransmittedServices);
            Property(p => p.LmPackageName);
            Property(p => p.KeyLength);
            Property(p => p.T_ProcessId);
            Property(p => p.ProcessName);
            Property(p => p.IpAddress);
            Property(p => p.IpPort);

            Property(p => p.ImpersonationLevel);
            Property(p => p.T_ImpersonationLevel);
            Property(p => p.RestrictedAdminMode);
            Property(p => p.T_RestrictedAdminMode);
            Property(p => p.TargetOutboundUserName);
            Property(p => p.TargetOutboundDomainName);
            Property(p => p.VirtualAccount);
            Property(p => p.T_VirtualAccount);
            Property(p => p.T_TargetLinkedLogonId);
            Property(p => p.ElevatedToken);
            Property(p => p.T_ElevatedToken);

            Property(p => p.TdoType);
            Property(p => p.TdoDirection);
            Property(p => p.TdoAttributes);
            Property(p => p.TdoSid);
            Property(p => p.SidList, mapping => mapping.Length(4001));
            Property(p => p.T_SidList, mapping => mapping.Length(4001));

            Property(p => p.AuthenticationPackage);
            Property(p => p.RequestType);
            Property(p => p.AccountName, mapping => { mapping.Length(4001); });
            Property(p => p.AccountDomain);
            Property(p => p.LogonID);
            Property(p => p.SessionName);
            Property(p => p.SessionId);
            Property(p => p.ClientName);
            Property(p => p.ClientAddress);
            Property(p => p.Package);
            Property(p => p.UserUPN);
            Property(p => p.TargetServer);

            Property(p => p.CredType);
            Property(p => p.T_CredType);
            Property(p => p.NoLogonServerAvailable);

            #region Logon Reason Codes
            Property(p => p.BadUsername);
            Property(p => p.BadPassword);
            Property(p => p.OutsideLogonHours);
            Property(p => p.UnauthorizedWorkstation);
            Property(p => p.AccountDisabled);
            Property(p => p.NoLogonRight);
            Property(p => p.AccountExpired);
            Property(p => p.Others);
            #endregion

            Property(p => p.T_TargetUserName, mapping => { mapping.Length(4001); });
            Property(p => p.T_TargetDomainName);

            Property(p => p.LockoutReason);
            Property(p => p.PasswordExpired);
            Property(p => p.AccountLockout);

            Property(p => p.T_TargetUserNameOnly);
        }
        #endregion
        #region Create Indexes
        public static bool CreateIndexes()
        {
            // The tracker is found by the name "AD_DBIndex_Logon". When it reports nothing
            // pending, the index work counts as already done and the method returns true without
            // running any step.
            BatchExecutionTracker batchExecutionTracker = new BatchExecutionTracker("AD_DBIndex_Logon", false);
            if (batchExecutionTracker.HasAnyPendingTask() == false)
            {
                return true;
            }

            // Runs one step, named as the table name plus a suffix, that indexes the single column
            // derived from T_TargetUserName with the same underscore conversion the mapping uses.
            batchExecutionTracker.Execute(tableName + "_t_target_user_name", () => DBService.CreateIndex(tableName, new System.Collections.Generic.List<string>() { StringUtil.CamelCaseToUnderscroreCase(nameof(Logon.T_TargetUserName)) }));

            batchExecutionTracker.Done(false, false);

            // True only when the tracker reports no pending task after this run. Otherwise false
            // is logged and returned, so a caller can run it again later.
            var indexCreationFlag = batchExecutionTracker.HasAnyPendingTask() == false;
            Log.Info($"DBIndex Status: {indexCreationFlag}");
            return indexCreationFlag;
        }
        #endregion
    }
}
