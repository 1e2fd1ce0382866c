/*
 * Runs the one-time upgrade tasks for the Active Directory plugin in two phases. DoPreLoadPatch
 * and DoPatch each check a shared static BatchExecutionTracker for pending work, then hand it
 * named task methods in a fixed order. The pre-load phase removes duplicate firewall rules from a
 * policy store on each stored domain's controller through remote PowerShell. It also adds foreign
 * keys from the audit detail tables to the audit record table, but only while that table is empty.
 * The main phase changes the user table's proxy_addresses column to text. Each task reports a bool
 * to the tracker, and DoPatch finally records the tracker's serialized state as an app event.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Cfg;
using Newtonsoft.Json;
using System.Management.Automation;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalmevan.ActiveDirectory.Helpers.Patch
{
    /// <summary>
    /// Stateless apart from the two static fields, so both phases and every task share one tracker
    /// and one patch id per process.
    /// </summary>
    public class ActiveDirectory_Version_6000_to_6001
    {
        /// <summary>
        /// Created once in the static constructor and used by NoPatch, DoPreLoadPatch and DoPatch
        /// alike, so pending-task checks and executions in both phases go through the same
        /// instance.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;
        /// <summary>
        /// Also prefixes the error app-event keys written by the tasks, such as patchId +
        /// "-DeleteFireWallRules-Err", so failures can be traced back to this patch.
        /// </summary>
        private static string patchId;

        static ActiveDirectory_Version_6000_to_6001()
        {
            // Built from the installed product version and the plugin name, so a different product
            // version yields a different id and therefore a different tracker.
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.ActiveDirectory.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        /// <summary>
        /// Forwards straight to the shared tracker without running any task method.
        /// </summary>
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            // The whole phase, including its log line, is skipped when the tracker reports no
            // pending task.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");

                    // DO NOT CHANGE Batch Task EXECUTION SEQUENCE - APPEND THE NEW METHOD DOWN TO PROCESS METHOD
                    _batchExecutionTracker.Execute(nameof(SamplePatchFunction), SamplePatchFunction);
                    // This task only starts background work and returns true once that work is
                    // queued, so the tracker sees success even if the firewall cleanup later
                    // fails.
                    _batchExecutionTracker.Execute(nameof(DeleteFireWallRules), DeleteFireWallRules);
                    _batchExecutionTracker.Execute(nameof(ForeignKeyCreationIfMissedDuringSchemaUpdate), ForeignKeyCreationIfMissedDuringSchemaUpdate, 3); //Retry 3 times if error occurs
                }
                catch (Exception ex)
                {
                    // An exception escaping Execute aborts the rest of this phase's sequence; it
                    // is logged and swallowed so the caller continues.
                    Log.Exception(ex, " ");
                }
            }
        }
        /// <summary>
        /// Runs the main-phase tasks, then always closes out the tracker and publishes its state,
        /// even when a task throws.
        /// </summary>
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");

                    // DO NOT CHANGE Batch Task EXECUTION SEQUENCE - APPEND THE NEW METHOD DOWN TO PROCESS METHOD
                    _batchExecutionTracker.Execute(nameof(SamplePatchFunction), SamplePatchFunction);
                    _batchExecutionTracker.Execute(nameof(UpdateColumTypeForProxyAddress), UpdateColumTypeForProxyAddress);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, null);
                }
                finally
                {
                    // Placed in finally so the tracker is marked done and its status is recorded
                    // whether or not the task sequence completed.
                    _batchExecutionTracker.Done(true, false);
                    // Json.NET serializes the tracker object itself, and the result is stored
                    // under the key productVersion + "-UpdateStatus-Batch".
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }
        // Below is just a sample method for reference!!
        public static bool SamplePatchFunction()
        {
            // Placeholder task that always reports success, so running it has no effect beyond the
            // tracker's bookkeeping.
            return true;
        }
        /// <summary>
        /// Returns false only if queuing the background task itself throws; everything that happens
        /// per domain is reported only through logs and the error app event.
        /// </summary>
        public static bool DeleteFireWallRules()
        {
            try
            {
                // Appended to each domain's distinguished name to form the policy store argument;
                // for example, DC=example,DC=com becomes DC=example,DC=com followed by a backslash
                // and this name.
                string gpoName = "ZalmeVanAuditor";
                // The task is not awaited, so the method returns before any domain is processed,
                // and exceptions inside it never reach the outer catch.
                Task.Run(() =>
                {
                    try
                    {
                        List<ADDomains> adDomains = DBService.FetchDatabaseItems<ADDomains>(null, null, 1000).ToList();
                        if (adDomains != null)
                        {
                            foreach (ADDomains adDomain in adDomains)
                            {
                                // Domains without a stored user name are skipped, since the remote
                                // call needs a credential built from the user name and password.
                                if (adDomain.UserName != null)
                                {
                                    Log.Info("Deleting Firewalls in " + adDomain.DistinguishedName+" using "+ adDomain.dcName);
                                    // The stored password is decrypted and converted to a
                                    // SecureString because the script builds a PSCredential from
                                    // it.
                                    var securePassword = ADCommonFunctions.PasswordToSecureString(SecurityHelper.Decrypt(adDomain.PassWord));

                                    using (var powerShell = PowerShell.Create())
                                    {
                                        // The remote block groups the store's rules by
                                        // DisplayName, Direction and LocalPort, keeps the first
                                        // rule of each group with more than one member and removes
                                        // the rest. For example, three rules sharing all three
                                        // values lose two. When no group has duplicates, the block
                                        // exits with 1. Braces are doubled because this is an
                                        // interpolated C# string.
                                        string remote_cmdlet = $@"
                                     param(
                                          [string]$username,
                                          [SecureString]$securePassword,
                                          [string]$policyStore,
                                          [string]$computerName
                                     )
                                     $cred = New-Object System.Management.Automation.PSCredential ($username, $securePassword)
                                     $script ={{
                                         param([string]$policyStore)
                                         $allRules = Get-NetFirewallRule -PolicyStore $policyStore
                                         $groupedRules = $allRules | Group-Object -Property DisplayName, Direction, LocalPort | Where-Object {{$_.Count -gt 1}}
                                         if ($groupedRules.Count -eq 0) {{
                                             exit 1
                                         }} else {{
                                             foreach ($group in $groupedRules) {{
                                                 $rulesToDelete = $group.Group | Select-Object -Skip 1
                                                 foreach ($rule in $rulesToDelete) {{
                                                     Remove-NetFirewallRule -InputObject $rule -Confirm:$false
                                                 }}
                                             }}
                                         }}
                                     }}
                                     $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                                     Invoke-Command -ComputerName $computerName -ScriptBlock $script -ArgumentList $policyStore -Credential $cred -Authentication Negotiate -SessionOption $SessionOption ";

                                        // User name, password, store path and controller name are
                                        // bound as script parameters instead of being spliced into
                                        // the script text.
                                        powerShell.AddScript(remote_cmdlet).AddParameter("username", adDomain.UserName).AddParameter("securePassword", securePassword)
                                            .AddParameter("policyStore", adDomain.DistinguishedName + "\\" + gpoName).AddParameter("computerName", adDomain.dcName);

                                        // Invoke blocks this background thread until the remote
                                        // command finishes.
                                        var psObject = powerShell.Invoke();

                                        // When any error record exists, the errors are logged one
                                        // per line and the output objects are not logged at all.
                                        if (powerShell.Streams.Error.Count > 0)
                                        {
                                            var errors = new StringBuilder();
                                            foreach (var error in powerShell.Streams.Error)
                                            {
                                                errors.AppendLine($"{error.Exception.Message}    {error.FullyQualifiedErrorId}    {error.CategoryInfo.ToString()}");
                                            }
                                            Log.Error(errors.ToString());
                                        }
                                        else
                                        {
                                            foreach (PSObject outputItem in psObject)
                                            {
                                                Log.Info(outputItem.ToString());
                                            }
                                        }
                                    }
                                }
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        Tracker.UpdateAppEvent(patchId + "-DeleteFireWallRules-Err", ex.Message);
                        Log.Exception(ex, null);
                    }

                });
            }
            catch (Exception ex)
            {
                Tracker.UpdateAppEvent(patchId + "-DeleteFireWallRules-Err", ex.Message);
                Log.Exception(ex, null);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Adds cascade-delete foreign keys from each audit detail table to the audit record table.
        /// It runs only when that table holds no rows, and returns false only on a failed probe or
        /// an unexpected exception.
        /// </summary>
        public static bool ForeignKeyCreationIfMissedDuringSchemaUpdate()
        {
            bool foreignKeyCreationSuccess = true;
            try
            {
                try
                {
                    using (var session = DBService.GetSession(false))
                    {
                        // Probes for a single row; any existing audit data makes the batch skip
                        // all DDL and still report success.
                        var existingData = session.CreateCriteria<Operations.Activity.Schema.ActiveDirectoryAuditRecord>().SetMaxResults(1).List<Operations.Activity.Schema.ActiveDirectoryAuditRecord>();
                        if (existingData.Count > 0)
                        {
                            Log.Info("ForeignKeyCreationIfMissedDuringSchemaUpdate batch skipped; ActiveDirectoryAuditRecord contains data");
                            return true;

                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Error during fetch data in ActiveDirectoryAuditRecord");
                    // If the probe itself fails, no constraint is attempted and the tracker
                    // receives false.
                    return false;
                }

                // Each of the 33 statements links a detail table to the audit record table by the
                // five-column key TenantId, MachineId, Computer, EventID and EventRecordID. On
                // delete cascade means that removing an audit record also removes its matching
                // detail rows.
                var addFK = new[]{

                    "alter table ad_audit_audit_policy_change add constraint FK_D07F63A1 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_authentication_policy_change add constraint FK_F31BB2E4 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_credential_validation add constraint FK_C2D145D0 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_detailed_file_share add constraint FK_21A4A348 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_directory_service_access add constraint FK_9525551D foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_directory_service_replication add constraint FK_9308B9C3 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_dns_server_service add constraint FK_5533D75F foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_dpapi_activity add constraint FK_424D419 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_file_share add constraint FK_816E59E foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_file_system add constraint FK_85D96602 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_general add constraint FK_DEDA05B2 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_group_management add constraint FK_1F545EC1 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_group_membership add constraint FK_E54D76A1 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_ipsec_main_mode add constraint FK_435177C foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_kerberos_authentication_service add constraint FK_A641E2A4 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_knowledge_consistency_checker add constraint FK_EC3EDA2C foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_logoff add constraint FK_D5E02C68 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_logon add constraint FK_7D93682 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_mpssvc_rule_level_policy_change add constraint FK_A3C8E339 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_netlogon add constraint FK_AFABCA03 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_network_policy_server add constraint FK_B9D72EF5 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_other_account_management add constraint FK_50F6D0BE foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_other_events add constraint FK_339CE974 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_other_object_access add constraint FK_84FAFC1D foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_powershell add constraint FK_BA97F4CA foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_process_creation add constraint FK_AD05F3A6 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_security_state_change add constraint FK_BACCB508 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_security_system_extension add constraint FK_4C2A702D foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_sensitive_privilege_use add constraint FK_F12F4A47 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_service_control_manager add constraint FK_7913C7A4 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_special_logon add constraint FK_7A7C4687 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_system_integrity add constraint FK_C190ED14 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;",
                    "alter table ad_audit_user_account_management add constraint FK_DB556C12 foreign key(TenantId, MachineId, Computer, EventID, EventRecordID) references ad_audit_active_directory_audit_record on delete cascade;"
                    };

                Log.Info("Executing FK Creation in Active Directory");
                using (var session = DBService.GetSession(true))
                {
                    // Every statement has its own try, so a failure on one table does not stop the
                    // remaining tables from getting their constraint.
                    foreach (var sqlCmd in addFK)
                    {
                        try
                        {
                            session.CreateSQLQuery(sqlCmd).ExecuteUpdate();
                        }
                        catch (NHibernate.Exceptions.GenericADOException ex)
                        {
                            // SQLSTATE 42710 is PostgreSQL's duplicate_object code, raised when
                            // the constraint already exists, so a rerun passes over constraints
                            // added earlier.
                            if (ex.InnerException is Npgsql.PostgresException pgEx &&
                                pgEx.SqlState == "42710")
                            {
                                Log.Warn("Foreign-key constraint already exists; skipping SQL: " + sqlCmd);
                            }
                            else
                            {
                                // Other wrapped database errors are only logged as warnings and
                                // leave the result true; only exceptions of other types set it to
                                // false.
                                Log.Warn(ex.ToJsonString() + " Exeception during ActiveDirectory Foriegn key Creation");
                            }
                        }
                        catch (Exception ex)
                        {
                            foreignKeyCreationSuccess = false;
                            Log.Exception(ex, "Failed executing SQL: " + sqlCmd);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-statement handling, such as opening the
                // session, and reports false.
                foreignKeyCreationSuccess = false;
                Log.Exception(ex, null);
            }
            return foreignKeyCreationSuccess;
        }

        /// <summary>
        /// Changes the ADUsers proxy_addresses column type to text, returning true on success;
        /// failures are recorded as an app event and reported as false.
        /// </summary>
        public static bool UpdateColumTypeForProxyAddress()
        {
            try
            {
                Log.Info("UpdateColumTypeForProxyAddress Loading");

                List<Type> types = new List<Type>();
                types.Add(typeof(ADUsers));

                // Maps each column name to its new SQL type; here there is a single entry.
                Dictionary<string, string> columnNameAndType = new Dictionary<string, string>() { { "proxy_addresses", "text" } };

                // The column change is not run directly but passed as a callback to
                // RebuildViewsOnTable together with the ADUsers type.
                DBService.RebuildViewsOnTable(types, () => { DbPatchHelper.UpdateColumnType(typeof(ADUsers), columnNameAndType); });

                Log.Info("UpdateColumTypeForProxyAddress is Done");
                return true;
            }
            catch (Exception ex)
            {
                // The failure message is stored under patchId +
                // "-UpdateColumTypeForProxyAddress-Err" before logging, and false is returned to
                // the tracker.
                Tracker.UpdateAppEvent(patchId + "-UpdateColumTypeForProxyAddress-Err", ex.Message);
                Log.Error("UpdateColumTypeForProxyAddress Func Load Error");
                Log.Exception(ex);
                return false;
            }

        }
    }
}
