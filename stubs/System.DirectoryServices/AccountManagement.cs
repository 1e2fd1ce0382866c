// Part of the in-process stand-in for an Active Directory domain controller (see DomainDirectory.cs): the members of
// System.DirectoryServices.AccountManagement the product calls. A PrincipalContext of ContextType.Domain names the
// domain (or its controller) and the account it binds as; FindByIdentity searches the directory for a user, group or
// computer by GUID, SID, account name, UPN, DN or name; a group lists its members; an account tells whether it is locked
// out, by its lockoutTime against the domain's lockout duration.
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    public enum IdentityType { SamAccountName = 0, Name = 1, UserPrincipalName = 2, DistinguishedName = 3, Sid = 4, Guid = 5 }

    [Flags]
    public enum ContextOptions { Negotiate = 1, SimpleBind = 2, SecureSocketLayer = 4, Signing = 8, Sealing = 16, ServerBind = 32 }

    public class PrincipalException : Exception
    {
        public PrincipalException(string message) : base(message) { }
    }

    public class MultipleMatchesException : PrincipalException
    {
        public MultipleMatchesException(string message) : base(message) { }
    }

    public class PrincipalServerDownException : PrincipalException
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) : this(contextType, null, null, null, null) { }
        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null, null, null) { }
        public PrincipalContext(ContextType contextType, string name, string container) : this(contextType, name, container, null, null) { }
        public PrincipalContext(ContextType contextType, string name, string userName, string password) : this(contextType, name, null, userName, password) { }
        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password)
        {
            ContextType = contextType;
            Name = name;
            Container = container;
            UserName = userName;
            this.password = password;
            if (contextType != ContextType.Domain) throw new NotSupportedException("Only domain contexts are served by the directory stand-in.");
            if (name == null || !DomainDirectory.Current.AnswersTo(name))
                throw new PrincipalServerDownException("The server could not be contacted.");
        }

        readonly string password;
        public ContextType ContextType { get; }
        public string Name { get; }
        public string Container { get; }
        public string UserName { get; }
        public string ConnectedServer => DomainDirectory.Current.DcHostName;

        /// <summary>An entry at the context's container (the domain head without one), bound as the context's account.</summary>
        internal DirectoryEntry Entry(string dn = null) =>
            new DirectoryEntry("LDAP://" + Name + "/" + (dn ?? Container ?? DomainDirectory.Current.DomainDn), UserName, password);

        public bool ValidateCredentials(string userName, string password)
        {
            try { DomainDirectory.Current.Logon(userName, password); return true; }
            catch (DirectoryServicesCOMException) { return false; }
        }

        public void Dispose() { }
    }

    public abstract class Principal : IDisposable
    {
        internal DirectoryObject Object;
        public PrincipalContext Context { get; internal set; }

        public string Name => Object.First("name");
        public string SamAccountName => Object.First("sAMAccountName");
        public string DistinguishedName => Object.Dn;
        public string DisplayName => Object.First("displayName");
        public string Description => Object.First("description");
        public string UserPrincipalName => Object.First("userPrincipalName");
        public Guid? Guid => Object.Guid;
        public SecurityIdentifier Sid => Object.Has("objectSid") ? DomainDirectory.Sid(Object.First("objectSid")) : null;
        public string StructuralObjectClass => Object.SchemaClass;

        public object GetUnderlyingObject() => Context.Entry(Object.Dn);

        /// <summary>The groups the principal is a direct member of.</summary>
        public PrincipalSearchResult<Principal> GetGroups() =>
            new PrincipalSearchResult<Principal>(DomainDirectory.Current.MemberOf(Object).Select(g => Wrap(Context, g)).ToList());

        /// <summary>Finds one principal of the kind the caller asks for, by the identity given, in the context's domain.</summary>
        internal static T Find<T>(PrincipalContext context, IdentityType? type, string value, Func<DirectoryObject, bool> kind) where T : Principal
        {
            context.Entry().Bind();
            var d = DomainDirectory.Current;
            List<DirectoryObject> found;
            lock (DomainDirectory.Sync)
                found = d.Objects.Values.Where(o => !o.IsDeleted && kind(o) && Matches(d, o, type, value)).ToList();
            if (found.Count > 1) throw new MultipleMatchesException("Multiple principals contain a matching Identity.");
            return found.Count == 0 ? null : (T)Wrap(context, found[0]);
        }

        static bool Matches(DomainDirectory d, DirectoryObject o, IdentityType? type, string value)
        {
            bool Is(string attr) => value.Equals(o.First(attr), StringComparison.OrdinalIgnoreCase);
            switch (type)
            {
                case IdentityType.Guid: return System.Guid.TryParse(value, out var g) && o.Guid == g;
                case IdentityType.Sid: return Is("objectSid");
                case IdentityType.SamAccountName: return Is("sAMAccountName") || value.Equals(d.NetBiosName + "\\" + o.First("sAMAccountName"), StringComparison.OrdinalIgnoreCase);
                case IdentityType.UserPrincipalName: return Is("userPrincipalName");
                case IdentityType.DistinguishedName: return Dn.Equal(o.Dn, value);
                case IdentityType.Name: return Is("name");
                default:
                    foreach (IdentityType t in Enum.GetValues(typeof(IdentityType)))
                        if (Matches(d, o, t, value)) return true;
                    return false;
            }
        }

        internal static Principal Wrap(PrincipalContext context, DirectoryObject o)
        {
            Principal p = o.IsClass("computer") ? new ComputerPrincipal() : o.IsClass("user") ? new UserPrincipal() : o.IsClass("group") ? new GroupPrincipal() : null;
            if (p == null) return null;
            p.Object = o;
            p.Context = context;
            return p;
        }

        public static Principal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
            Find<Principal>(context, identityType, identityValue, o => o.IsClass("user") || o.IsClass("group"));

        public static Principal FindByIdentity(PrincipalContext context, string identityValue) =>
            Find<Principal>(context, null, identityValue, o => o.IsClass("user") || o.IsClass("group"));

        /// <summary>Writes what was changed on the principal (a user's right to change the password, in its DACL).</summary>
        public void Save()
        {
            if (!(this is UserPrincipal user) || user.cannotChangePassword == null) return;
            var entry = (DirectoryEntry)GetUnderlyingObject();
            var security = entry.ObjectSecurity;
            foreach (var sid in new[] { "S-1-1-0", "S-1-5-10" })
            {
                var rule = new ActiveDirectoryAccessRule(DomainDirectory.Sid(sid), ActiveDirectoryRights.ExtendedRight, Security.AccessControl.AccessControlType.Deny, UserPrincipal.ChangePasswordRight);
                if (user.cannotChangePassword.Value) security.AddAccessRule(rule);
                else security.RemoveAccessRuleSpecific(rule);
            }
            entry.ObjectSecurity = security;
            entry.CommitChanges();
            Object = DomainDirectory.Current.FindByGuid(Object.Guid);
            user.cannotChangePassword = null;
        }

        public void Dispose() { }
    }

    public abstract class AuthenticablePrincipal : Principal
    {
        /// <summary>Makes the account change its password at the next logon (pwdLastSet 0), at once.</summary>
        public void ExpirePasswordNow()
        {
            var entry = (DirectoryEntry)GetUnderlyingObject();
            entry.Properties["pwdLastSet"].Value = 0;
            entry.CommitChanges();
            Object = DomainDirectory.Current.FindByGuid(Object.Guid);
        }

        public void UnlockAccount()
        {
            var entry = (DirectoryEntry)GetUnderlyingObject();
            entry.Properties["lockoutTime"].Value = 0;
            entry.CommitChanges();
            Object = DomainDirectory.Current.FindByGuid(Object.Guid);
        }

        public bool? Enabled => (Object.Number("userAccountControl") & 2) == 0;

        public bool IsAccountLockedOut() => DomainDirectory.Current.IsLockedOut(Object);

        public DateTime? LastPasswordSet => Object.Number("pwdLastSet") > 0 ? DateTime.FromFileTimeUtc(Object.Number("pwdLastSet")) : null;

        public DateTime? AccountLockoutTime => Object.Number("lockoutTime") > 0 ? DateTime.FromFileTimeUtc(Object.Number("lockoutTime")) : null;
    }

    public class UserPrincipal : AuthenticablePrincipal
    {
        /// <summary>The Change Password extended right, which deny ACEs for Everyone and SELF take from the user.</summary>
        internal static readonly Guid ChangePasswordRight = new Guid("ab721a53-1e2f-11d0-9819-00aa0040529b");
        internal bool? cannotChangePassword;

        /// <summary>Read from the user's DACL: a deny of the Change Password right to Everyone; set, it is written at Save.</summary>
        public bool UserCannotChangePassword
        {
            get
            {
                if (cannotChangePassword != null) return cannotChangePassword.Value;
                var entry = (DirectoryEntry)GetUnderlyingObject();
                return entry.ObjectSecurity.GetAccessRules(true, false, typeof(SecurityIdentifier)).Cast<ActiveDirectoryAccessRule>()
                    .Any(r => r.AccessControlType == Security.AccessControl.AccessControlType.Deny && r.ObjectType == ChangePasswordRight && r.IdentityReference.Value == "S-1-1-0");
            }
            set => cannotChangePassword = value;
        }

        public string GivenName => Object.First("givenName");
        public string Surname => Object.First("sn");
        public string EmailAddress => Object.First("mail");
        public string EmployeeId => Object.First("employeeID");

        public static new UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
            Find<UserPrincipal>(context, identityType, identityValue, o => o.IsClass("user") && !o.IsClass("computer"));

        public static new UserPrincipal FindByIdentity(PrincipalContext context, string identityValue) =>
            Find<UserPrincipal>(context, null, identityValue, o => o.IsClass("user") && !o.IsClass("computer"));
    }

    public class ComputerPrincipal : AuthenticablePrincipal
    {
        public static new ComputerPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
            Find<ComputerPrincipal>(context, identityType, identityValue, o => o.IsClass("computer"));

        public static new ComputerPrincipal FindByIdentity(PrincipalContext context, string identityValue) =>
            Find<ComputerPrincipal>(context, null, identityValue, o => o.IsClass("computer"));
    }

    public class GroupPrincipal : Principal
    {
        public bool? IsSecurityGroup => (Object.Number("groupType") & 0x80000000) != 0;

        public static new GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
            Find<GroupPrincipal>(context, identityType, identityValue, o => o.IsClass("group"));

        public static new GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue) =>
            Find<GroupPrincipal>(context, null, identityValue, o => o.IsClass("group"));

        public PrincipalSearchResult<Principal> GetMembers() => GetMembers(false);

        /// <summary>The group's members: those its member attribute names and those whose primary group it is; recursive
        /// lists the users and computers of nested groups in place of those groups.</summary>
        public PrincipalSearchResult<Principal> GetMembers(bool recursive)
        {
            var d = DomainDirectory.Current;
            var found = new List<Principal>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (DomainDirectory.Sync)
            {
                var queue = new Queue<DirectoryObject>(new[] { Object });
                while (queue.Count > 0)
                {
                    var g = queue.Dequeue();
                    var rid = g.First("objectSid")?.Split('-').Last();
                    var members = g.Get("member").Select(d.Find).Where(m => m != null)
                        .Concat(d.Objects.Values.Where(o => !o.IsDeleted && rid != null && o.First("primaryGroupID") == rid && g.First("objectSid") == d.DomainSid + "-" + rid));
                    foreach (var m in members)
                    {
                        if (!seen.Add(m.Dn)) continue;
                        if (recursive && m.IsClass("group")) { queue.Enqueue(m); continue; }
                        var p = Wrap(Context, m);
                        if (p != null) found.Add(p);
                    }
                }
            }
            return new PrincipalSearchResult<Principal>(found);
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        readonly List<T> items;
        internal PrincipalSearchResult(List<T> items) { this.items = items; }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }
}
