// Part of the in-process stand-in for an Active Directory domain controller (see DomainDirectory.cs): the members of
// System.DirectoryServices.ActiveDirectory the product calls. A DirectoryContext names a controller (or the domain) and
// an account; DomainController.GetDomainController binds there and answers the controller's names, time and each object's
// replication metadata (the per-attribute stamps the directory keeps). This machine is joined to no domain, so
// Domain.GetCurrentDomain answers as .NET does on such a machine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType { Domain = 0, Forest = 1, DirectoryServer = 2, ConfigurationSet = 3, ApplicationPartition = 4 }

    public class ActiveDirectoryOperationException : Exception
    {
        public ActiveDirectoryOperationException(string message) : base(message) { }
        public ActiveDirectoryOperationException(string message, int errorCode) : base(message) { ErrorCode = errorCode; }
        public int ErrorCode { get; }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message) { }
    }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType) : this(contextType, null, null, null) { }
        public DirectoryContext(DirectoryContextType contextType, string name) : this(contextType, name, null, null) { }
        public DirectoryContext(DirectoryContextType contextType, string username, string password) : this(contextType, null, username, password) { }
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            ContextType = contextType;
            Name = name;
            UserName = username;
            Password = password;
        }

        public DirectoryContextType ContextType { get; }
        public string Name { get; }
        public string UserName { get; }
        internal string Password { get; }

        internal DirectoryEntry Entry(string dn) => new DirectoryEntry("LDAP://" + Name + "/" + dn, UserName, Password);
    }

    public class DomainController : IDisposable
    {
        readonly DirectoryContext context;
        DomainController(DirectoryContext context) { this.context = context; }

        /// <summary>The controller a context names: its host name (DirectoryServer), or the domain's controller (Domain),
        /// after a bind with the context's account.</summary>
        public static DomainController GetDomainController(DirectoryContext context)
        {
            var d = DomainDirectory.Current;
            if (context.Name == null || !d.AnswersTo(context.Name))
                throw new ActiveDirectoryObjectNotFoundException($"Domain controller \"{context.Name}\" does not exist or could not be contacted.");
            context.Entry(d.DomainDn).Bind();
            return new DomainController(context);
        }

        public string Name => DomainDirectory.Current.DcHostName;
        public string SiteName => DomainDirectory.Current.Find(DomainDirectory.Current.DcDn)?.First("msDS-SiteName") ?? "Default-First-Site-Name";
        public string OSVersion => DomainDirectory.Current.Find(DomainDirectory.Current.DcDn)?.First("operatingSystem");
        public DateTime CurrentTime => DateTime.UtcNow;
        public long HighestCommittedUsn => DomainDirectory.Current.HighestUsn;

        public DirectoryEntry GetDirectoryEntry() => context.Entry(DomainDirectory.Current.DcDn);

        /// <summary>The replication metadata of an object, by its DN: each attribute's version, originating time and USNs.</summary>
        public ActiveDirectoryReplicationMetadata GetReplicationMetadata(string objectPath)
        {
            var entry = context.Entry(objectPath);
            entry.Bind();
            var d = DomainDirectory.Current;
            lock (DomainDirectory.Sync)
            {
                var o = d.Find(objectPath) ?? throw new ArgumentException("The object does not exist.", nameof(objectPath));
                var metadata = new ActiveDirectoryReplicationMetadata();
                foreach (var kv in o.Stamps)
                    metadata.Add(kv.Key, new AttributeMetadata(kv.Key, kv.Value, d));
                return metadata;
            }
        }

        public void Dispose() { }
    }

    public class AttributeMetadata
    {
        internal AttributeMetadata(string name, AttributeStamp stamp, DomainDirectory d)
        {
            Name = name;
            Version = stamp.Version;
            LastOriginatingChangeTime = stamp.Time;
            LastOriginatingInvocationId = d.InvocationId;
            OriginatingChangeUsn = stamp.Usn;
            LocalChangeUsn = stamp.Usn;
            OriginatingServer = d.DcHostName;
        }

        public string Name { get; }
        public int Version { get; }
        public DateTime LastOriginatingChangeTime { get; }
        public Guid LastOriginatingInvocationId { get; }
        public long OriginatingChangeUsn { get; }
        public long LocalChangeUsn { get; }
        public string OriginatingServer { get; }
    }

    public class ActiveDirectoryReplicationMetadata : DictionaryBase
    {
        internal void Add(string name, AttributeMetadata value) => Dictionary[name.ToLowerInvariant()] = value;
        public AttributeMetadata this[string name] => (AttributeMetadata)Dictionary[name.ToLowerInvariant()];
        public bool Contains(string attributeName) => Dictionary.Contains(attributeName.ToLowerInvariant());
        public ICollection AttributeNames => Dictionary.Keys;
        public ICollection Values => Dictionary.Values;
    }

    public class DomainControllerCollection : ReadOnlyCollectionBase
    {
        public DomainController this[int index] => (DomainController)InnerList[index];
    }

    public class Domain
    {
        /// <summary>This machine is joined to no domain: answered as .NET answers on such a machine.</summary>
        public static Domain GetCurrentDomain() =>
            throw new ActiveDirectoryOperationException("Current security context is not associated with an Active Directory domain or forest.");

        public string Name { get; private set; }
        public DomainControllerCollection DomainControllers { get; } = new DomainControllerCollection();
        public DirectoryEntry GetDirectoryEntry() => throw new ActiveDirectoryOperationException("Current security context is not associated with an Active Directory domain or forest.");
    }
}
