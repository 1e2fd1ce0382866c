/*
 * Stores one redirect URI of an application through the nested NHibernate class map. All four
 * properties together form the composite key, so a row has no other columns and the same URI under
 * another type is a separate row. Equals and GetHashCode use those same four values.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AzureApplicationRedirectUris
    {
        #region Properties
        public virtual int tenantId { get; set; }
        public virtual Guid appObjectId { get; set; }
        public virtual string redirectUriType { get; set; }
        public virtual string redirectUri { get; set; }
        #endregion

        public class AzureApplicationRedirectUrisMap : ClassMapping<AzureApplicationRedirectUris>
        {
            /// <summary>
            /// Set once before first use; Table and GetTableName both read it.
            /// </summary>
            public static string tableName = DirectoryObject.GetTableName(typeof(AzureApplicationRedirectUris));
            public AzureApplicationRedirectUrisMap()
            {
                Table(tableName);

                ComposedId(map =>
                {
                    map.Property(x => x.tenantId);
                    map.Property(x => x.appObjectId);
                    map.Property(x => x.redirectUriType);
                    map.Property(x => x.redirectUri);
                });
            }
        }
        public override bool Equals(object obj)
        {
            AzureApplicationRedirectUris other = (AzureApplicationRedirectUris)obj;
            // A null obj makes each other?. value null, so the result is false; the URI strings
            // compare case-sensitively.
            if (other?.appObjectId != appObjectId || other?.tenantId != tenantId || other?.redirectUriType != redirectUriType || other?.redirectUri != redirectUri)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Hashes "tenant|guid|type|uri", so two rows equal under Equals produce the same text
            // and hash.
            return string.Join("|", (new List<dynamic>() { tenantId, appObjectId, redirectUriType, redirectUri })).GetHashCode();
        }
        public virtual string GetTableName()
        {
            return AzureApplicationRedirectUrisMap.tableName;
        }
    }
}
