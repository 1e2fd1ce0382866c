/*
 * Stores one role or scope defined on an application, with its descriptions, consent texts and
 * enabled flag, as a row mapped by the nested NHibernate class map. The map forms a composite key
 * from tenantId, appObjectId, roleId and roleType and maps the remaining properties as ordinary
 * columns. Equals and GetHashCode compare exactly those four key values, so the same roleId stored
 * under two role types gives two distinct rows.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AzureApplicationRolesandScopes
    {
        #region Properties
        public virtual int tenantId { get; set; }
        public virtual Guid appObjectId { get; set; }
        public virtual Guid roleId { get; set; }
        public virtual int roleType { get; set; }
        public virtual string displayName { get; set; }
        public virtual string description { get; set; }
        public virtual bool isEnabled { get; set; }
        public virtual string value { get; set; }
        public virtual string allowedTypes { get; set; }
        public virtual string userConsentDescription { get; set; }
        public virtual string userConsentDisplayName { get; set; }
        public virtual int objectType { get; set; }
        public virtual string origin { get; set; }
        #endregion

        public class AzureApplicationRolesandScopesMap : ClassMapping<AzureApplicationRolesandScopes>
        {
            /// <summary>
            /// Set once before first use; Table and GetTableName both read it.
            /// </summary>
            public static string tableName = DirectoryObject.GetTableName(typeof(AzureApplicationRolesandScopes));
            public AzureApplicationRolesandScopesMap()
            {
                Table(tableName);
                ComposedId(map =>
                {
                    map.Property(x => x.tenantId);
                    map.Property(x => x.appObjectId);
                    map.Property(x => x.roleId);
                    map.Property(x => x.roleType);
                });

                Property(x => x.displayName);
                // Length 4001 is set explicitly here instead of the default string length the
                // other columns keep, so long descriptions fit.
                Property(x => x.description, mapping => { mapping.Length(4001); });
                Property(x => x.isEnabled);
                Property(x => x.value);
                Property(x => x.allowedTypes);
                // Same explicit 4001 length as description, for consent text that can also be
                // long.
                Property(x => x.userConsentDescription, mapping => { mapping.Length(4001); });
                Property(x => x.userConsentDisplayName);
                Property(x => x.origin);
                Property(x => x.objectType);
            }
        }
        public override bool Equals(object obj)
        {
            AzureApplicationRolesandScopes other = (AzureApplicationRolesandScopes)obj;
            // A null obj gives null for each other?. value, which differs from this instance's
            // values, so the result is false.
            if (other?.appObjectId != appObjectId || other?.tenantId != tenantId || other?.roleId != roleId || other?.roleType != roleType)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Hashes "tenant|guid|roleId|roleType", e.g. tenant 5, roleType 1 gives
            // "5|<appObjectId>|<roleId>|1", matching the fields Equals checks.
            return string.Join("|", (new List<dynamic>() { tenantId, appObjectId, roleId, roleType })).GetHashCode();
        }
        public virtual string GetTableName()
        {
            return AzureApplicationRolesandScopesMap.tableName;
        }
    }
}
