// Part of the stand-in for Microsoft.Azure.ActiveDirectory.GraphClient (Azure AD Graph client library,
// not served): the directory that the retired Azure AD Graph service kept, held in memory, one per
// service root (that is, per tenant). It hands out copies, as a service does: a change made to an object
// reaches the directory only through UpdateAsync. Errors are raised as the client raised the service's
// answers: DataServiceRequestException around a DataServiceClientException holding the OData error body.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.ActiveDirectory.GraphClient
{
    internal class DirectoryStore
    {
        private static readonly ConcurrentDictionary<string, DirectoryStore> stores = new(StringComparer.OrdinalIgnoreCase);

        private readonly List<DirectoryObject> objects = new();

        internal static DirectoryStore For(Uri serviceRoot) =>
            stores.GetOrAdd(serviceRoot.AbsoluteUri.TrimEnd('/'), _ => new DirectoryStore());

        internal static DataServiceRequestException Error(int statusCode, string code, string message)
        {
            var body = new JObject { ["odata.error"] = new JObject { ["code"] = code, ["message"] = new JObject { ["lang"] = "en", ["value"] = message } } };
            return new DataServiceRequestException("An error occurred while processing this request.",
                new DataServiceClientException(body.ToString(Newtonsoft.Json.Formatting.None), statusCode));
        }

        private static DataServiceRequestException NotFound(string objectId) =>
            Error(404, "Request_ResourceNotFound", $"Resource '{objectId}' does not exist or one of its queried reference-property objects are not present.");

        /// <summary>Gives the new object its ObjectId (and an application its AppId) on the caller's instance.</summary>
        internal void Add(DirectoryObject entity)
        {
            lock (objects)
            {
                if (entity is User user && objects.OfType<User>().Any(u => string.Equals(u.UserPrincipalName, user.UserPrincipalName, StringComparison.OrdinalIgnoreCase)))
                    throw Error(400, "Request_BadRequest", "Another object with the same value for property userPrincipalName already exists.");
                entity.ObjectId = Guid.NewGuid().ToString();
                if (entity is Application application)
                    application.AppId = Guid.NewGuid().ToString();
                if (entity is ServicePrincipal servicePrincipal)
                    servicePrincipal.AppDisplayName = objects.OfType<Application>().FirstOrDefault(a => a.AppId == servicePrincipal.AppId)?.DisplayName;
                objects.Add(entity.Copy(null));
            }
        }

        internal void Update(DirectoryObject entity)
        {
            lock (objects)
            {
                int index = objects.FindIndex(o => o.ObjectId == entity.ObjectId);
                if (index < 0)
                    throw NotFound(entity.ObjectId);
                objects[index] = entity.Copy(null);
            }
        }

        /// <summary>Removes the object, and with it its memberships.</summary>
        internal void Delete(DirectoryObject entity)
        {
            lock (objects)
            {
                if (objects.RemoveAll(o => o.ObjectId == entity.ObjectId) == 0)
                    throw NotFound(entity.ObjectId);
                foreach (var role in objects.OfType<DirectoryRole>())
                    if (role.Members is List<DirectoryObject> members)
                        members.RemoveAll(m => m.ObjectId == entity.ObjectId);
            }
        }

        internal List<TElement> Read<TElement>(ActiveDirectoryClient context)
        {
            lock (objects)
                return objects.OfType<TElement>().Select(o => (TElement)(object)((DirectoryObject)(object)o).Copy(context)).ToList();
        }

        internal TElement Find<TElement>(string objectId, ActiveDirectoryClient context) where TElement : class
        {
            lock (objects)
                return objects.FirstOrDefault(o => o.ObjectId == objectId)?.Copy(context) as TElement ?? throw NotFound(objectId);
        }

        internal List<IDirectoryObject> MemberOf(string objectId, ActiveDirectoryClient context)
        {
            lock (objects)
            {
                if (!objects.Any(o => o.ObjectId == objectId))
                    throw NotFound(objectId);
                return objects.OfType<DirectoryRole>().Where(r => r.Members?.Any(m => m.ObjectId == objectId) == true)
                    .Select(r => (IDirectoryObject)r.Copy(context)).ToList();
            }
        }
    }
}
