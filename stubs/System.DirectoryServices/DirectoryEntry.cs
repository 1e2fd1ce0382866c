// Part of the in-process stand-in for an Active Directory domain controller reached through System.DirectoryServices (see
// DomainDirectory.cs): DirectoryEntry and its property cache, children and writes. An entry binds when it is first read,
// as ADSI does: the path's server must be one the domain answers to (else "The server is not operational."), the name and
// password must log on (else the logon failure 0x8007052E), and the object must exist. Writes (CommitChanges, Children.Add,
// Rename, MoveTo, DeleteTree, Children.Remove, Invoke("SetPassword"), ObjectSecurity) change the directory at once and
// need an account of Domain Admins (or Enterprise Admins, Administrators); any other account is answered "Access is
// denied.". The writes to user accounts are logged in the controller's Security log (SecurityLog.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0, Secure = 1, Encryption = 2, SecureSocketsLayer = 2, ReadonlyServer = 4, Anonymous = 16, FastBind = 32,
        Signing = 64, Sealing = 128, Delegation = 256, ServerBind = 512,
    }

    [Flags]
    public enum SecurityMasks { None = 0, Owner = 1, Group = 2, Dacl = 4, Sacl = 8 }

    public enum ReferralChasingOption { None = 0, Subordinate = 32, External = 64, All = 96 }

    /// <summary>An error the domain controller answered, as ADSI raises it: HRESULT, LDAP error and the server's text.</summary>
    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException() { }
        public DirectoryServicesCOMException(string message) : base(message) { }
        internal DirectoryServicesCOMException(string message, int hresult, int extendedError, string extendedErrorMessage) : base(message, hresult)
        {
            ExtendedError = extendedError;
            ExtendedErrorMessage = extendedErrorMessage;
        }
        public int ExtendedError { get; }
        public string ExtendedErrorMessage { get; }
    }

    /// <summary>The options of an entry (IADsObjectOptions).</summary>
    public class DirectoryEntryConfiguration
    {
        public SecurityMasks SecurityMasks { get; set; } = SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl;
        public int PageSize { get; set; }
        public ReferralChasingOption Referral { get; set; } = ReferralChasingOption.External;
        public int PasswordPort { get; set; } = 389;
        public string GetCurrentServerName() => DomainDirectory.Current.DcHostName;
    }

    public class DirectoryEntry : Component
    {
        string path;
        internal bool IsRootDse;
        internal DirectoryObject Object;
        internal DirectoryObject Account;
        bool bound;
        readonly DirectoryEntry newParent;
        readonly string newName;
        readonly string newClass;
        PropertyCollection properties;
        ActiveDirectorySecurity security;
        bool securityChanged;

        public DirectoryEntry() { }
        public DirectoryEntry(string path) { this.path = path; }
        public DirectoryEntry(string path, string username, string password) { this.path = path; Username = username; Password = password; }
        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType) : this(path, username, password) { AuthenticationType = authenticationType; }

        /// <summary>An entry that Children.Add makes: it comes to exist at its CommitChanges.</summary>
        internal DirectoryEntry(DirectoryEntry parent, string name, string schemaClassName)
        {
            newParent = parent;
            newName = name;
            newClass = schemaClassName;
            Username = parent.Username;
            Password = parent.Password;
            AuthenticationType = parent.AuthenticationType;
            path = parent.Prefix + name + "," + parent.DistinguishedName;
            properties = new PropertyCollection(this);
            bound = true;
        }

        public string Path { get => path; set { path = value; bound = false; properties = null; } }
        public string Username { get; set; }
        public string Password { get; set; }
        public AuthenticationTypes AuthenticationType { get; set; } = AuthenticationTypes.Secure;
        public DirectoryEntryConfiguration Options { get; } = new DirectoryEntryConfiguration();
        public bool UsePropertyCache { get; set; } = true;

        /// <summary>The path's server ("corp.example.local") and object DN (empty for the server's default naming context,
        /// "rootDSE" for the RootDSE). A first part with an '=' is a DN bound without a server.</summary>
        internal (string server, string dn) Parsed()
        {
            var p = path ?? "";
            var scheme = p.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) p = p.Substring(scheme + 3);
            string server = null, dn = p;
            var slash = -1;
            for (var i = 0; i < p.Length; i++) { if (p[i] == '\\') { i++; continue; } if (p[i] == '/') { slash = i; break; } }
            if (slash >= 0) { server = p.Substring(0, slash); dn = p.Substring(slash + 1); }
            else if (!p.Contains('=') && !p.Equals("rootDSE", StringComparison.OrdinalIgnoreCase)) { server = p; dn = ""; }
            return (server, dn.Replace("\\/", "/"));
        }

        /// <summary>"LDAP://server/" of this entry's path (or "LDAP://" without a server), for the paths of its relatives.</summary>
        internal string Prefix
        {
            get
            {
                if (newParent != null) return newParent.Prefix;
                var server = Parsed().server;
                return string.IsNullOrEmpty(server) ? "LDAP://" : "LDAP://" + server + "/";
            }
        }

        internal string DistinguishedName
        {
            get
            {
                if (newParent != null) return newName + "," + newParent.DistinguishedName;
                Bind();
                return IsRootDse ? "" : Object.Dn;
            }
        }

        /// <summary>Binds as ADSI does on the first read: the server, the logon, then the object.</summary>
        internal void Bind()
        {
            if (bound) return;
            var d = DomainDirectory.Current;
            var (server, dn) = Parsed();
            if (server != null && !d.AnswersTo(server)) throw DirectoryErrors.ServerDown();
            if (server == null && !dn.Equals("rootDSE", StringComparison.OrdinalIgnoreCase) && d.NamingContextOf(dn) == null) throw DirectoryErrors.ServerDown();
            if (Username == null) throw DirectoryErrors.LogonFailure();
            var account = d.Logon(Username, Password);
            lock (DomainDirectory.Sync)
            {
                if (dn.Equals("rootDSE", StringComparison.OrdinalIgnoreCase)) IsRootDse = true;
                else
                {
                    var o = d.Find(dn.Length == 0 ? d.DomainDn : dn);
                    if (o == null || o.IsDeleted) throw DirectoryErrors.NoSuchObject();
                    Object = o;
                }
            }
            Account = account;
            bound = true;
        }

        DomainDirectory Directory => DomainDirectory.Current;

        public Guid Guid
        {
            get
            {
                Bind();
                if (IsRootDse || Object == null) return Guid.Empty;
                return Object.Guid;
            }
        }

        public string NativeGuid => Guid.ToString("N");

        public string Name
        {
            get
            {
                if (newParent != null) return newName;
                Bind();
                return IsRootDse ? "rootDSE" : Dn.Rdn(Object.Dn);
            }
        }

        public string SchemaClassName
        {
            get
            {
                if (newParent != null) return newClass;
                Bind();
                return IsRootDse ? "RootDSE" : Object.SchemaClass;
            }
        }

        public DirectoryEntry Parent
        {
            get
            {
                var parentDn = Dn.Parent(DistinguishedName);
                return new DirectoryEntry(Prefix + parentDn, Username, Password, AuthenticationType);
            }
        }

        public DirectoryEntries Children => new DirectoryEntries(this);

        public PropertyCollection Properties
        {
            get
            {
                if (properties == null)
                {
                    Bind();
                    properties = new PropertyCollection(this);
                    Load(null);
                }
                return properties;
            }
        }

        /// <summary>Reads the object's attributes into the cache: all it holds with its memberOf, or the names given
        /// (constructed ones among them).</summary>
        void Load(string[] names)
        {
            var d = Directory;
            lock (DomainDirectory.Sync)
            {
                if (IsRootDse)
                {
                    foreach (var kv in d.RootDseValues())
                        properties.Set(kv.Key, kv.Value.Select(v => (object)v).ToList());
                    return;
                }
                var current = d.FindByGuid(Object.Guid);
                if (current == null || current.IsDeleted) throw DirectoryErrors.NoSuchObject();
                Object = current;
                var list = names ?? current.Values.Keys.Where(k => !k.Equals("nTSecurityDescriptor", StringComparison.OrdinalIgnoreCase)).Concat(new[] { "memberOf" }).ToArray();
                foreach (var name in list)
                    properties.Set(name, Values.Read(d, current, name).Select(v => LdapSyntax.EntryValue(name, v)).ToList());
            }
        }

        public void RefreshCache()
        {
            Bind();
            properties = new PropertyCollection(this);
            security = null;
            Load(null);
        }

        public void RefreshCache(string[] propertyNames)
        {
            Bind();
            if (properties == null) { properties = new PropertyCollection(this); Load(null); }
            if (propertyNames.Any(n => n.Equals("nTSecurityDescriptor", StringComparison.OrdinalIgnoreCase))) security = null;
            Load(propertyNames);
        }

        /// <summary>The object's security descriptor, parts as Options.SecurityMasks asks.</summary>
        public ActiveDirectorySecurity ObjectSecurity
        {
            get
            {
                if (security == null)
                {
                    Bind();
                    security = new ActiveDirectorySecurity();
                    var text = Object?.First("nTSecurityDescriptor");
                    if (text != null) security.SetSecurityDescriptorBinaryForm(Convert.FromBase64String(text));
                }
                return security;
            }
            set { security = value; securityChanged = true; }
        }

        void CheckWrite()
        {
            Bind();
            var account = Account ?? newParent?.Account;
            if (newParent != null) { newParent.Bind(); account = newParent.Account; }
            if (!Directory.IsAdministrator(account)) throw DirectoryErrors.AccessDenied();
        }

        /// <summary>Writes the cache's changes: a new entry is added with them, an existing one gets each changed attribute
        /// and, when set, its security descriptor.</summary>
        public void CommitChanges()
        {
            CheckWrite();
            var d = Directory;
            lock (DomainDirectory.Sync)
            {
                if (newParent != null && Object == null)
                {
                    var o = new DirectoryObject { Dn = DistinguishedName };
                    o.Values["objectClass"] = new List<string> { newClass };
                    foreach (var p in properties.Changed())
                        o.Values[p.PropertyName] = p.Texts();
                    d.Add(o);
                    Object = o;
                    Account = newParent.Account;
                    d.SecurityLog.Created(d, Account, o);
                    // What the controller added (distinguishedName, objectGUID, ...) reads from the cache, as after ADSI's implicit GetInfo.
                    Load(null);
                }
                else
                {
                    var o = d.FindByGuid(Object.Guid);
                    if (o == null || o.IsDeleted) throw DirectoryErrors.NoSuchObject();
                    // An attribute holds a value once: adding one it has (a group's member again) is refused.
                    if (properties?.Changed().Any(p => p.Texts().GroupBy(t => LdapSyntax.Of(p.PropertyName) switch { Syntax.Dn => Dn.Key(t), Syntax.Binary => t, _ => t.ToLowerInvariant() }).Any(g => g.Count() > 1)) == true)
                        throw DirectoryErrors.AlreadyExists();
                    var before = ValuesOf(o);
                    var passwordEvent = 0;
                    foreach (var p in properties?.Changed() ?? Enumerable.Empty<PropertyValueCollection>())
                    {
                        if (p.PropertyName.Equals("unicodePwd", StringComparison.OrdinalIgnoreCase))
                        {
                            var quoted = p.Value is byte[] b ? Text.Encoding.Unicode.GetString(b) : p.Value?.ToString();
                            d.SetPassword(o, quoted?.Trim('"'));
                            passwordEvent = 4724;
                            continue;
                        }
                        d.Write(o, p.PropertyName, p.Texts());
                    }
                    Object = o;
                    d.SecurityLog.Changed(d, Account, o, before, passwordEvent);
                }
                if (securityChanged || security?.Modified == true)
                {
                    d.Write(Object, "nTSecurityDescriptor", new List<string> { Convert.ToBase64String(security.GetSecurityDescriptorBinaryForm()) });
                    securityChanged = false;
                    security.Modified = false;
                }
                properties?.Clean();
                d.Save();
            }
        }

        /// <summary>The ADSI methods the product calls: SetPassword and ChangePassword of a user, Add, Remove and IsMember
        /// of a group.</summary>
        public object Invoke(string methodName, params object[] args)
        {
            Bind();
            var d = Directory;
            lock (DomainDirectory.Sync)
            {
                var o = d.FindByGuid(Object.Guid);
                var before = ValuesOf(o);
                switch (methodName.ToLowerInvariant())
                {
                    case "setpassword":
                        CheckWrite();
                        d.SetPassword(o, args[0]?.ToString());
                        d.SecurityLog.Changed(d, Account, o, before, 4724);
                        break;
                    case "changepassword":
                        if (o.Password != args[0]?.ToString()) throw new TargetInvocationException(DirectoryErrors.PasswordPolicy());
                        d.SetPassword(o, args[1]?.ToString());
                        d.SecurityLog.Changed(d, Account, o, before, 4723);
                        break;
                    case "add":
                    case "remove":
                        CheckWrite();
                        var member = new DirectoryEntry(args[0].ToString(), Username, Password).DistinguishedName;
                        var members = o.Get("member").Where(m => !Dn.Equal(m, member)).ToList();
                        if (methodName.Equals("add", StringComparison.OrdinalIgnoreCase)) members.Add(member);
                        d.Write(o, "member", members);
                        break;
                    case "ismember":
                        var dn = new DirectoryEntry(args[0].ToString(), Username, Password).DistinguishedName;
                        return o.Get("member").Any(m => Dn.Equal(m, dn));
                    default:
                        throw new TargetInvocationException(new COMException("Unknown name. (0x80020006 (DISP_E_UNKNOWNNAME))", unchecked((int)0x80020006)));
                }
                d.Save();
                properties = null;
                return null;
            }
        }

        public object InvokeGet(string propertyName)
        {
            Bind();
            switch (propertyName.ToLowerInvariant())
            {
                case "accountdisabled": return (Object.Number("userAccountControl") & 2) != 0;
                case "isaccountlocked": return Directory.IsLockedOut(Object);
                default:
                    var v = Properties[propertyName].Value;
                    return v;
            }
        }

        public void InvokeSet(string propertyName, params object[] args)
        {
            switch (propertyName.ToLowerInvariant())
            {
                case "accountdisabled":
                    var uac = (int)Properties["userAccountControl"].Value;
                    Properties["userAccountControl"].Value = (bool)args[0] ? uac | 2 : uac & ~2;
                    break;
                case "isaccountlocked":
                    if (!(bool)args[0]) Properties["lockoutTime"].Value = "0";
                    break;
                default:
                    Properties[propertyName].Value = args.Length == 1 ? args[0] : args;
                    break;
            }
        }

        public void Rename(string newName)
        {
            CheckWrite();
            lock (DomainDirectory.Sync)
            {
                var o = Directory.FindByGuid(Object.Guid);
                Directory.Move(o, newName + "," + Dn.Parent(o.Dn));
                Moved(o);
            }
        }

        public void MoveTo(DirectoryEntry newParent) => MoveTo(newParent, null);

        public void MoveTo(DirectoryEntry newParent, string newName)
        {
            CheckWrite();
            var parentDn = newParent.DistinguishedName;
            lock (DomainDirectory.Sync)
            {
                var o = Directory.FindByGuid(Object.Guid);
                Directory.Move(o, (newName ?? Dn.Rdn(o.Dn)) + "," + parentDn);
                Moved(o);
            }
        }

        /// <summary>A copy of an object's values, to tell what a write changed.</summary>
        static Dictionary<string, List<string>> ValuesOf(DirectoryObject o) =>
            o.Values.ToDictionary(kv => kv.Key, kv => kv.Value.ToList(), StringComparer.OrdinalIgnoreCase);

        void Moved(DirectoryObject o)
        {
            path = Prefix + o.Dn;
            Object = o;
            properties = null;
            Directory.Save();
        }

        public void DeleteTree()
        {
            CheckWrite();
            lock (DomainDirectory.Sync)
            {
                var o = Directory.FindByGuid(Object.Guid);
                Directory.Delete(o, true);
                Directory.SecurityLog.Deleted(Directory, Account, o);
                Directory.Save();
            }
        }

        internal void DeleteLeaf()
        {
            CheckWrite();
            lock (DomainDirectory.Sync)
            {
                var o = Directory.FindByGuid(Object.Guid);
                Directory.Delete(o, false);
                Directory.SecurityLog.Deleted(Directory, Account, o);
                Directory.Save();
            }
        }

        public static bool Exists(string path)
        {
            try
            {
                new DirectoryEntry(path) { Username = null }.Bind();
                return true;
            }
            catch (DirectoryServicesCOMException e) when (e.HResult == unchecked((int)0x80072030))
            {
                return false;
            }
        }

        public void Close() { }
    }

    /// <summary>The children of an entry (IADsContainer): one level below it, deleted objects left out.</summary>
    public class DirectoryEntries : IEnumerable
    {
        readonly DirectoryEntry container;
        internal DirectoryEntries(DirectoryEntry container) { this.container = container; }

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            container.Bind();
            return new DirectoryEntry(container, name, schemaClassName);
        }

        public DirectoryEntry Find(string name) => Find(name, null);

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            var dn = name + "," + container.DistinguishedName;
            var o = DomainDirectory.Current.Find(dn);
            if (o == null || o.IsDeleted || (schemaClassName != null && !o.IsClass(schemaClassName))) throw DirectoryErrors.NoSuchObject();
            return new DirectoryEntry(container.Prefix + o.Dn, container.Username, container.Password, container.AuthenticationType);
        }

        public void Remove(DirectoryEntry entry) => entry.DeleteLeaf();

        public SchemaNameCollection SchemaFilter { get; } = new SchemaNameCollection();

        public IEnumerator GetEnumerator()
        {
            var d = DomainDirectory.Current;
            var parentDn = container.DistinguishedName;
            List<DirectoryObject> children;
            lock (DomainDirectory.Sync)
                children = d.Objects.Values.Where(o => !o.IsDeleted && Dn.Equal(Dn.Parent(o.Dn), parentDn)
                    && (SchemaFilter.Count == 0 || SchemaFilter.Cast<string>().Any(o.IsClass))).OrderBy(o => o.Number("uSNCreated")).ToList();
            return children.Select(o => new DirectoryEntry(container.Prefix + o.Dn, container.Username, container.Password, container.AuthenticationType)).GetEnumerator();
        }
    }

    public class SchemaNameCollection : Collections.Specialized.StringCollection { }

    /// <summary>The property cache of an entry, by attribute name (case ignored).</summary>
    public class PropertyCollection : IDictionary
    {
        readonly DirectoryEntry entry;
        readonly Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);
        internal PropertyCollection(DirectoryEntry entry) { this.entry = entry; }

        internal void Set(string name, List<object> list) => values[name] = new PropertyValueCollection(name, list);
        internal IEnumerable<PropertyValueCollection> Changed() => values.Values.Where(v => v.IsChanged).ToList();
        internal void Clean() { foreach (var v in values.Values) v.IsChanged = false; }

        /// <summary>An attribute the cache lacks reads as an empty collection, to which values may be added.</summary>
        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                if (!values.TryGetValue(propertyName, out var v))
                    values[propertyName] = v = new PropertyValueCollection(propertyName, new List<object>());
                return v;
            }
        }

        public bool Contains(string propertyName) => values.TryGetValue(propertyName, out var v) && v.Count > 0;
        public int Count => values.Values.Count(v => v.Count > 0);
        public ICollection PropertyNames => values.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key).ToList();
        public ICollection Values => values.Values.Where(v => v.Count > 0).ToList();

        object IDictionary.this[object key] { get => this[(string)key]; set => throw new NotSupportedException(); }
        ICollection IDictionary.Keys => PropertyNames;
        bool IDictionary.IsReadOnly => true;
        bool IDictionary.IsFixedSize => true;
        void IDictionary.Add(object key, object value) => throw new NotSupportedException();
        void IDictionary.Clear() => throw new NotSupportedException();
        bool IDictionary.Contains(object key) => Contains((string)key);
        void IDictionary.Remove(object key) => throw new NotSupportedException();
        IDictionaryEnumerator IDictionary.GetEnumerator() => values.Where(kv => kv.Value.Count > 0).ToDictionary(kv => kv.Key, kv => kv.Value).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Values.GetEnumerator();
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
        void ICollection.CopyTo(Array array, int index) => Values.CopyTo(array, index);
    }

    /// <summary>The values of one attribute in an entry's cache; a change marks it for CommitChanges.</summary>
    public class PropertyValueCollection : CollectionBase
    {
        internal bool IsChanged;
        internal PropertyValueCollection(string name, List<object> list)
        {
            PropertyName = name;
            foreach (var v in list) InnerList.Add(v);
        }

        public string PropertyName { get; }

        internal List<string> Texts() => InnerList.Cast<object>().Select(v => LdapSyntax.Text(PropertyName, v)).Where(v => v != null).ToList();

        public object this[int index] { get => InnerList[index]; set { InnerList[index] = value; IsChanged = true; } }

        /// <summary>Null without values, the value itself with one, an object[] with more; setting replaces them all.</summary>
        public object Value
        {
            get => Count == 0 ? null : Count == 1 ? InnerList[0] : InnerList.Cast<object>().ToArray();
            set
            {
                InnerList.Clear();
                if (value is object[] many) foreach (var v in many) InnerList.Add(v);
                else if (value is IEnumerable e && !(value is string) && !(value is byte[])) foreach (var v in e) InnerList.Add(v);
                else if (value != null) InnerList.Add(value);
                IsChanged = true;
            }
        }

        public int Add(object value) { IsChanged = true; return InnerList.Add(value); }
        public void AddRange(object[] value) { foreach (var v in value) Add(v); }
        public void AddRange(PropertyValueCollection value) { foreach (var v in value) Add(v); }
        public bool Contains(object value) => InnerList.Cast<object>().Any(v => Same(v, value));
        public int IndexOf(object value) { for (var i = 0; i < Count; i++) if (Same(InnerList[i], value)) return i; return -1; }
        public void Insert(int index, object value) { IsChanged = true; InnerList.Insert(index, value); }
        public void Remove(object value) { var i = IndexOf(value); if (i >= 0) { InnerList.RemoveAt(i); IsChanged = true; } }
        public void CopyTo(object[] array, int index) => InnerList.CopyTo(array, index);
        protected override void OnClearComplete() => IsChanged = true;
        protected override void OnRemoveComplete(int index, object value) => IsChanged = true;

        /// <summary>Values compare as the directory does: DNs and strings without case, other values by their text.</summary>
        bool Same(object a, object b) =>
            a is string sa && b is string sb ? (LdapSyntax.Of(PropertyName) == Syntax.Dn ? Dn.Equal(sa, sb) : sa.Equals(sb, StringComparison.OrdinalIgnoreCase))
            : Equals(LdapSyntax.Text(PropertyName, a), LdapSyntax.Text(PropertyName, b));
    }
}
