// Part of the in-process stand-in for an Active Directory domain controller, which System.DirectoryServices (with its
// ActiveDirectory namespace) and System.DirectoryServices.AccountManagement reach over LDAP and which this machine lacks
// (those packages throw PlatformNotSupportedException off Windows; the build takes this folder's types instead). This
// file is the directory the domain controller holds: its objects by distinguished name with their attributes, the
// update sequence numbers (USN) and per-attribute change stamps a controller keeps, the passwords, binding (a wrong
// password answers the controller's logon failure, 0x8007052E; each bind is logged in the controller's Security log,
// SecurityLog.cs) and the writes (add, modify, rename, move, delete to a
// tombstone under CN=Deleted Objects). It starts from seed.json (one domain, compiled in), and with AD_STANDIN_STATE set
// (scripts/start.sh sets it) is kept in that file after each change and read back at the next start of the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.DirectoryServices
{
    /// <summary>When an attribute last changed on the controller, as its replication metadata tells.</summary>
    internal class AttributeStamp
    {
        public long Usn;
        public int Version;
        public DateTime Time;
    }

    /// <summary>One object of the directory: its distinguished name and its attributes, each kept as text.</summary>
    internal class DirectoryObject
    {
        public string Dn;
        public Dictionary<string, List<string>> Values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, AttributeStamp> Stamps = new Dictionary<string, AttributeStamp>(StringComparer.OrdinalIgnoreCase);
        public string Password;

        public List<string> Get(string name) => Values.TryGetValue(name, out var v) ? v : new List<string>();
        public string First(string name) => Values.TryGetValue(name, out var v) && v.Count > 0 ? v[0] : null;
        public long Number(string name) => long.TryParse(First(name), out var n) ? n : 0;
        public bool Has(string name) => Values.TryGetValue(name, out var v) && v.Count > 0;
        public bool IsClass(string cls) => Get("objectClass").Any(c => c.Equals(cls, StringComparison.OrdinalIgnoreCase));
        public bool IsDeleted => string.Equals(First("isDeleted"), "TRUE", StringComparison.OrdinalIgnoreCase);
        public Guid Guid => Guid.Parse(First("objectGUID"));
        /// <summary>The most specific class: the last value of objectClass.</summary>
        public string SchemaClass => Get("objectClass").LastOrDefault();
    }

    /// <summary>The error a domain controller answers, with the HRESULT and message ADSI gives for it.</summary>
    internal static class DirectoryErrors
    {
        public static DirectoryServicesCOMException LogonFailure() =>
            new DirectoryServicesCOMException("The user name or password is incorrect.\r\n", unchecked((int)0x8007052E), 0x31, "8009030C: LdapErr: DSID-0C090569, comment: AcceptSecurityContext error, data 52e, v4f7c");
        public static Runtime.InteropServices.COMException ServerDown() =>
            new Runtime.InteropServices.COMException("The server is not operational.\r\n", unchecked((int)0x8007203A));
        public static DirectoryServicesCOMException NoSuchObject() =>
            new DirectoryServicesCOMException("There is no such object on the server.\r\n", unchecked((int)0x80072030), 0x20, "0000208D: NameErr: DSID-03100241, problem 2001 (NO_OBJECT)");
        public static DirectoryServicesCOMException AccessDenied() =>
            new DirectoryServicesCOMException("Access is denied.\r\n", unchecked((int)0x80070005), 0x32, "00000005: SecErr: DSID-03152E29, problem 4003 (INSUFF_ACCESS_RIGHTS)");
        public static DirectoryServicesCOMException AlreadyExists() =>
            new DirectoryServicesCOMException("The object already exists.\r\n", unchecked((int)0x80071392), 0x44, "00000524: UpdErr: DSID-031A11DA, problem 6005 (ENTRY_EXISTS)");
        public static DirectoryServicesCOMException AccountExists() =>
            new DirectoryServicesCOMException("The specified account already exists.\r\n", unchecked((int)0x800708B0), 0x13, "00000523: SysErr: DSID-031A1236, problem 22 (Invalid argument)");
        public static DirectoryServicesCOMException PasswordPolicy() =>
            new DirectoryServicesCOMException("The password does not meet the password policy requirements. Check the minimum password length, password complexity and password history requirements.\r\n", unchecked((int)0x800708C5), 0x13, "0000052D: Constraint violation");
        public static DirectoryServicesCOMException NotLeaf() =>
            new DirectoryServicesCOMException("The operation cannot be performed because child objects exist. This operation can only be performed on a leaf object.\r\n", unchecked((int)0x8007208C), 0x42, "0000208C: UpdErr: DSID-030D0596, problem 6003 (CANT_ON_NON_LEAF)");
        public static DirectoryServicesCOMException UnwillingToPerform() =>
            new DirectoryServicesCOMException("The server is unwilling to process the request.\r\n", unchecked((int)0x80072035), 0x35, "0000209A: SvcErr: DSID-031A1021, problem 5003 (WILL_NOT_PERFORM)");
    }

    /// <summary>
    /// The domain: its objects by distinguished name, the controller's highest committed USN, and the names it answers to
    /// (its DNS name, NetBIOS name and the controller's host name).
    /// </summary>
    internal class DomainDirectory
    {
        public string DnsRoot;
        public string NetBiosName;
        public string DomainDn;
        public string DomainSid;
        public string DcHostName;
        public string DcDn;
        public Guid InvocationId;
        public long HighestUsn;
        public long NextRid;
        public Dictionary<string, string> RootDse = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, DirectoryObject> Objects = new Dictionary<string, DirectoryObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The controller's Security event log (SecurityLog.cs).</summary>
        public SecurityLog SecurityLog = new SecurityLog();

        static readonly string stateFile = Environment.GetEnvironmentVariable("AD_STANDIN_STATE");
        static DomainDirectory current;
        internal static readonly object Sync = new object();

        /// <summary>The directory of the process: from the state file when it is there, else from the seed.</summary>
        public static DomainDirectory Current
        {
            get
            {
                lock (Sync)
                {
                    if (current != null) return current;
                    if (!string.IsNullOrEmpty(stateFile) && File.Exists(stateFile))
                        current = JsonConvert.DeserializeObject<DomainDirectory>(File.ReadAllText(stateFile)).Rekeyed();
                    else
                        current = Seed();
                    return current;
                }
            }
        }

        /// <summary>Restores the case-insensitive keys that the state file does not keep.</summary>
        DomainDirectory Rekeyed()
        {
            RootDse = new Dictionary<string, string>(RootDse, StringComparer.OrdinalIgnoreCase);
            var objects = new Dictionary<string, DirectoryObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in Objects.Values)
            {
                o.Values = new Dictionary<string, List<string>>(o.Values, StringComparer.OrdinalIgnoreCase);
                o.Stamps = new Dictionary<string, AttributeStamp>(o.Stamps, StringComparer.OrdinalIgnoreCase);
                objects[Dn.Key(o.Dn)] = o;
            }
            Objects = objects;
            SecurityLog ??= new SecurityLog();
            return this;
        }

        /// <summary>Writes the directory to the state file, when one is named.</summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(stateFile)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(stateFile)));
            File.WriteAllText(stateFile + ".new", JsonConvert.SerializeObject(this));
            File.Move(stateFile + ".new", stateFile, true);
        }

        /// <summary>Builds the domain from seed.json: each object gets its USNs, times and, where the seed has none, its
        /// security descriptor; the naming contexts come from the domain's DNS name.</summary>
        static DomainDirectory Seed()
        {
            JObject seed;
            using (var stream = typeof(DomainDirectory).Assembly.GetManifestResourceStream("System.DirectoryServices.seed.json"))
            using (var reader = new StreamReader(stream))
                seed = JObject.Parse(reader.ReadToEnd());
            var d = new DomainDirectory
            {
                DnsRoot = (string)seed["dnsRoot"],
                NetBiosName = (string)seed["netBIOSName"],
                DomainSid = (string)seed["domainSid"],
                DcHostName = (string)seed["dcHostName"],
                InvocationId = Guid.Parse((string)seed["invocationId"]),
                NextRid = (long)seed["nextRid"],
            };
            d.DomainDn = string.Join(",", d.DnsRoot.Split('.').Select(p => "DC=" + p));
            var created = DateTime.Parse((string)seed["created"], null, Globalization.DateTimeStyles.AdjustToUniversal | Globalization.DateTimeStyles.AssumeUniversal);
            foreach (var prop in ((JObject)seed["rootDSE"]).Properties())
                d.RootDse[prop.Name] = d.Expand((string)prop.Value);
            foreach (JObject item in seed["objects"])
            {
                var o = new DirectoryObject { Dn = d.Expand((string)item["dn"]) };
                foreach (var prop in item.Properties())
                {
                    if (prop.Name == "dn") continue;
                    if (prop.Name == "password") { o.Password = (string)prop.Value; continue; }
                    var values = prop.Value is JArray a ? a.Select(v => d.Expand((string)v)).ToList() : new List<string> { d.Expand((string)prop.Value) };
                    o.Values[prop.Name] = values;
                }
                d.Complete(o, created);
                if (o.Password != null) o.Stamps["unicodePwd"] = new AttributeStamp { Usn = o.Number("uSNChanged"), Version = 1, Time = created };
                d.Objects[Dn.Key(o.Dn)] = o;
                if (o.IsClass("computer") && (o.Number("userAccountControl") & 8192) != 0 && d.DcDn == null) d.DcDn = o.Dn;
            }
            return d;
        }

        /// <summary>Puts the domain's names in place of {domain} (its DN), {sid} and {dns} in a seed value.</summary>
        string Expand(string value) => value.Replace("{domain}", DomainDn).Replace("{sid}", DomainSid).Replace("{dns}", DnsRoot);

        /// <summary>What the controller adds to an object it creates: its name, GUID, category, USNs, times, the account
        /// type of a user, computer or group, and a security descriptor.</summary>
        void Complete(DirectoryObject o, DateTime time)
        {
            var usn = ++HighestUsn;
            var rdn = Dn.Rdn(o.Dn);
            o.Values["distinguishedName"] = new List<string> { o.Dn };
            o.Values["name"] = new List<string> { Dn.Value(rdn) };
            var rdnAttr = rdn.Substring(0, rdn.IndexOf('='));
            if (!o.Has(rdnAttr)) o.Values[rdnAttr.ToLowerInvariant()] = new List<string> { Dn.Value(rdn) };
            if (!o.Has("objectGUID")) o.Values["objectGUID"] = new List<string> { Guid.NewGuid().ToString() };
            if (!o.Has("instanceType")) o.Values["instanceType"] = new List<string> { Dn.Equal(o.Dn, DomainDn) || NamingContexts().Any(nc => Dn.Equal(nc, o.Dn)) ? "5" : "4" };
            var cls = o.SchemaClass;
            if (!o.Has("objectCategory") && cls != null)
                o.Values["objectCategory"] = new List<string> { $"CN={LdapSyntax.DefaultCategory(cls)},{RootDse["schemaNamingContext"]}" };
            if (o.IsClass("user") || o.IsClass("group"))
            {
                if (!o.Has("objectSid")) o.Values["objectSid"] = new List<string> { DomainSid + "-" + NextRid++ };
                if (o.IsClass("computer"))
                {
                    if (!o.Has("userAccountControl")) o.Values["userAccountControl"] = new List<string> { "4128" };
                    if (!o.Has("primaryGroupID")) o.Values["primaryGroupID"] = new List<string> { (o.Number("userAccountControl") & 8192) != 0 ? "516" : "515" };
                    o.Values["sAMAccountType"] = new List<string> { "805306369" };
                }
                else if (o.IsClass("user"))
                {
                    if (!o.Has("userAccountControl")) o.Values["userAccountControl"] = new List<string> { "546" };
                    if (!o.Has("primaryGroupID")) o.Values["primaryGroupID"] = new List<string> { "513" };
                    if (!o.Has("pwdLastSet")) o.Values["pwdLastSet"] = new List<string> { o.Password == null ? "0" : time.ToFileTimeUtc().ToString() };
                    if (!o.Has("accountExpires")) o.Values["accountExpires"] = new List<string> { "9223372036854775807" };
                    o.Values["sAMAccountType"] = new List<string> { "805306368" };
                }
                else
                {
                    if (!o.Has("groupType")) o.Values["groupType"] = new List<string> { "-2147483646" };
                    var type = o.Number("groupType");
                    o.Values["sAMAccountType"] = new List<string> { (type & 0x80000000) != 0 ? ((type & 4) != 0 ? "536870912" : "268435456") : ((type & 4) != 0 ? "536870913" : "268435457") };
                }
            }
            if (!o.Has("nTSecurityDescriptor")) o.Values["nTSecurityDescriptor"] = new List<string> { Convert.ToBase64String(DefaultSecurity()) };
            var stamp = LdapSyntax.GeneralizedTime(time);
            o.Values["whenCreated"] = new List<string> { stamp };
            o.Values["whenChanged"] = new List<string> { stamp };
            o.Values["uSNCreated"] = new List<string> { usn.ToString() };
            o.Values["uSNChanged"] = new List<string> { usn.ToString() };
            foreach (var name in o.Values.Keys.ToList())
                o.Stamps[name] = new AttributeStamp { Usn = usn, Version = 1, Time = time };
        }

        /// <summary>Owner and group Domain Admins; Domain Admins and SYSTEM full control, Authenticated Users read.</summary>
        byte[] DefaultSecurity()
        {
            var admins = Sid(DomainSid + "-512");
            var security = new ActiveDirectorySecurity();
            security.SetOwner(admins);
            security.SetGroup(admins);
            security.AddAccessRule(new ActiveDirectoryAccessRule(admins, ActiveDirectoryRights.GenericAll, AccessControlType.Allow));
            security.AddAccessRule(new ActiveDirectoryAccessRule(Sid("S-1-5-18"), ActiveDirectoryRights.GenericAll, AccessControlType.Allow));
            security.AddAccessRule(new ActiveDirectoryAccessRule(Sid("S-1-5-11"), ActiveDirectoryRights.GenericRead, AccessControlType.Allow));
            return security.GetSecurityDescriptorBinaryForm();
        }

        internal static SecurityIdentifier Sid(string text) => new SecurityIdentifier(text);

        public IEnumerable<string> NamingContexts() => RootDse.TryGetValue("namingContexts", out var v) ? v.Split(';') : Array.Empty<string>();

        /// <summary>The naming context an object belongs to: the longest naming context its DN ends with.</summary>
        public string NamingContextOf(string dn) =>
            NamingContexts().Where(nc => Dn.IsUnder(dn, nc)).OrderByDescending(nc => nc.Length).FirstOrDefault();

        public DirectoryObject Find(string dn) => dn != null && Objects.TryGetValue(Dn.Key(dn), out var o) ? o : null;

        public DirectoryObject FindByGuid(Guid guid) => Objects.Values.FirstOrDefault(o => o.Has("objectGUID") && o.Guid == guid);

        /// <summary>Does the controller answer to this name: its domain's DNS or NetBIOS name, or its own host name.</summary>
        public bool AnswersTo(string server)
        {
            if (string.IsNullOrEmpty(server)) return true;
            var host = server.Split(':')[0];
            return host.Equals(DnsRoot, StringComparison.OrdinalIgnoreCase) || host.Equals(NetBiosName, StringComparison.OrdinalIgnoreCase)
                || host.Equals(DcHostName, StringComparison.OrdinalIgnoreCase) || host.Equals(DcHostName.Split('.')[0], StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The account a bind names, in any form a user gives it: DOMAIN\name, name@suffix, a DN or the bare account name.
        /// </summary>
        public DirectoryObject Account(string userName)
        {
            if (string.IsNullOrEmpty(userName)) return null;
            var accounts = Objects.Values.Where(o => !o.IsDeleted && o.IsClass("user"));
            var slash = userName.IndexOf('\\');
            if (slash >= 0)
            {
                var domain = userName.Substring(0, slash);
                if (!domain.Equals(NetBiosName, StringComparison.OrdinalIgnoreCase) && !domain.Equals(DnsRoot, StringComparison.OrdinalIgnoreCase)) return null;
                var sam = userName.Substring(slash + 1);
                return accounts.FirstOrDefault(o => sam.Equals(o.First("sAMAccountName"), StringComparison.OrdinalIgnoreCase));
            }
            if (userName.Contains('='))
                return Find(userName) is DirectoryObject byDn && byDn.IsClass("user") && !byDn.IsDeleted ? byDn : null;
            if (userName.Contains('@'))
            {
                var upn = accounts.FirstOrDefault(o => userName.Equals(o.First("userPrincipalName"), StringComparison.OrdinalIgnoreCase));
                if (upn != null) return upn;
                var at = userName.LastIndexOf('@');
                if (!userName.Substring(at + 1).Equals(DnsRoot, StringComparison.OrdinalIgnoreCase)) return null;
                userName = userName.Substring(0, at);
            }
            return accounts.FirstOrDefault(o => userName.Equals(o.First("sAMAccountName"), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks a bind's name and password as the controller does: an unknown account, a wrong password, a disabled or
        /// locked-out account all answer the logon failure. A wrong password counts towards the lockout threshold of the
        /// domain's policy; a good one resets the count.
        /// </summary>
        public DirectoryObject Logon(string userName, string password)
        {
            lock (Sync)
            {
                var account = Account(userName);
                if (account == null || account.Password == null) throw Refused(userName, account, SecurityLog.LogonFailure, SecurityLog.NoSuchUser);
                if (IsLockedOut(account)) throw Refused(userName, account, SecurityLog.AccountLockedOut, 0);
                if (account.Password != password)
                {
                    var domain = Find(DomainDn);
                    var bad = account.Number("badPwdCount") + 1;
                    SetLocal(account, "badPwdCount", bad.ToString());
                    SetLocal(account, "badPasswordTime", DateTime.UtcNow.ToFileTimeUtc().ToString());
                    var threshold = domain.Number("lockoutThreshold");
                    SecurityLog.Logon(this, userName, account, SecurityLog.LogonFailure, SecurityLog.WrongPassword);
                    if (threshold > 0 && bad >= threshold)
                    {
                        Write(account, "lockoutTime", new List<string> { DateTime.UtcNow.ToFileTimeUtc().ToString() });
                        SecurityLog.LockedOut(this, account);
                    }
                    Save();
                    throw DirectoryErrors.LogonFailure();
                }
                if ((account.Number("userAccountControl") & 2) != 0) throw Refused(userName, account, SecurityLog.AccountRestriction, SecurityLog.AccountDisabled);
                if (account.Number("badPwdCount") != 0) SetLocal(account, "badPwdCount", "0");
                SecurityLog.Logon(this, userName, account, 0, 0);
                Save();
                return account;
            }
        }

        /// <summary>A logon the controller refuses: its events are logged, the bind answers the logon failure.</summary>
        Exception Refused(string userName, DirectoryObject account, uint status, uint subStatus)
        {
            SecurityLog.Logon(this, userName, account, status, subStatus);
            Save();
            return DirectoryErrors.LogonFailure();
        }

        /// <summary>Locked out: a lockoutTime within the policy's lockout duration (a duration of 0 locks until an
        /// administrator unlocks).</summary>
        public bool IsLockedOut(DirectoryObject account)
        {
            var lockout = account.Number("lockoutTime");
            if (lockout <= 0) return false;
            var duration = Math.Abs(Find(DomainDn).Number("lockoutDuration"));
            return duration == 0 || DateTime.FromFileTimeUtc(lockout).AddTicks(duration) > DateTime.UtcNow;
        }

        /// <summary>Is the account a member, directly or through nested groups, of a group with this SID.</summary>
        public bool IsMemberOf(DirectoryObject account, string groupSid)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<DirectoryObject>(new[] { account });
            while (queue.Count > 0)
            {
                var o = queue.Dequeue();
                var primary = o.First("primaryGroupID");
                if (primary != null && (DomainSid + "-" + primary) == groupSid) return true;
                foreach (var group in MemberOf(o))
                {
                    if (!seen.Add(group.Dn)) continue;
                    if (group.First("objectSid") == groupSid) return true;
                    queue.Enqueue(group);
                }
            }
            return false;
        }

        /// <summary>The groups whose member attribute names the object (the memberOf back link).</summary>
        public IEnumerable<DirectoryObject> MemberOf(DirectoryObject o) =>
            Objects.Values.Where(g => !g.IsDeleted && g.IsClass("group") && g.Get("member").Any(m => Dn.Equal(m, o.Dn)));

        /// <summary>May this account write to the directory: a member of Domain Admins, Enterprise Admins or Administrators.</summary>
        public bool IsAdministrator(DirectoryObject account) =>
            account != null && (IsMemberOf(account, DomainSid + "-512") || IsMemberOf(account, DomainSid + "-519") || IsMemberOf(account, "S-1-5-32-544"));

        /// <summary>Sets an attribute that is not replicated (badPwdCount and the like): no USN changes.</summary>
        static void SetLocal(DirectoryObject o, string name, string value) => o.Values[name] = new List<string> { value };

        /// <summary>A replicated change of one attribute: the object's uSNChanged and whenChanged move on, and the attribute's
        /// stamp with them. No values remove the attribute.</summary>
        public void Write(DirectoryObject o, string name, List<string> values)
        {
            var usn = ++HighestUsn;
            var now = DateTime.UtcNow;
            if (values == null || values.Count == 0) o.Values.Remove(name);
            else o.Values[name] = values;
            Stamp(o, name, usn, now);
            Touch(o, usn, now);
        }

        void Stamp(DirectoryObject o, string name, long usn, DateTime now)
        {
            var version = o.Stamps.TryGetValue(name, out var old) ? old.Version + 1 : 1;
            o.Stamps[name] = new AttributeStamp { Usn = usn, Version = version, Time = now };
        }

        void Touch(DirectoryObject o, long usn, DateTime now)
        {
            o.Values["uSNChanged"] = new List<string> { usn.ToString() };
            o.Values["whenChanged"] = new List<string> { LdapSyntax.GeneralizedTime(now) };
            o.Stamps["whenChanged"] = new AttributeStamp { Usn = usn, Version = 1, Time = now };
        }

        /// <summary>Sets a password, as SetPassword does: checked against the domain's length and complexity policy.</summary>
        public void SetPassword(DirectoryObject o, string password)
        {
            var domain = Find(DomainDn);
            if (password == null || password.Length < domain.Number("minPwdLength")) throw DirectoryErrors.PasswordPolicy();
            if ((domain.Number("pwdProperties") & 1) != 0)
            {
                var classes = new[] { password.Any(char.IsUpper), password.Any(char.IsLower), password.Any(char.IsDigit), password.Any(c => !char.IsLetterOrDigit(c)) };
                var sam = o.First("sAMAccountName");
                if (classes.Count(c => c) < 3 || (sam != null && sam.Length > 2 && password.IndexOf(sam, StringComparison.OrdinalIgnoreCase) >= 0))
                    throw DirectoryErrors.PasswordPolicy();
            }
            o.Password = password;
            Write(o, "pwdLastSet", new List<string> { DateTime.UtcNow.ToFileTimeUtc().ToString() });
            Stamp(o, "unicodePwd", HighestUsn, DateTime.UtcNow);
        }

        /// <summary>Adds an object under an existing parent: the RDN must be free and a sAMAccountName unique.</summary>
        public void Add(DirectoryObject o)
        {
            if (Find(o.Dn) != null) throw DirectoryErrors.AlreadyExists();
            var parent = Find(Dn.Parent(o.Dn));
            if (parent == null || parent.IsDeleted) throw DirectoryErrors.NoSuchObject();
            var sam = o.First("sAMAccountName");
            if (sam != null && Objects.Values.Any(x => !x.IsDeleted && sam.Equals(x.First("sAMAccountName"), StringComparison.OrdinalIgnoreCase)))
                throw DirectoryErrors.AccountExists();
            var objectClass = new List<string> { "top" };
            foreach (var c in LdapSyntax.ClassChain(o.SchemaClass)) if (!objectClass.Contains(c)) objectClass.Add(c);
            o.Values["objectClass"] = objectClass;
            if (o.IsClass("user") && !o.IsClass("computer") && o.Has("sAMAccountName") == false)
                o.Values["sAMAccountName"] = new List<string> { "$" + Guid.NewGuid().ToString("N").Substring(0, 20).ToUpperInvariant() };
            Complete(o, DateTime.UtcNow);
            Objects[Dn.Key(o.Dn)] = o;
        }

        /// <summary>Renames or moves an object with its subtree. The object's name and uSNChanged change; its descendants'
        /// DNs follow, as do the links (member, manager) that name any of them.</summary>
        public void Move(DirectoryObject o, string newDn)
        {
            if (Find(newDn) != null && !Dn.Equal(newDn, o.Dn)) throw DirectoryErrors.AlreadyExists();
            var parent = Find(Dn.Parent(newDn));
            if (parent == null || parent.IsDeleted) throw DirectoryErrors.NoSuchObject();
            var oldDn = o.Dn;
            var moved = Objects.Values.Where(x => Dn.IsUnder(x.Dn, oldDn)).ToList();
            foreach (var x in moved)
            {
                Objects.Remove(Dn.Key(x.Dn));
                x.Dn = Dn.Rebase(x.Dn, oldDn, newDn);
                x.Values["distinguishedName"] = new List<string> { x.Dn };
                Objects[Dn.Key(x.Dn)] = x;
            }
            var usn = ++HighestUsn;
            var now = DateTime.UtcNow;
            var rdn = Dn.Rdn(newDn);
            var rdnAttr = rdn.Substring(0, rdn.IndexOf('='));
            if (!Dn.Equal(Dn.Rdn(oldDn), rdn))
            {
                o.Values["name"] = new List<string> { Dn.Value(rdn) };
                o.Values[rdnAttr] = new List<string> { Dn.Value(rdn) };
                Stamp(o, "name", usn, now);
                Stamp(o, rdnAttr, usn, now);
            }
            Touch(o, usn, now);
            foreach (var x in Objects.Values)
                foreach (var name in new[] { "member", "manager", "managedBy" })
                {
                    var values = x.Get(name);
                    for (var i = 0; i < values.Count; i++)
                        if (Dn.IsUnder(values[i], oldDn)) values[i] = Dn.Rebase(values[i], oldDn, newDn);
                }
        }

        /// <summary>
        /// Deletes an object and its subtree to tombstones, as a domain without the recycle bin does: each is moved under
        /// CN=Deleted Objects of its naming context with a mangled name, keeps only the attributes a tombstone keeps and is
        /// marked isDeleted; the links that named it are removed from the groups and reports.
        /// </summary>
        public void Delete(DirectoryObject o, bool tree)
        {
            var subtree = Objects.Values.Where(x => Dn.IsUnder(x.Dn, o.Dn) && !x.IsDeleted).OrderByDescending(x => x.Dn.Length).ToList();
            if (!tree && subtree.Count > 1) throw DirectoryErrors.NotLeaf();
            var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "objectGUID", "objectSid", "sAMAccountName", "objectClass", "uSNCreated", "whenCreated", "instanceType", "nTSecurityDescriptor", "userAccountControl", "sAMAccountType", "groupType",
            };
            foreach (var x in subtree)
            {
                var usn = ++HighestUsn;
                var now = DateTime.UtcNow;
                var oldDn = x.Dn;
                var deletedObjects = "CN=Deleted Objects," + NamingContextOf(oldDn);
                var name = Dn.Value(Dn.Rdn(oldDn)) + "\\0ADEL:" + x.Guid;
                foreach (var attr in x.Values.Keys.ToList())
                    if (!kept.Contains(attr)) { x.Values.Remove(attr); Stamp(x, attr, usn, now); }
                Objects.Remove(Dn.Key(oldDn));
                x.Dn = "CN=" + name + "," + deletedObjects;
                x.Password = null;
                x.Values["distinguishedName"] = new List<string> { x.Dn };
                x.Values["name"] = new List<string> { Dn.Unescape(name) };
                x.Values["cn"] = new List<string> { Dn.Unescape(name) };
                x.Values["isDeleted"] = new List<string> { "TRUE" };
                x.Values["lastKnownParent"] = new List<string> { Dn.Parent(oldDn) };
                foreach (var attr in new[] { "name", "cn", "isDeleted", "lastKnownParent", "distinguishedName" }) Stamp(x, attr, usn, now);
                Touch(x, usn, now);
                Objects[Dn.Key(x.Dn)] = x;
                foreach (var other in Objects.Values.Where(y => !y.IsDeleted).ToList())
                    foreach (var link in new[] { "member", "manager", "managedBy" })
                        if (other.Get(link).Any(v => Dn.Equal(v, oldDn)))
                            Write(other, link, other.Get(link).Where(v => !Dn.Equal(v, oldDn)).ToList());
            }
        }

        /// <summary>The RootDSE's attributes, with the ones the controller computes at each read.</summary>
        public Dictionary<string, List<string>> RootDseValues()
        {
            var values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in RootDse) values[kv.Key] = kv.Value.Split(';').ToList();
            values["highestCommittedUSN"] = new List<string> { HighestUsn.ToString() };
            values["currentTime"] = new List<string> { LdapSyntax.GeneralizedTime(DateTime.UtcNow) };
            return values;
        }
    }

    /// <summary>Distinguished names: their RDNs, parents, escapes and comparison (case and spaces after commas ignored).</summary>
    internal static class Dn
    {
        /// <summary>The RDNs of a DN, split at the commas that are not escaped.</summary>
        public static List<string> Parts(string dn)
        {
            var parts = new List<string>();
            if (string.IsNullOrEmpty(dn)) return parts;
            var sb = new StringBuilder();
            for (var i = 0; i < dn.Length; i++)
            {
                var c = dn[i];
                if (c == '\\' && i + 1 < dn.Length) { sb.Append(c).Append(dn[++i]); continue; }
                if (c == ',') { parts.Add(sb.ToString().Trim()); sb.Clear(); continue; }
                sb.Append(c);
            }
            parts.Add(sb.ToString().Trim());
            return parts;
        }

        public static string Rdn(string dn) => Parts(dn).FirstOrDefault() ?? "";
        public static string Parent(string dn) => string.Join(",", Parts(dn).Skip(1));
        /// <summary>The value of an RDN, still escaped ("CN=Smith\, Bob" gives "Smith\, Bob").</summary>
        public static string Value(string rdn) => Unescape(rdn.Substring(rdn.IndexOf('=') + 1).Trim());

        public static string Unescape(string value)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
                { sb.Append((char)Convert.ToInt32(value.Substring(i + 1, 2), 16)); i += 2; }
                else if (value[i] == '\\' && i + 1 < value.Length) sb.Append(value[++i]);
                else sb.Append(value[i]);
            }
            return sb.ToString();
        }

        /// <summary>The comparable form: each RDN's type and value trimmed, lower case.</summary>
        public static string Key(string dn) =>
            string.Join(",", Parts(dn).Select(p => { var eq = p.IndexOf('='); return eq < 0 ? p.ToLowerInvariant() : p.Substring(0, eq).Trim().ToLowerInvariant() + "=" + p.Substring(eq + 1).Trim().ToLowerInvariant(); }));

        public static bool Equal(string a, string b) => Key(a) == Key(b);

        /// <summary>Is dn the base itself or below it.</summary>
        public static bool IsUnder(string dn, string baseDn)
        {
            var k = Key(dn);
            var b = Key(baseDn);
            return b.Length == 0 || k == b || k.EndsWith("," + b);
        }

        public static string Rebase(string dn, string oldBase, string newBase)
        {
            var depth = Parts(dn).Count - Parts(oldBase).Count;
            var head = Parts(dn).Take(depth);
            return string.Join(",", head.Concat(new[] { newBase }));
        }
    }
}
