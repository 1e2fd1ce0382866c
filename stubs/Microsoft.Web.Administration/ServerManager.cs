// Stand-in for Microsoft.Web.Administration.ServerManager, Site, Binding, Application,
// VirtualDirectory and ApplicationPool (IIS management, Windows only). Only the members the
// product calls. This machine has no IIS: the server holds no sites and no application pools, so
// a lookup by name gives null and callers take their paths for a missing site.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private readonly Configuration applicationHostConfiguration = new();

        public ServerManager()
        {
        }

        public static ServerManager OpenRemote(string serverName)
        {
            return new ServerManager();
        }

        public SiteCollection Sites { get; } = new();

        public ApplicationPoolCollection ApplicationPools { get; } = new();

        public Configuration GetApplicationHostConfiguration()
        {
            return applicationHostConfiguration;
        }

        /// <summary>
        /// Nothing is stored: there is no IIS configuration to write to.
        /// </summary>
        public void CommitChanges()
        {
        }

        public void Dispose()
        {
        }
    }

    public class SiteCollection : IEnumerable<Site>
    {
        private readonly List<Site> sites = new();

        public Site this[string name] => sites.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<Site> GetEnumerator()
        {
            return sites.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Site : ConfigurationElement
    {
        private readonly Configuration webConfiguration = new();

        public Site() : base("site")
        {
        }

        public long Id { get; set; }

        public string Name { get; set; }

        public BindingCollection Bindings { get; } = new();

        public ApplicationCollection Applications { get; } = new();

        public ObjectState State { get; private set; } = ObjectState.Started;

        public ObjectState Start() => State = ObjectState.Started;

        public ObjectState Stop() => State = ObjectState.Stopped;

        public Configuration GetWebConfiguration()
        {
            return webConfiguration;
        }
    }

    public class BindingCollection : ConfigurationElementCollectionBase<Binding>
    {
        public BindingCollection() : base("bindings", tag => new Binding())
        {
        }
    }

    /// <summary>
    /// A site binding; protocol, bindingInformation ("address:port:host") and certificateHash are
    /// its attributes, as in IIS.
    /// </summary>
    public class Binding : ConfigurationElement
    {
        public Binding() : base("binding")
        {
        }

        public string Protocol
        {
            get => this["protocol"] as string;
            set => this["protocol"] = value;
        }

        public string BindingInformation
        {
            get => this["bindingInformation"] as string;
            set => this["bindingInformation"] = value;
        }

        public string Host => BindingInformation?.Split(':').ElementAtOrDefault(2) ?? string.Empty;

        public IPEndPoint EndPoint
        {
            get
            {
                var parts = (BindingInformation ?? string.Empty).Split(':');
                if (parts.Length < 2 || !int.TryParse(parts[1], out int port))
                    return null;
                var address = parts[0] == "*" || parts[0] == string.Empty ? IPAddress.Any : IPAddress.Parse(parts[0]);
                return new IPEndPoint(address, port);
            }
        }

        public byte[] CertificateHash
        {
            get => this["certificateHash"] switch
            {
                byte[] bytes => bytes,
                string hex when hex.Length > 0 => Convert.FromHexString(hex),
                _ => null
            };
            set => this["certificateHash"] = value;
        }
    }

    public class ApplicationCollection
    {
        private readonly List<Application> applications = new();

        public Application this[string path] => applications.FirstOrDefault(a => a.Path == path);
    }

    public class Application
    {
        public string Path { get; set; }

        public VirtualDirectoryCollection VirtualDirectories { get; } = new();
    }

    public class VirtualDirectoryCollection
    {
        private readonly List<VirtualDirectory> directories = new();

        public VirtualDirectory this[string path] => directories.FirstOrDefault(d => d.Path == path);
    }

    public class VirtualDirectory
    {
        public string Path { get; set; }

        public string PhysicalPath { get; set; }
    }

    public class ApplicationPoolCollection
    {
        private readonly List<ApplicationPool> pools = new();

        public ApplicationPool this[string name] => pools.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public enum ObjectState
    {
        Starting = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Unknown = 4
    }

    public class ApplicationPool
    {
        public string Name { get; set; }

        public ObjectState State { get; private set; } = ObjectState.Started;

        public ObjectState Start() => State = ObjectState.Started;

        public ObjectState Stop() => State = ObjectState.Stopped;

        /// <summary>
        /// Nothing to restart: no pool runs here.
        /// </summary>
        public void Recycle()
        {
        }
    }
}
