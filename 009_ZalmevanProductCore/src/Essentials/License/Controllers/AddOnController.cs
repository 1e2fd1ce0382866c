/*
 * Exposes HTTP endpoints under api/addon that activate add-ons, convert an add-on's units to free
 * units, and total the token figures of every add-on that CostableEntityLicenser returns.
 * Activation and the free-unit conversion first check DelegationContext and go on only in system
 * scope or for a super-admin user. The conversion also needs a cache entry, keyed by pack name,
 * that holds an expiry time; the entry is removed once it has expired or once the conversion
 * succeeds. The token endpoints sum one figure per add-on, and GetRequiredTokensByEdition runs the
 * renewal sum once for each LicenseEdition value.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.License.Mailing;
using Zalmevan.ProductCore.Filters.Encode;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Monitoring;
using System.Collections.Generic;
using System;
using System.Linq;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Essentials.License;
using NHibernate.Criterion;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace Zalmevan.ProductCore.Essentials.License.Controllers
{
    [Route("api/addon")]
    [ApiController]
    [SkipResponseTransform]
    public class AddOnController : ControllerBase
    {

        [HttpPost("activate")]
        public ApiResponse Activate([FromBody] JObject body)
        {
            var context = DelegationContext.GetCurrentContext();
            // System scope skips the user check entirely; any other caller must be a super admin.
            if (!context.isSystemScope && !context.user.isSuperAdmin)
                return ApiResponse.Error("Only Super Admins can enable AddOn!");

            var addOnId = (string)body["id"];
            var autoEnable = (bool)body["autoEnable"];

            var addOn = CostableEntityLicenser.GetAddOn(addOnId);
            if (addOn == null) return new ApiResponse(false, "AddOn not found!", null);

            // The tuple carries the success flag (Item1) and the message (Item2), and both go
            // straight into the response.
            var res = addOn.Activate(autoEnable);
            return new ApiResponse(res.Item1, res.Item2, null);
        }

        [HttpPost("force-utilize-free")]
        public ApiResponse ForceUtilizeFreeUnits([FromBody] JObject body)
        {
            var context = DelegationContext.GetCurrentContext();
            if (!context.isSystemScope && !context.user.isSuperAdmin)
                return ApiResponse.Error("Only Super Admins can perform this action.");

            // The null-conditional means a missing body gives a null id, which the whitespace
            // check below rejects.
            var addOnId = (string)body?["id"];

            if (string.IsNullOrWhiteSpace(addOnId))
                return ApiResponse.Error("Please enter an add-on id (for example, AdminAddOn/6).");

            // The lookup is by pack name here, whereas Activate uses GetAddOn.
            var addOn = CostableEntityLicenser.GetAddOnByPackName(addOnId);
            if (addOn == null)
                return ApiResponse.Error("We couldn't find an add-on with the id '" + addOnId + "'. Please check the id and try again.");

            // The cached value is the approval's expiry time, so a missing key means the
            // conversion was never approved or its approval is already used up.
            var cacheKey = "addon-force-utilize-free-" + addOn.packName;
            if (!CacheManager.HasKey(cacheKey))
                return ApiResponse.Error("Converting '" + addOn.packName + "' to free units isn't enabled yet (or it has already been done). Please contact ZalmeVan support to enable it.");

            var expiry = CacheManager.Get<DateTime>(cacheKey);
            // An expired key is deleted, so the next call reports "not enabled" instead of
            // "expired".
            if (DateTime.UtcNow > expiry)
            {
                CacheManager.Delete(cacheKey, true);
                return ApiResponse.Error("The approval to convert '" + addOn.packName + "' to free units has expired. Please contact ZalmeVan support to enable it again.");
            }

            try
            {
                var res = addOn.ForceUtilizeFreeUnits();
                // The approval is removed only on success, so a failed result or an exception
                // leaves it in place for a retry until it expires.
                if (res.Item1)
                    CacheManager.Delete(cacheKey, true);
                return new ApiResponse(res.Item1, res.Item2, null);
            }
            catch (Exception ex)
            {
                // The exception is logged but not passed on, and the cache entry is kept.
                Log.Exception(ex);
                return ApiResponse.Error("Something went wrong while converting '" + addOn.packName + "' to free units. Please try again, or contact ZalmeVan support if it keeps happening.");
            }
        }

        [HttpGet("getRequiredTokenOnEditionChange")]
        public float GetRequiredTokenOnEditionChange(int edition)
        {
            float ret = 0;

            // With no add-ons the result is 0.
            foreach (var add in CostableEntityLicenser.GetAddOns().Values)
            {
                var token = add.GetRequiredTokenOnEditionChange(edition);
                Log.Info($"Total required tokens for '{add.packName}' in edition: {edition} => {token}");
                ret += token;
            }

            return ret;
        }

        [HttpGet("getTotalEnabledEntitiesTokenConsumption")]
        public float GetTotalEnabledEntitiesTokenConsumption()
        {
            float ret = 0;

            foreach (var add in CostableEntityLicenser.GetAddOns().Values)
                ret += add.GetEnabledEntitiesTokenConsumption();

            Log.Info($" => {ret}");
            return ret;
        }

        [HttpGet("getRequiredTokenOnRenew")]
        public float GetRequiredTokenOnRenew(int edition)
        {
            float ret = 0;

            foreach (var add in CostableEntityLicenser.GetAddOns().Values)
            {
                // An add-on that is not available on the edition adds nothing.
                if (!add.IsAvailableOnEdition(edition))
                {
                    Log.Info($"Skipping calculation (returning 0) as the add-on:{add.packName} is not available in edtion:{edition}");
                    continue;
                }

                // Only entities of this add-on's type whose CostingStatus is Enabled are counted.
                int enbaledEntitiesCount = EntityHelper.GetCountForType(add.CostableEntityType,
                            Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int)CostingStatus.Enabled));
                Log.Info($"Total enabled entities in '{add.packName}' with free limit: {add.freeLimit} => {enbaledEntitiesCount}");
                // The count must be strictly greater than freeLimit. With freeLimit 5, five
                // enabled entities add nothing, while six add the enabled consumption plus the
                // edition-change tokens.
                if (enbaledEntitiesCount > add.freeLimit)
                {
                    var tokenPerPack = add.GetEnabledEntitiesTokenConsumption() + add.GetRequiredTokenOnEditionChange(edition);
                    Log.Info($"Total tokens required for '{add.packName}' in edition: {edition} => {tokenPerPack}");
                    ret += tokenPerPack;
                }
                else
                {
                    Log.Info($"Skipped token calculation for '{add.packName}' as the total enabled entities not exceeds free limit");
                }
            }

            Log.Info($" => {ret}");
            return ret;
        }

        public static Dictionary<int, float> GetRequiredTokensByEdition()
        { 

            // An instance is made outside the request pipeline; GetRequiredTokenOnRenew reads no
            // request state.
            var addOnController = new AddOnController();

            Dictionary<int, float> ret = new Dictionary<int, float>();
            try
            {
                // The result holds one entry per LicenseEdition value, keyed by its integer value.
                foreach (var edition in System.Enum.GetValues(typeof(LicenseEdition)))
                    ret[(int)edition] = addOnController.GetRequiredTokenOnRenew((int)edition);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Editions computed before the failure are kept, and key -1 with value 0 marks
                // that the loop stopped.
                ret[-1] = 0;
            }

            return ret;
        }
    }
}
