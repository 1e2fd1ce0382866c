// Stands in for Microsoft.SharePoint.Client.Runtime (SharePoint Online CSOM runtime: ClientContext, ClientObject,
// collections, Load/LoadQuery/ExecuteQuery), which is not served. Only the members the callers use. The objects live
// in memory in SharePointOnlineFarm (one per process): loads read them, queries run over them, updates write them.
// With SPO_STANDIN_STATE set (scripts/start.sh sets it), the farm is kept in that file (FarmState.cs) after the queries
// and read from it at its first use, so the sites outlive a restart of the process, as on the service.
// The stand-in program's Graph drives (stubs/OnlineServices/GraphDrives.cs) are told of each file added (RecordInGraph).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client.CompliancePolicy;

namespace Microsoft.SharePoint.Client
{
    public class ClientObject
    {
        public ClientRuntimeContext Context { get; internal set; }

        internal object Tag { get; set; }

        /// <summary>Set on the stand-in objects that a real server answers with a null object (an absent feature, the parent of a root web).</summary>
        internal bool IsNullObject { get; set; }

        /// <summary>Null until the object is bound to a context; true for an object the server has not got.</summary>
        public bool? ServerObjectIsNull => Context == null ? null : IsNullObject;

        /// <summary>Set on an object the server lacks (a site asked for by url): the query that loads it fails with this.</summary>
        internal ServerException Missing { get; set; }

        /// <summary>A query that touches an object the server lacks fails with its error.</summary>
        internal void ThrowIfMissing()
        {
            if (Missing != null)
                throw Missing;
        }

        /// <summary>
        /// A child the server lacks, bound to this object's context so that the query that loads or changes it fails with
        /// missing; without a context the error is thrown at once.
        /// </summary>
        internal T Lacking<T>(T placeholder, ServerException missing) where T : ClientObject
        {
            if (Context == null)
                throw missing;
            placeholder.Missing = missing;
            return Bind(placeholder);
        }

        internal T Bind<T>(T child) where T : ClientObject
        {
            if (child != null && child.Context == null)
                child.Context = Context;
            return child;
        }
    }

    public class ClientObjectCollection<T> : ClientObject, IQueryable<T> where T : ClientObject
    {
        internal readonly List<T> Items = new List<T>();

        public int Count => Items.Count;

        public T this[int index] => Bind(Items[index]);

        public bool AreItemsAvailable => true;

        internal T AddItem(T item)
        {
            Items.Add(Bind(item));
            return item;
        }

        internal bool RemoveItem(T item) => Items.Remove(item);

        public IEnumerator<T> GetEnumerator() => Items.Select(i => Bind(i)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        Type IQueryable.ElementType => typeof(T);

        Expression IQueryable.Expression => Items.AsQueryable().Expression;

        IQueryProvider IQueryable.Provider => Items.AsQueryable().Provider;
    }

    public static class ClientObjectQueryableExtension
    {
        /// <summary>Names the properties to load for every item; the items are in memory, so every retrieval is evaluated once to check it.</summary>
        public static IQueryable<T> Include<T>(this IQueryable<T> clientObjects, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            var items = clientObjects.ToList();
            foreach (var item in items)
                foreach (var retrieval in retrievals)
                    retrieval.Compile()(item);
            return items.AsQueryable();
        }

        /// <summary>Loads the default properties and the named ones; the object is in memory, so the named ones are evaluated once.</summary>
        public static T IncludeWithDefaultProperties<T>(this T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
            => clientObject.Include(retrievals);

        /// <summary>Names the properties of one object to load, evaluated once to check them.</summary>
        public static T Include<T>(this T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            foreach (var retrieval in retrievals)
                retrieval.Compile()(clientObject);
            return clientObject;
        }
    }

    public class ClientResult<T>
    {
        public T Value { get; internal set; }

        public ClientResult() { }

        internal ClientResult(T value)
        {
            Value = value;
        }
    }

    public class WebRequestExecutor
    {
        public WebHeaderCollection RequestHeaders { get; } = new WebHeaderCollection();
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestExecutor WebRequestExecutor { get; }

        public WebRequestEventArgs(WebRequestExecutor executor)
        {
            WebRequestExecutor = executor;
        }
    }

    public class ServerException : Exception
    {
        public int ServerErrorCode { get; }

        public string ServerErrorTypeName { get; }

        public ServerException(string message, int serverErrorCode = -1, string serverErrorTypeName = null) : base(message)
        {
            ServerErrorCode = serverErrorCode;
            ServerErrorTypeName = serverErrorTypeName;
        }
    }

    public class ServerUnauthorizedAccessException : ServerException
    {
        public ServerUnauthorizedAccessException(string message) : base(message, -2147024891, "System.UnauthorizedAccessException") { }
    }

    public class PropertyOrFieldNotInitializedException : InvalidOperationException
    {
        public PropertyOrFieldNotInitializedException(string message) : base(message) { }
    }

    public class CollectionNotInitializedException : InvalidOperationException
    {
        public CollectionNotInitializedException(string message) : base(message) { }
    }

    public class ClientRuntimeContext : IDisposable
    {
        /// <summary>
        /// The objects are the farm's own, shared by every context, and keep the context that first bound them; so what
        /// is queued through any of them is sent by the next ExecuteQuery on this thread, as the context that asked
        /// for the object (a real one gets its own copy) would send it.
        /// </summary>
        [ThreadStatic]
        static List<Action> pending;

        public string Url { get; }

        public ICredentials Credentials { get; set; }

        public int RequestTimeout { get; set; } = 180000;

        /// <summary>The bearer token the last query was sent with (set by the ExecutingWebRequest handlers).</summary>
        internal string LastAuthorization { get; private set; }

        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public ClientRuntimeContext(string webFullUrl)
        {
            if (string.IsNullOrEmpty(webFullUrl))
                throw new ArgumentNullException(nameof(webFullUrl));
            Url = webFullUrl;
        }

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            if (clientObject == null)
                throw new ArgumentNullException(nameof(clientObject));
            if (clientObject.Context == null)
                clientObject.Context = this;
            // No retrievals (an empty or null list) loads the object's default properties: nothing to evaluate here.
            Enqueue(() =>
            {
                clientObject.ThrowIfMissing();
                foreach (var retrieval in retrievals ?? Array.Empty<Expression<Func<T, object>>>())
                    retrieval.Compile()(clientObject);
            });
        }

        /// <summary>Work that a real context sends with the next ExecuteQuery.</summary>
        internal void Enqueue(Action action) => (pending ??= new List<Action>()).Add(action);

        public virtual void ExecuteQuery()
        {
            var args = new WebRequestEventArgs(new WebRequestExecutor());
            ExecutingWebRequest?.Invoke(this, args);
            LastAuthorization = args.WebRequestExecutor.RequestHeaders["Authorization"];

            var batch = pending ?? new List<Action>();
            pending = null;
            try
            {
                foreach (var action in batch)
                    action();
            }
            finally
            {
                SharePointOnlineFarm.Changed();
            }
        }

        public void Dispose() { }
    }

    public class ClientContext : ClientRuntimeContext
    {
        Web web;
        Site site;

        public ClientContext(string webFullUrl) : base(webFullUrl) { }

        public ClientContext(Uri webFullUrl) : base(webFullUrl.AbsoluteUri) { }

        public Site Site => site ??= Bound(SharePointOnlineFarm.FindSite(Url), "site");

        public Web Web => web ??= Bound(SharePointOnlineFarm.FindWeb(Url), "web");

        T Bound<T>(T clientObject, string what) where T : ClientObject
        {
            if (clientObject == null)
                throw new ServerException($"No {what} at {Url}", -2147024894, "System.IO.FileNotFoundException");
            clientObject.Context ??= this;
            return clientObject;
        }
    }

    /// <summary>
    /// The SharePoint Online tenants of this process: site collections by url. Sites come in through
    /// Tenant.CreateSite and webs through Web.Webs.Add, as on the real service. Kept in the file SPO_STANDIN_STATE
    /// names, when it names one: read at the first use, written after the queries.
    /// </summary>
    internal static class SharePointOnlineFarm
    {
        static readonly ConcurrentDictionary<string, Site> sites = new ConcurrentDictionary<string, Site>(StringComparer.OrdinalIgnoreCase);
        static readonly ConcurrentDictionary<string, Site> deletedSites = new ConcurrentDictionary<string, Site>(StringComparer.OrdinalIgnoreCase);

        static readonly string stateFile = Environment.GetEnvironmentVariable("SPO_STANDIN_STATE");
        static readonly object writing = new object();
        static int saveDue;

        static SharePointOnlineFarm()
        {
            if (string.IsNullOrEmpty(stateFile))
                return;
            if (System.IO.File.Exists(stateFile))
                FarmState.Read(stateFile, State());
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { if (saveDue == 1) Save(); };
        }

        static FarmState State() => new FarmState
        {
            Sites = sites,
            DeletedSites = deletedSites,
            TenantSettings = Tenant.settings,
            HubSites = Tenant.hubSites,
            RetentionLabels = SPPolicyStoreProxy.published,
        };

        /// <summary>After a query: the farm is written a second later, once for the queries of that second.</summary>
        internal static void Changed()
        {
            if (!string.IsNullOrEmpty(stateFile) && Interlocked.Exchange(ref saveDue, 1) == 0)
                Task.Delay(1000).ContinueWith(_ => Save());
        }

        static void Save()
        {
            lock (writing)
            {
                saveDue = 0;
                try
                {
                    FarmState.Write(stateFile, State());
                }
                catch (InvalidOperationException)
                {
                    // A query changed the objects while they were written: write them again.
                    Changed();
                }
            }
        }

        internal static string Normalize(string url) => url?.Trim().TrimEnd('/').ToLowerInvariant();

        /// <summary>contoso-admin.sharepoint.com and contoso-my.sharepoint.com belong to the tenant contoso.</summary>
        internal static string TenantName(string url)
        {
            var host = new Uri(url).Host.ToLowerInvariant();
            var name = host.Split('.')[0];
            foreach (var suffix in new[] { "-admin", "-my" })
                if (name.EndsWith(suffix))
                    name = name.Substring(0, name.Length - suffix.Length);
            return name;
        }

        static readonly HttpClient graph = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };

        /// <summary>
        /// Records a file stored here (its absolute url and size) in the stand-in program's Graph drives, through the
        /// stand-ins' own channel and the process's proxy, so that Graph finds it as in the service's one store. Without
        /// the program (in-process tests) the call fails and is ignored.
        /// </summary>
        internal static void RecordInGraph(string url, long size)
        {
            var share = "u!" + Convert.ToBase64String(Encoding.UTF8.GetBytes(url)).TrimEnd('=').Replace('/', '_').Replace('+', '-');
            try
            {
                graph.Send(new HttpRequestMessage(HttpMethod.Post, $"https://graph.microsoft.com/standins/shares/{share}/file?size={size}")).Dispose();
            }
            catch (Exception)
            {
            }
        }

        internal static void AddSite(Site site)
        {
            if (!sites.TryAdd(Normalize(site.Url), site))
                throw new ServerException($"A site already exists at url {site.Url}.", -2147024713, "Microsoft.SharePoint.SPException");
        }

        internal static IEnumerable<Site> SitesOf(string tenantName) => sites.Values.Where(s => TenantName(s.Url) == tenantName).OrderBy(s => s.Url);

        internal static Site GetSite(string url) => sites.TryGetValue(Normalize(url), out var s) ? s : null;

        internal static Site GetDeletedSite(string url) => deletedSites.TryGetValue(Normalize(url), out var s) ? s : null;

        internal static bool DeleteSite(string url)
        {
            if (!sites.TryRemove(Normalize(url), out var s))
                return false;
            deletedSites[Normalize(url)] = s;
            return true;
        }

        internal static bool RestoreSite(string url)
        {
            if (!deletedSites.TryRemove(Normalize(url), out var s))
                return false;
            sites[Normalize(url)] = s;
            return true;
        }

        internal static bool PurgeSite(string url) => deletedSites.TryRemove(Normalize(url), out _);

        /// <summary>The site collection whose url is the longest prefix of the given url.</summary>
        internal static Site FindSite(string url)
        {
            var n = Normalize(url);
            return sites.Values.Where(s => n == Normalize(s.Url) || n.StartsWith(Normalize(s.Url) + "/"))
                .OrderByDescending(s => s.Url.Length).FirstOrDefault();
        }

        internal static Web FindWeb(string url)
        {
            var site = FindSite(url);
            if (site == null)
                return null;
            var n = Normalize(url);
            return site.AllWebs().Where(w => n == Normalize(w.Url) || n.StartsWith(Normalize(w.Url) + "/"))
                .OrderByDescending(w => w.Url.Length).FirstOrDefault();
        }
    }
}
