// Part of the in-process stand-in for an Active Directory domain controller reached through System.DirectoryServices (see
// DomainDirectory.cs): DirectorySearcher and its results. A search binds its root, takes the objects of the root's
// naming context in its scope (base, one level, subtree), leaves deleted objects out unless Tombstone asks for them,
// evaluates the filter (LdapSyntax.cs) and answers the attributes PropertiesToLoad names (all stored ones when it names
// none), keyed in lower case as ADSI keys them, with ADsPath. A DirectorySynchronization search (DirSync) must start at
// the naming context's head and answers the objects, deleted ones too, changed since its cookie's USN, each with the
// attributes changed since then and its distinguishedName, objectGUID and instanceType; its cookie then holds the
// controller's highest committed USN.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace System.DirectoryServices
{
    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    public enum SortDirection { Ascending = 0, Descending = 1 }

    public enum DereferenceAlias { Never = 0, InSearching = 1, FindingBaseObject = 2, Always = 3 }

    public enum ExtendedDN { None = -1, HexString = 0, Standard = 1 }

    [Flags]
    public enum DirectorySynchronizationOptions : long
    {
        None = 0, ObjectSecurity = 1, ParentsFirst = 2048, PublicDataOnly = 8192, IncrementalValues = 2147483648,
    }

    public class SortOption
    {
        public SortOption() { }
        public SortOption(string propertyName, SortDirection direction) { PropertyName = propertyName; Direction = direction; }
        public string PropertyName { get; set; }
        public SortDirection Direction { get; set; }
    }

    /// <summary>The state of a DirSync search: its cookie names the domain's controller and the USN it was read up to.</summary>
    public class DirectorySynchronization
    {
        byte[] cookie;
        public DirectorySynchronization() { }
        public DirectorySynchronization(byte[] cookie) { this.cookie = cookie; }
        public DirectorySynchronization(DirectorySynchronizationOptions option) { Option = option; }
        public DirectorySynchronization(DirectorySynchronizationOptions option, byte[] cookie) { Option = option; this.cookie = cookie; }

        public DirectorySynchronizationOptions Option { get; set; }
        public byte[] GetDirectorySynchronizationCookie() => cookie == null ? null : (byte[])cookie.Clone();
        public void ResetDirectorySynchronizationCookie() => cookie = null;
        public void ResetDirectorySynchronizationCookie(byte[] cookie) => this.cookie = cookie;

        /// <summary>The USN the cookie was read up to; 0 (all) without a cookie or with one of another controller.</summary>
        internal long Usn(DomainDirectory d)
        {
            if (cookie == null || cookie.Length != 28 || !cookie.Take(4).SequenceEqual(Magic)) return 0;
            return new Guid(cookie.Skip(4).Take(16).ToArray()) == d.InvocationId ? BitConverter.ToInt64(cookie, 20) : 0;
        }

        internal void Advance(DomainDirectory d) =>
            cookie = Magic.Concat(d.InvocationId.ToByteArray()).Concat(BitConverter.GetBytes(d.HighestUsn)).ToArray();

        static readonly byte[] Magic = { (byte)'M', (byte)'S', (byte)'D', (byte)'S' };
    }

    public class DirectorySearcher : Component
    {
        public DirectorySearcher() { }
        public DirectorySearcher(DirectoryEntry searchRoot) { SearchRoot = searchRoot; }
        public DirectorySearcher(string filter) { Filter = filter; }
        public DirectorySearcher(DirectoryEntry searchRoot, string filter) { SearchRoot = searchRoot; Filter = filter; }
        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad) : this(searchRoot, filter) { if (propertiesToLoad != null) PropertiesToLoad.AddRange(propertiesToLoad); }
        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope) : this(searchRoot, filter, propertiesToLoad) { SearchScope = scope; }

        public DirectoryEntry SearchRoot { get; set; }
        public string Filter { get; set; } = "(objectClass=*)";
        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;
        public StringCollection PropertiesToLoad { get; } = new StringCollection();
        public int PageSize { get; set; }
        public int SizeLimit { get; set; }
        public bool Tombstone { get; set; }
        public DirectorySynchronization DirectorySynchronization { get; set; }
        public TimeSpan ServerTimeLimit { get; set; } = TimeSpan.FromSeconds(-1);
        public TimeSpan ServerPageTimeLimit { get; set; } = TimeSpan.FromSeconds(-1);
        public TimeSpan ClientTimeout { get; set; } = TimeSpan.FromSeconds(-1);
        public ReferralChasingOption ReferralChasing { get; set; } = ReferralChasingOption.External;
        public SortOption Sort { get; set; } = new SortOption();
        public bool Asynchronous { get; set; }
        public bool CacheResults { get; set; } = true;
        public bool PropertyNamesOnly { get; set; }
        public ExtendedDN ExtendedDN { get; set; } = ExtendedDN.None;
        public SecurityMasks SecurityMasks { get; set; }
        public DereferenceAlias DerefAlias { get; set; }
        public string AttributeScopeQuery { get; set; } = "";

        public SearchResult FindOne()
        {
            var all = Search(1);
            return all.Count == 0 ? null : all[0];
        }

        public SearchResultCollection FindAll() => Search(0);

        SearchResultCollection Search(int limit)
        {
            var root = SearchRoot ?? throw new InvalidOperationException("The search root is not set.");
            root.Bind();
            var d = DomainDirectory.Current;
            var filter = LdapFilter.Parse(Filter);
            var results = new List<SearchResult>();
            lock (DomainDirectory.Sync)
            {
                var baseDn = root.IsRootDse ? d.DomainDn : root.Object.Dn;
                var nc = d.NamingContextOf(baseDn);
                var sync = DirectorySynchronization;
                long since = 0;
                if (sync != null)
                {
                    if (!Dn.Equal(baseDn, nc)) throw DirectoryErrors.UnwillingToPerform();
                    since = sync.Usn(d);
                }
                var depth = Dn.Parts(baseDn).Count;
                var found = d.Objects.Values
                    .Where(o => Dn.IsUnder(o.Dn, baseDn) && Dn.Equal(d.NamingContextOf(o.Dn), nc))
                    .Where(o => SearchScope == SearchScope.Subtree || Dn.Parts(o.Dn).Count - depth == (SearchScope == SearchScope.Base ? 0 : 1))
                    .Where(o => sync != null ? o.Number("uSNChanged") > since : (Tombstone || !o.IsDeleted))
                    .Where(o => filter.Match(d, o))
                    .OrderBy(o => o.Number("uSNCreated"))
                    .ToList();
                if (!string.IsNullOrEmpty(Sort?.PropertyName))
                {
                    Func<DirectoryObject, string> key = o => Values.Read(d, o, Sort.PropertyName).FirstOrDefault() ?? "";
                    found = (Sort.Direction == SortDirection.Ascending ? found.OrderBy(key, StringComparer.OrdinalIgnoreCase) : found.OrderByDescending(key, StringComparer.OrdinalIgnoreCase)).ToList();
                }
                if (limit == 0 && SizeLimit > 0 && PageSize == 0) limit = SizeLimit;
                if (limit > 0) found = found.Take(limit).ToList();
                var names = PropertiesToLoad.Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var o in found)
                {
                    var props = new ResultPropertyCollection();
                    IEnumerable<string> wanted = names.Count == 0 || names.Contains("*")
                        ? o.Values.Keys.Concat(new[] { "memberOf" }).Concat(names.Where(n => n != "*"))
                        : names;
                    foreach (var name in wanted.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        if (name.Equals("ADsPath", StringComparison.OrdinalIgnoreCase)) continue;
                        if (sync != null && !(o.Stamps.TryGetValue(name, out var stamp) && stamp.Usn > since)
                            && !DirSyncAlways.Contains(name, StringComparer.OrdinalIgnoreCase))
                            continue;
                        if (name.Equals("nTSecurityDescriptor", StringComparison.OrdinalIgnoreCase) && names.Count == 0) continue;
                        var values = Values.Read(d, o, name);
                        if (values.Count > 0) props.Add(name, values.Select(v => LdapSyntax.SearchValue(name, v)).ToArray());
                    }
                    if (sync != null)
                        foreach (var forced in DirSyncAlways)
                            if (!props.Contains(forced) && o.Has(forced)) props.Add(forced, new[] { LdapSyntax.SearchValue(forced, o.First(forced)) });
                    var path = root.Prefix + o.Dn;
                    props.Add("adspath", new object[] { path });
                    results.Add(new SearchResult(path, props, root));
                }
                sync?.Advance(d);
            }
            return new SearchResultCollection(results, PropertiesToLoad.Cast<string>().ToArray());
        }

        /// <summary>What every DirSync result carries, changed or not: the object's name, GUID and instance type.</summary>
        static readonly string[] DirSyncAlways = { "distinguishedName", "objectGUID", "instanceType" };
    }

    public class SearchResult
    {
        readonly DirectoryEntry root;
        internal SearchResult(string path, ResultPropertyCollection properties, DirectoryEntry root) { Path = path; Properties = properties; this.root = root; }

        public string Path { get; }
        public ResultPropertyCollection Properties { get; }

        /// <summary>An entry of the found object, bound with the search root's credentials.</summary>
        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry(Path, root.Username, root.Password, root.AuthenticationType);
    }

    public class SearchResultCollection : MarshalByRefObject, ICollection, IEnumerable, IDisposable
    {
        readonly List<SearchResult> results;
        internal SearchResultCollection(List<SearchResult> results, string[] propertiesLoaded) { this.results = results; PropertiesLoaded = propertiesLoaded; }

        public SearchResult this[int index] => results[index];
        public int Count => results.Count;
        public string[] PropertiesLoaded { get; }
        public IntPtr Handle => IntPtr.Zero;
        public bool Contains(SearchResult result) => results.Contains(result);
        public int IndexOf(SearchResult result) => results.IndexOf(result);
        public void CopyTo(SearchResult[] array, int index) => results.CopyTo(array, index);
        public IEnumerator GetEnumerator() => results.GetEnumerator();
        public void Dispose() { }
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
        void ICollection.CopyTo(Array array, int index) => ((ICollection)results).CopyTo(array, index);
    }

    /// <summary>The attributes of a found object by their lower-case names; an attribute it lacks reads as no values.</summary>
    public class ResultPropertyCollection : DictionaryBase
    {
        internal void Add(string name, object[] values) => Dictionary[name.ToLowerInvariant()] = new ResultPropertyValueCollection(values);

        public ResultPropertyValueCollection this[string name] =>
            Dictionary.Contains(name.ToLowerInvariant()) ? (ResultPropertyValueCollection)Dictionary[name.ToLowerInvariant()] : new ResultPropertyValueCollection(new object[0]);

        public ICollection PropertyNames => Dictionary.Keys;
        public ICollection Values => Dictionary.Values;
        public bool Contains(string propertyName) => Dictionary.Contains(propertyName.ToLowerInvariant());
        public void CopyTo(ResultPropertyValueCollection[] array, int index) => Dictionary.Values.CopyTo(array, index);
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(object[] values) => InnerList.AddRange(values);
        public object this[int index] => InnerList[index];
        public bool Contains(object value) => InnerList.Contains(value);
        public int IndexOf(object value) => InnerList.IndexOf(value);
        public void CopyTo(object[] values, int index) => InnerList.CopyTo(values, index);
    }
}
