using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using Zalmevan.Office365.Configurations;
using NHibernate;
using System.Linq.Expressions;
using Zalmevan.Common;
using Newtonsoft.Json.Linq;
using NHibernate.Persister.Entity;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Exceptions;
using System.Text.Json;
using Zalmevan.Office365.Operations.Graph;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// Maps AADDevices rows to the device table, one row per device object in each tenant.
    /// </summary>
    public class AADDeviceDetailMap : ClassMapping<AADDevices>
    {
        /// <summary>
        /// Resolved once, when the type is first used, so every session and every query uses the
        /// same table name.
        /// </summary>
        public static string tableName = DirectoryObject.GetTableName(typeof(AADDevices));

        public AADDeviceDetailMap()
        {
            Table(tableName);

            // The key is tenant plus objectId, so the same directory object id can be stored under
            // several tenants without a clash.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.objectId);
            });

            Property(x => x.deletedDateTime);
            Property(x => x.accountEnabled);
            Property(x => x.approximateLastSignInDateTime);
            Property(x => x.inactiveDays);
            Property(x => x.complianceExpirationDateTime);
            Property(x => x.createdDateTime);
            Property(x => x.deviceCategory);
            Property(x => x.deviceId);
            Property(x => x.deviceMetadata);
            Property(x => x.deviceOwnership);
            Property(x => x.deviceOwnershipTypeCode);
            Property(x => x.deviceVersion);
            Property(x => x.displayName);
            Property(x => x.domainName);
            Property(x => x.enrollmentProfileName);
            Property(x => x.enrollmentType);
            Property(x => x.enrollmentTypeCode);
            Property(x => x.externalSourceName);
            Property(x => x.isCompliant);
            Property(x => x.isManaged);
            Property(x => x.isRooted);
            Property(x => x.managementType);
            Property(x => x.managementTypeCode);
            Property(x => x.manufacturer);
            Property(x => x.mdmAppId);
            Property(x => x.mdmAppName);
            Property(x => x.model);
            Property(x => x.onPremisesLastSyncDateTime);
            Property(x => x.onPremisesSyncEnabled);
            Property(x => x.operatingSystem);
            Property(x => x.osCode);
            Property(x => x.operatingSystemVersion);
            Property(x => x.osVersionCode);
            // A length above 4000 makes NHibernate's SQL Server dialects choose an unbounded text
            // column instead of nvarchar(4000), so long serialized lists are not cut off.
            Property(x => x.physicalIds, mapping => mapping.Length(4001));
            Property(x => x.profileType);
            Property(x => x.profileTypeCode);
            Property(x => x.registrationDateTime);
            Property(x => x.sourceType);
            // Same 4001 length rule as physicalIds, for the serialized label list.
            Property(x => x.systemLabels, mapping => mapping.Length(4001));
            Property(x => x.trustType);
            Property(x => x.trustTypeCode);
            // Same 4001 length rule, for the serialized extension attributes.
            Property(x => x.extensionAttributes, mapping => mapping.Length(4001));
            // Same 4001 length rule, for the serialized security id list.
            Property(x => x.alternativeSecurityIds, mapping => mapping.Length(4001));
            Property(x => x.aad_isDeleted);
            Property(x => x.aad_isSoftDeleted);
            Property(x => x.neverLoggedIn);
            Property(x => x.autopilotDevice);
            Property(x => x.onPremisesSecurityIdentifier);
            Property(x => x.memberOf);
            Property(x => x.registeredUsers);
            Property(x => x.ownersCount);
            Property(x => x.objectType);
        }
    }
}
