/*
 * Maps the AdTenantInfo entity to a database table through NHibernate mapping by code, with one
 * row per tenant holding its setup, password and lockout policy, licensing, sync and credential
 * fields. The constructor sets the table name, the key and each persisted property.
 */
using Zalmevan.ProductCore.Entity.Tracking;
using NHibernate.Mapping.ByCode;

namespace Zalmevan.ActiveDirectory.Operations.Setup.Tenant
{
    public class TenantInfoMap : EntityTrackingMapping<AdTenantInfo>
    {
        public TenantInfoMap() : base(false, true)
        {
            // The table name comes from the directory-object name lookup rather than a literal, so
            // it follows whatever that lookup returns for this type.
            var tenantInfoTableName = AD.PersistentObject.ADDirectoryObject.GetTableName(typeof(AdTenantInfo));
            Table(tenantInfoTableName);
            // TenantGuid is the identifier, so entities with the same GUID resolve to the same
            // row.
            Id(x => x.TenantGuid, map => map.Column("tenant_guid"));
            // Only the key and TenantId get explicit column names; every other property uses
            // NHibernate's default column named after the property.
            Property(x => x.TenantId, map => map.Column("tenantid"));
            Property(x => x.ScopeId);
            Property(x => x.ScopeType);
            Property(x => x.ScopeGuid);
            Property(x => x.IsConfigured);
            Property(x => x.DeleteInitiatedBy);
            Property(x => x.IsDeleteScheduled);
            Property(x => x.TenantFriendlyName);
            Property(x => x.TenantName);
            Property(x => x.LicensedUsers);
            Property(x => x.TenantConfigureTime);
            Property(x => x.PwdComplexityEnabled);
            Property(x => x.PwdHistoryLength);
            Property(x => x.MinPwdLength);
            Property(x => x.MinPwdAge);
            Property(x => x.MaxPwdAge);
            Property(x => x.IsEnabled);
            Property(x => x.SyncStatus);
            Property(x => x.AdvancedReporting);
            Property(x => x.ConfigureAudit);
            Property(x => x.AuthorizedUserUPN);
            Property(x => x.ScheduledDeleteTime);
            Property(x => x.enabledModules);
            Property(x => x.CanEnableAdvancedReporting);
            Property(x => x.CredentialStatus);
            Property(x => x.SuperAdminLastLoginTime);
            Property(x => x.IsLocalCredentialStatus);
            Property(x => x.domainFuncLevel);
            Property(x => x.forestFuncLevel);
            Property(x => x.recycleBin);
            Property(x => x.lockoutDuration);
            Property(x => x.lockoutObservationWindow);
            Property(x => x.lockoutThreshold);
            Property(x => x.isReversibleEncryptionEnabled);
            Property(x => x.LicenseStatus);
            // A new AdTenantInfo property is not persisted until a matching line is added here.
            Property(x => x.isAdminUserCred);
        }
    }
}
