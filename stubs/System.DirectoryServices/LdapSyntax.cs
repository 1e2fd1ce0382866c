// Part of the in-process stand-in for an Active Directory domain controller (System.DirectoryServices, see
// DomainDirectory.cs): the syntaxes of the attributes the product reads and the shapes ADSI hands their values in (a
// string, an Int32, an Int64 in a search result and a large-integer COM object in a DirectoryEntry, a bool, a DateTime,
// the bytes of a GUID, SID or security descriptor), the classes' object categories and class chains, and the LDAP filter
// of a search (RFC 4515: &, |, !, =, ~=, >=, <=, presence, substrings, escapes, and the extensible matches of the
// bit-AND, bit-OR and in-chain rules), evaluated against the directory's objects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace System.DirectoryServices
{
    internal enum Syntax { String, Int, Int8, Bool, Time, Guid, Sid, Binary, Dn }

    internal static class LdapSyntax
    {
        static readonly Dictionary<string, Syntax> syntaxes = new Dictionary<string, Syntax>(StringComparer.OrdinalIgnoreCase);

        static LdapSyntax()
        {
            foreach (var n in "userAccountControl primaryGroupID groupType sAMAccountType instanceType systemFlags badPwdCount logonCount minPwdLength pwdHistoryLength pwdProperties lockoutThreshold msDS-Behavior-Version countryCode codePage adminCount msDS-User-Account-Control-Computed msDS-SupportedEncryptionTypes primaryGroupToken flags trustDirection trustType trustAttributes gPOptions versionNumber msDS-KeyVersionNumber uSNIntersite msDS-LockoutThreshold msDS-MinimumPasswordLength msDS-PasswordHistoryLength msDS-PasswordSettingsPrecedence priority printRate printPagesPerMinute".Split(' '))
                syntaxes[n] = Syntax.Int;
            foreach (var n in "uSNChanged uSNCreated pwdLastSet lastLogon lastLogonTimestamp lastLogoff accountExpires badPasswordTime lockoutTime minPwdAge maxPwdAge lockoutDuration lockOutObservationWindow msDS-LastSuccessfulInteractiveLogonTime msDS-LastFailedInteractiveLogonTime creationTime forceLogoff modifiedCount msDS-LogonTimeSyncInterval msDS-Cached-Membership-Time-Stamp msDS-UserPasswordExpiryTimeComputed msDS-MaximumPasswordAge msDS-MinimumPasswordAge msDS-LockoutDuration msDS-LockoutObservationWindow highestCommittedUSN".Split(' '))
                syntaxes[n] = Syntax.Int8;
            foreach (var n in "isDeleted isCriticalSystemObject showInAdvancedViewOnly isRecycled msDS-IsRODC isSingleValued msNPAllowDialin msDS-PasswordReversibleEncryptionEnabled msDS-PasswordComplexityEnabled".Split(' '))
                syntaxes[n] = Syntax.Bool;
            foreach (var n in "whenCreated whenChanged dSCorePropagationData msTSExpireDate".Split(' '))
                syntaxes[n] = Syntax.Time;
            foreach (var n in "objectGUID msFVE-RecoveryGuid msFVE-VolumeGuid schemaIDGUID attributeSecurityGUID rightsGuid".Split(' '))
                syntaxes[n] = Syntax.Guid;
            foreach (var n in "objectSid sIDHistory securityIdentifier mS-DS-CreatorSID tokenGroups".Split(' '))
                syntaxes[n] = Syntax.Sid;
            foreach (var n in "nTSecurityDescriptor logonHours thumbnailPhoto jpegPhoto userCertificate msDS-GenerationId msDS-AllowedToActOnBehalfOfOtherIdentity msDS-ManagedPasswordId msDS-GroupMSAMembership".Split(' '))
                syntaxes[n] = Syntax.Binary;
            foreach (var n in "distinguishedName member memberOf manager directReports managedBy managedObjects objectCategory lastKnownParent nCName defaultObjectCategory msDS-AuthenticatedAtDC masteredBy msDS-HasMasterNCs serverReference fSMORoleOwner".Split(' '))
                syntaxes[n] = Syntax.Dn;
        }

        public static Syntax Of(string name) => syntaxes.TryGetValue(name, out var s) ? s : Syntax.String;

        /// <summary>A value as an ADSI search result column holds it.</summary>
        public static object SearchValue(string name, string text)
        {
            switch (Of(name))
            {
                case Syntax.Int: return int.TryParse(text, out var i) ? i : unchecked((int)long.Parse(text));
                case Syntax.Int8: return long.Parse(text);
                case Syntax.Bool: return text.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                case Syntax.Time: return ParseTime(text);
                case Syntax.Guid: return Guid.Parse(text).ToByteArray();
                case Syntax.Sid: return SidBytes(text);
                case Syntax.Binary: return Convert.FromBase64String(text);
                default: return text;
            }
        }

        /// <summary>A value as DirectoryEntry.Properties holds it: as in a search, except a large integer, which ADSI hands
        /// as a COM object with HighPart and LowPart.</summary>
        public static object EntryValue(string name, string text) =>
            Of(name) == Syntax.Int8 ? new __ComObject(long.Parse(text)) : SearchValue(name, text);

        /// <summary>The text the directory keeps for a value a caller writes.</summary>
        public static string Text(string name, object value)
        {
            switch (value)
            {
                case null: return null;
                case string s: return s;
                case bool b: return b ? "TRUE" : "FALSE";
                case DateTime t: return GeneralizedTime(t.ToUniversalTime());
                case Guid g: return g.ToString();
                case __ComObject large: return large.Value.ToString();
                case byte[] bytes:
                    switch (Of(name))
                    {
                        case Syntax.Guid: return new Guid(bytes).ToString();
                        case Syntax.Sid: return new Security.Principal.SecurityIdentifier(bytes, 0).Value;
                        default: return Convert.ToBase64String(bytes);
                    }
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static string GeneralizedTime(DateTime utc) => utc.ToString("yyyyMMddHHmmss.0'Z'", CultureInfo.InvariantCulture);

        public static DateTime ParseTime(string text) =>
            DateTime.ParseExact(text.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None);

        /// <summary>The binary form of a SID from its string form: revision, sub-authority count, authority, sub-authorities.</summary>
        public static byte[] SidBytes(string text)
        {
            var parts = text.Split('-');
            var subs = parts.Skip(3).Select(uint.Parse).ToArray();
            var bytes = new byte[8 + 4 * subs.Length];
            bytes[0] = byte.Parse(parts[1]);
            bytes[1] = (byte)subs.Length;
            var authority = ulong.Parse(parts[2]);
            for (var i = 0; i < 6; i++) bytes[2 + i] = (byte)(authority >> (8 * (5 - i)));
            for (var i = 0; i < subs.Length; i++) BitConverter.GetBytes(subs[i]).CopyTo(bytes, 8 + 4 * i);
            return bytes;
        }

        static readonly Dictionary<string, string> categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "user", "Person" }, { "person", "Person" }, { "contact", "Person" }, { "inetOrgPerson", "Person" },
            { "computer", "Computer" }, { "group", "Group" }, { "organizationalUnit", "Organizational-Unit" },
            { "container", "Container" }, { "domainDNS", "Domain-DNS" }, { "builtinDomain", "Builtin-Domain" },
            { "printQueue", "Print-Queue" }, { "msFVE-RecoveryInformation", "ms-FVE-RecoveryInformation" },
            { "trustedDomain", "Trusted-Domain" }, { "groupPolicyContainer", "Group-Policy-Container" },
            { "crossRef", "Cross-Ref" }, { "crossRefContainer", "Cross-Ref-Container" }, { "configuration", "Configuration" },
            { "dMD", "DMD" }, { "lostAndFound", "Lost-And-Found" }, { "msDS-QuotaContainer", "ms-DS-Quota-Container" },
            { "msDS-ManagedServiceAccount", "ms-DS-Managed-Service-Account" }, { "msDS-GroupManagedServiceAccount", "ms-DS-Group-Managed-Service-Account" },
        };

        /// <summary>The CN of a class's default object category, which a filter may name by the class's name
        /// (objectCategory=user matches a user's CN=Person,CN=Schema,...).</summary>
        public static string DefaultCategory(string cls) => categories.TryGetValue(cls, out var c) ? c : cls;

        static readonly Dictionary<string, string[]> chains = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "user", new[] { "person", "organizationalPerson", "user" } },
            { "inetOrgPerson", new[] { "person", "organizationalPerson", "user", "inetOrgPerson" } },
            { "computer", new[] { "person", "organizationalPerson", "user", "computer" } },
            { "contact", new[] { "person", "organizationalPerson", "contact" } },
            { "msDS-ManagedServiceAccount", new[] { "person", "organizationalPerson", "user", "computer", "msDS-ManagedServiceAccount" } },
            { "msDS-GroupManagedServiceAccount", new[] { "person", "organizationalPerson", "user", "computer", "msDS-GroupManagedServiceAccount" } },
        };

        /// <summary>The classes an object of this class belongs to, from its superclasses down to itself.</summary>
        public static string[] ClassChain(string cls) => chains.TryGetValue(cls, out var c) ? c : new[] { cls };
    }

    /// <summary>
    /// The large-integer COM object (IADsLargeInteger) in which ADSI hands an Integer8 attribute's value through
    /// DirectoryEntry.Properties: callers read HighPart and LowPart by late binding, as from System.__ComObject.
    /// </summary>
    public class __ComObject
    {
        internal readonly long Value;
        internal __ComObject(long value) { Value = value; }
        public int HighPart => (int)(Value >> 32);
        public int LowPart => unchecked((int)(Value & 0xFFFFFFFF));
        public override string ToString() => "System.__ComObject";
    }

    /// <summary>A parsed LDAP search filter, evaluated against an object of the directory.</summary>
    internal abstract class LdapFilter
    {
        public abstract bool Match(DomainDirectory d, DirectoryObject o);

        public static LdapFilter Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) text = "(objectClass=*)";
            text = text.Trim();
            if (!text.StartsWith("(")) text = "(" + text + ")";
            var pos = 0;
            var f = ParseItem(text, ref pos);
            if (pos != text.Length) throw BadFilter(text);
            return f;
        }

        static Exception BadFilter(string text = null) => new ArgumentException($"The {text} search filter is invalid.");

        static LdapFilter ParseItem(string s, ref int pos)
        {
            if (pos >= s.Length || s[pos] != '(') throw BadFilter();
            pos++;
            LdapFilter result;
            switch (s[pos])
            {
                case '&':
                case '|':
                    var op = s[pos++];
                    var items = new List<LdapFilter>();
                    while (pos < s.Length && s[pos] == '(') items.Add(ParseItem(s, ref pos));
                    result = op == '&' ? new And(items) : new Or(items);
                    break;
                case '!':
                    pos++;
                    result = new Not(ParseItem(s, ref pos));
                    break;
                default:
                    var end = pos;
                    while (end < s.Length && s[end] != ')') end++;
                    result = Simple(s.Substring(pos, end - pos));
                    pos = end;
                    break;
            }
            if (pos >= s.Length || s[pos] != ')') throw BadFilter();
            pos++;
            return result;
        }

        static LdapFilter Simple(string item)
        {
            var eq = item.IndexOf('=');
            if (eq <= 0) throw BadFilter();
            var left = item.Substring(0, eq);
            var value = item.Substring(eq + 1);
            var op = "=";
            if (left.EndsWith(":"))
            {
                var parts = left.TrimEnd(':').Split(':');
                return new Extensible(parts[0], parts.Length > 1 ? parts[parts.Length - 1] : null, Unescape(value));
            }
            if (left.EndsWith(">") || left.EndsWith("<") || left.EndsWith("~")) { op = left.Substring(left.Length - 1) + "="; left = left.Substring(0, left.Length - 1); }
            if (op == "=" && value == "*") return new Present(left);
            if (op == "=" && value.Contains('*')) return new Substrings(left, value.Split('*').Select(p => Encoding.UTF8.GetString(Unescape(p))).ToArray());
            return new Compare(left, op, Unescape(value));
        }

        /// <summary>The bytes of a filter value, with its \XX escapes decoded.</summary>
        static byte[] Unescape(string value)
        {
            var bytes = new List<byte>();
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 2 < value.Length)
                {
                    bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
            }
            return bytes.ToArray();
        }

        /// <summary>The object's values for a filter: stored, or the back links and category the directory computes.</summary>
        protected static List<string> ValuesOf(DomainDirectory d, DirectoryObject o, string attr) => Values.Read(d, o, attr);

        class And : LdapFilter
        {
            readonly List<LdapFilter> items;
            public And(List<LdapFilter> items) { this.items = items; }
            public override bool Match(DomainDirectory d, DirectoryObject o) => items.All(i => i.Match(d, o));
        }

        class Or : LdapFilter
        {
            readonly List<LdapFilter> items;
            public Or(List<LdapFilter> items) { this.items = items; }
            public override bool Match(DomainDirectory d, DirectoryObject o) => items.Any(i => i.Match(d, o));
        }

        class Not : LdapFilter
        {
            readonly LdapFilter item;
            public Not(LdapFilter item) { this.item = item; }
            public override bool Match(DomainDirectory d, DirectoryObject o) => !item.Match(d, o);
        }

        class Present : LdapFilter
        {
            readonly string attr;
            public Present(string attr) { this.attr = attr; }
            public override bool Match(DomainDirectory d, DirectoryObject o) =>
                attr.Equals("objectClass", StringComparison.OrdinalIgnoreCase) || ValuesOf(d, o, attr).Count > 0;
        }

        class Substrings : LdapFilter
        {
            readonly string attr;
            readonly string[] parts;
            public Substrings(string attr, string[] parts) { this.attr = attr; this.parts = parts; }
            public override bool Match(DomainDirectory d, DirectoryObject o) => ValuesOf(d, o, attr).Any(v =>
            {
                var pos = 0;
                for (var i = 0; i < parts.Length; i++)
                {
                    var p = parts[i];
                    if (p.Length == 0) continue;
                    if (i == 0) { if (!v.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return false; pos = p.Length; continue; }
                    if (i == parts.Length - 1) return v.Length - p.Length >= pos && v.EndsWith(p, StringComparison.OrdinalIgnoreCase);
                    var at = v.IndexOf(p, pos, StringComparison.OrdinalIgnoreCase);
                    if (at < 0) return false;
                    pos = at + p.Length;
                }
                return true;
            });
        }

        class Compare : LdapFilter
        {
            readonly string attr;
            readonly string op;
            readonly byte[] value;
            public Compare(string attr, string op, byte[] value) { this.attr = attr; this.op = op; this.value = value; }

            public override bool Match(DomainDirectory d, DirectoryObject o)
            {
                var text = Encoding.UTF8.GetString(value);
                var syntax = LdapSyntax.Of(attr);
                if (attr.Equals("objectCategory", StringComparison.OrdinalIgnoreCase) && !text.Contains('='))
                    return ValuesOf(d, o, attr).Any(v => Dn.Value(Dn.Rdn(v)).Equals(LdapSyntax.DefaultCategory(text), StringComparison.OrdinalIgnoreCase));
                return ValuesOf(d, o, attr).Any(v =>
                {
                    int c;
                    switch (syntax)
                    {
                        case Syntax.Int:
                        case Syntax.Int8:
                            if (!long.TryParse(text, out var n)) return false;
                            c = long.Parse(v).CompareTo(n);
                            break;
                        case Syntax.Bool:
                            c = string.Compare(v, text, StringComparison.OrdinalIgnoreCase);
                            break;
                        case Syntax.Time:
                            c = LdapSyntax.ParseTime(v).CompareTo(LdapSyntax.ParseTime(text));
                            break;
                        case Syntax.Guid:
                            return op == "=" && (Guid.Parse(v).ToByteArray().SequenceEqual(value) || (Guid.TryParse(text, out var g) && g == Guid.Parse(v)));
                        case Syntax.Sid:
                            return op == "=" && (LdapSyntax.SidBytes(v).SequenceEqual(value) || v.Equals(text, StringComparison.OrdinalIgnoreCase));
                        case Syntax.Binary:
                            return op == "=" && Convert.FromBase64String(v).SequenceEqual(value);
                        case Syntax.Dn:
                            c = string.CompareOrdinal(Dn.Key(v), Dn.Key(text));
                            break;
                        default:
                            c = string.Compare(v, text, StringComparison.OrdinalIgnoreCase);
                            break;
                    }
                    return op == ">=" ? c >= 0 : op == "<=" ? c <= 0 : c == 0;
                });
            }
        }

        /// <summary>attr:rule:=value with Active Directory's rules: 1.2.840.113556.1.4.803 (bit AND), .804 (bit OR) and .1941
        /// (in chain: the value is reached through the attribute's links, transitively).</summary>
        class Extensible : LdapFilter
        {
            readonly string attr;
            readonly string rule;
            readonly byte[] value;
            public Extensible(string attr, string rule, byte[] value) { this.attr = attr; this.rule = rule; this.value = value; }

            public override bool Match(DomainDirectory d, DirectoryObject o)
            {
                var text = Encoding.UTF8.GetString(value);
                switch (rule)
                {
                    case "1.2.840.113556.1.4.803":
                        return ValuesOf(d, o, attr).Any(v => (long.Parse(v) & long.Parse(text)) == long.Parse(text));
                    case "1.2.840.113556.1.4.804":
                        return ValuesOf(d, o, attr).Any(v => (long.Parse(v) & long.Parse(text)) != 0);
                    case "1.2.840.113556.1.4.1941":
                        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var queue = new Queue<DirectoryObject>(new[] { o });
                        while (queue.Count > 0)
                        {
                            var x = queue.Dequeue();
                            foreach (var v in ValuesOf(d, x, attr))
                            {
                                if (Dn.Equal(v, text)) return true;
                                if (seen.Add(Dn.Key(v)) && d.Find(v) is DirectoryObject next) queue.Enqueue(next);
                            }
                        }
                        return false;
                    default:
                        return ValuesOf(d, o, attr).Any(v => v.Equals(text, StringComparison.OrdinalIgnoreCase));
                }
            }
        }
    }

    /// <summary>
    /// The values of an object's attribute as the controller answers them: the stored ones, or those it computes — the
    /// back links memberOf and directReports, canonicalName, msDS-User-Account-Control-Computed (locked out, password
    /// expired) and primaryGroupToken.
    /// </summary>
    internal static class Values
    {
        public static readonly string[] Computed = { "memberOf", "directReports", "canonicalName", "msDS-User-Account-Control-Computed", "primaryGroupToken", "managedObjects", "msDS-PrincipalName", "tokenGroups" };

        public static List<string> Read(DomainDirectory d, DirectoryObject o, string attr)
        {
            switch (attr.ToLowerInvariant())
            {
                case "memberof":
                    return o.IsDeleted ? new List<string>() : d.MemberOf(o).Select(g => g.Dn).ToList();
                case "directreports":
                    return d.Objects.Values.Where(x => !x.IsDeleted && x.Get("manager").Any(m => Dn.Equal(m, o.Dn))).Select(x => x.Dn).ToList();
                case "managedobjects":
                    return d.Objects.Values.Where(x => !x.IsDeleted && x.Get("managedBy").Any(m => Dn.Equal(m, o.Dn))).Select(x => x.Dn).ToList();
                case "canonicalname":
                    var parts = Dn.Parts(o.Dn);
                    var dc = parts.Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => Dn.Value(p));
                    var rest = parts.Where(p => !p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => Dn.Value(p)).Reverse();
                    return new List<string> { string.Join(".", dc) + "/" + string.Join("/", rest) };
                case "msds-principalname":
                    return o.Has("sAMAccountName") ? new List<string> { d.NetBiosName + "\\" + o.First("sAMAccountName") } : new List<string>();
                case "primarygrouptoken":
                    return o.IsClass("group") && o.Has("objectSid") ? new List<string> { o.First("objectSid").Split('-').Last() } : new List<string>();
                case "msds-user-account-control-computed":
                    if (!o.IsClass("user")) return new List<string>();
                    var flags = 0L;
                    if (d.IsLockedOut(o)) flags |= 0x10;
                    var maxAge = Math.Abs(d.Find(d.DomainDn).Number("maxPwdAge"));
                    var pwdLastSet = o.Number("pwdLastSet");
                    if ((o.Number("userAccountControl") & 0x10000) == 0 && (pwdLastSet == 0 || (maxAge > 0 && DateTime.FromFileTimeUtc(pwdLastSet).AddTicks(maxAge) < DateTime.UtcNow)))
                        flags |= 0x800000;
                    return new List<string> { flags.ToString() };
                case "tokengroups":
                    return d.Objects.Values.Where(g => g.IsClass("group") && !g.IsDeleted && g.Has("objectSid") && d.IsMemberOf(o, g.First("objectSid"))).Select(g => g.First("objectSid")).ToList();
                default:
                    return o.Get(attr);
            }
        }
    }
}
