/*
 * Sets up Active Directory auditing for one stored domain in one of two ways. The first adds SACL
 * audit rules to a fixed set of directory containers. The second pushes advanced audit policy to
 * chosen computers through a dedicated group and GPO. That GPO path runs in order: ensure the
 * group exists, add the computer accounts, replicate and purge tickets, create or reuse the GPO,
 * write audit.csv into SYSVOL, set the machine extension attribute, raise the version numbers,
 * ensure the firewall rules, then force a policy refresh on the targets. Remote steps are built as
 * PowerShell text, run in-process and remoted to the domain controller, using credential XML files
 * whose paths are kept in static fields per domain id. Results come back as a success flag and a
 * message instead of exceptions, and success marks the computers as preconfigured in the database.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.ADEntities;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Controllers;
using Zalmevan.ActiveDirectory.Operations.Activity.Helper;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;
using System.Security;
using System.Text;
using DirectoryEntry = System.DirectoryServices.DirectoryEntry;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using AppEnvironment = Zalmevan.ProductCore.AppEnvironment;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Configurations
{
    [ApiController]
    [Route("activedirectory/auditPreConfig")]
    public class ADAuditPreConfiguration : ControllerBase
    {
        /// <summary>
        /// Used as both the CN and the sAMAccountName of the auditor group, and as the group given
        /// GpoApply on the GPO, so membership in this group decides which computers receive the
        /// policy.
        /// </summary>
        static string groupName = "ZalmeVanAuditor";
        /// <summary>
        /// Display name that CreateGPO searches for to detect an existing GPO, and the name passed
        /// to New-GPO and Open-NetGPO; it is read separately from groupName even though both hold
        /// the same text.
        /// </summary>
        static string gpoName = "ZalmeVanAuditor";
        /// <summary>
        /// Set by every call to createMyCredXml, and read by the script builders immediately after
        /// that call, so createMyCredXml must run before a script is interpolated. It is shared by
        /// all requests and all domains.
        /// </summary>
        public static string tempCredFile;
        /// <summary>
        /// Maps a domain id to its exported credential file, so the file is written once per domain
        /// and reused until createMyCredXml is called with isUpdateCred.
        /// </summary>
        public static Dictionary<int, string> tempCredFile1 = new Dictionary<int, string>();
        /// <summary>
        /// Runs once, before the class is first used, so the policy text and rule sets that the
        /// configure methods read are loaded before any request reaches them.
        /// </summary>
        static ADAuditPreConfiguration()
        {
            Log.Info("Initializing advanced audit policies.");
            AdvancedAuditPolicy.Load();
            ObjectLevelAuditConfig.Load();
        }

        /// <summary>
        /// The success flag is dropped and only the message is returned; an exception becomes its
        /// message text, so the caller always gets a string.
        /// </summary>
        [AcceptVerbs("GET", "POST")]
        [Route("changeAuditPolicies")]
        public string ConfigureAdvAuditPolicies(int domainId) 
        {
            try
            {
                var (success, message) = ConfigureAdvAuditPolicies1(domainId);
                return message;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return e.Message;
            }
        }

        [AcceptVerbs("GET", "POST")]
        [Route("changeObjectLevelAuditConfig")]
        public string ConfigureObjectLevelAudit(int domainId)
        {
            try
            {
                // Counts every computer in the scope, whether preconfigured or not; the list only
                // serves to refuse the request when no computer has been added at all.
                var machineCount = DBService.GetSession().CreateCriteria<ADComputersEntity>().Add(Restrictions.Eq("ScopeId", domainId)).List<ADComputersEntity>().ToList();
                if (machineCount.Count == 0)
                {
                    Log.Info("There is no machine to configure audit policy. Add machine in audit settings to configure audit policy and start audit collection.");
                    return "There is no machine to configure audit policy. Add machine in audit settings to configure audit policy and start audit collection.";
                }
                var (success, message) = ConfigureObjectLevelAudit1(domainId);
                return message;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return e.Message;
            }
        }   

        /// <summary>
        /// Adds audit rules to six containers in a fixed order: the domain root, the password
        /// settings container, the configuration and schema contexts, and the domain and forest DNS
        /// zones. The DNS zone paths are built by prefixing the default and root naming contexts.
        /// An exception at any container stops the remaining ones, and commits already made stay
        /// applied. Only after all six succeed is the service account state updated and true
        /// returned.
        /// </summary>
        public static (bool, string) ConfigureObjectLevelAudit1(int domainId)
        {
            try
            {
                // The cache key is the domain id in string form.
                var domain = TableCache.Get<ADDomains>(domainId.ToString()).DeepCopy();
                ModifySecurityDescriptor(domain, domain.DefaultNamingContext, ObjectLevelAuditConfig.objectLevelAuditConfigurations["DomainObject"]);
                ModifySecurityDescriptor(domain, "CN=Password Settings Container,CN=System," + domain.DefaultNamingContext, ObjectLevelAuditConfig.objectLevelAuditConfigurations["PasswordSettingsContainer"]);
                ModifySecurityDescriptor(domain, domain.ConfigurationNamingContext, ObjectLevelAuditConfig.objectLevelAuditConfigurations["ConfigurationObject"]);
                ModifySecurityDescriptor(domain, domain.SchemaNamingContext, ObjectLevelAuditConfig.objectLevelAuditConfigurations["SchemaObject"]);
                ModifySecurityDescriptor(domain, "CN=MicrosoftDNS,DC=DomainDNSZones," + domain.DefaultNamingContext, ObjectLevelAuditConfig.objectLevelAuditConfigurations["DomainDNSZone"]);
                ModifySecurityDescriptor(domain, "CN=MicrosoftDNS,DC=ForestDNSZones," + domain.RootDomainNamingContext, ObjectLevelAuditConfig.objectLevelAuditConfigurations["ForestDNSZone"]);
                ADServiceAccountController.update(domainId, true);
                Log.Info("Object Level Auditing Configured Successfully.");
                return (true, "Object Level Auditing Configured Successfully.");
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return (false, e.Message);
            }
        }

        /// <summary>
        /// With adComputerEntity null, every computer in the scope whose IsPreconfigured is false
        /// is targeted (bulk mode). Otherwise only the given computer is targeted. The steps are
        /// chained with short-circuit &amp;&amp;, so CreateGPO runs only after members were added,
        /// and GpUpdate runs only after the GPO setup succeeded.
        /// </summary>
        public static (bool, string) ConfigureAdvAuditPolicies1(int? domainId, ADComputersEntity adComputerEntity = null)
        {
            // Each step writes its error into this variable through an out parameter, so after the
            // chain it holds the text from whichever step ran last, which is what the failure
            // branch returns.
            string dnsHostNamesOutput;
            // Receives AddMembers' second error, the ticket-purge failure text, which later
            // decides which computers can still be marked.
            string dnsHostName1;
            try
            { 
                var domain = TableCache.Get<ADDomains>(domainId.ToString()).DeepCopy();

                var bulkConfig = false;
                string[] dnsHostNames;
                string[] dn;
                if (adComputerEntity == null) {
                    // Same filter as UpdatePreConfigStatus: only computers of this scope not yet
                    // preconfigured.
                    var machine = DBService.GetSession().CreateCriteria<ADComputersEntity>().Add(Restrictions.And(Restrictions.Eq("ScopeId", domainId), Restrictions.Eq("IsPreconfigured", false))).List<ADComputersEntity>().ToList();
                    // The two arrays are parallel by index: distinguished names feed group
                    // membership, host names feed the remoting calls.
                    dnsHostNames = machine.Select(machine => machine.DnsHostName).ToArray();
                    dn = machine.Select(machine => machine.DistinguishedName).ToArray();
                    // An empty scope is reported as success with an explanatory message, not as a
                    // failure.
                    if (machine.Count == 0)
                    {
                        Log.Info("There is no machine to configure audit policy. Add machine in audit settings to configure audit policy and start audit collection.");
                        return (true, "There is no machine to configure audit policy. Add machine in audit settings to configure audit policy and start audit collection.");
                    }
                    // In bulk mode AddMembers logs and skips a member that fails instead of
                    // aborting on the first failure.
                    bulkConfig = true;
                }
                else
                {
                    dnsHostNames = new string[] { adComputerEntity.DnsHostName };
                    dn = new string[] { adComputerEntity.DistinguishedName };
                }

                Log.Info("Configuring Advanced Audit Policies for " + domain.DistinguishedName);

                // Returns the DN of the existing auditor group, or of a newly created one.
                var groupDn = CreateGroup(domain, groupName);
                var membersAdded = AddMembers(domain, groupDn, dn, dnsHostNames, out dnsHostNamesOutput, out dnsHostName1, bulkConfig);
                if (membersAdded && CreateGPO(domain, dnsHostNames, out string gpoGuid, out string createGpoOutput, out dnsHostNamesOutput) && GpUpdate(domain, dnsHostNames, out dnsHostNamesOutput))
                {
                    Log.Info(createGpoOutput);
                    ADServiceAccountController.update(domainId.Value, true);
                    Log.Info("Audit Policy Configured Successfully.");
                    
                    // Bulk success re-queries the scope and marks every remaining unconfigured
                    // computer; single mode updates only the entity that was passed in.
                    if (bulkConfig)
                    {
                        UpdatePreConfigStatus(domain.id);
                    }
                    else
                    {
                        DBService.DynamicUpdate(adComputerEntity, entity => { entity.IsPreconfigured = true; });
                    }

                    return (true, "Advanced Audit Policy Configured Successfully.");
                }
                else
                {
                    // The failing step's text is logged as an exception so it appears in the error
                    // log.
                    Log.Exception(new Exception(dnsHostNamesOutput));
                    // Partial recovery applies only in bulk mode, when AddMembers returned false
                    // and left purge error text. That happens when the ticket purge failed after
                    // the GPO was already created.
                    if (bulkConfig && !membersAdded && !String.IsNullOrEmpty(dnsHostName1)) {
                        try
                        {
                            var machine = DBService.GetSession().CreateCriteria<ADComputersEntity>().Add(Restrictions.And(Restrictions.Eq("ScopeId", domainId), Restrictions.Eq("IsPreconfigured", false))).List<ADComputersEntity>().ToList();
                            foreach (ADComputersEntity m in machine)
                            {
                                // A computer whose host name does not occur as a substring of the
                                // purge error text is marked preconfigured. For example, if the
                                // text mentions only pc2, then pc1 and pc3 are marked and pc2
                                // stays unconfigured for a later run.
                                if (!dnsHostName1.Contains(m.DnsHostName))
                                {
                                    m.IsPreconfigured = true;
                                }
                            }
                            // The whole queried list is saved, including the entries left
                            // unchanged.
                            DBService.BulkSaveOrUpdate(machine);
                        }
                        catch (Exception t)
                        {
                            Log.Info(t.ToString());
                        }
                    }
                    return (false, dnsHostNamesOutput);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);

                // An access-denied message gets a hint about admin rights appended; every other
                // failure returns the raw message.
                if (e.Message.Contains("Access is denied."))
                {
                    return (false, e.Message + " Admin privileges required.");
                }
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Marks every computer in the scope that is still unconfigured as preconfigured in one
        /// bulk save. Errors are logged at info level and swallowed, so the caller's success result
        /// stands even if this update fails.
        /// </summary>
        public static void UpdatePreConfigStatus(int domainId)
        {
            try
            {
                var machine = DBService.GetSession().CreateCriteria<ADComputersEntity>().Add(Restrictions.And(Restrictions.Eq("ScopeId", domainId), Restrictions.Eq("IsPreconfigured", false))).List<ADComputersEntity>().ToList();
                foreach (ADComputersEntity m in machine)
                {
                    {
                        m.IsPreconfigured = true;
                    }
                }
                DBService.BulkSaveOrUpdate(machine);
            }
            catch (Exception t)
            {
                Log.Info(t.ToString());
            }
       
        }

        /// <summary>
        /// Binds to the object at the given DN, appends each rule from the list to its security
        /// descriptor, and commits once at the end.
        /// </summary>
        public static void ModifySecurityDescriptor(ADDomains domain, string objectSearchNamingContext, List<ActiveDirectoryAuditRule> newSacl)
        {
            using (var domainEntry = ADCommonFunctions.rootEntry(domain, null, objectSearchNamingContext))
            {
                // DirectoryEntry does not read or write the SACL by default; setting the Sacl mask
                // makes ObjectSecurity carry the audit rules so that AddAuditRule and
                // CommitChanges act on them.
                domainEntry.Options.SecurityMasks = SecurityMasks.Sacl;
                foreach (var auditRule in newSacl)
                {
                    domainEntry.ObjectSecurity.AddAuditRule(auditRule);
                }
                domainEntry.CommitChanges();
            }
        }

        /// <summary>
        /// Yields the GPO id in braces. An existing GPO skips creation and the audit.csv write, and
        /// the extension and version steps do nothing for it because isGpoExist is passed on. The
        /// firewall step still inspects the rules of an existing GPO. A new GPO is created on the
        /// DC, linked, permissioned and filled with the policy file before the remaining steps run.
        /// </summary>
        public static bool CreateGPO(ADDomains domain, string[] dnsHostNames, out string gpoId, out string output, out string error)
        {
            // LDAP search by display name that returns the name attribute of any matching
            // groupPolicyContainer.
            Dictionary<string, List<object>> gpoData = ActiveDirectoryAuditValueTransformer.IsADObjectExist(domain, "(&(objectClass=groupPolicyContainer)(displayName=" + gpoName + "))", "name");

            var isGpoExist = false;
            if (gpoData != null && gpoData["name"].Count > 0)
            {
                // Drops the first and last characters of the name, upper-cases the rest, and wraps
                // it in braces. For example, "{ab12-cd}" becomes "{AB12-CD}". The name must be at
                // least two characters long.
                gpoId = "{" + gpoData["name"][0].ToString().Substring(1, gpoData["name"][0].ToString().Length - 2).ToUpper() + "}";
                output = "GPO already exist.";
                error = null;
                isGpoExist = true;
                // Keeps the stored flag in line with AD: when a GPO is found but not yet flagged,
                // the flag is written to both the database and the cache.
                if (!domain.IsGpoCreated)
                {
                    domain.IsGpoCreated = true;
                    DBService.Update(domain, true);
                    TableCache.Put(domain, true);
                }
            }
            else
            {
                string createGpoScript;
                // A null UserName means the scripts run under the service's own identity;
                // otherwise the credential file is exported and then imported inside the script.
                if (domain.UserName != null)
                {
                    // Must come before the interpolation so that tempCredFile holds this domain's
                    // path.
                    createMyCredXml(domain);
                    // On the DC the script creates the GPO, links it enabled at the domain root,
                    // replaces the Authenticated Users permission with read only, and then grants
                    // apply to the auditor group, so only group members get the policy.
                    createGpoScript = $@"
                    $mycreds = Import-Clixml -Path '{tempCredFile}'
                    $script = {{ 
                        $newGpo = New-GPO -Name {gpoName} -Server '{domain.dcName}'
                        $newGpo | New-GPLink -Target '{domain.DefaultNamingContext}' -LinkEnabled Yes -Server '{domain.dcName}'
                        $newGpo | Set-GPPermission -Server '{domain.dcName}' -PermissionLevel GpoRead -TargetType Group -TargetName 'Authenticated Users' -Replace
                        $newGpo | Set-GPPermission -Server '{domain.dcName}' -PermissionLevel GpoApply -TargetName '{groupName}' -TargetType Group
                    }}
                    $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                    Invoke-Command -ComputerName {domain.dcName} -ScriptBlock $script -Credential $mycreds -Authentication Negotiate -SessionOption $SessionOption";
                }
                else
                {
                    createGpoScript = $@"
                    $script = {{ 
                        $newGpo = New-GPO -Name {gpoName} -Server '{domain.dcName}'
                        $newGpo | New-GPLink -Target '{domain.DefaultNamingContext}' -LinkEnabled Yes -Server '{domain.dcName}'
                        $newGpo | Set-GPPermission -Server '{domain.dcName}' -PermissionLevel GpoRead -TargetType Group -TargetName 'Authenticated Users' -Replace
                        $newGpo | Set-GPPermission -Server '{domain.dcName}' -PermissionLevel GpoApply -TargetName '{groupName}' -TargetType Group
                    }}
                    $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                    Invoke-Command -ComputerName {domain.dcName} -ScriptBlock $script -SessionOption $SessionOption";
                }

                // The return value is not used; success is judged from error, which
                // RunPowerShellScript fills only on failure.
                RunPowerShellScript(createGpoScript, out output, out error);

                if (string.IsNullOrWhiteSpace(error))
                {
                    // Searches again to learn the id of the GPO just created; if the search does
                    // not find it, gpoId is null for the remaining steps.
                    Dictionary<string, List<object>> gpoData1 = ActiveDirectoryAuditValueTransformer.IsADObjectExist(domain, "(&(objectClass=groupPolicyContainer)(displayName=" + gpoName + "))", "name");
                    if (gpoData1 != null && gpoData1["name"].Count > 0)
                    {
                        gpoId = "{" + gpoData1["name"][0].ToString().Substring(1, gpoData1["name"][0].ToString().Length - 2).ToUpper() + "}";
                    }else
                        gpoId = null;
                    Log.Info(output);
                    Log.Info("GPO " + gpoName + " created successfully.");
                    domain.IsGpoCreated = true;
                    DBService.Update(domain, true);
                    TableCache.Put(domain, true);

                }
                else
                {
                    gpoId = null;
                    return false;
                }
            }

            Log.Info(AdvancedAuditPolicy.advancedAuditPolicies);
            // Only a newly created GPO gets audit.csv written; the content of an existing GPO is
            // left as it is.
            if (!isGpoExist)
            {
                string AddAuditPoliciesToGPOScript;
                if (domain.UserName != null)
                {
                    createMyCredXml(domain);
                    // Writes the policy text into audit.csv under the GPO's SYSVOL folder on the
                    // DC, first creating the Audit directory if it is missing. The folder path
                    // uses domain.DistinguishedName as the domain folder and the braced gpoId as
                    // the policy folder.
                    AddAuditPoliciesToGPOScript = $@"
                    $mycreds = Import-Clixml -Path '{tempCredFile}'
                    $script = {{
                        $value = {AdvancedAuditPolicy.advancedAuditPolicies}
                        if (-not (Test-Path -Path ""C:\Windows\SYSVOL\sysvol\{domain.DistinguishedName}\Policies\{gpoId}\Machine\Microsoft\Windows NT\Audit"" -PathType Container)){{
                            New-Item -ItemType ""directory"" -Path ""C:\Windows\SYSVOL\sysvol\{domain.DistinguishedName}\Policies\{gpoId}\Machine\Microsoft\Windows NT\Audit""
                        }}
                        Set-Content -Path ""C:\Windows\SYSVOL\sysvol\{domain.DistinguishedName}\Policies\{gpoId}\Machine\Microsoft\Windows NT\Audit\audit.csv"" -Value $value
                    }}
                    $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                    Invoke-Command -ComputerName {domain.dcName} -ScriptBlock $script -Credential $mycreds -Authentication Negotiate -SessionOption $SessionOption";
                    Log.Info("script2: " + AddAuditPoliciesToGPOScript);
                }
                else
                {
                    AddAuditPoliciesToGPOScript = $@"
                    $script = {{
                        $value = {AdvancedAuditPolicy.advancedAuditPolicies}
                        if (-not (Test-Path -Path ""C:\Windows\SYSVOL\sysvol\{domain.DistinguishedName}\Policies\{gpoId}\Machine\Microsoft\Windows NT\Audit"" -PathType Container)){{
                            New-Item -ItemType ""directory"" -Path ""C:\Windows\SYSVOL\sysvol\{domain.DistinguishedName}\Policies\{gpoId}\Machine\Microsoft\Windows NT\Audit""
                        }}
                        Set-Content -Path ""C:\Windows\SYSVOL\sysvol\{domain.DistinguishedName}\Policies\{gpoId}\Machine\Microsoft\Windows NT\Audit\audit.csv"" -Value $value
                    }}
                    $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                    Invoke-Command -ComputerName {domain.dcName} -ScriptBlock $script -SessionOption $SessionOption";
                    Log.Info("script2: " + AddAuditPoliciesToGPOScript);
                }


                if (!RunPowerShellScript(AddAuditPoliciesToGPOScript, out output, out error))
                    return false;
            }

            // Order matters: the extension attribute is set first, then the versions are raised
            // and replicated, then the firewall rules are ensured; the first failure ends the
            // chain with its error.
            if (UpdateGpcMachineExtension(domain, gpoId, out error, isGpoExist) && IncrementVersionNumber(domain, gpoId, out error, isGpoExist) && ConfigureFirewall1(domain, gpoName, out error, isGpoExist))
                return true;
            else 
                return false;
        }

        /// <summary>
        /// Only for a new GPO: raises versionNumber on the GPO's AD object, raises the Version
        /// value in its GPT.ini on the DC, and then replicates. For example, versionNumber 3
        /// becomes 4 and the line "Version=3" becomes "Version=4". An existing GPO returns true
        /// with an empty error and nothing changed.
        /// </summary>
        public static bool IncrementVersionNumber(ADDomains domain, string gpoId, out string error, bool isGpoExist)
        {
            if (!isGpoExist)
            {
                try
                {
                    using (var gpoDirectoryEntry = ADCommonFunctions.rootEntry(domain, null, "CN=" + gpoId + ",CN=Policies,CN=System," + domain.DefaultNamingContext))
                    {
                        // Convert.ToInt32 turns a null attribute value into 0, so a missing
                        // versionNumber is written as 1.
                        gpoDirectoryEntry.Properties["versionNumber"].Value = Convert.ToInt32(gpoDirectoryEntry.Properties["versionNumber"].Value) + 1;
                        gpoDirectoryEntry.CommitChanges();

                        string incrementScript;
                        if (domain.UserName != null)
                        {
                            createMyCredXml(domain);
                            incrementScript = $@"
                    $mycreds = Import-Clixml -Path '{tempCredFile}'
                    $script = {{
                        $output = Get-Content -Path ""C:\Windows\SYSVOL\sysvol\{domain.DistinguishedName}\Policies\{gpoId}\GPT.ini""
                        $result = ''
                        $output -split [Environment]::NewLine | ForEach-Object {{
                            $eachLine = $_.Trim()
                            if($eachLine -ne $null -and $eachLine -ne ''){{
                                if ($eachLine.Contains('Version')) {{
                                    $splitEachLine = $eachLine -split '='
                                    $increment = [int]$splitEachLine[1].Trim() + 1
                                    $result += $splitEachLine[0].Trim() + '=' + $increment + [Environment]::NewLine
                                }} else {{
                                    $result += $eachLine + [Environment]::NewLine
                                }}
                            }}
                        }}
                        Set-Content -Path ""C:\Windows\SYSVOL\sysvol\{domain.DistinguishedName}\Policies\{gpoId}\GPT.INI"" -Value $result.TrimEnd()
                    }}
                    $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                    Invoke-Command -ComputerName {domain.dcName} -ScriptBlock $script -Credential $mycreds -Authentication Negotiate -SessionOption $SessionOption";
                        }
                        else
                        {
                            incrementScript = $@"
                    $script = {{
                        $output = Get-Content -Path ""C:\Windows\SYSVOL\sysvol\{domain.DistinguishedName}\Policies\{gpoId}\GPT.ini""
                        $result = ''
                        $output -split [Environment]::NewLine | ForEach-Object {{
                            $eachLine = $_.Trim()
                            if($eachLine -ne $null -and $eachLine -ne ''){{
                                if ($eachLine.Contains('Version')) {{
                                    $splitEachLine = $eachLine -split '='
                                    $increment = [int]$splitEachLine[1].Trim() + 1
                                    $result += $splitEachLine[0].Trim() + '=' + $increment + [Environment]::NewLine
                                }} else {{
                                    $result += $eachLine + [Environment]::NewLine
                                }}
                            }}
                        }}
                        Set-Content -Path ""C:\Windows\SYSVOL\sysvol\{domain.DistinguishedName}\Policies\{gpoId}\GPT.INI"" -Value $result.TrimEnd()
                    }}
                    $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                    Invoke-Command -ComputerName {domain.dcName} -ScriptBlock $script -SessionOption $SessionOption";
                        }
                        // Success is judged from error alone; output is only logged.
                        RunPowerShellScript(incrementScript, out string output, out error);

                        if (string.IsNullOrWhiteSpace(error))
                        {
                            Log.Info(output);
                            // Replication spreads the changed attributes to the other domain
                            // controllers before the steps that follow.
                            if(Replicate(domain, out error))
                            {
                                Log.Info(output);
                                Log.Info("Version Number Update Successfully.");
                                return true;
                            }
                            else
                                return false;
                        }
                        else
                            return false;
                    }
                }

                catch (Exception e)
                {
                    Log.Exception(e);
                    error = e.ToString();
                    return false;
                }
            }
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Only for a new GPO: replaces gPCMachineExtensionNames with a fixed pair of GUID values
        /// and commits it. For an existing GPO it returns true with an empty error and writes
        /// nothing.
        /// </summary>
        public static bool UpdateGpcMachineExtension(ADDomains domain, string gpoGuid, out string error, bool isGpoExist)
        {
            if (!isGpoExist)
            {
                try
                {
                    using (var gpoDirectoryEntry = ADCommonFunctions.rootEntry(domain, null, "CN=" + gpoGuid + ",CN=Policies,CN=System," + domain.DefaultNamingContext))
                    {
                        gpoDirectoryEntry.Properties["gPCMachineExtensionNames"].Value = @"[{F3CCC681-B74C-4060-9F26-CD84525DCA2A}{0F3F3735-573D-9804-99E4-AB2A69BA5FD4}]";
                        gpoDirectoryEntry.CommitChanges();
                        Log.Info("GPC-Machine-Extension-Names attribute modified successfully.");
                        error = null;
                        return true;
                    }
                }

                catch (Exception e)
                {
                    Log.Exception(e);
                    error = e.ToString();
                    return false;
                }
            }
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Runs a forced computer policy refresh on all target hosts in one Invoke-Command. Any
        /// error record from any host fails the whole step and returns its text.
        /// </summary>
        public static bool GpUpdate(ADDomains domain, string[] computersDnsName, out string error)
        {
            string gpUpdateScript;
            if (domain.UserName != null)
            {
                createMyCredXml(domain);
                // The host list is quoted and comma-joined by QuoteComputerNames, for example
                // 'a.corp','b.corp'.
                gpUpdateScript = $@"
                    $mycreds = Import-Clixml -Path '{tempCredFile}'
                    $script = {{
                        gpupdate /target:computer /force
                    }}
                    $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                    Invoke-Command -ComputerName {QuoteComputerNames(computersDnsName)} -ScriptBlock $script -Credential $mycreds -Authentication Negotiate -SessionOption $SessionOption";
            }
            else
            {
                gpUpdateScript = @"
                    $script = {
                        gpupdate /target:computer /force
                    }
                    $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                    Invoke-Command -ComputerName " + QuoteComputerNames(computersDnsName) + @" -ScriptBlock $script -SessionOption $SessionOption";
            }

            RunPowerShellScript(gpUpdateScript, out string output, out error);

            if (string.IsNullOrWhiteSpace(error))
            {
                Log.Info(output);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Returns the DN of a group whose name or sAMAccountName matches. Otherwise it creates the
        /// group directly under the domain root and returns the new DN. The stored groupType is
        /// int.MinValue + 0x4, which is -2147483644, or 0x80000004.
        /// </summary>
        public static string CreateGroup(ADDomains domain, string samAccountName)
        {
            int groupType = int.MinValue;
            int PFlag = 0x00000004;
            Dictionary<string, List<object>> groupData = ActiveDirectoryAuditValueTransformer.IsADObjectExist(domain, $"(&(objectClass=group)(|(name={samAccountName})(samAccountName={samAccountName})))", "distinguishedName");
            Dictionary<string, List<object>> dicDn = (groupData);
            // Treats a null result, a missing key and an empty list alike as not found.
            if (dicDn != null && dicDn.ContainsKey("distinguishedName") && dicDn["distinguishedName"].Count > 0)
            {
                return dicDn["distinguishedName"][0].ToString();
            }
            using (var rootDirectoryEntry = ADCommonFunctions.rootEntry(domain, null, domain.DefaultNamingContext))
            {
                using (var gpoOuDirectoryEntry = rootDirectoryEntry.Children.Add("CN=" + samAccountName, "group"))
                {
                    gpoOuDirectoryEntry.Properties["Name"].Value = samAccountName;
                    gpoOuDirectoryEntry.Properties["samAccountName"].Value = samAccountName;
                    gpoOuDirectoryEntry.Properties["groupType"].Value = groupType + PFlag;
                    gpoOuDirectoryEntry.CommitChanges();
                    // The DN is read back from the entry after the commit.
                    return gpoOuDirectoryEntry.Properties["distinguishedName"][0].ToString();
                }
            }
        }

        /// <summary>
        /// Adds each member DN with a separate commit, so one bad member does not block the others
        /// in bulk mode. Single mode stops at the first failure, returning false with an empty
        /// error1. After the loop it replicates and then purges the Kerberos tickets on the target
        /// hosts. If replication or the purge fails, it still returns true while the GPO is not yet
        /// created, and false once it is; error1 carries only the purge error.
        /// </summary>
        public static bool AddMembers(ADDomains domain, string groupDistinguishedName, string[] membersDN, string[] computersDnsName, out string error, out string error1, bool isBulkConfig)
        {
            DirectoryEntry groupDirectoryEntry = null;
            try
            {
                groupDirectoryEntry = ADCommonFunctions.rootEntry(domain, null, groupDistinguishedName);

                foreach (string member in membersDN)
                {
                    try
                    {
                        groupDirectoryEntry.Properties["member"].Add(member);
                        groupDirectoryEntry.CommitChanges();
                    }
                    catch (Exception e)
                    {
                        Log.Info(member + " is not added, Due to error : " + e.Message);
                        Log.Info(e.ToString());
                        // The failed value stays pending in the entry's property cache, so the
                        // entry is disposed and bound again before the next member; otherwise each
                        // later commit would retry the failed value.
                        groupDirectoryEntry.Dispose();
                        if (!isBulkConfig) {
                            error = e.ToString();
                            error1 = string.Empty;
                            return false;
                        }
                        groupDirectoryEntry = ADCommonFunctions.rootEntry(domain, null, groupDistinguishedName);
                    }
                }

            }
            finally
            {
                // Disposes whichever entry is current at the end, including one bound again in the
                // catch.
                groupDirectoryEntry?.Dispose();
            }

            // Replication must come before the purge so the new membership is visible on the other
            // domain controllers.
            if (Replicate(domain, out error))
            {
                string script;
                if (domain.UserName != null)
                {
                    createMyCredXml(domain);
                    // Purging the tickets for the logon session given by -li makes each host
                    // request new tickets, so its group membership includes the auditor group when
                    // the policy is applied.
                    script = $@"
                    $mycreds = Import-Clixml -Path '{tempCredFile}'
                    $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                    Invoke-Command -ComputerName {QuoteComputerNames(computersDnsName)} -ScriptBlock {{ klist purge -li 0x3e7 }} -Credential $mycreds -Authentication Negotiate -SessionOption $SessionOption";
                }
                else
                {
                    script = @"
                    $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                    Invoke-Command -ComputerName " + QuoteComputerNames(computersDnsName) + @" -ScriptBlock { klist purge -li 0x3e7 } -SessionOption $SessionOption";
                }
                RunPowerShellScript(script, out string output, out error);

                if (string.IsNullOrWhiteSpace(error))
                {
                    Log.Info(output);
                    Log.Info("Group {" + groupDistinguishedName + "} created and members added successfully.");
                    error1 = string.Empty;
                    return true;
                }
                else
                {
                    error1 = error;
                    // Before the GPO exists, a purge failure is tolerated so that first-time setup
                    // can continue.
                    if (domain != null && !domain.IsGpoCreated) { return true; }
                    else return false;
                }
            }
            else
            {
                error1 = string.Empty;
                if (domain != null && !domain.IsGpoCreated) { return true; }
                else return false;
            }
        }

        /// <summary>
        /// Quotes each name in single quotes with embedded quotes escaped, and turns null into an
        /// empty string. For example, ["a", "o'b"] becomes 'a','o''b'.
        /// </summary>
        private static string QuoteComputerNames(string[] computerNames)
        {
            return string.Join(",", computerNames.Select(name => "'" + CodeGeneration.EscapeSingleQuotedStringContent(name ?? string.Empty) + "'"));
        }

        /// <summary>
        /// Runs the script in an in-process PowerShell instance. When HadErrors is set, it joins
        /// the error records one per line and returns false, leaving output null even if objects
        /// were produced. Otherwise it joins the result objects and trims them, or leaves output
        /// null when there are none. A thrown exception returns false with only its message as the
        /// error.
        /// </summary>
        public static bool RunPowerShellScript(string script, out string output, out string error)
        {
            output = null;
            error = null;

            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.AddScript(script);
                    Collection<PSObject> results = ps.Invoke();

                    if (ps.HadErrors)
                    {
                        var sb = new StringBuilder();
                        foreach (var errorRecord in ps.Streams.Error)
                        {
                            sb.AppendLine(errorRecord.ToString());
                        }
                        error = sb.ToString();
                        return false;
                    }
                    if (results != null && results.Count > 0)
                    {
                        var sb = new StringBuilder();
                        foreach (var result in results)
                        {
                            sb.AppendLine(result.ToString());
                        }
                        output = sb.ToString().Trim();
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                output = null;
                Log.Info(e.ToJsonString());
                return false;
            }
        }

        /// <summary>
        /// Returns the path of a CLIXML file holding the domain's credential, reusing the cached
        /// path for this domain id unless isUpdateCred is true, which removes the cache entry and
        /// forces a new export. Either way, the static tempCredFile is set as a side effect, and
        /// callers rely on it.
        /// </summary>
        public static string createMyCredXml(ADDomains domain, bool isUpdateCred = false)
        {
            if (isUpdateCred && tempCredFile1.ContainsKey(domain.id))
            {
                tempCredFile1.Remove(domain.id);
            }
            else if (tempCredFile1.ContainsKey(domain.id))
            {
                tempCredFile = tempCredFile1[domain.id];
                return tempCredFile1[domain.id];
            }

            // The user principal name is preferred, and the plain user name is used when it is
            // null.
            string username = domain.userPrincipalName ?? domain.UserName;
            string password = SecurityHelper.Decrypt(domain.PassWord);

            var securePassword = new System.Security.SecureString();
            // The decrypted password is copied character by character into a read-only
            // SecureString, which PSCredential requires.
            foreach (char c in password)
            {
                securePassword.AppendChar(c);
            }
            securePassword.MakeReadOnly();
            // A new GUID gives every export its own file name in the plugin's config directory, so
            // a forced refresh never overwrites a path already in the cache.
            tempCredFile = System.IO.Path.Combine(AppEnvironment.Plugins.Plugin.ActiveDirectory.configDirectory, $"cred_{Guid.NewGuid()}.xml");
            var credential = new PSCredential(username, securePassword);
            using (var powerShell = PowerShell.Create())
            {
                powerShell.AddCommand("Export-Clixml")
                          .AddParameter("InputObject", credential)
                          .AddParameter("Path", tempCredFile);
                // Export-Clixml on Windows protects the SecureString with DPAPI for the current
                // user, so Import-Clixml in the scripts must run under the same account on the
                // same machine.
                powerShell.Invoke();
            }

            tempCredFile1[domain.id] = tempCredFile; 

            return tempCredFile;
        }

        /// <summary>
        /// On domain.dcName, lists all domain controllers and runs repadmin /replicate for the
        /// default naming context, with dcName as the source and every other controller as the
        /// destination. Success means the error stream stayed empty.
        /// </summary>
        public static bool Replicate(ADDomains domain, out string error)
        {
            string script;
            if (domain.UserName != null)
            {
                createMyCredXml(domain);
                script = $@"
                    $mycreds = Import-Clixml -Path '{tempCredFile}'
                    $script = {{
                        Get-ADDomainController -filter * | foreach{{ $dc = $_.hostname 
                            if($dc -ne '{domain.dcName}'){{
                                repadmin /replicate $dc {domain.dcName} '{domain.DefaultNamingContext}'
                            }}
                        }}
                    }}
                    $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                    Invoke-Command -ComputerName {domain.dcName} -ScriptBlock $script -Credential $mycreds -Authentication Negotiate -SessionOption $SessionOption";
            }
            else
            {
                script = $@"
                    $script = {{
                        Get-ADDomainController -filter * | foreach{{ $dc = $_.hostname 
                            if($dc -ne '{domain.dcName}'){{
                                repadmin /replicate $dc {domain.dcName} '{domain.DefaultNamingContext}'
                            }}
                        }}
                    }}
                    $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                    Invoke-Command -ComputerName {domain.dcName} -ScriptBlock $script -SessionOption $SessionOption";
            }

            RunPowerShellScript(script, out string output, out error);

            if (string.IsNullOrWhiteSpace(error))
            {
                Log.Info(output);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Makes sure the GPO holds three inbound Domain-profile TCP allow rules, for ports
        /// 49152-65535, 445 and 135, and that each is enabled. For an existing GPO it first reads
        /// the inbound rules and their port filters; for a new GPO every flag stays false, so all
        /// three rules are created. Credentials reach these scripts as bound parameters instead of
        /// through the XML file.
        /// </summary>
        public static bool ConfigureFirewall1(ADDomains domain, string gpoName, out string error, bool isGpoExist)
        {
            SecureString securepassword = ADCommonFunctions.PasswordToSecureString(SecurityHelper.Decrypt(domain.PassWord));
            bool rpcStatus = false, rpcStatus_enabled = false;
            bool SMBStatus = false, SMBStatus_enabled = false;
            bool RPC_EPMAPStatus = false, RPC_EPMAPStatus_enabled = false;
            StringBuilder psScript = new StringBuilder();
            StringBuilder enabledGpoNames = new StringBuilder();
            StringBuilder invoke_cmd = new StringBuilder();
            var param = string.Empty;

            if (isGpoExist)
            {
                using (PowerShell ps3 = PowerShell.Create())
                {
                    if (domain.UserName != null)
                    {
                        // The param block receives the user name and the SecureString bound by
                        // AddParameter below, and the script builds a PSCredential from them.
                        param = @"param (
 [string]$username, 
 [SecureString]$securePassword 
 )";
                        invoke_cmd.Append("$cred = New-Object System.Management.Automation.PSCredential ($username, $securePassword)\r\n");
                        invoke_cmd.Append($"Invoke-Command -ComputerName {domain.dcName} -ScriptBlock $script -Credential $cred -Authentication Negotiate -SessionOption $SessionOption\r\n");
                    } else invoke_cmd.Append($"Invoke-Command -ComputerName {domain.dcName} -ScriptBlock $script -Authentication Negotiate -SessionOption $SessionOption\r\n");

                    // Emits one object per port filter of every inbound rule, carrying the rule's
                    // Enabled value and the filter's LocalPort.
                    var psCMD = $@"
                        {param}
                        $script={{
                            $gpoSession = Open-NetGPO -PolicyStore '{domain.DistinguishedName}\{gpoName}' -DomainController {domain.dcName}
                            Get-NetFirewallRule -PolicyStore $gpoSession  |
                            Where-Object {{ $_.Direction -eq 'Inbound' }} |
                            ForEach-Object {{
                                $filters = Get-NetFirewallPortFilter -AssociatedNetFirewallRule $_
                                foreach ($f in $filters) {{
                                    [PSCustomObject]@{{
                                        Enabled     = $_.Enabled
                                        LocalPort   = $f.LocalPort
                                    }}
                                }}
                            }}
                        }}
                    $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                    {invoke_cmd.ToString()} "; 
                    if (domain.UserName != null)
                    { 
                        ps3.AddScript(psCMD).AddParameter("username", domain.UserName).AddParameter("securePassword", securepassword);
                    }
                    else
                    {
                        ps3.AddScript(psCMD);
                    }
                    var firewallResults = ps3.Invoke();

                    // Failure here is judged by the error stream count, and each record is
                    // reported with its message, error id and category.
                    if (ps3.Streams.Error.Count > 0)
                    {
                        var sb = new StringBuilder();
                        foreach (var errorRecord in ps3.Streams.Error)
                        {
                            sb.Append($"{errorRecord.Exception.Message} ; {errorRecord.FullyQualifiedErrorId} \n {errorRecord.CategoryInfo}\n");
                        }
                        Log.Info(sb.ToString());
                        error = sb.ToString();
                        return false;
                    }
                    foreach (PSObject firewallRule in firewallResults)
                    {
                        var enabled = firewallRule.Members["Enabled"]?.Value?.ToString();
                        var localPort = firewallRule.Members["LocalPort"]?.Value?.ToString();
                        // Port text is matched by substring. For example, a filter with LocalPort
                        // "135" and Enabled "True" sets both rpcStatus and rpcStatus_enabled; the
                        // flags only ever turn on across filters.
                        RPC_EPMAPStatus |= localPort.Contains("49152-65535");
                        SMBStatus |= localPort.Contains("445");
                        rpcStatus |= localPort.Contains("135");
                        RPC_EPMAPStatus_enabled |= localPort.Contains("49152-65535") && enabled.Contains("True");
                        SMBStatus_enabled |= localPort.Contains("445") && enabled.Contains("True");
                        rpcStatus_enabled |= localPort.Contains("135") && enabled.Contains("True");
                    }
                }
            }

            // When all three rules exist and are enabled, nothing is changed.
            if (rpcStatus && SMBStatus && rpcStatus_enabled && RPC_EPMAPStatus && RPC_EPMAPStatus_enabled && SMBStatus_enabled && rpcStatus_enabled)
            {
                error = string.Empty;
                return true;
            }

            // A GPO session is opened only when at least one rule must be created.
            if (!RPC_EPMAPStatus || !SMBStatus || !rpcStatus)
            {
                psScript.Append($"$gpoSession = Open-NetGPO -PolicyStore \"{domain.DistinguishedName}\\{gpoName}\" -DomainController {domain.dcName}\r\n");
            }

            // A missing rule is created; a rule that exists but is disabled is added to a quoted,
            // comma-separated list so that one Enable-NetFirewallRule call handles all of them.
            if(!RPC_EPMAPStatus)
            {
                psScript.Append(@"New-NetFirewallRule -DisplayName 'Remote Event Log Management (RPC)' -Direction Inbound -Profile Domain -LocalPort 49152-65535 -Action Allow -Protocol TCP -Program %SystemRoot%\system32\svchost.exe -GPOSession $gpoSession" + "\r\n");
            }
            else if(RPC_EPMAPStatus && !RPC_EPMAPStatus_enabled)
            {
               enabledGpoNames.Append("\"Remote Event Log Management (RPC)\"");
            }
            if (!SMBStatus)
            {
                psScript.Append(@"New-NetFirewallRule -DisplayName 'Remote Event Log Management (NP-In)' -Direction Inbound -Profile Domain -LocalPort 445 -Action Allow -Protocol TCP -Program System -GPOSession $gpoSession" + "\r\n");
            }
            else if(SMBStatus && !SMBStatus_enabled)
            {
                if(enabledGpoNames.Length>0)                     
                     enabledGpoNames.Append(',');
                enabledGpoNames.Append("\"Remote Event Log Management (NP-In)\"");
            }
            if (!rpcStatus)
            {
                psScript.Append(@"New-NetFirewallRule -DisplayName 'Remote Event Log Management (RPC-EPMAP)' -Direction Inbound -Profile Domain -LocalPort 135 -Action Allow -Protocol TCP -Program %SystemRoot%\system32\svchost.exe -GPOSession $gpoSession" + "\r\n");
            }
            else if(rpcStatus && !rpcStatus_enabled)
            {
                if(enabledGpoNames.Length>0)                      
                    enabledGpoNames.Append(',');
                enabledGpoNames.Append("\"Remote Event Log Management (RPC-EPMAP)\"");
            }
            // This check runs before the enable line is appended, so Save-NetGPO is added only
            // when rules were created in the session.
            if(psScript.Length > 0)
            {
                psScript.Append("Save-NetGPO $gpoSession\r\n");
            }
            if (enabledGpoNames.Length > 0)
            {
                // Enabling targets the policy store named by domain DN and GPO name directly,
                // outside the GPO session.
                psScript.Append($"Enable-NetFirewallRule -DisplayName {enabledGpoNames.ToString()} -PolicyStore {domain.DistinguishedName}\\{gpoName}\r\n");
                Log.Info(psScript.ToString());
            }

            // The invoke text from the read phase is cleared so it can be rebuilt for the write
            // phase.
            if(invoke_cmd.Length > 0)
            {
                invoke_cmd.Clear();
            }

            if(psScript.Length > 0)
            {
                using (PowerShell ps1 = PowerShell.Create())
                {
                    if (domain.UserName != null)
                    {
                        param = @"param (
 [string]$username, 
 [SecureString]$securePassword 
 )";
                        invoke_cmd.Append("$cred = New-Object System.Management.Automation.PSCredential ($username, $securePassword)\r\n");
                        invoke_cmd.Append($"Invoke-Command -ComputerName {domain.dcName} -ScriptBlock $script -Credential $cred -Authentication Negotiate -SessionOption $SessionOption\r\n");
                    }
                    else invoke_cmd.Append($"Invoke-Command -ComputerName {domain.dcName} -ScriptBlock $script -Authentication Negotiate -SessionOption $SessionOption\r\n");
                    // All the collected commands become one script block that runs on the DC.
                    var psCMD1 = $@"
                            {param}
                            $script={{
                                    {psScript.ToString()} 
                            }}
                             $SessionOption = New-PSSessionOption -ProxyAccessType NoProxyServer
                             {invoke_cmd.ToString()} ";
                    if (domain.UserName != null)
                    {
                        ps1.AddScript(psCMD1).AddParameter("username", domain.UserName).AddParameter("securePassword", securepassword);
                    }
                    else
                    {
                        ps1.AddScript(psCMD1);
                    }
                    Log.Info(psCMD1.ToString());
                    var firewallRules = ps1.Invoke();
                    foreach (PSObject firewallRule in firewallRules)
                    {
                        Log.Info(firewallRule.ToString());
                    }
                    // Errors from this run are judged by HadErrors, and their text is logged and
                    // returned.
                    if (ps1.HadErrors)
                    {
                        var sb = new StringBuilder();
                        foreach (var errorRecord in ps1.Streams.Error)
                        {
                            sb.AppendLine($"{errorRecord.Exception.Message}  {errorRecord.FullyQualifiedErrorId}  {errorRecord.CategoryInfo}");
                        }
                        Log.Info(sb.ToString());
                        error = sb.ToString();
                        return false;
                    }
                }
            }
            error = string.Empty;
            return true;
        }
        /// <summary>
        /// Runs the script in a separate powershell.exe, embedded in double quotes on the command
        /// line. Standard output and standard error are read asynchronously and collected as lines,
        /// each prefixed with a newline. The parameterless WaitForExit also waits for those
        /// asynchronous readers to finish, so both strings are complete when they are assigned.
        /// </summary>
        public static void ExecuteProcess(string script, out string output, out string error)
        {
            using (Process process = new())
            {
                string result = "";
                string err = "";

                ProcessStartInfo psi = new("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + script + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                process.StartInfo = psi;
                process.OutputDataReceived += (sender, args) => { if (args.Data != null) result += "\n" + args.Data; };
                process.ErrorDataReceived += (sender, args) => { if (args.Data != null) err += "\n" + args.Data; };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                error = err;
                output = result;
            }
        }
    }
}
