// Stand-in for the directory object types of Microsoft.Azure.ActiveDirectory.GraphClient (the Azure AD
// Graph client library; the service is retired and the package is not served): DirectoryObject, User,
// Application, ServicePrincipal, DirectoryRole, AppRoleAssignment and the interfaces that queries hand out.
// Only the members the product calls. An object read from or added through an ActiveDirectoryClient is
// tracked by it, and UpdateAsync/DeleteAsync act on that client's directory (see DirectoryStore).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Azure.ActiveDirectory.GraphClient.Extensions;

namespace Microsoft.Azure.ActiveDirectory.GraphClient
{
    public interface IDirectoryObject
    {
        string ObjectId { get; }
    }

    public class DirectoryObject : IDirectoryObject
    {
        // The client that tracks this object; null until the object is added or read.
        internal ActiveDirectoryClient Context;

        public string ObjectId { get; set; }

        // The product never defers: the change is sent at once, as with deferSaveChanges false.
        public Task UpdateAsync(bool deferSaveChanges = false) => Tracker().UpdateAsync(this);

        public Task DeleteAsync(bool deferSaveChanges = false) => Tracker().DeleteAsync(this);

        private ActiveDirectoryClient Tracker() =>
            Context ?? throw new InvalidOperationException("The context is not currently tracking the entity.");

        // A copy whose list properties are lists of their own, so that the directory's copy and the
        // caller's copy change apart, as they do between a service and its client.
        internal DirectoryObject Copy(ActiveDirectoryClient context)
        {
            var copy = (DirectoryObject)MemberwiseClone();
            copy.Context = context;
            foreach (var property in GetType().GetProperties())
            {
                if (property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(IList<>)
                    && property.CanWrite && property.GetValue(this) is IEnumerable items)
                    property.SetValue(copy, Activator.CreateInstance(typeof(List<>).MakeGenericType(property.PropertyType.GetGenericArguments()), items));
            }
            return copy;
        }
    }

    public interface IUser : IDirectoryObject
    {
        string UserPrincipalName { get; }
    }

    public class User : DirectoryObject, IUser
    {
        public bool? AccountEnabled { get; set; }
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string MailNickname { get; set; }
        public string PasswordPolicies { get; set; }
        public PasswordProfile PasswordProfile { get; set; }
        public string UserPrincipalName { get; set; }
    }

    public interface IApplication : IDirectoryObject
    {
        string AppId { get; }
        string DisplayName { get; }
        IList<RequiredResourceAccess> RequiredResourceAccess { get; }
    }

    public class Application : DirectoryObject, IApplication
    {
        public string AppId { get; set; }
        public string DisplayName { get; set; }
        public string Homepage { get; set; }
        public IList<string> IdentifierUris { get; set; } = new List<string>();
        public IList<KeyCredential> KeyCredentials { get; set; } = new List<KeyCredential>();
        public IList<PasswordCredential> PasswordCredentials { get; set; } = new List<PasswordCredential>();
        public IList<string> ReplyUrls { get; set; } = new List<string>();
        public IList<RequiredResourceAccess> RequiredResourceAccess { get; set; } = new List<RequiredResourceAccess>();
    }

    public interface IServicePrincipal : IDirectoryObject
    {
        string AppId { get; }
        string DisplayName { get; }
    }

    public class ServicePrincipal : DirectoryObject, IServicePrincipal
    {
        public bool? AccountEnabled { get; set; }
        public string AppDisplayName { get; set; }
        public string AppId { get; set; }
        public IList<AppRoleAssignment> AppRoleAssignments { get; set; } = new List<AppRoleAssignment>();
        public string DisplayName { get; set; }
    }

    public class AppRoleAssignment : DirectoryObject
    {
        public Guid? Id { get; set; }
        public Guid? PrincipalId { get; set; }
        public Guid? ResourceId { get; set; }
    }

    public interface IDirectoryRole : IDirectoryObject
    {
        string Description { get; }
        string DisplayName { get; }
        bool? IsSystem { get; }
        bool? RoleDisabled { get; }
        string RoleTemplateId { get; }
    }

    public class DirectoryRole : DirectoryObject, IDirectoryRole
    {
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public bool? IsSystem { get; set; }
        public IList<DirectoryObject> Members { get; set; } = new List<DirectoryObject>();
        public bool? RoleDisabled { get; set; }
        public string RoleTemplateId { get; set; }
    }

    // Devices register themselves with the directory; the product only reads them, so no device class
    // is stood in (its name would also clash with the product's own Device row).
    public interface IDevice : IDirectoryObject
    {
        bool? AccountEnabled { get; }
        IList<AlternativeSecurityId> AlternativeSecurityIds { get; }
        DateTime? ApproximateLastLogonTimestamp { get; }
        Guid? DeviceId { get; }
        string DeviceMetadata { get; }
        int? DeviceObjectVersion { get; }
        string DeviceOSType { get; }
        string DeviceOSVersion { get; }
        IList<string> DevicePhysicalIds { get; }
        string DeviceTrustType { get; }
        bool? DirSyncEnabled { get; }
        string DisplayName { get; }
        bool? IsCompliant { get; }
        bool? IsManaged { get; }
        DateTime? LastDirSyncTime { get; }
        IPagedCollection<IDirectoryObject> RegisteredOwners { get; }
        IPagedCollection<IDirectoryObject> RegisteredUsers { get; }
    }

    // Consent grants are made by users signing in; the product only reads them (and writes them to the log).
    public interface IOAuth2PermissionGrant
    {
    }
}
