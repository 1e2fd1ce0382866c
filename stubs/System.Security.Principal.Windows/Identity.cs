// Stand-in for the identity types of System.Security.Principal.Windows (SecurityIdentifier, NTAccount), which throw
// PlatformNotSupportedException off Windows while the product's Active Directory code reads every object's SID with them
// (010: the sync's objectSid and primary group, the administrator check of a domain's credentials, management's access
// rules). Called members only: a SID from its binary or string form and back, and the translation between a SID and an
// account name, which this machine (joined to no domain) can make for the well-known SIDs alone; any other SID answers
// IdentityNotMappedException, as LSA does for a SID it cannot resolve.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace System.Security.Principal
{
    public abstract class IdentityReference
    {
        internal IdentityReference() { }
        public abstract string Value { get; }
        public abstract IdentityReference Translate(Type targetType);
        public abstract bool IsValidTargetType(Type targetType);
        public override string ToString() => Value;
        public override bool Equals(object o) => o is IdentityReference i && i.GetType() == GetType() && string.Equals(i.Value, Value, StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => Value.ToUpperInvariant().GetHashCode();
        public static bool operator ==(IdentityReference left, IdentityReference right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(IdentityReference left, IdentityReference right) => !(left == right);

        /// <summary>The well-known SIDs and the names a machine gives them without a domain.</summary>
        internal static readonly Dictionary<string, string> WellKnown = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "S-1-1-0", "Everyone" }, { "S-1-3-0", "CREATOR OWNER" }, { "S-1-3-1", "CREATOR GROUP" },
            { "S-1-5-7", @"NT AUTHORITY\ANONYMOUS LOGON" }, { "S-1-5-9", @"NT AUTHORITY\ENTERPRISE DOMAIN CONTROLLERS" },
            { "S-1-5-10", @"NT AUTHORITY\SELF" }, { "S-1-5-11", @"NT AUTHORITY\Authenticated Users" }, { "S-1-5-18", @"NT AUTHORITY\SYSTEM" },
            { "S-1-5-32-544", @"BUILTIN\Administrators" }, { "S-1-5-32-545", @"BUILTIN\Users" }, { "S-1-5-32-548", @"BUILTIN\Account Operators" },
            { "S-1-5-32-550", @"BUILTIN\Print Operators" }, { "S-1-5-32-554", @"BUILTIN\Pre-Windows 2000 Compatible Access" },
        };
    }

    public class IdentityNotMappedException : SystemException
    {
        public IdentityNotMappedException() : base("Some or all identity references could not be translated.") { }
    }

    public sealed class SecurityIdentifier : IdentityReference, IComparable<SecurityIdentifier>
    {
        readonly byte revision;
        readonly ulong authority;
        readonly uint[] subAuthorities;

        /// <summary>A SID from its binary form: revision, sub-authority count, 48-bit authority, 32-bit sub-authorities.</summary>
        public SecurityIdentifier(byte[] binaryForm, int offset)
        {
            if (binaryForm == null) throw new ArgumentNullException(nameof(binaryForm));
            if (binaryForm.Length - offset < 8 || binaryForm[offset] != 1 || binaryForm.Length - offset < 8 + 4 * binaryForm[offset + 1])
                throw new ArgumentException("The binary form of an ACE object is invalid.", nameof(binaryForm));
            revision = binaryForm[offset];
            for (var i = 0; i < 6; i++) authority = (authority << 8) | binaryForm[offset + 2 + i];
            subAuthorities = new uint[binaryForm[offset + 1]];
            for (var i = 0; i < subAuthorities.Length; i++) subAuthorities[i] = BitConverter.ToUInt32(binaryForm, offset + 8 + 4 * i);
        }

        /// <summary>A SID from its string form, S-1-5-21-....</summary>
        public SecurityIdentifier(string sddlForm)
        {
            var parts = sddlForm?.Split('-');
            if (parts == null || parts.Length < 3 || !parts[0].Equals("S", StringComparison.OrdinalIgnoreCase)
                || !byte.TryParse(parts[1], out revision) || !ulong.TryParse(parts[2], out authority) || parts.Length - 3 > 15)
                throw new ArgumentException("Value was invalid.", nameof(sddlForm));
            subAuthorities = parts.Skip(3).Select(p => uint.TryParse(p, out var v) ? v : throw new ArgumentException("Value was invalid.", nameof(sddlForm))).ToArray();
        }

        public override string Value => "S-" + revision + "-" + authority + string.Concat(subAuthorities.Select(s => "-" + s));
        public int BinaryLength => 8 + 4 * subAuthorities.Length;

        public void GetBinaryForm(byte[] binaryForm, int offset)
        {
            binaryForm[offset] = revision;
            binaryForm[offset + 1] = (byte)subAuthorities.Length;
            for (var i = 0; i < 6; i++) binaryForm[offset + 2 + i] = (byte)(authority >> (8 * (5 - i)));
            for (var i = 0; i < subAuthorities.Length; i++) BitConverter.GetBytes(subAuthorities[i]).CopyTo(binaryForm, offset + 8 + 4 * i);
        }

        /// <summary>The domain part of an account SID (S-1-5-21-a-b-c of S-1-5-21-a-b-c-rid).</summary>
        public SecurityIdentifier AccountDomainSid =>
            IsAccountSid() ? new SecurityIdentifier("S-1-5-21-" + string.Join("-", subAuthorities.Skip(1).Take(3))) : null;

        public bool IsAccountSid() => authority == 5 && subAuthorities.Length >= 4 && subAuthorities[0] == 21;

        public override bool IsValidTargetType(Type targetType) => targetType == typeof(SecurityIdentifier) || targetType == typeof(NTAccount);

        public override IdentityReference Translate(Type targetType)
        {
            if (targetType == typeof(SecurityIdentifier)) return this;
            if (targetType != typeof(NTAccount)) throw new ArgumentException("Only NTAccount and SecurityIdentifier are valid target types.", nameof(targetType));
            return WellKnown.TryGetValue(Value, out var name) ? new NTAccount(name) : throw new IdentityNotMappedException();
        }

        public int CompareTo(SecurityIdentifier sid) => string.CompareOrdinal(Value, sid?.Value);
    }

    public sealed class NTAccount : IdentityReference
    {
        readonly string name;
        public NTAccount(string name) { this.name = name ?? throw new ArgumentNullException(nameof(name)); }
        public NTAccount(string domainName, string accountName) : this(domainName == null ? accountName : domainName + "\\" + accountName) { }

        public override string Value => name;
        public override bool IsValidTargetType(Type targetType) => targetType == typeof(SecurityIdentifier) || targetType == typeof(NTAccount);

        public override IdentityReference Translate(Type targetType)
        {
            if (targetType == typeof(NTAccount)) return this;
            if (targetType != typeof(SecurityIdentifier)) throw new ArgumentException("Only NTAccount and SecurityIdentifier are valid target types.", nameof(targetType));
            var sid = WellKnown.FirstOrDefault(kv => kv.Value.Equals(name, StringComparison.OrdinalIgnoreCase)
                || kv.Value.Substring(kv.Value.IndexOf('\\') + 1).Equals(name, StringComparison.OrdinalIgnoreCase)).Key;
            return sid != null ? new SecurityIdentifier(sid) : throw new IdentityNotMappedException();
        }
    }
}
