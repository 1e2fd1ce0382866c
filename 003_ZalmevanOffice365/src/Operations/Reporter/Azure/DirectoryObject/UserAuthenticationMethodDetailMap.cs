/*
 * Maps the UserAuthenticationMethodDetail entity onto its table with NHibernate's by-code mapping,
 * keeping one row per partition, tenant, object, id and authentication method. Most properties map
 * with default settings. attestationCertificates is stored as a JArray through JsonType in a
 * json-typed column.
 */
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Newtonsoft.Json.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using Zalmevan.ProductCore.Essentials.Reporting.Util;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class UserAuthenticationMethodDetailMap : ClassMapping<UserAuthenticationMethodDetail>
    {
        /// <summary>
        /// Public and static, so it is computed once from DirectoryObject.GetTableName and then
        /// passed to Table below.
        /// </summary>
        public static string tableName = DirectoryObject.GetTableName(typeof(UserAuthenticationMethodDetail));

        public UserAuthenticationMethodDetailMap()
        {
            Table(tableName);
            // All five properties form the key, so two rows that share an id but differ in
            // authenticationMethod are stored separately.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.tenantId);
                map.Property(x => x.objectId);
                map.Property(x => x.id);
                map.Property(x => x.authenticationMethod);
            });

            Property(x => x.password);
            Property(x => x.createdDateTime);
            Property(x => x.displayName);
            Property(x => x.emailAddress);
            Property(x => x.aaGuid);
            // The JSON array is handled by the custom JsonType, and the column's SQL type is set
            // to json.
            Property(x => x.attestationCertificates, map =>
            {
                map.Type<JsonType<JArray>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.attestationLevel);
            Property(x => x.model);
            Property(x => x.deviceTag);
            Property(x => x.phoneAppVersion);
            Property(x => x.clientAppName);
            Property(x => x.phoneNumber);
            Property(x => x.phoneType);
            Property(x => x.smsSignInState);
            Property(x => x.secretKey);
            Property(x => x.isUsable);
            Property(x => x.methodUsabilityReason);
            Property(x => x.temporaryAccessPass);
            Property(x => x.startDateTime);
            Property(x => x.lifetimeInMinutes);
            Property(x => x.isUsableOnce);
            Property(x => x.creationDateTime);
            Property(x => x.keyStrength);
            Property(x => x.platform);
            Property(x => x.expireDateTime);
            Property(x => x.forceChangePinNextSignIn);
            Property(x => x.pinCreatedDateTime);
            Property(x => x.updatedDateTime);
            Property(x => x.qrType);
            Property(x => x.configurationId);
            // device is the only property here with an explicit column length; the others keep the
            // mapper's default.
            Property(x => x.device, mapping => { mapping.Length(4001); });
            Property(x => x.lastUsedDateTime);
        }
    }
}
