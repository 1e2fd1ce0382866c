/*
 * Stores access-control details read from computer objects in Active Directory, one database row
 * per entity instance, with a surrogate identity key. UpdateComputerSecurityDescriptor passes each
 * LDAP search result to the generic updateSecurity routine in ADUserSecurityDescriptor, typed to
 * this class, together with the domain id. The nested mapping class maps the table name from
 * GetTableName and every stored property.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    /// <summary>
    /// Inherits TenantId and GetTableName from ADDirectoryObject; the rights, flags and inheritance
    /// values are all kept as strings.
    /// </summary>
    public class ADComputerSecurityDescriptor : ADDirectoryObject
    {
        /// <summary>
        /// Filled in by the database through the identity generator, so new instances leave it
        /// unset.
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

        /// <summary>
        /// Runs once per search result, in order; with an empty collection nothing is written.
        /// </summary>
        public static void UpdateComputerSecurityDescriptor(SearchResultCollection results, int DomainId)
        {
            foreach (SearchResult result in results)
            {
                ADUserSecurityDescriptor.updateSecurity<ADComputerSecurityDescriptor>(result, DomainId);
            }               
        } 
        public ADComputerSecurityDescriptor()
        {

        }
        /// <summary>
        /// Nested so it sits next to the entity; it maps TenantId from the base class along with
        /// this class's own properties.
        /// </summary>
        public class ADComputerSecurityDescriptorMapping : ClassMapping<ADComputerSecurityDescriptor>
        {
            string tableName;
            public ADComputerSecurityDescriptorMapping()
            {
                // The table name comes from the same helper the other directory-object maps use.
                tableName = GetTableName(typeof(ADComputerSecurityDescriptor));
                Table(tableName);

                // An identity generator means the key is assigned when the row is inserted.
                Id(x => x.Id, map => { map.Generator(Generators.Identity); });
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
                // The byte array is mapped with NHibernate's default binary type, as no length or
                // type is set.
                Property(p => p.ThumbnailPhoto);
                
            }
        }
    }
    
}
