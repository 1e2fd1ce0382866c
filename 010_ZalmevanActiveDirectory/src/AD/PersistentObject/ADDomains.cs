/*
 * Registers an Active Directory domain, updates its stored credentials, and maps the resulting row
 * to a database table. Domain binds to the domain's RootDSE, reads its naming contexts and can
 * look up the connecting account. It then inserts the row, reads it back by name, caches it and
 * starts the sync job for its id. UpdateDomainCredential edits a copy of the cached row, rebinds
 * with the new credentials and saves to the database before refreshing the cache. It starts the
 * sync job only for an account that IsUserAdministrator accepts, and both methods build their
 * account search filters through EscapeLdapFilterValue and return "OK" on success.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Text;
using Zalmevan.ActiveDirectory.AD;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Operations.Activity.Configurations;
using Zalmevan.ActiveDirectory.SyncJob;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.CommonSettings.Attributes;
using Microsoft.PowerShell.Commands;
using NHibernate.Cfg;
using NHibernate.Criterion;


namespace Zalmevan.ActiveDirectory.AD.PersistentObject {
    public class ADDomains : ADDirectoryObject, ITableCache {
        private static DirectoryEntry rootDSE;
        /// <summary>
        /// Static, so it is shared by all calls and instances; Domain writes it and reads it back
        /// within the same call.
        /// </summary>
        private static bool normaluser;
        /// <summary>
        /// Static and shared like normaluser; Domain sets it from RootDSE and then uses it for
        /// DistinguishedName and as the account prefix.
        /// </summary>
        private static string distinguishedName;


        public virtual int id { get; set; }
        public virtual string DomainName { get; set; }

        public virtual string UserName { get; set; }
        public virtual string PassWord { get; set; }
        public virtual byte[] cookie { get; set; }
        public virtual int skip { get; set; }
        public virtual bool NormalUser { get; set; }
        public virtual string DistinguishedName { get; set; }
        public virtual string SamAccountName { get; set; }
        public virtual string UserLogonName { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual string RootDomainNamingContext { get; set; }
        public virtual string DefaultNamingContext { get; set; }
        public virtual string ConfigurationNamingContext { get; set; }
        public virtual string SchemaNamingContext { get; set; }
        public virtual string dcName { get; set; }        
        public virtual byte[] userCookie { get; set; }
        public virtual byte[] groupCookie { get; set; }
        public virtual byte[] computerCookie { get; set; }
        public virtual byte[] contactCookie { get; set; }
        public virtual byte[] organizationalUnitCookie { get; set; }
        public virtual byte[] printQueueCookie { get; set; }
        public virtual byte[] msfve_recoveryinformationCookie { get; set; }
        public virtual byte[] domainControllerCookie { get; set; }
        public virtual byte[] trustedDomainCookie { get; set; }
        public virtual byte[] userSecuretyCookie { get; set; }
        public virtual byte[] groupSecuretyCookie { get; set; }
        public virtual byte[] computerSecuretyCookie { get; set; }
        public virtual bool initialSyncIsDone { get; set; }
        public virtual DateTime? nonReplecatedSyncIsDone { get; set; } = null;
        public virtual DateTime? spnSyncDone { get; set; } = null;
        public virtual bool IsLocalCredentialStatus { get; set; } = false;
        public virtual string errorMsg { get; set; }
        public virtual bool IsGpoCreated { get; set; } = false;
        public virtual string uPNSuffixes { get; set; }
        public virtual string nETBIOSName { get; set; }




        /// <summary>
        /// The cache key is the numeric id as text, so id 7 gives "7". The setter discards any
        /// value, so the key always follows id, and UpdateDomainCredential looks rows up with
        /// TenantID.ToString() in this same form.
        /// </summary>
        string ITableCache.id {
            get {
                return $"{id}";
            }
            set {
            }
        }


        public ADDomains() {
        }



        /// <summary>
        /// Copies only id and DomainName; every other property keeps its default.
        /// </summary>
        public ADDomains(ADDomains source){
            this.id             =   source.id;
            this.DomainName     =   source.DomainName;
        }


        public static string Domain(string DomainName, string username = null, string password = null,string dcName = null,int userNameMode=0) {
            // Without a username, NormalUser ends up false; with one, it is the negation of the
            // administrator check.
            if (username!=null) {
                normaluser = (!ADCommonFunctions.IsUserAdministrator(DomainName, username, password, userNameMode));
            }else{
                normaluser = false;
            }
            string user = username;

            // Keeps the second backslash-separated part, so "EXAMPLE\admin" gives "admin". That
            // part feeds the sAMAccountName filter and the IsLocalCredentialStatus test.
            if(userNameMode == (int)LoginType.DomainName)
            {
                string[] requestDomain = username.Split('\\');
                user = requestDomain[1];
            }

            // Binds to the RootDSE of the domain with the supplied credentials. Each
            // naming-context attribute below is read as its first value, so each must be present.
            using (var rootDse = ADCommonFunctions.GetRootDse(ADCommonFunctions.MergeLDAPString($"{DomainName}/RootDSE"), username, password)){
                // GetDomainName derives this value from defaultNamingContext; it is stored as
                // DistinguishedName and used as the prefix of UserLogonName.
                distinguishedName = ADCommonFunctions.GetDomainName(rootDse.Properties["defaultNamingContext"][0].ToString());
                // PassWord holds the output of SecurityHelper.EncryptToString rather than the
                // plain text. dcName falls back to the RootDSE dNSHostName when no controller was
                // given, and IsLocalCredentialStatus is true only when no account name is known.
                var domain = new ADDomains {
                    DomainName = DomainName,
                    UserName = username,
                    PassWord = SecurityHelper.EncryptToString(password),
                    NormalUser = normaluser,
                    DistinguishedName = distinguishedName,
                    RootDomainNamingContext = rootDse.Properties["rootDomainNamingContext"][0].ToString(),
                    DefaultNamingContext = rootDse.Properties["defaultNamingContext"][0].ToString(),
                    ConfigurationNamingContext = rootDse.Properties["configurationNamingContext"][0].ToString(),
                    SchemaNamingContext = rootDse.Properties["schemaNamingContext"][0].ToString(),
                    dcName = dcName ?? rootDse.Properties["dNSHostName"].Value?.ToString(),
                    IsLocalCredentialStatus = user == null ? true : false,
                    initialSyncIsDone = false
                };

                // Searches the domain root for the connecting account to record its sAMAccountName
                // and UPN; if nothing matches, those fields stay null.
                if (username != null)
                {
                    using (var rootDse1 = ADCommonFunctions.GetRootDse(ADCommonFunctions.MergeLDAPString(DomainName),username,password)) {
                        using (var searcher = new DirectorySearcher(rootDse1)) {
                            // MailAddress mode matches the whole username against
                            // userPrincipalName, while the other modes match the extracted user
                            // part against sAMAccountName.
                            searcher.Filter = userNameMode == (int)LoginType.MailAddress ? "(&(objectClass=user)(userPrincipalName=" + EscapeLdapFilterValue(username) + "))" : "(&(sAMAccountName=" + EscapeLdapFilterValue(user) + ")(objectClass=user))";
                            searcher.PropertiesToLoad.Add("sAMAccountName");
                            searcher.PropertiesToLoad.Add("userPrincipalName");
                            searcher.PropertiesToLoad.Add("msDS-PrincipalName");
                            var result = searcher.FindOne();
                            if (result != null) {
                                domain.SamAccountName = result.Properties["sAMAccountName"][0].ToString();
                                domain.UserLogonName = distinguishedName + @"\" + result.Properties["sAMAccountName"][0].ToString();
                                if (result.Properties["userPrincipalName"].Count > 0)
                                {
                                    domain.userPrincipalName = result.Properties["userPrincipalName"][0].ToString();
                                }
                                // When the domain was given as an IP address, UserName is
                                // rewritten to the same prefix\sAMAccountName form as
                                // UserLogonName.
                                if (ADCommonFunctions.IsIPAddress(DomainName))
                                {
                                    domain.UserName = distinguishedName + @"\" + result.Properties["sAMAccountName"][0].ToString();
                                }
                            }
                        }
                    }
                }

                // The row is inserted first; UPN suffixes are then computed for it and saved with
                // a second write.
                DBService.Insert(domain);
                string uPnSuffixes = ADCommonFunctions.GetUpnSuffixes(domain);
                domain.uPNSuffixes = uPnSuffixes;
                Log.Info("uPnSuffixes of the domain: " + uPnSuffixes);
                DBService.Update(domain, true);
            }

            // Reads back the first row whose DomainName matches. That row supplies the id used for
            // the cache key, the NetBIOS lookup and the sync job.
            var searchData = DBService.GetSession()
                                          .CreateCriteria<ADDomains>()
                                          .Add(Restrictions.Eq("DomainName", DomainName))
                                          .List<ADDomains>().FirstOrDefault();

            TableCache.Put(searchData);

            // The NetBIOS name lookup for the new id finishes before the sync job for that id is
            // started.
            ADCommonFunctions.GetNetBiosNameFromDnsDomain(searchData.id);
            TaskManager.Run<ActiveDirectorySyncJob>(searchData.id, 0);

          return "OK";
        }
        
        /// <summary>
        /// Replaces the stored account for the domain whose id equals adExecution.TenantID. Returns
        /// "OK" on success, or the text from ADConnectionErrorHandler for any exception. An
        /// exception thrown before DBService.Update leaves the database and the cache untouched.
        /// </summary>
        public static string UpdateDomainCredential(AdExecutionParams adExecution)
        {
            try
            {
                // DeepCopy lets the row be edited without touching the cached instance until
                // TableCache.Put replaces it.
                var domain = TableCache.Get<ADDomains>(adExecution.TenantID.ToString()).DeepCopy();
                // Binds to the given domain controller when one is supplied, otherwise to the
                // stored domain name.
                string targetDomain = adExecution.dcName ?? domain.DomainName;
                string user = adExecution.UserName;
                
                if (adExecution.userNameMode == (int)LoginType.DomainName)
                {
                    string[] requestDomain = adExecution.UserName.Split('\\');
                    user = requestDomain[1];
                }

                using (var rootDse = ADCommonFunctions.directoryEntry(targetDomain, adExecution.UserName, adExecution.password))
                {
                    // Reading Guid makes the entry bind, so wrong credentials or an unreachable
                    // target throw here and reach the catch before anything is saved.
                    var guid = rootDse.Guid.ToString();
                    domain.UserName = adExecution.UserName;
                    domain.PassWord = SecurityHelper.EncryptToString(adExecution.password);
                    // Keeps the stored controller when the request names none.
                    domain.dcName = adExecution.dcName ?? domain.dcName;

                    using (var searcher = new DirectorySearcher(rootDse))
                    {
                        searcher.Filter = adExecution.userNameMode == (int)LoginType.MailAddress ? "(&(objectClass=user)(userPrincipalName=" + EscapeLdapFilterValue(adExecution.UserName) + "))" : "(&(sAMAccountName=" + EscapeLdapFilterValue(user) + ")(objectClass=user))";
                        searcher.PropertiesToLoad.Add("sAMAccountName");
                        searcher.PropertiesToLoad.Add("userPrincipalName");
                        searcher.PropertiesToLoad.Add("msDS-PrincipalName");
                        var result = searcher.FindOne();
                        if (result != null)
                        {
                            var userName = result.Properties["sAMAccountName"][0].ToString();
                            domain.SamAccountName = userName;
                            // Uses the short domain name stored on this domain's row at
                            // registration as the prefix.
                            domain.UserLogonName = domain.DistinguishedName + @"\" + userName;
                            if (result.Properties["userPrincipalName"].Count > 0)
                            {
                                domain.userPrincipalName = result.Properties["userPrincipalName"][0].ToString();
                            }
                        }

                        // This administrator check sets NormalUser and, further down, decides
                        // whether the sync job starts.
                        var isNormalUser = !ADCommonFunctions.IsUserAdministrator(targetDomain, adExecution.UserName, adExecution.password, adExecution.userNameMode);
                        domain.NormalUser = isNormalUser;
                        domain.IsLocalCredentialStatus = true;

                        // The database is written before the cache is refreshed, so a failed write
                        // leaves the cached entry as it was.
                        DBService.Update(domain, true);
                        TableCache.Put<ADDomains>(domain);

                        if (!isNormalUser)
                        {
                            // Only accounts that pass the administrator check start a sync run.
                            TaskManager.Run<ActiveDirectorySyncJob>(domain.id, 0);
                        }
                    }

                }
                // Runs after the new credentials are saved and cached, for administrator and
                // normal accounts alike.
                ADAuditPreConfiguration.createMyCredXml(domain, true);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                var errorCode = e.HResult;
                // Masks HResult to its unsigned 32-bit value and prints it in hex, so -2147023570
                // becomes "0x8007052E".
                string code = $"0x{errorCode & 0xFFFFFFFF:X}";
                return Helpers.ADConnectionErrorHandler.ErrorDisplayINfo(e.Message, code);
            }
            return "OK";
        }

        /// <summary>
        /// Replaces backslash, asterisk, parentheses and NUL with a backslash and two hex digits,
        /// so the account name is matched literally inside the filter. For example, "a*(b)" becomes
        /// "a\2a\28b\29". Null input returns null, and every other character passes through
        /// unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null) return null;
            var escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

    }

    /// <summary>
    /// Maps ADDomains to its table by listing each persisted property. Properties not listed here,
    /// such as errorMsg and those inherited from ADDirectoryObject, are not stored by this mapping.
    /// </summary>
    public class DomainMapping : NHibernate.Mapping.ByCode.Conformist.ClassMapping<ADDomains> {
        /// <summary>
        /// Computed once, when the mapping type is first used, from the prefix current at that
        /// moment.
        /// </summary>
        public static string tableName = ADDirectoryObject.GetTableName(typeof(ADDomains));

        public DomainMapping() {
            Table(tableName);

            // The database assigns id on insert.
            Id(x => x.id, map => map.Generator(NHibernate.Mapping.ByCode.Generators.Identity));
            Property(p => p.DomainName);
            Property(p => p.UserName);
            Property(p => p.PassWord);
            Property(p => p.cookie);            
            Property(p => p.skip);
            Property(p => p.NormalUser);
            Property(p => p.DistinguishedName);
            Property(p => p.SamAccountName);
            Property(p => p.UserLogonName);
            Property(p => p.userPrincipalName);
            Property(p => p.RootDomainNamingContext);
            Property(p => p.DefaultNamingContext);
            Property(p => p.ConfigurationNamingContext);
            Property(p => p.SchemaNamingContext);
            Property(p => p.dcName);            
            Property(p => p.userCookie);
            Property(p => p.groupCookie);
            Property(p => p.organizationalUnitCookie);
            Property(p => p.contactCookie);
            Property(p => p.computerCookie);
            Property(p => p.printQueueCookie);
            Property(p => p.msfve_recoveryinformationCookie);
            Property(p => p.domainControllerCookie);
            Property(p => p.trustedDomainCookie);
            Property(p => p.userSecuretyCookie);
            Property(p => p.groupSecuretyCookie);
            Property(p => p.computerSecuretyCookie);
            Property(p => p.initialSyncIsDone);
            Property(p => p.nonReplecatedSyncIsDone);
            Property(p => p.spnSyncDone);
            Property(p => p.IsLocalCredentialStatus);
            Property(x=>x.IsGpoCreated);
            Property(p => p.uPNSuffixes, x => x.Length(4001)); //It will create a string(varchar) data type with length 4001
            Property(p => p.nETBIOSName);
        }
    }
}
