/*
 * Stores one credential of an application, with its validity dates, descriptive fields and expiry
 * figures, as a row mapped by the nested NHibernate class map. The map builds a composite key from
 * tenantId, appObjectId, keyId and credentialType and maps the other properties as plain columns.
 * Equals and GetHashCode both work from tenantId, appObjectId and keyId only, so they agree with
 * each other.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AzureApplicationCredentials
    {
        #region Properties
        /// <summary>
        /// Properties are virtual so NHibernate can build proxies of this class.
        /// </summary>
        public virtual int tenantId { get; set; }
        public virtual Guid appObjectId { get; set; }
        public virtual Guid keyId { get; set; }
        public virtual int credentialType { get; set; }
        public virtual DateTime startDateTime { get; set; }
        public virtual DateTime endDateTime { get; set; }
        public virtual string displayName { get; set; }
        public virtual string customKeyIdentifier { get; set; }
        public virtual string certificateType { get; set; }
        public virtual string usage { get; set; }
        public virtual string hint { get; set; }
        public virtual string secretText { get; set; }

        /// <summary>
        /// The expiry fields are only stored columns here; nothing in this class computes them from
        /// the dates.
        /// </summary>
        public virtual bool isExpired { get; set; }
        public virtual int expiredDays { get; set; }
        public virtual int expiringDays { get; set; }

        #endregion

        public class AzureApplicationCredentialsMap : ClassMapping<AzureApplicationCredentials>
        {
            /// <summary>
            /// Set once before first use and shared by Table and GetTableName, so both give the
            /// same name.
            /// </summary>
            public static string tableName = DirectoryObject.GetTableName(typeof(AzureApplicationCredentials));
            public AzureApplicationCredentialsMap()
            {
                Table(tableName);

                ComposedId(map =>
                {
                    map.Property(x => x.tenantId);
                    map.Property(x => x.appObjectId);
                    map.Property(x => x.keyId);
                    map.Property(x => x.credentialType);
                });

                Property(x => x.startDateTime);
                Property(x => x.endDateTime);
                Property(x => x.displayName);
                Property(x => x.customKeyIdentifier);
                Property(x => x.certificateType);
                Property(x => x.usage);
                Property(x => x.hint);
                Property(x => x.secretText);

                Property(x => x.isExpired);
                Property(x => x.expiredDays);
                Property(x => x.expiringDays);
            }
        }
        public override bool Equals(object obj)
        {
            AzureApplicationCredentials other = (AzureApplicationCredentials)obj;
            // A null obj leaves each other?. value null, unequal to this instance's values, so the
            // result is false.
            if (other?.appObjectId != appObjectId || other?.tenantId != tenantId || other?.keyId != keyId)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Hashes the text "tenant|guid|keyId", e.g. tenant 5 gives "5|<appObjectId>|<keyId>",
            // built from the same three fields that Equals compares.
            return string.Join("|", (new List<dynamic>() { tenantId, appObjectId, keyId })).GetHashCode();
        }
        public virtual string GetTableName()
        {
            return AzureApplicationCredentialsMap.tableName;
        }
    }
}
