/*
 * Holds one row of per-user authentication-method details and maps it to a database table through
 * NHibernate's by-code mapping. A row is identified by partitionId, tenantId and objectId
 * together. The composite id in the map, Equals and GetHashCode all use exactly those three
 * values. The table name is computed once into a static field on the map class and returned by the
 * record's GetTableName, so the entity and the mapping name the same table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject {

    /// <summary>
    /// Purpose: Represents the UserAuthenticationDetail object and its properties.
    /// </summary>
    public class UserAuthenticationDetail : IPartitionRecord {

        /// <summary>
        /// Properties are virtual so NHibernate can create lazy-loading proxies for the entity.
        /// </summary>
        public virtual long partitionId {get; set;}
        [SubPartitionId]
        public virtual int tenantId {get; set;}
        public virtual Guid objectId {get; set;}
        public virtual long authenticationMethods {get; set;}
        public virtual string deviceNameViaMicrosoftAuthenticator {get; set;}
        public virtual string deviceNameViaPasswordless {get; set;}
        public virtual string deviceNameViaWindowsHelloForBussiness {get; set;}
        public virtual string deviceNameViaPlatformCredential { get; set;}
        public virtual string keyNameViaFido2 { get; set;}
        public virtual bool hasThirdPartyAuthenticatorAppConfigured { get; set;}
        public virtual int deviceCountOfThirdPartyAuthenticatorApp { get; set;}
        public virtual string AuthenticationEmails { get; set;}
        public virtual bool currentlyTemporaryAccessPassEnabled { get; set;}
        public virtual int MFADeviceAuthTypes { get; set;}
        public virtual int MFANoOfDevices { get; set;}
        public virtual string MFADeviceNames { get; set;}
        public virtual string AuthenticationPhoneNumbers { get; set;}
        public virtual string StrongAuthenticationUserDetails { get; set;}
        public virtual string StrongAuthenticationPhoneAppDetails { get; set;}
        public virtual bool IsQRPinCodeEnabled { get; set;}
        public virtual int AuthQRType { get; set; }
        public virtual string deviceNameViaHardwareOath {get; set;}
        public virtual string hardwareDeviceDetails {get; set;}
        public virtual bool hasExternalAuthMethod { get; set;}
        public virtual string externalAuthName { get; set; }

        /// <summary>
        /// A null argument yields false, because each null-conditional comparison against a key
        /// value is false. Only the three key fields are compared, so rows that differ only in
        /// their detail columns count as equal.
        /// </summary>
        public override bool Equals(object obj) {
            var other = (UserAuthenticationDetail)obj;
            return other?.partitionId == partitionId &&
                   other?.tenantId == tenantId &&
                   other?.objectId == objectId;
        }

        /// <summary>
        /// Joins the key fields into one string and hashes it, so objects that are equal under
        /// Equals share a hash. For example, partitionId 7 and tenantId 3 give "7|3|" followed by
        /// the Guid text.
        /// </summary>
        public override int GetHashCode() =>
            string.Join("|", new List<object> {
                partitionId, tenantId, objectId
            })
                .GetHashCode();

        public virtual string GetTableName() {
            return UserAuthenticationDetailMap.tableName;
        }
    }

    /// <summary>
    /// Purpose: Contains the table name for UserAuthenticationDetail table.
    /// </summary>
    public class UserAuthenticationDetailMap : ClassMapping<UserAuthenticationDetail>
    {
        /// <summary>
        /// The static initializer runs once, when the map type is initialized, before the
        /// constructor or UserAuthenticationDetail.GetTableName reads it.
        /// </summary>
        public static string tableName = DirectoryObject.GetTableName(typeof(UserAuthenticationDetail));
        public UserAuthenticationDetailMap()
        {
            Table(tableName);
            // This composite key uses the same three fields as Equals, which NHibernate relies on
            // to identify a row.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.tenantId);
                map.Property(x => x.objectId);
            });

           Property(x => x.authenticationMethods);
           // Length 4001 exceeds 4000, the size at which NHibernate's SQL Server dialects switch a
           // string column to an unbounded type, so long values fit.
           Property(x => x.deviceNameViaMicrosoftAuthenticator, mapping => mapping.Length(4001));
           Property(x => x.deviceNameViaPasswordless, mapping => mapping.Length(4001));
           Property(x => x.deviceNameViaWindowsHelloForBussiness, mapping => mapping.Length(4001));
           Property(x => x.deviceNameViaPlatformCredential, mapping => mapping.Length(4001));
           // Unlike the other string columns here, this one is given no length, so it takes
           // NHibernate's default string length.
           Property(x => x.keyNameViaFido2);
           Property(x => x.hasThirdPartyAuthenticatorAppConfigured);
           Property(x => x.deviceCountOfThirdPartyAuthenticatorApp);
           Property(x => x.AuthenticationEmails, mapping => mapping.Length(4001));
           Property(x => x.currentlyTemporaryAccessPassEnabled);
           Property(x => x.MFADeviceAuthTypes);
           Property(x => x.MFANoOfDevices);
           Property(x => x.MFADeviceNames, mapping => mapping.Length(4001));
           Property(x => x.AuthenticationPhoneNumbers, mapping => mapping.Length(4001));
           Property(x => x.StrongAuthenticationUserDetails, mapping => mapping.Length(4001));
           Property(x => x.StrongAuthenticationPhoneAppDetails, mapping => mapping.Length(4001));
           Property(x => x.IsQRPinCodeEnabled);
           Property(x => x.AuthQRType);
           Property(x =>x.deviceNameViaHardwareOath, mapping => mapping.Length(4001));
           Property(x =>x.hardwareDeviceDetails, mapping => mapping.Length(4001));
           Property(x =>x.hasExternalAuthMethod);
           Property(x =>x.externalAuthName, mapping => mapping.Length(4001));
        }
    }
}
