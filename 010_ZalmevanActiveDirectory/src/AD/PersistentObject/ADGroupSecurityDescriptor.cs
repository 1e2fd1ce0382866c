/*
 * Persists the security settings of directory groups, with owner, trustee, rights, inheritance and
 * flag values all held as strings, plus display names and a photo. UpdateGroupSecurityDescriptor
 * does no parsing of its own: it passes each search result and the domain id to
 * ADUserSecurityDescriptor.updateSecurity, with this type as the generic argument. The nested
 * mapping class binds every property, along with the inherited TenantId, to one table.
 */
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public class ADGroupSecurityDescriptor : ADDirectoryObject
    {
        
        /// <summary>
        /// Surrogate key that the database generates on insert, as set by the Identity generator in
        /// the mapping, so new instances leave it unset.
        /// </summary>
        public virtual int Id { get; set; }
        public virtual Guid ObjectId { get; set; }
        public virtual string objectType { get; set; }
        public virtual string ObjectName { get; set; }
        public virtual string Owner { get; set; }
        public virtual string Trustees { get; set; }
        public virtual string Inherits { get; set; }
        public virtual string InheritedObjectType { get; set; }
        public virtual string ObjectFlags { get; set; }
        public virtual string AccessControlType { get; set; }
        public virtual string ActiveDirectoryRights { get; set; }
        public virtual string IsInherited { get; set; }
        public virtual string PropagationFlags { get; set; }
        public virtual string DisplayOwnerName { get; set; }
        public virtual string DisplayTrusteName { get; set; }
        public virtual byte[] ThumbnailPhoto { get; set; }
        public ADGroupSecurityDescriptor()
        {
        }
        /// <summary>
        /// Returns nothing and keeps no state; an empty collection does no work, and each result is
        /// handled independently and in order.
        /// </summary>
        public static void UpdateGroupSecurityDescriptor(SearchResultCollection results, int DomainId)
        {
            foreach (SearchResult searchResult in results)
            {
                ADUserSecurityDescriptor.updateSecurity<ADGroupSecurityDescriptor>(searchResult, DomainId);
            }
        }
        public class ADGroupSecurityDescriptorMapping : ClassMapping<ADGroupSecurityDescriptor>
        {
            string tableName;
            public ADGroupSecurityDescriptorMapping()
            {
                // The table name comes from the base helper for this entity type, so this row type
                // and its table stay paired.
                tableName = GetTableName(typeof(ADGroupSecurityDescriptor));
                Table(tableName);
                Id(x => x.Id, map => map.Generator(NHibernate.Mapping.ByCode.Generators.Identity));
                Property(p => p.TenantId);
                Property(p => p.ObjectId);
                Property(p => p.ObjectName);
                Property(p => p.Owner);
                Property(p => p.Trustees);
                Property(p => p.AccessControlType);
                Property(p => p.Inherits);
                Property(p => p.objectType);
                Property(p => p.InheritedObjectType);
                Property(p => p.ObjectFlags);
                Property(p => p.ActiveDirectoryRights);
                Property(p => p.IsInherited);
                Property(p => p.PropagationFlags);
                Property(p => p.DisplayOwnerName);
                Property(p => p.DisplayTrusteName);
                Property(p => p.ThumbnailPhoto);
            }
        }       
    }
}
