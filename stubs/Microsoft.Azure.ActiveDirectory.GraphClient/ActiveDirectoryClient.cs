// Stand-in for Microsoft.Azure.ActiveDirectory.GraphClient.ActiveDirectoryClient and its entity sets
// (Azure AD Graph client library; the service is retired and the package is not served). Only the members
// the product calls. The client works on the directory kept for its service root (one per tenant, see
// DirectoryStore): queries, adds, updates and deletes act on it. As the real client does, it asks the
// token delegate for a token on every request, and a request without one is refused with 401.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Azure.ActiveDirectory.GraphClient.Extensions;

namespace Microsoft.Azure.ActiveDirectory.GraphClient
{
    public class ActiveDirectoryClient
    {
        private readonly Func<Task<string>> accessTokenGetter;
        internal readonly DirectoryStore Store;

        public ActiveDirectoryClient(Uri serviceRoot, Func<Task<string>> accessTokenGetter)
        {
            this.accessTokenGetter = accessTokenGetter;
            Store = DirectoryStore.For(serviceRoot);
            Users = new UserCollection(this);
            Applications = new ApplicationCollection(this);
            ServicePrincipals = new ServicePrincipalCollection(this);
            DirectoryRoles = new DirectoryRoleCollection(this);
            Devices = new ReadOnlyQueryableSet<IDevice>(this, () => Store.Read<IDevice>(this));
            Oauth2PermissionGrants = new ReadOnlyQueryableSet<IOAuth2PermissionGrant>(this, () => Store.Read<IOAuth2PermissionGrant>(this));
        }

        public UserCollection Users { get; }
        public ApplicationCollection Applications { get; }
        public ServicePrincipalCollection ServicePrincipals { get; }
        public DirectoryRoleCollection DirectoryRoles { get; }
        public ReadOnlyQueryableSet<IDevice> Devices { get; }
        public ReadOnlyQueryableSet<IOAuth2PermissionGrant> Oauth2PermissionGrants { get; }

        internal async Task AuthorizeAsync()
        {
            if (string.IsNullOrEmpty(await accessTokenGetter()))
                throw DirectoryStore.Error(401, "Authentication_MissingOrMalformed", "Access Token missing or malformed.");
        }

        internal async Task AddAsync(DirectoryObject entity)
        {
            await AuthorizeAsync();
            Store.Add(entity);
            entity.Context = this;
        }

        internal async Task UpdateAsync(DirectoryObject entity)
        {
            await AuthorizeAsync();
            Store.Update(entity);
        }

        internal async Task DeleteAsync(DirectoryObject entity)
        {
            await AuthorizeAsync();
            Store.Delete(entity);
            entity.Context = null;
        }
    }

    public class UserCollection : ReadOnlyQueryableSet<IUser>
    {
        private readonly ActiveDirectoryClient context;

        internal UserCollection(ActiveDirectoryClient context) : base(context, () => context.Store.Read<IUser>(context))
        {
            this.context = context;
        }

        public UserFetcher GetByObjectId(string objectId) => new UserFetcher(context, objectId);

        public Task AddUserAsync(IUser user, bool deferSaveChanges = false) => context.AddAsync((DirectoryObject)user);
    }

    public class ApplicationCollection : ReadOnlyQueryableSet<IApplication>
    {
        private readonly ActiveDirectoryClient context;

        internal ApplicationCollection(ActiveDirectoryClient context) : base(context, () => context.Store.Read<IApplication>(context))
        {
            this.context = context;
        }

        public Task AddApplicationAsync(IApplication application, bool deferSaveChanges = false) => context.AddAsync((DirectoryObject)application);
    }

    public class ServicePrincipalCollection : ReadOnlyQueryableSet<IServicePrincipal>
    {
        private readonly ActiveDirectoryClient context;

        internal ServicePrincipalCollection(ActiveDirectoryClient context) : base(context, () => context.Store.Read<IServicePrincipal>(context))
        {
            this.context = context;
        }

        public Task AddServicePrincipalAsync(IServicePrincipal servicePrincipal, bool deferSaveChanges = false) => context.AddAsync((DirectoryObject)servicePrincipal);
    }

    public class DirectoryRoleCollection : ReadOnlyQueryableSet<IDirectoryRole>
    {
        private readonly ActiveDirectoryClient context;

        internal DirectoryRoleCollection(ActiveDirectoryClient context) : base(context, () => context.Store.Read<IDirectoryRole>(context))
        {
            this.context = context;
        }

        public DirectoryObjectFetcher<IDirectoryRole> GetByObjectId(string objectId) => new DirectoryObjectFetcher<IDirectoryRole>(context, objectId);
    }

    /// <summary>One object by its ObjectId; a missing one is refused with 404, as the service does.</summary>
    public class DirectoryObjectFetcher<TElement> where TElement : class, IDirectoryObject
    {
        protected readonly ActiveDirectoryClient context;
        protected readonly string objectId;

        internal DirectoryObjectFetcher(ActiveDirectoryClient context, string objectId)
        {
            this.context = context;
            this.objectId = objectId;
        }

        public async Task<TElement> ExecuteAsync()
        {
            await context.AuthorizeAsync();
            return context.Store.Find<TElement>(objectId, context);
        }
    }

    public class UserFetcher : DirectoryObjectFetcher<IUser>
    {
        internal UserFetcher(ActiveDirectoryClient context, string objectId) : base(context, objectId)
        {
        }

        /// <summary>The directory roles that hold the user among their members.</summary>
        public ReadOnlyQueryableSet<IDirectoryObject> MemberOf =>
            new ReadOnlyQueryableSet<IDirectoryObject>(context, () => context.Store.MemberOf(objectId, context));
    }
}
