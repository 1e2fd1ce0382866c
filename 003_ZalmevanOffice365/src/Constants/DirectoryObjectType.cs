/*
 * Registers a fixed set of directory object kinds, each tying an id and a name to a model class, a
 * Graph endpoint path and an optional follow-up path, and lets callers find them by name or by id.
 * The static constructor builds every instance through the private constructor, which adds it to
 * both shared dictionaries. Those dictionaries are created by field initializers, which run before
 * the static constructor body, so they already exist when registration starts. Each instance also
 * stores the property descriptors of its model class, read once from a throwaway instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;

namespace Zalmevan.Office365.Constants
{
    public class DirectoryObjectType
    {
        /// <summary>
        /// Assigned only in the static constructor, which runs before the first access to any
        /// static member of this type.
        /// </summary>
        public static DirectoryObjectType Unknown;
        public static DirectoryObjectType User;
        public static DirectoryObjectType Group;
        public static DirectoryObjectType Contact;
        public static DirectoryObjectType AADDevices;
        public static DirectoryObjectType Link;
        public static DirectoryObjectType Role;

        public static DirectoryObjectType ServicePrincipal;

        public static DirectoryObjectType AzureApplication;

        public static DirectoryObjectType LicenseSku;

        public static DirectoryObjectType TenantDetail;

        public static DirectoryObjectType Domain;

        public static DirectoryObjectType AdministrativeUnit;

        /// <summary>
        /// Keys are the name strings passed at construction, not the field names, so LicenseSku is
        /// stored under "SubscribedSku" and Link under "DirectoryLink"; lookups use the default
        /// comparer and are case-sensitive.
        /// </summary>
        public static Dictionary<string, DirectoryObjectType> ItemsByName = new Dictionary<string, DirectoryObjectType>();
        public static Dictionary<int, DirectoryObjectType> ItemsById = new Dictionary<int, DirectoryObjectType>();

        public readonly int id;
        public string name;
        /// <summary>
        /// For Unknown the class is object, which has no public properties, so this collection is
        /// empty.
        /// </summary>
        public readonly PropertyDescriptorCollection properties;
        public readonly Type classType;

        public readonly string graphEndpoint;
        public readonly bool hasPostAPICall;
        public readonly string NextAPI;

        /// <summary>
        /// An instance built here has every field at its default and is not added to either
        /// dictionary, so Parse never returns it.
        /// </summary>
        public DirectoryObjectType()
        {

        }

        static DirectoryObjectType()
        {
            Unknown = new DirectoryObjectType(0, "Unknown", typeof(object), "---");

            // hasPostAPICall also defaults to true in the private constructor, so Unknown, Link,
            // Role, TenantDetail and Domain carry true as well, with NextAPI left null.
            User = new DirectoryObjectType(1, "User", typeof(User), "users", hasPostAPICall: true, NextAPI: "directory/deletedItems/microsoft.graph.user");

            Group = new DirectoryObjectType(2, "Group", typeof(Group), "groups", hasPostAPICall: true, NextAPI: "directory/deletedItems/microsoft.graph.group");

            Contact = new DirectoryObjectType(3, "Contact", typeof(Contact), "contacts", hasPostAPICall: true, NextAPI: "contacts");

            Link = new DirectoryObjectType(4, "DirectoryLink", typeof(DirectoryLink), "---");

            Role = new DirectoryObjectType(5, "DirectoryRole", typeof(DirectoryRole), "directoryRoles");

            AADDevices = new DirectoryObjectType(6, "AADDevices", typeof(AADDevices), "devices", hasPostAPICall: true, NextAPI: "directory/deletedItems/microsoft.graph.device");

            ServicePrincipal = new DirectoryObjectType(7, "ServicePrincipal", typeof(ServicePrincipal), "servicePrincipals", hasPostAPICall: true, NextAPI: "directory/deletedItems/microsoft.graph.servicePrincipal");

            AzureApplication = new DirectoryObjectType(8, "AzureApplication", typeof(AzureApplication), "applications", hasPostAPICall: true, NextAPI: "directory/deletedItems/microsoft.graph.application");

            LicenseSku = new DirectoryObjectType(9, "SubscribedSku", typeof(SubscribedSku), "subscribedSkus", hasPostAPICall: true, NextAPI: "directory/subscriptions");

            TenantDetail = new DirectoryObjectType(10, "TenantDetail", typeof(TenantDetail), "organization");

            Domain = new DirectoryObjectType(11, "Domain", typeof(Domain), "domains");

            AdministrativeUnit = new DirectoryObjectType(12, "AdministrativeUnit", typeof(AdministrativeUnit), "directory/administrativeUnits", hasPostAPICall: true, NextAPI: "directory/deletedItems/microsoft.graph.administrativeUnit");

        }
        public static DirectoryObjectType Parse(string objectType)
        {
            // An exact match on a registered name returns the shared instance; a null argument
            // makes ContainsKey throw ArgumentNullException, and "DirectoryLinkChange" is an extra
            // alias for Link.
            if (ItemsByName.ContainsKey(objectType)) return ItemsByName[objectType];
            else if (objectType == "DirectoryLinkChange") return Link;
            else if (objectType == "DirectoryRole")
            {
                var role_ = Role.DeepCopy();
                role_.name = objectType;
                return role_;
            }

            // Any other string, including a different casing such as "user", yields Unknown.
            return DirectoryObjectType.Unknown;
        }

        public static DirectoryObjectType Parse(int objectTypeId)
        {
            // Ids 0 to 12 resolve to registered instances, with 0 returning Unknown through the
            // dictionary; any other id also yields Unknown.
            if (ItemsById.ContainsKey(objectTypeId)) return ItemsById[objectTypeId];

            return DirectoryObjectType.Unknown;
        }
        private DirectoryObjectType(int id, string name, Type classType, string graphEndpoint, bool hasPostAPICall = true, string NextAPI = null, Func<Dictionary<string, object>, DirectoryObject, bool> linkedAttributeHandler = null)
        {
            this.id = id;
            this.name = name;
            this.classType = classType;
            // Activator.CreateInstance needs a public parameterless constructor on classType;
            // because this runs inside the static constructor, a failure surfaces as a
            // TypeInitializationException on first use of the type.
            properties = TypeDescriptor.GetProperties(Activator.CreateInstance(classType));
            this.graphEndpoint = graphEndpoint;
            this.hasPostAPICall = hasPostAPICall;
            this.NextAPI = NextAPI;

            // Registration happens here, so each instance built by the static constructor is
            // reachable through Parse; a repeated name or id would make Add throw and fail type
            // initialization.
            ItemsByName.Add(name, this);
            ItemsById.Add(id, this);
        }

        public object GetInstance()
        {
            // Creates a new, separate object on every call; for Unknown that is a bare object.
            return Activator.CreateInstance(classType);
        }

        public override string ToString()
        {
            // Returns the registered name, for example "SubscribedSku" for LicenseSku.
            return name;
        }
    }
}
