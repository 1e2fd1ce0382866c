/*
 * Stores one token claim of an application as a row keyed by tenantId, appObjectId, tokenType and
 * name, mapped through the nested NHibernate class map. The map makes those four values a
 * composite key, and Equals and GetHashCode compare the same four, as NHibernate needs for
 * composite keys.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AzureApplicationClaims
    {
        public virtual int tenantId { get; set; }
        public virtual Guid appObjectId { get; set; }
        public virtual string claimsType { get; set; }
        public virtual string groupTypes { get; set; }
        public virtual string tokenType { get; set; }
        public virtual string additionalProperties { get; set; }
        public virtual string essential { get; set; }
        public virtual string name { get; set; }
        public virtual string source { get; set; }

        public class AzureApplicationClaimsMap : ClassMapping<AzureApplicationClaims>
        {
            /// <summary>
            /// Set once before first use; Table and GetTableName both read it, so they always name
            /// the same table.
            /// </summary>
            public static string tableName = DirectoryObject.GetTableName(typeof(AzureApplicationClaims));
            public AzureApplicationClaimsMap()
            {
                Table(tableName);

                ComposedId(map =>
                {
                    map.Property(x => x.tenantId);
                    map.Property(x => x.appObjectId);
                    map.Property(x => x.tokenType);
                    map.Property(x => x.name);
                });

                Property(x => x.groupTypes);
                Property(x => x.claimsType);
                Property(x => x.additionalProperties);
                Property(x => x.essential);
                Property(x => x.source);
            }
        }

        public override bool Equals(object obj)
        {
            AzureApplicationClaims other = (AzureApplicationClaims)obj;
            // With a null obj every other?. value is null, which never equals this instance's
            // value, so null gives false; strings compare case-sensitively.
            if (other?.appObjectId != appObjectId || other?.tenantId != tenantId || other?.tokenType != tokenType || other?.name != name)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Joins the key values with "|" and hashes the text, e.g. tenant 5, name "email" gives
            // "5|<guid>|<tokenType>|email"; equal keys give equal text.
            return string.Join("|", (new List<dynamic>() { tenantId, appObjectId, tokenType, name })).GetHashCode();
        }
        public virtual string GetTableName()
        {
            return AzureApplicationClaimsMap.tableName;
        }
    }
}
