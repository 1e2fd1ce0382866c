/*
 * Defines how TenantInfo records are persisted: the constructor sets TenantGuid as the identifier
 * and maps each other listed member as a property, using the Id and Property calls inherited from
 * EntityTrackingMapping. All of this happens at construction, so the mapping is complete once an
 * instance exists.
 */
using Zalmevan.ProductCore.Entity.Tracking;

namespace Zalmevan.Office365.Operations.Setup.Tenant
{
    public class TenantInfoMap : EntityTrackingMapping<TenantInfo>
    {
        /// <summary>
        /// The base constructor runs before any Id or Property call below, and receives the fixed
        /// arguments false and true.
        /// </summary>
        public TenantInfoMap() : base(false, true)
        {
            // TenantGuid alone is the identifier; TenantId, ScopeGuid and ScopeId are mapped below
            // as ordinary properties, not as part of the key.
            Id(x => x.TenantGuid);
            Property(x => x.ScopeGuid);
            Property(x => x.TenantId);
            Property(x => x.ScopeId);
            Property(x => x.ScopeType);
            Property(x => x.TenantFriendlyName);
            Property(x => x.TenantName);
            Property(x => x.TenantConfigureTime);
            Property(x => x.IsEnabled);
            Property(x => x.IsDeleteScheduled);
            Property(x => x.ScheduledDeleteTime);
            Property(x => x.DeleteInitiatedBy);
            Property(x => x.SyncStatus);
            Property(x => x.AdvancedReporting);
            Property(x => x.IsConfigured);
            Property(x => x.Priority);
            Property(x => x.AuthorizingApp);
            Property(x => x.AuthorizingAppId);
            Property(x => x.AuthorizedUserFirstName);
            Property(x => x.AuthorizedUserLastName);
            Property(x => x.AuthorizedUserUPN);
            Property(x => x.AuthorizedUserProfileId);
            Property(x => x.ServiceAccStatus);
            Property(x => x.ServiceAccConfigureTime);
            Property(x => x.LicenseStatus);
            Property(x => x.LicensedUsers);
            Property(x => x.CanEnableAdvancedReporting);
            Property(x => x.IsUsageReportSendsAnonymousData);
            Property(x => x.azureEnvironment);
            Property(x => x.isMspTenant);
            Property(x => x.isAddedByMsp);
            Property(x => x.SuperAdminLastLoginTime);
            Property(x => x.enabledModules);
            // errorDetails is the only member given an explicit length (4001), set through the
            // per-property mapping callback.
            Property(x => x.errorDetails,
                (mapping) =>
                {
                    mapping.Length(4001);
                });
            Property(x => x.OnAddError);
            Property(x=>x.tenantMode);
            Property(x=>x.dirWriteConsentStatus);
        }
    }
}
