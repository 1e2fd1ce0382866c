/*
 * Defines a per-tenant record that links a principal to an app role on a resource, with its
 * NHibernate by-code mapping nested inside. Equality and hashing use tenantId and id, while the
 * mapping's composite key is tenant, resource, principal and app role, and id is stored as a plain
 * column. The table name comes from DirectoryObject.GetTableName for this type and is held in a
 * static field read by both the mapping and the entity.
 */
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class ServicePrincipalAppRoleAssignedTo
    {
        public virtual int tenantId { get; set; }
        public virtual Guid resourceId { get; set; }
        public virtual Guid principalId { get; set; }
        public virtual string id { get; set; }
        public virtual DateTime? deletedDatetime { get; set; }
        public virtual DateTime? createdDateTime { get; set; }
        public virtual Guid appRoleId { get; set; }
        public virtual string principalDisplayName { get; set; }
        public virtual string resourceDisplayName { get; set; }
        public virtual string principalType { get; set; }

        /// <summary>
        /// Two instances are equal when id and tenantId both match; the composite-key columns are
        /// not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            var obj1 = (ServicePrincipalAppRoleAssignedTo)obj;
            if (obj1?.id == id && obj1.tenantId == tenantId)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Joins tenantId and id with "|": tenant 5 and id "abc" hash the string "5|abc",
            // matching what Equals compares.
            return string.Join("|", new List<object> { tenantId, id }).GetHashCode();
        }



        public virtual string GetTableName()
        {
            return ServicePrincipalAppRoleAssignedToMap.tableName;
        }


        public class ServicePrincipalAppRoleAssignedToMap : ClassMapping<ServicePrincipalAppRoleAssignedTo>
        {
            /// <summary>
            /// Set once when the mapping class initialises; GetTableName on the entity returns this
            /// same value.
            /// </summary>
            public static string tableName = DirectoryObject.GetTableName(typeof(ServicePrincipalAppRoleAssignedTo));

            public ServicePrincipalAppRoleAssignedToMap()
            {
                Table(tableName);

                // These four columns together identify a row.
                ComposedId(map =>
                {
                    map.Property(x => x.tenantId);
                    map.Property(x => x.resourceId);
                    map.Property(x => x.principalId);
                    map.Property(x => x.appRoleId);
                });

                Property(x => x.id);
                Property(x => x.resourceDisplayName);
                Property(x => x.principalType);
                Property(x => x.deletedDatetime);
                Property(x => x.createdDateTime);
                Property(x => x.principalDisplayName);
            }
        }
    }
}
