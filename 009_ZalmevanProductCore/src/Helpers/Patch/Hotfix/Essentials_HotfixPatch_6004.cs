using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel;
using NHibernate;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Helpers.Patch.Hotfix
{

  /// <summary>
  /// Upgrade step for this build; each phase catches and logs its own failure and returns false
  /// rather than throwing, so the handler never sees an exception from it.
  /// </summary>
  public class Essentials_HotfixPatch_6004 : IHotfixPatch
  {
    private readonly BatchExecutionTracker _batchExecutionTracker;
    private readonly string patchId;

    /// <summary>
    /// AD root product id — used to decide whether an admin's delegation info
    /// gets a productScopes entry for productId=101.
    /// </summary>
    private const int AD_ROOT_PRODUCT_ID = 101;
    public Essentials_HotfixPatch_6004()
    {
      // The id combines class and plugin name so the tracker keys its recorded batch runs per
      // patch and plugin.
      patchId = $"{nameof(Essentials_HotfixPatch_6004)}-{Plugin.Essentials.name}";
      _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
    }

    public bool PrePatch()
    {
      try
      {
        Log.Info("Updating hotfix pre patch...");
        _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction);
        return true;
      }
      catch (Exception ex)
      {
        Log.Exception(ex);
        return false;
      }
    }

    public bool Patch()
    {
      try
      {
        Log.Info("Updating hotfix patch...");
        return true;
      }
      catch (Exception ex)
      {
        Log.Exception(ex);
        return false;
      }
    }

    public bool PostPatch()
    {
      try
      {
        Log.Info("Updating hotfix post patch...");
        _batchExecutionTracker.Execute("updateManagementProfileDetailAndConfigProfileDB", Essentials_Version_6003_to_6004.updateManagementProfileDetailAndConfigProfileDB);
        _batchExecutionTracker.Execute("PatchNullDelegationInfo", PatchNullDelegationInfo);

        return true;
      }
      catch (Exception ex)
      {
        Log.Exception(ex);
        return false;
      }
    }

    // patches null delegation info (DelegationInfo) for non-SA delegated admins added
    // after the release cut-off. Backfills from current scopes, filtering
    // scopes by added time so non-super-admins only get back the scopes they were
    // actually entitled to at creation
    private record ProductScopeShape(int productId, int scopeType);

    private record ScopeAtTime(IScope scope, DateTime configureTime);

    private record ShapeScopes(ProductScopeShape shape, List<ScopeAtTime> scopes);

    private record ProductTenantSnapshot(ProductScopeShape shape, List<IScope> tenantsAtAddedTime);

    /// <summary>
    /// Fills empty delegation info for non-super-admins added on or after the cut-off, granting
    /// only tenants that were configured no later than each admin's addedOn.
    /// </summary>
    public static bool PatchNullDelegationInfo()
    {
      try
      {
        Log.Info("PatchNullDelegationInfo invoked.");

        long saUserId;
        // The super admin lookup runs in the app context; the rebuild then runs as that super
        // admin so the scope enumeration and profile update act with full rights.
        using (DelegationContext.App)
        {
          var saCandidate = AccountManager.GetRecentlyLoggedInSuperAdmin(0);
          if (saCandidate == null)
          {
            Log.Error("PatchNullDelegationInfo: no enabled super admin found. Cannot reconstruct delegation.");
            return false;
          }

          saUserId = saCandidate.id;
        }

        Log.Info($"Running as super admin id={saUserId}.");

        using (DelegationContext.User(saUserId))
        {
          var addedOnCutoffUtc = new DateTime(2025, 12, 25, 18, 30, 0, DateTimeKind.Utc);

          // Every account is examined, fetched 1000 a page, so an affected admin is patched
          // wherever it falls in the table.
          var affectedAdmins = DBService.FetchDatabaseItems<Account>(null, null, 1000)
              .Where(a => !a.isSuperAdmin && (a.DelegationInfo == null || a.DelegationInfo == "") && a.addedOn >= addedOnCutoffUtc)
              .ToList();

          if (affectedAdmins.Count == 0)
          {
            Log.Info("PatchNullDelegationInfo: Delegated admins with null delegation info not found. Nothing to patch.");
            return true;
          }

          Log.Info($"PatchNullDelegationInfo: Found {affectedAdmins.Count} delegated admin(s) with null delegation info to patch.");

          // di the super admin possess AD in the first place?
          bool adInstalled = ServiceStatus.IsEnabled(AD_ROOT_PRODUCT_ID);
          // if superadmin possessed AD then get when it is first enabled to backfill the description that
          // AD enable to created admin on special situation
          DateTime? adFirstConfiguredTime = adInstalled ? GetAdFirstConfiguredTime() : null;

          // (AD isn't in the original list)
          var productScopes = new List<ProductScopeShape> { new(1, 1) };
          if (adInstalled) productScopes.Add(new(AD_ROOT_PRODUCT_ID, 50));

          // Tenant configure times are read once here and shared by every admin, rather than
          // queried per account.
          var shapeScopes = productScopes.Select(s => new ShapeScopes(s,
              ScopeInfoCache.GetEnumerator(s.scopeType)
                  .Select(x => new ScopeAtTime(x, GetTenantConfigureTime(x)))
                  .ToList())).ToList();

          foreach (var acc in affectedAdmins)
          {
            // timestamp guard may suppress AD reconstruction for this admin only WHEN it is first created.
            bool includeAd = adInstalled && adFirstConfiguredTime.HasValue && acc.addedOn >= adFirstConfiguredTime.Value;

            var perShape = ComputePerShape(acc, shapeScopes, includeAd);
            // One product with two or more qualifying tenants makes the admin multi-tenant for
            // every product entry, which switches tenantsId to -1 everywhere.
            bool isMultiTenant = perShape.Any(x => x.tenantsAtAddedTime.Count >= 2);

            // A failure for one admin is logged and the loop moves on, so the step still returns
            // true.
            try
            {
              string permissionsJSON = BuildDelegationJson(perShape, isMultiTenant);
              var profile = new ProfileManagement(acc.id);
              profile.UpdatePermissions(false, permissionsJSON);
              profile.Execute();
            }
            catch (Exception entityEx)
            {
              Log.Exception(entityEx, $"PatchNullDelegationInfo: failed for admin id={acc.id} ({acc.displayName})");
            }
          }

          return true;
        }
      }
      catch (Exception ex)
      {
        Log.Exception(ex);
        return false;
      }
    }

    private static DateTime? GetAdFirstConfiguredTime()
    {
      using (var ses = DBService.GetSession())
      {
        var result = ses.CreateSQLQuery(
            "SELECT MIN(tenant_configure_time) FROM ad_ad_tenant_info WHERE is_delete_scheduled = false")
            .UniqueResult();

        // MIN over no rows gives NULL, which ends up as null here rather than a date.
        return result is DateTime dt ? dt : null;
      }
    }

    // tenant_configure_time access for timestamp work
    private static DateTime GetTenantConfigureTime(IScope scope)
    {
      var prop = scope.GetType().GetProperty("TenantConfigureTime");
      // A scope type without TenantConfigureTime yields DateTime.MinValue, so that tenant always
      // counts as existing before the admin.
      return prop?.GetValue(scope) is DateTime dt ? dt : DateTime.MinValue;
    }

    // for "timestamp filtered" tenants — only tenants whichever added before the account
    // is considered tenantsAtAddedTime
    private static List<ProductTenantSnapshot> ComputePerShape(
        Account acc,
        List<ShapeScopes> shapeScopes,
        bool includeAd)
    {
      // Each snapshot keeps only tenants whose configure time is at or before acc.addedOn; an
      // equal timestamp counts.
      return shapeScopes
          // drop AD shape entirely (productId == AD_ROOT_PRODUCT_ID) if inclusion criteria fails
          .Where(ss => ss.shape.productId != AD_ROOT_PRODUCT_ID || includeAd)
          .Select(ss => new ProductTenantSnapshot(
              ss.shape,
              ss.scopes
                  .Where(p => p.configureTime <= acc.addedOn)
                  .Select(p => p.scope)
                  .ToList()))
          .ToList();
    }

    // convert to required delegation info and return it as the json format
    private static string BuildDelegationJson(List<ProductTenantSnapshot> perShape, bool isMultiTenant)
    {
      var entries = perShape.Select(x =>
      {
        var productId = x.shape.productId;
        var isSingleTenantReadOnly = !isMultiTenant;
        var scopeType = x.shape.scopeType.ToString();
        var readOnlyContext = false;
        var groupPermissionInfo = new[]
        {
          new
          {
            // A fresh group id is generated per entry, so repeated runs produce different JSON for
            // the same admin.
            groupId = Guid.NewGuid().ToString(),
            groupName = "scope",
            tenantsId = isMultiTenant ? new[] { -1 } : new[] { x.tenantsAtAddedTime.FirstOrDefault(t => !t.IsDeleteScheduled)?.ScopeId ?? -1 },
            cliUserTenantsId = new int[] { },
            superAdminTenantsId = new int[] { 0 }
          }
        };
        return new
        {
          productId,
          isSingleTenantReadOnly,
          scopeType,
          readOnlyContext,
          groupPermissionInfo
        };
      }).ToList();
      return JsonConvert.SerializeObject(entries);
    }
  }
}
