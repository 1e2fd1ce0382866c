/*
 * Tracks the licensed add-on for each costable entity type and moves entities between the enabled,
 * on-hold and initiated costing states, charging or refunding tokens as they go. Initialize has to
 * run first. It fetches the pricing slab over HTTP, builds the add-on map from the packs
 * registered with SetLicensePack (keyed by entity type FullName), applies pricing and custom
 * overrides, and loads free-unit counts. Each state change follows the same steps: load the
 * entity, choose between a free unit and a token grant checked by CanGrantTokens, record a
 * TokenTransaction, and adjust the add-on's per-scope consumed or required tallies. It then
 * persists the entity, refreshes caches and writes an audit entry. The public state changes are
 * marked Synchronized, so they lock on the class type, and types without scoping always use scope
 * (0, 0).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using NHibernate.Criterion;
using Zalmevan.Configurations.Entities;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System.Linq.Expressions;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Configurations;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Utils;
using Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.MicroserviceManagement;

namespace Zalmevan.ProductCore.Entity.Costing {
    public static class CostableEntityLicenser {
        /// <summary>
        /// Packs are only read when Initialize builds _addOns. A pack registered after
        /// initialization has no effect until a forced Initialize.
        /// </summary>
        private static List<LicenseComponent> _packs = new List<LicenseComponent>();

        /// <summary>
        /// Keyed by the costable entity type's FullName and created by Initialize. Before the first
        /// build every accessor here hits null, and after it an unknown type name throws
        /// KeyNotFoundException from the indexer.
        /// </summary>
        private static Dictionary<string, AddOn> _addOns;
        /// <summary>
        /// Number of entities holding a free unit, per type FullName. Initialize seeds it from the
        /// database. After that it is kept in step by the increments and decrements in Enable,
        /// Disable, ConvertToFree and ConvertToPremium.
        /// </summary>
        private static Dictionary<string, int> _freeUnitsCount;
        /// <summary>
        /// Becomes true only after every add-on has had its free count loaded. GetFreeUnitsCount
        /// reads it to choose between a database count and the cached dictionary.
        /// </summary>
        private static bool _isInitialized = false;
        /// <summary>
        /// Backing total for _allocatedTokens. AllocateTokens also adjusts it directly when it
        /// swaps a profile's limit.
        /// </summary>
        private static float __allocatedTokens = 0;
        private static bool _isAllocatedTokensComputed = false;
        /// <summary>
        /// Tokens reserved by profile allocations across all add-ons. They are excluded from the
        /// shared pool. While _isAllocatedTokensComputed is false, the sum is rebuilt from _addOns
        /// on each read. For example, add-ons with 100 and 50 allocated give 150.
        /// </summary>
        private static float _allocatedTokens {
            get {
                if(!_isAllocatedTokensComputed) {
                    __allocatedTokens = 0;
                    foreach(AddOn addOn in _addOns.Values)
                        __allocatedTokens += addOn.TotalAllocatedTokens;
                }
                return __allocatedTokens;
            } 
        }

        /// <summary>
        /// Second lock used only in Enable. It keeps the final CanGrantTokens check and the
        /// GrantTokens transaction together as one step.
        /// </summary>
        private static object _tokenLock = new Object();

        /// <summary>
        /// Only non-null packs that report hasAddOn are kept. Rejected packs are logged, not
        /// thrown, so a caller can't tell from the result whether the pack was accepted.
        /// </summary>
        public static void SetLicensePack(LicenseComponent pack) {
            if(pack != null && pack.hasAddOn) {
                _packs.Add(pack);
                Log.Info($"Added {pack.packName} ({pack.packDisplayName})");
            }
            else if(pack == null)
                Log.Error("Pack must not be null");
            else
                Log.Error($"'{pack.packName}' License Pack does not have any add-ons");
        }

        public static Dictionary < string, AddOn > GetAddOns() => _addOns;
        /// <summary>
        /// Throws KeyNotFoundException for a model with no add-on.
        /// </summary>
        public static AddOn GetAddOn(string mEntityModel) => _addOns[mEntityModel];
        /// <summary>
        /// Matches the pack name ignoring case and returns null when no add-on matches.
        /// </summary>
        public static AddOn GetAddOnByPackName(string packName) => _addOns.Values.FirstOrDefault(a => string.Equals(a.packName, packName, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Sends the profile to the add-on named by its CostableEntityModel, so that add-on can
        /// refresh its allocation data.
        /// </summary>
        public static void UpdateAddOn<T>(T profile) where T : class, ICostableEntityProfile => _addOns[profile.CostableEntityModel].Update<T>(profile);        

        /// <summary>
        /// Both count helpers delegate to the add-on and throw for an unknown model.
        /// </summary>
        public static int GetFreeLimitsCount(string mEntityModel) => _addOns[mEntityModel].GetFreeLimit();
        public static int GetFreeAndTrialUnitsCount(string mEntityModel) => _addOns[mEntityModel].GetFreeAndTrialLimit();
        /// <summary>
        /// Returns the ledger's figure as is; the private AvailableTokens overload subtracts
        /// allocated tokens, this does not.
        /// </summary>
        public static float GetAvailableTokens() => TokenTransaction.GetAvailableTokens();
        /// <summary>
        /// Runs once unless forced, and the order of steps matters. Pricing is fetched first so
        /// UpdateAddOnsPricing sees it, then the token ledger is initialised, then the add-on map
        /// is rebuilt from the packs. Exceptions at either level are logged, never thrown, so
        /// callers learn about failure only through the returned flag.
        /// </summary>
        public static bool Initialize(bool forceInitialize = false) {
            try {
                Log.Info($"INVOKED | {nameof(_isInitialized)} => {_isInitialized} | {nameof(forceInitialize)} => {forceInitialize}");
                if(!_isInitialized || forceInitialize) {
                    GetAddonsPricing();
                    TokenTransaction.Initialize(forceInitialize);
                    _addOns = new Dictionary<string, AddOn>();

                    // Each pack's add-ons are keyed by their entity type FullName. Two add-ons for
                    // the same type within one pack make ToDictionary throw, which lands in the
                    // outer catch.
                    foreach(LicenseComponent pack in _packs)
                        _addOns.Add(pack.addOns.ToDictionary(addOn => addOn.CostableEntityType.FullName));

                    // Forces GetFreeUnitsCount onto its database path while counts are rebuilt.
                    // Otherwise it would read the new, empty _freeUnitsCount and throw.
                    _isInitialized = false;
                    _freeUnitsCount = new Dictionary<string, int>();

                    UpdateAddOnsPricing();

                    try {
                        foreach(AddOn addOn in _addOns.Values) {
                            // One database count seeds both the cache and the add-on's
                            // FreeAndTrialUnitsCount. After that,
                            // UpdateFreeEntityRestrictions(true) lets the add-on apply its
                            // restrictions for that count.
                            _freeUnitsCount[addOn.CostableEntityType.FullName] = GetFreeUnitsCountForType(addOn.CostableEntityType);
                            _addOns[addOn.CostableEntityType.FullName].FreeAndTrialUnitsCount = GetFreeUnitsCountForType(addOn.CostableEntityType);
                            _addOns[addOn.CostableEntityType.FullName].UpdateFreeEntityRestrictions(true);
                        }
                        _isInitialized = true;
                        PrintCache();
                    }
                    catch(Exception exc) {
                        Log.Exception(exc);
                    }
                }
            }
            catch(Exception exc) {
                Log.Exception(exc);
            }
            // If the rebuild fails after the flag was cleared, this returns false even when the
            // class had been initialised before.
            return _isInitialized;
        }      

        /// <summary>
        /// Highest edition among the root products, ignoring those on the Free edition and starting
        /// from 1. For example, products on editions 2 and 3 give 3, and if every product is on
        /// Free the result stays 1.
        /// </summary>
        private static int GetMaxEditionPurchased() {
            int maxEdition = 1;
            foreach(int productId in GlobalProductItems.RootProductIds) {
                int edition = LicenseManagement.GetActiveProductPack(MicroserviceConfigCache.GetMicroserviceById(productId).productNameIdentifier).edition;
                if(edition != (int)Zalmevan.Configurations.Entities.LicenseEdition.Free && edition > maxEdition)
                    maxEdition = edition;
            }
            return maxEdition;
        }
        /// <summary>
        /// For each add-on, sets token pricing from the slab at the edition that applies.
        /// Essentials add-ons use the highest edition purchased, and others use their own product's
        /// active pack edition. The slab's value falls back to the current per-unit cost. Custom
        /// config is applied after the slab, so its per-unit tokens, trial limit and revertible
        /// flag win. Add-ons missing from the slab keep their defaults, and the error is logged.
        /// </summary>
        private static void UpdateAddOnsPricing()
        {
            foreach (AddOn addOn in _addOns.Values)
            {
                int edition = (addOn.productName == EssentialsLicenseComponents.ProductName) ? GetMaxEditionPurchased() : LicenseManagement.GetActiveProductPack(addOn.productName).edition;
                if (AddonsPricing.ContainsKey(addOn.CostableEntityType.FullName))
                {
                    addOn.TokensConsumptionPerUnit = AddonsPricing[addOn.CostableEntityType.FullName].GetPerUnitTokenConsumption(edition, addOn.TokensConsumptionPerUnit);
                    if (customAddonsConfig.tokensConfig.ContainsKey(addOn.packName))
                    {
                        Log.Info($"Setting custom addon config token => packName: {addOn.packName} | tokens: {customAddonsConfig.tokensConfig[addOn.packName]}");
                        addOn.TokensConsumptionPerUnit = customAddonsConfig.tokensConfig[addOn.packName];
                    }
                    if (customAddonsConfig.trialLimits.ContainsKey(addOn.packName))
                    {
                        Log.Info($"Setting custom addon config trial limit => packName: {addOn.packName} | trial limit: {customAddonsConfig.trialLimits[addOn.packName]}");
                        addOn.TrialLimit = customAddonsConfig.trialLimits[addOn.packName];
                    }
                    if (customAddonsConfig.revertibles.Contains(addOn.packName))
                    {
                        Log.Info($"Setting revertible tokens for {addOn.packName}");
                        addOn.HasRevertibleTokens = true;
                    }
                    // Passes the slab's settingsCost on, so costable property settings are priced
                    // from the same slab.
                    CostableEntityManager.UpdateCostablePropertyRequiredTokens(addOn.CostableEntityType, AddonsPricing[addOn.CostableEntityType.FullName].settingsCost);
                }
                else Log.Error($"Add on pricing not found for {addOn.CostableEntityType.FullName}");
            }
        }

        /// <summary>
        /// Returns 0 for an add-on with no pricing entry, and 0 is also the fallback passed to the
        /// slab.
        /// </summary>
        internal static float GetTokensPerUnitByEdition(string addOnId, int edition) => AddonsPricing.ContainsKey(addOnId) ? AddonsPricing[addOnId].GetPerUnitTokenConsumption(edition, 0) : 0;

        /// <summary>
        /// An add-on id with no pricing entry counts as not fixed-cost.
        /// </summary>
        public static bool IsFixedCost(string addOnId) => AddonsPricing.TryGetValue(addOnId, out var def) ? def.isFixedCost : false;

        /// <summary>
        /// Compares a fresh purchased-token total with the ledger total. Only a difference notifies
        /// the add-ons, with true when purchases now exceed the ledger; equal totals do nothing.
        /// </summary>
        public static void InitializeIfTotalPurchasedTokensModified() {
            int totalPurchasedTokens = ComputedLicenseDetails.GetTotalPurchasedTokens(true);

            if(totalPurchasedTokens != TokenTransaction.GetTotalTokens())
                AddOn.TokensChanged(totalPurchasedTokens > TokenTransaction.GetTotalTokens());
        }

        /// <summary>
        /// Passes the scope on to every add-on; clearing itself is done by each add-on.
        /// </summary>
        internal static void Clear( int scopeType, int scopeId) {
            foreach(AddOn addOn in _addOns.Values)
                addOn.Clear( scopeType, scopeId);
        }

        /// <summary>
        /// Logs the add-on map, free counts and pricing as JSON. Initialize calls it after a
        /// successful build.
        /// </summary>
        public static void PrintCache() {
            Log.Info($"Add-Ons: {_addOns.ToJsonString()}");
            Log.Info($"Free Units Count: {_freeUnitsCount.ToJsonString()}");
            Log.Info($"AddOnsPricing: {AddonsPricing.ToJsonString()}");
        }

        /// <summary>
        /// Reflection bridge that runs GetFreeUnitsCount&lt;T&gt; with T set to the given runtime
        /// type. Callers holding only a Type get the same database or cached count.
        /// </summary>
        public static int GetFreeUnitsCountForType(Type mEntityType) => (int)GenericUtil.InvokeGenericMethod(GetFreeUnitsCountMethodInfo, mEntityType, null);

        /// <summary>
        /// Before initialization, counts rows whose IsFreeUnit is true. It builds m =&gt;
        /// m.IsFreeUnit as an expression tree so NHibernate can turn it into a query. After
        /// initialization it reads the cached count, which throws for a type with no add-on.
        /// </summary>
        public static int GetFreeUnitsCount<T>() where T : class, ICostableEntity {
            if(!_isInitialized) {
                var m = System.Linq.Expressions.Expression.Parameter(typeof(T), "m");
                return EntityHelper.GetCount<T>(
                    Restrictions.Where<T>(
                        System.Linq.Expressions.Expression.Lambda<Func<T, bool>>(
                            System.Linq.Expressions.Expression.Property(
                                m,
                                typeof(ICostableEntity).GetMethod("get_IsFreeUnit", new Type[] { })
                            ),
                            m
                        )
                    )
                );
            }
            else
                return _freeUnitsCount[typeof(T).FullName];
        }

        /// <summary>
        /// Sums the per-scope figure over every scope the add-on has an allocation entry for. For
        /// example, scope A with 100 allocated and 30 consumed adds 70. Scope B, not flagged as
        /// allocated, adds the shared remainder; with a pool of 500 and 200 allocated overall that
        /// is 300, giving 370.
        /// </summary>
        public static float AvailableTokens(Type entityType) {
            float totalAvailableTokensForType = 0;

            foreach(int scopeType in _addOns[entityType.FullName].AllocatedTokens.Keys) {
                foreach(int scopeId in _addOns[entityType.FullName].AllocatedTokens[scopeType].Keys)
                    totalAvailableTokensForType += AvailableTokens(entityType, scopeType, scopeId);
            }
            return totalAvailableTokensForType;
        }

        /// <summary>
        /// A scope whose HasAllocatedTokens flag is true is limited to its own budget: allocated
        /// minus consumed. Any other scope draws on the shared pool: ledger-available tokens minus
        /// everything allocated. A flagged scope needs entries in both AllocatedTokens and
        /// ConsumedTokens, or the indexers throw.
        /// </summary>
        private static float AvailableTokens(Type entityType, int scopeType, int scopeId) =>
               _addOns[entityType.FullName].HasAllocatedTokens.ContainsKey(scopeType)
            && _addOns[entityType.FullName].HasAllocatedTokens[scopeType].ContainsKey(scopeId)
            && _addOns[entityType.FullName].HasAllocatedTokens[scopeType][scopeId]
            ? _addOns[entityType.FullName].AllocatedTokens[scopeType][scopeId] - _addOns[entityType.FullName].ConsumedTokens[scopeType][scopeId]
            : (TokenTransaction.GetAvailableTokens() - _allocatedTokens);

        /// <summary>
        /// Reserves a fixed token budget for a profile's scope. The profile's current limit is
        /// added back, since it is being replaced. For example, with 400 available, 200 allocated
        /// and a current limit of 50, up to 250 may be allocated. The new budget may not fall below
        /// what the scope has already consumed. On success the profile is saved and its add-on
        /// refreshed; exceptions become a generic message.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static (bool, string) AllocateTokens<T>(T profile, int tokensToBeAllocated) where T : class, ICostableEntityProfile {
            try {
                float availableTokens = TokenTransaction.GetAvailableTokens() - _allocatedTokens + (profile.HasTokenConsumptionLimit ? profile.TokenConsumptionLimit : 0);
                if(tokensToBeAllocated > availableTokens)
                    return (false, "You don't have enough available tokens to allocate.");
                if(tokensToBeAllocated < _addOns[profile.CostableEntityModel].ConsumedTokens[profile.ScopeType][profile.ScopeId])
                    return (false, "Tokens to be allocated must be greater than the consumed tokens.");
                profile.HasTokenConsumptionLimit = true;
                // Swaps the old limit out of the running total before adding the new one, so each
                // profile contributes only its current limit.
                __allocatedTokens -= profile.TokenConsumptionLimit;
                profile.TokenConsumptionLimit = tokensToBeAllocated;
                __allocatedTokens += profile.TokenConsumptionLimit;
                DBService.Update(profile, true);
                UpdateAddOn<T>(profile);
                return (true, "");
                
            }
            catch(Exception exc) {
                Log.Exception(exc);
                return (false, "Unexpected error happened.");
            }
        }

        /// <summary>
        /// Once the add-on has invalidated free use under InvalidateFreeOnExceed, no free unit is
        /// offered. Otherwise a free unit is available during an active unlimited trial, or while
        /// the count is under the free-and-trial limit. For example, 4 used of 5 is available and 5
        /// of 5 is not.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool IsFreeUnitAvailable(string entityModel) {
            if(_addOns[entityModel].InvalidateFreeOnExceed && _addOns[entityModel].IsFreeInvalidated())
                return false;
            return (_addOns[entityModel].hasActiveTrial && _addOns[entityModel].HasUnlimitedTrialUnits) || (_freeUnitsCount[entityModel] < _addOns[entityModel].GetFreeAndTrialLimit());
        }

        /// <summary>
        /// Add-on per-unit price plus the cost of the entity's current costable property settings.
        /// It is keyed by runtime type, so it throws when the type has no add-on.
        /// </summary>
        public static float TotalTokensRequired<T>(this T entity) where T : class, ICostableEntity {
            float totalTokensRequired = 0;
            totalTokensRequired = _addOns[entity.GetType().FullName].TokensConsumptionPerUnit;           
            totalTokensRequired += CostableEntityManager.GetRequiredTokensForCostableProperty(entity);
            return totalTokensRequired;
        }

        /// <summary>
        /// Sets RequiredTokens to what is still owed: total cost minus ConsumedTokens. When
        /// consumption covers the cost the result is 0, unless the add-on has revertible tokens or
        /// forceRevert is set, in which case the negative difference is kept. For example, a cost
        /// of 8 with 10 consumed yields −2, a refund. Types without an add-on are left unchanged.
        /// </summary>
        private static void ComputeTotalTokensRequired<T>(this T entity, bool forceRevert = false) where T : class, ICostableEntity {
            Type entityType = entity.GetType();
            if(!_addOns.ContainsKey(entityType.FullName))
                return;

            (int scopeType, int scopeId) = MonitoringEntityConfig.IsScopeEnabled(entityType) ? (entity.ScopeType, entity.ScopeId) : (0, 0);
            // Entities on hold for license reasons are counted in the add-on's per-scope
            // RequiredTokens tally. The old value is removed before recomputing and the new value
            // added after, so the tally follows the change.
            bool updateScopedOnHoldTokens = entity.CostingStatus == (int)CostingStatus.COSTING_ON_HOLD && ( entity.CostingOnHoldReason == (int)CostingOnHoldReason.LicenseExpiry || entity.CostingOnHoldReason == (int)CostingOnHoldReason.LicenseUnavailable);

            if(updateScopedOnHoldTokens)
                ExceptionUtil.Try(() => _addOns[entityType.FullName].RequiredTokens[scopeType][scopeId] -= entity.RequiredTokens);

            entity.RequiredTokens = TotalTokensRequired<T>(entity);
            entity.RequiredTokens = ((entity.RequiredTokens > entity.ConsumedTokens) || _addOns[entityType.FullName].HasRevertibleTokens || forceRevert) ? entity.RequiredTokens - entity.ConsumedTokens : 0;

            if(updateScopedOnHoldTokens)
                ExceptionUtil.Try(() => _addOns[entityType.FullName].RequiredTokens[scopeType][scopeId] += entity.RequiredTokens);
        }

        /// <summary>
        /// Loads the entity for dynamic update, recomputes what it owes and saves it. Add-on stats
        /// and LicenseModifiedDateTime are left untouched.
        /// </summary>
        public static void ComputeAndUpdateTotalTokensRequired<T>(ref T entity, bool forceRevert = false) where T : class, ICostableEntity {
            DynamicUpdateExtension.Load<T>(ref entity);
            entity.ComputeTotalTokensRequired(forceRevert);
            Persist<T>(entity, false, -1, false);
        }

        /// <summary>
        /// Free use is invalidated only for add-ons configured to do so, and only while at least
        /// one free unit exists.
        /// </summary>
        private static bool ToInvalidateFree(Type entityType) => _addOns[entityType.FullName].InvalidateFreeOnExceed && _freeUnitsCount[entityType.FullName] > 0;

        /// <summary>
        /// Checks the license gates in order and returns the first matching message: an active
        /// trial, an unlicensed add-on, then an add-on that can't consume tokens. It then compares
        /// required tokens with the scope's available tokens, adding the one-off free-invalidation
        /// cost when asked. For example, 20 required plus 5 to invalidate against 24 available
        /// fails.
        /// </summary>
        private static (bool, string) CanGrantTokens<T>(this T entity, bool invalidateFree = false) where T : ICostableEntity{
            Type entityType = entity.GetType();
            if(_addOns[entityType.FullName].hasActiveTrial)
                return (false, $"Your trial limit reached! Please activate the '{_addOns[entityType.FullName].packDisplayName}' to consume tokens.");

            else if(!_addOns[entityType.FullName].isLicensed)
                return (false, $"Your free trial has ended! Please request a quote to continue using the {_addOns[entityType.FullName].packDisplayName}.");

            else if(!_addOns[entityType.FullName].CanConsumeTokens)
                return (false, $"Your free trial has ended! Please activate the '{_addOns[entityType.FullName].packDisplayName}' to consume tokens.");

            (int scopeType, int scopeId) = MonitoringEntityConfig.IsScopeEnabled(entityType) ? (entity.ScopeType, entity.ScopeId) : (0, 0);
            float reqTokens = entity.RequiredTokens;
            if(invalidateFree && ToInvalidateFree(entityType))
                reqTokens += CostableEntityHelper.GetRequiredTokensToInvalidateFreeForType(entityType);

            bool canGrantTokens = reqTokens <= AvailableTokens(entityType, scopeType, scopeId);
            return (canGrantTokens, canGrantTokens ? $"'{entity.Name}' can consume tokens" : $"The '{entity.Name}' is on hold due to insufficient tokens.");
        }

        /// <summary>
        /// Appends transaction ids and creates the list on first use; null or empty input changes
        /// nothing.
        /// </summary>
        private static void AddTransactionIds<T>(this T entity, params Guid[] transactionIds) where T : class, ICostableEntity {
            if(transactionIds == null || transactionIds.Length == 0)
                return;

            entity.TransactionIds ??= new List<Guid>();

            foreach(Guid transactionId in transactionIds)
                entity.TransactionIds.Add(transactionId);            
        }
        /// <summary>
        /// Charges the entity's outstanding tokens in one ledger transaction for its scope. Free
        /// use can be invalidated first. RequiredTokens is recomputed before the charge, so it
        /// reflects current pricing. On success, the add-on's scope consumption and the entity's
        /// ConsumedTokens grow by the amount and RequiredTokens drops to 0. On failure the entity
        /// keeps the recomputed value and the ledger error is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static (bool, Guid, string) GrantTokens<T>(this T entity, bool invalidateFree = false) where T : class, ICostableEntity {
            if(invalidateFree && ToInvalidateFree(entity.GetType()))
                _addOns[entity.GetType().FullName].InvalidateFree();

            entity.ComputeTotalTokensRequired<T>();

            (int scopeType, int scopeId) = MonitoringEntityConfig.IsScopeEnabled(entity.GetType()) ? (entity.ScopeType, entity.ScopeId) : (0, 0);
            var (bTransaction, transactionId, transactionErr) = TokenTransaction.Do(
                _addOns[entity.GetType().FullName].MonitoringEntityConfigId,
                scopeType,
                scopeId,
                entity.RequiredTokens,
                0
            );

            if(bTransaction) {
                ExceptionUtil.Try(() => _addOns[entity.GetType().FullName].ConsumedTokens[scopeType][scopeId] += entity.RequiredTokens);
                entity.AddTransactionIds(transactionId);
                entity.ConsumedTokens += entity.RequiredTokens;
                entity.RequiredTokens = 0;
            }

            return (bTransaction, transactionId, transactionErr);
        }

        /// <summary>
        /// Refunds everything the entity has consumed in one transaction. Zero consumption succeeds
        /// at once with Guid.Empty and no ledger call. On success ConsumedTokens becomes 0 and the
        /// add-on's scope consumption drops by the same amount.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static (bool, Guid, string) RevertTokens<T>(this T entity) where T : class, ICostableEntity {
            Type entityType = entity.GetType();
            (int scopeType, int scopeId) = MonitoringEntityConfig.IsScopeEnabled(entityType) ? (entity.ScopeType, entity.ScopeId) : (0, 0);

            if(entity.ConsumedTokens == 0) {
                Log.Info($"No need to do token transaction as {entityType.FullName}:{entity.Ids}'s consumed tokens is 0");
                return (true, Guid.Empty, "");
            }

            var (bTransaction, transactionId, transactionErr) = TokenTransaction.Do(
                _addOns[entityType.FullName].MonitoringEntityConfigId,
                scopeType,
                scopeId,
                0,
                entity.ConsumedTokens
            );

            if(bTransaction) {
                ExceptionUtil.Try(() => _addOns[entityType.FullName].ConsumedTokens[scopeType][scopeId] -= entity.ConsumedTokens);
                entity.AddTransactionIds(transactionId);
                entity.ConsumedTokens -= entity.ConsumedTokens;
            }

            return (bTransaction, transactionId, transactionErr);
        }

        /// <summary>
        /// Acts only on entities that are not enabled. The save stamps LicenseModifiedDateTime but
        /// leaves add-on stats untouched.
        /// </summary>
        internal static void RevertTokensIfNotEnabled<T>(ref T entity) where T : class, ICostableEntity {
            if(entity.IsEnabled())
                return;

            DynamicUpdateExtension.Load<T>(ref entity);
            entity.RevertTokens();
            Persist<T>(entity, false, -1, true);

            Log.Info("Tokens are reverted for " + entity.Name);
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the condition means: not on hold, or on hold
        /// for a reason other than LicenseUnavailable or LicenseExpiry. Only those entities are
        /// moved to a LicenseUnavailable hold.
        /// </summary>
        private static void OnHoldIfNotOnHoldDueToLicense<T>(ref T entity) where T : class, ICostableEntity {
            if(entity.CostingStatus != (int)CostingStatus.COSTING_ON_HOLD || entity.CostingOnHoldReason != (int)CostingOnHoldReason.LicenseUnavailable && entity.CostingOnHoldReason != (int)CostingOnHoldReason.LicenseExpiry)
                OnHold<T>(ref entity, CostingOnHoldReason.LicenseUnavailable);
        }

        /// <summary>
        /// Moves an entity to COSTING_ENABLED. A type without an add-on is put on hold and gets
        /// false with an empty message. For an entity not yet enabled, CanEnable can veto, a trial
        /// may be started, and an inactive add-on blocks the enable. A zero cost enables directly.
        /// Otherwise a free unit is tried first, then a token grant under _tokenLock. Every
        /// successful path reaches the shared finish, which persists, runs hooks and audits.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static (bool, string) Enable<T>(ref T entity) where T : class, ICostableEntity {
			bool bEnabled = false;
			string enabledErr = "";
            Type entityType = entity.GetType();

            if(!_addOns.ContainsKey(entityType.FullName)) {
                Log.Info("AddOn not available for " + entityType.FullName + " type. So, can't able to enable entity for monitoring.");
                OnHold<T>(ref entity, CostingOnHoldReason.LicenseUnavailable);
                return (bEnabled, enabledErr);
            }            

            if(!entity.IsEnabled()) {
                Guid transactionId = Guid.Empty;
                DynamicUpdateExtension.Load<T>(ref entity);

                (bool res, string msg) = entity.CanEnable();
                (bEnabled, enabledErr) = (res, msg);
                if(!bEnabled)
                    return (bEnabled, enabledErr);

                // Starts a trial whenever the add-on isn't activated, unless it starts trials only
                // when free units run out and one is still free.
                if(!_addOns[entityType.FullName].activated && (!_addOns[entityType.FullName].StartTrialOnFreeExceed || !IsFreeUnitAvailable(entityType.FullName))) {
                    _addOns[entityType.FullName].StartTrialV2(false, 0, 15);
                }

                // An add-on that is neither active nor in an active pack blocks the enable and
                // puts the entity on a license hold.
                if(!_addOns[entityType.FullName].isActive && !_addOns[entityType.FullName].isInActivePack) {
                    enabledErr = $"Your free trial has ended! Please request a quote to continue using the {_addOns[entityType.FullName].packDisplayName}.";
                    Log.Info(enabledErr);
                    OnHoldIfNotOnHoldDueToLicense<T>(ref entity);
                    return (false, enabledErr);
                }

                // Captured before any change, so the counter and stats logic below see the old
                // state. A never-licensed entity has a default LicenseModifiedDateTime.
                bool isFirstTime = entity.LicenseModifiedDateTime == default(DateTime);
                int prevStatus = entity.CostingStatus;

                entity.ComputeTotalTokensRequired<T>();

                bool canGrantTokens = false;
                // Nothing owed, for example because consumption already covers the cost, so the
                // entity is enabled without a free unit or a transaction.
                if(entity.RequiredTokens == 0) {
                    entity.CostingStatus = (int)CostingStatus.COSTING_ENABLED;
                } else {
                    // If the add-on refuses the free unit, the entity is charged instead, provided
                    // tokens can be granted. If neither works, the free-unit refusal reason is
                    // reported and used for the hold.
                    if(IsFreeUnitAvailable(entityType.FullName)) {
                        (bool canAvailAsFreeUnit, string cannotAvailAsFreeUnitReason) = _addOns[entityType.FullName].CanAvailAsFreeUnit(entity);
                        // Both counters rise at once, so the next IsFreeUnitAvailable call sees
                        // this unit taken.
                        if(canAvailAsFreeUnit) {
                            entity.IsFreeUnit = true;
                            _freeUnitsCount[entityType.FullName]++;
                            _addOns[entityType.FullName].FreeAndTrialUnitsCount++;
                            entity.CostingStatus = (int)CostingStatus.COSTING_ENABLED;
                        }
                        else {
                            (bool bCanGrantTokens, string err) = entity.CanGrantTokens();
                            if(bCanGrantTokens)
                                canGrantTokens = true;
                            else {
                                OnHold(ref entity, CostingOnHoldReason.LicenseUnavailable, reasonString: cannotAvailAsFreeUnitReason);
                                return (false, cannotAvailAsFreeUnitReason);
                            }
                        }
                    } else
                        canGrantTokens = true;
                }
                if(canGrantTokens) {
                    // The check is repeated inside the lock with invalidateFree set, so the pool
                    // and any free-invalidation cost are checked together with the grant.
                    // GrantTokens(true) then performs that invalidation. A failed transaction
                    // unloads without saving.
                    lock(_tokenLock) {
                        (bool canGrantTokens2, string err) = entity.CanGrantTokens(true);
                        if(canGrantTokens2) {
                            (bool bTransaction, transactionId, string err4) = entity.GrantTokens(true);

                            if(!bTransaction) {
                                entity.UnLoad();
                                return (bTransaction, err4);
                            }
                            entity.CostingStatus = (int)CostingStatus.COSTING_ENABLED;
                        }
                        else {
                            Log.Info(err + " for " + entity.Name);
                            OnHoldIfNotOnHoldDueToLicense<T>(ref entity);
                            return (false, err);
                        }
                    }
                }

                if(entity.IsEnabled()) {
                    // Counts re-enables from the initiated state only; an entity's first enable is
                    // not counted.
                    if(!isFirstTime && prevStatus == (int)CostingStatus.COSTING_INITIATED)
                        entity.EnabledCount++;

                    // Leaving a license hold subtracts the entity's current RequiredTokens from
                    // the add-on's held tally for its scope. This is the reverse of the addition
                    // in OnHold.
                    if(prevStatus == (int)CostingStatus.COSTING_ON_HOLD) {
                        try {
                            if(entity.CostingOnHoldReason == (int)CostingOnHoldReason.LicenseUnavailable || entity.CostingOnHoldReason == (int)CostingOnHoldReason.LicenseExpiry) {
                                (int scopeType, int scopeId) = MonitoringEntityConfig.IsScopeEnabled(entityType) ? (entity.ScopeType, entity.ScopeId) : (0, 0);
                                _addOns[entityType.FullName].RequiredTokens[scopeType][scopeId] -= entity.RequiredTokens;
                            }
                        }
                        catch(Exception exc) {
                            Log.Exception(exc);
                        }

                        entity.CostingOnHoldReason = (int)CostingOnHoldReason.NotOnHold;
                    }

                    entity.RecentlyEnabledDateTime = DateTime.UtcNow;
                    // Stats get the previous status captured above, so the add-on can move the
                    // entity out of its old status bucket.
                    Persist<T>(entity, true, prevStatus, true);

                    if(entity.IsFreeUnit)
                        _addOns[entityType.FullName].UpdateFreeEntityRestrictions(false);

                    // The pattern test only checks for IPuRuleCostableEntity. A ref parameter
                    // can't be captured in a lambda, hence the local copy, and the resync runs on
                    // a background task without being awaited.
                    if(entity as IPuRuleCostableEntity is IPuRuleCostableEntity entityPu) {
                        T entityCopy = entity;
                        Task.Run(() => {
                            PuRuleUtil.ResyncPuRuleForEntity<T>(entityCopy, entityType, new DateTime(), true);
                        });
                    }

                    try {
                        // Hook failures are logged only; the enable has already been saved and
                        // stands.
                        entity.OnEnable();
                    }
                    catch(Exception exc) {
                        Log.Exception(exc);
                    }

                    CostableEntityAudit.Add<T>(entity, ActionName.ENABLE, transactionId, entity.Name + " is enabled as " + (entity.IsFreeUnit ? "free" : "premium") + " unit");
                    Log.Info(entity.Name + " (" + entityType.FullName + ") is enabled");
                    return (true, "'" + entity.Name + "' has been successfully enabled.");
                }
                else
                {
                    // The entity was not enabled, so it is moved to a license hold if it isn't
                    // already there, then unloaded.
                    enabledErr = "'" + entity.Name + "' is currently on hold due to insufficient tokens.";
                    OnHoldIfNotOnHoldDueToLicense<T>(ref entity);
                    entity.UnLoad();
                }

            } else {

				// An already enabled entity is left untouched and returns false.
				enabledErr = "'" + entity.Name + "' is already enabled.";
                Log.Info($"The entity : {entity.ToJsonString()} is already up to date licensing.");
			}
            return (false, enabledErr);
        }
        /// <summary>
        /// Puts an entity on hold, disabling it first if it is enabled; a refused disable aborts.
        /// prevStatus becomes COSTING_INITIATED after a disable, or -1 for a never-licensed entity,
        /// so stats treat it as new. Consumed tokens can be refunded, and the cost is then
        /// recomputed. The tally update and audit happen only for license reasons when the entity
        /// wasn't already on hold. The call returns true in every case past the disable.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static (bool, string) OnHold<T>(
            ref T entity,
            CostingOnHoldReason onHoldReason,
            bool revertTokens = false,
            string reasonString = ""
        ) where T : class, ICostableEntity {
            Type entityType = entity.GetType();
            int prevStatus = entity.CostingStatus;
            string err = "";
            if(entity.IsEnabled()) {
                bool b = false;
                (b, err) = Disable<T>(ref entity);
                if(!b)
                {
                    Log.Info($"Unable to onhold due to '{err}'");
                    return (false, err);
                }
                prevStatus = (int)CostingStatus.COSTING_INITIATED;
            } else if(entity.LicenseModifiedDateTime == default(DateTime))
                prevStatus = -1;

			if(onHoldReason == CostingOnHoldReason.LicenseExpiry)
				Log.Info("Expiring Entity => " + entityType.FullName + ":" + entity.Name);
            
			// Disable persists and unloads the entity, so it is loaded again before these edits.
			DynamicUpdateExtension.Load<T>(ref entity);

            entity.CostingStatus = (int)CostingStatus.COSTING_ON_HOLD;

            Guid transactionId = Guid.Empty;
            if(revertTokens)
                transactionId = entity.RevertTokens().Item2;

            // The status is already on hold, but the new reason is set only afterwards. Any tally
            // adjustment inside therefore uses the previous reason.
            entity.ComputeTotalTokensRequired<T>();
            // The change time is stamped only for entities licensed before; a first hold leaves it
            // as is.
            if(entity as IPuRuleCostableEntity is IPuRuleCostableEntity entityPu && entity.LicenseModifiedDateTime != default(DateTime)) {
                entityPu.CostingStatusChangeDateTime = DateTime.Now;
            }
                
            entity.CostingOnHoldReason = (int)onHoldReason;
            Persist<T>(entity, true, prevStatus, true);

            try {
                entity.OnOnHold();
            }
            catch(Exception exc) {
                Log.Exception(exc);
            }			
			
			// The add-on's held tally gains the entity's RequiredTokens once per move into a
			// license hold. Enable removes it again when the entity leaves the hold.
			if(prevStatus !=  (int)CostingStatus.COSTING_ON_HOLD && (onHoldReason == CostingOnHoldReason.LicenseUnavailable || onHoldReason == CostingOnHoldReason.LicenseExpiry)) {
                try {
                    if(_addOns.ContainsKey(entityType.FullName)) {
                        (int scopeType, int scopeId) = MonitoringEntityConfig.IsScopeEnabled(entityType) ? (entity.ScopeType, entity.ScopeId) : (0, 0);
                        _addOns[entityType.FullName].RequiredTokens[scopeType][scopeId] += entity.RequiredTokens;
                    }
                }
                catch(Exception exc) {
                    Log.Exception(exc);
                }

                CostableEntityAudit.Add<T>(entity, ActionName.ON_HOLD, transactionId, String.IsNullOrEmpty(reasonString) ? entity.Name + " is onhold due to license unavailibility" : reasonString);

                err = entity.Name + " (" + entityType.FullName + ") is on hold";
				Log.Info(err);
			}

			return (true, err);
        }

        /// <summary>
        /// Moves an enabled entity back to COSTING_INITIATED, subject to CanDisable. A free unit is
        /// released by decrementing both counters, with no ledger call. A premium unit is refunded
        /// only when its add-on has revertible tokens, and a failed refund aborts without saving.
        /// An entity that is not enabled gets an error saying whether it is on hold or already
        /// disabled.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static (bool, string) Disable<T>(ref T entity) where T : class, ICostableEntity {
            Type entityType = entity.GetType();
            bool bDisabled = false;
            string disabledErr = "";
            Guid transactionId = Guid.Empty;

            if(entity.IsEnabled()) {
                DynamicUpdateExtension.Load<T>(ref entity);

                (bool res, string msg) = entity.CanDisable();
                (bDisabled, disabledErr) = (res, msg);
                if(!bDisabled)
                    return (false, disabledErr);

                bool disableFree = false;
                if(entity.IsFreeUnit) {
                    disableFree = true;
                    entity.IsFreeUnit = false;
                    _freeUnitsCount[entityType.FullName]--;
                    _addOns[entityType.FullName].FreeAndTrialUnitsCount--;
                }
                else {
                    if(_addOns[entityType.FullName].HasRevertibleTokens) {
                        (bool bTransaction, Guid tId, string errMsg) = entity.RevertTokens();
                        if(!bTransaction) {
                            entity.UnLoad();
                            return (bTransaction, errMsg);
                        }
                        transactionId = tId;
                        disabledErr = errMsg;
                    }
                }

                entity.CostingStatus = (int)CostingStatus.COSTING_INITIATED;
                if(entity as IPuRuleCostableEntity is IPuRuleCostableEntity entityPu) {
                    entityPu.CostingStatusChangeDateTime = DateTime.Now;
                }
                // Stats get a fixed previous status of 1 here, not the captured value.
                Persist<T>(entity, true, 1, true);

                // Restrictions are refreshed only when a free unit was released, since only that
                // changes the free count.
                if(disableFree)
                    _addOns[entityType.FullName].UpdateFreeEntityRestrictions(false);

                try {
                    entity.OnDisable();
                }
                catch(Exception exc) {
                    Log.Exception(exc);
                }

                CostableEntityAudit.Add<T>(entity, ActionName.DISABLE, transactionId, entity.Name + " is disabled from " + (disableFree ? "free" : "premium") + " unit");
                Log.Info(entity.Name + " (" + entityType.FullName + ") is disabled");

                return (true, "'" + entity.Name + "' has been successfully disabled.");
            } else {
                Log.Info($"Can't able to disable monitoring entity, because it is already {(entity.CostingStatus == (int)CostingStatus.COSTING_ON_HOLD ? "in hold" : "disabled" )} => {entityType.FullName}:{entity.Name}");
                return (false, $"Can't able to disable '{entity.Name}', because it is already {(entity.CostingStatus == (int)CostingStatus.COSTING_ON_HOLD ? "in hold" : "disabled" )}");
            }                   
        }

        /// <summary>
        /// Turns an enabled premium entity into a free unit, if a unit is available and the
        /// add-on's CanAvailAsFreeUnit agrees. All consumed tokens are refunded first, and a failed
        /// refund aborts without saving. The cost is then recomputed, the entity is marked free,
        /// the counters are incremented, and it is saved without a stats update. Otherwise the
        /// message says whether the entity was not enabled, already free, or no free unit was
        /// available.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static (bool, string) ConvertToFree<T>(ref T entity) where T : class, ICostableEntity {
            Type entityType = entity.GetType();
            bool converted = false;
            string err = "";

            if(entity.IsEnabled() && !entity.IsFreeUnit && ((_addOns[entityType.FullName].hasActiveTrial && _addOns[entityType.FullName].HasUnlimitedTrialUnits) || (_freeUnitsCount[entityType.FullName] < _addOns[entityType.FullName].GetFreeAndTrialLimit()))) {
                (bool canAvailAsFreeUnit, string cannotAvailAsFreeUnitReason) = _addOns[entityType.FullName].CanAvailAsFreeUnit(entity);
                if(!canAvailAsFreeUnit) {
                    string errMsg = $"Unable to avail free for {entity.Name} ({entityType.FullName}) as '{cannotAvailAsFreeUnitReason}'";
                    Log.Info(errMsg);
                    return (canAvailAsFreeUnit, errMsg) ;
                }

                DynamicUpdateExtension.Load<T>(ref entity);

                (bool bTransaction, Guid transactionId, string revertErr) = entity.RevertTokens();
                if(!bTransaction) {
                    entity.UnLoad();
                    return (bTransaction, revertErr);
                }

                entity.ComputeTotalTokensRequired<T>();

                entity.IsFreeUnit = true;
                _freeUnitsCount[entityType.FullName]++;
                _addOns[entityType.FullName].FreeAndTrialUnitsCount++;
                Persist<T>(entity);

                err = entity.Name + " (" + entityType.FullName + ") is converted to free unit";
                converted = true;
                CostableEntityAudit.Add<T>(entity, ActionName.UPDATE, transactionId, err);
            } else if(!entity.IsEnabled())
                err = $"Can't convert the {entity.Name} ({entityType.FullName}) from premium to free as it not in enabled state";
            else if(entity.IsFreeUnit)
                err = $"Can't convert the {entity.Name} ({entityType.FullName}) from premium to free as it is already a free unit";
            else
                err = $"Can't convert the {entity.Name} ({entityType.FullName}) from premion to free as free unit not available";

            Log.Info(err);
            return (converted, err);
        }
        /// <summary>
        /// Optionally updates the add-on stats, then stamps LicenseModifiedDateTime, writes changed
        /// fields via DynamicUpdate, unloads, and refreshes the table cache and scope cache for
        /// types implementing those interfaces. The stats read LicenseModifiedDateTime before it is
        /// stamped, so an entity's first persist reports -1 as its previous status.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void Persist<T>(this T entity, bool updateStat = false, int prevStatus = -1, bool isLicenseModified = true) where T : class, ICostableEntity {
            Type entityType = entity.GetType();

            if(updateStat) {
                if(!_addOns.ContainsKey(entityType.FullName))
                    Log.Error("Can't update AddOn stats as AddOn not available for " + entityType.FullName);
                else {
                    (int scopeType, int scopeId) = MonitoringEntityConfig.IsScopeEnabled(entityType) ? (entity.ScopeType, entity.ScopeId) : (0, 0);
                    _addOns[entityType.FullName].UpdateStats(scopeType, scopeId, entity.CostingStatus, entity.LicenseModifiedDateTime == default(DateTime) ? -1 : prevStatus);
    			}
            }

            if(isLicenseModified)
                entity.LicenseModifiedDateTime = DateTime.UtcNow;

            entity.DynamicUpdate();
            entity.UnLoad();

            if(entity as ITableCache is ITableCache)
                TableCache.PutForType(entityType, entity);

            if(typeof(IScope).IsAssignableFrom(entityType))
                ScopeInfoCache.Put((IScope)entity);
        }

        /// <summary>
        /// Works only on free units. If tokens can be granted, the entity is charged, loses its
        /// free flag, decrements both counters and is saved. If they can't, it is put on hold with
        /// LicenseExpiry rather than staying free, and OnHold's result is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static (bool, string) ConvertToPremium<T>(ref T entity) where T : class, ICostableEntity {
            string err = "";
            if(entity.IsFreeUnit) {
                if(entity.CanGrantTokens().Item1) {
                    DynamicUpdateExtension.Load<T>(ref entity);

                    string entityType = entity.GetType().FullName;                    
                    (bool bTransaction, Guid transactionId, string msg) = entity.GrantTokens();
                    if(!bTransaction) {
                        entity.UnLoad();
                        return (bTransaction, msg);
                    }

                    entity.IsFreeUnit = false;
                    _freeUnitsCount[entityType]--;
                    _addOns[entityType].FreeAndTrialUnitsCount--;
                    Persist<T>(entity, false, -1, true);
                    CostableEntityAudit.Add<T>(entity, ActionName.UPDATE, transactionId, entity.Name + " is converted as premium unit");

                    err = entity.Name + " (" + entityType + ") is converted to premium";
                    Log.Info(err);
                    return (true, err);
                }
                else {
                    return OnHold<T>(ref entity, CostingOnHoldReason.LicenseExpiry);
                }                

            }
            else {
                err = $"The entity : {entity.ToJsonString()} is not a free unit.";
                Log.Info(err);
                return (false, err);
            }
        }

        /// <summary>
        /// Compares each requested value with a fresh database copy across the type's costable
        /// properties. A property is applied only when both values are non-null and differ, so
        /// names that aren't costable and nulls on either side are ignored. With no changes the
        /// entity is unloaded and success returned. An enabled premium unit must afford the
        /// recomputed cost and is charged at once. Free units, and premium units that aren't
        /// enabled, are saved without charging.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static (bool, string) UpdateCostableProperties<T>(ref T entity, Dictionary<string, object> propsToBeUpdated) where T : class, ICostableEntity {
            Type entityType = entity.GetType();
            T entityCopy = EntityHelper.Fetch<T>(entity);
            string err = "";

            Dictionary<string, KeyValuePair<object, object>> updatedProps = new Dictionary<string, KeyValuePair<object, object>>();

            DynamicUpdateExtension.Load<T>(ref entity);

            foreach(PropertyInfo costableProperty in CostableEntityManager.GetCostableProperties(entityType)) {
                if(propsToBeUpdated.ContainsKey(costableProperty.Name)) {
                    object currentVal = costableProperty.GetValue(entityCopy);
                    object newVal = propsToBeUpdated[costableProperty.Name];
                    // Equals compares the boxed values, so numbers of different runtime types
                    // never match. For example, int 5 and long 5 count as a change.
                    if(currentVal != null && newVal != null && !currentVal.Equals(newVal)) {
                        updatedProps.Add(costableProperty.Name, new KeyValuePair<object, object>(currentVal, newVal));
                        costableProperty.SetValue(entity, newVal);
                    }
                }
            }                

            if(updatedProps.Count == 0) {
                entity.UnLoad();
                return (true, "No settings changed.");
            }

            Guid transactionId = Guid.Empty;

            if(!entity.IsFreeUnit) {
                // Only premium units are repriced; a free unit keeps its cost state while its
                // settings change.
                entity.ComputeTotalTokensRequired<T>();

                if(entity.IsEnabled()) {

                    (bool canGrantTokens, string canGrantTokensErr) = entity.CanGrantTokens();
                    if(!canGrantTokens) {
                        err = $"Due to token unavailability, we are unable to update settings for {entity.Name}. Please purchase tokens to proceed.";
                        Log.Info("Due to tokens unavailability, unable to change settings for enabled montioring entity => " + entityType.FullName + ":" + entity.Name);
                        entity.UnLoad(false);
                        return (false, err);
                    }

                    (bool bTransaction, Guid tId, string errMsg) = entity.GrantTokens();                    
                    if(!bTransaction) {
                        entity.UnLoad(false);
                        return (bTransaction, errMsg);
                    }
                    transactionId = tId;
                    err = errMsg;
                }
            }
            if(entity.SettingsChangedCount == null)
                entity.SettingsChangedCount = new Dictionary<string, int>();
            
            // Each changed setting's counter starts at 1 and then rises by one per change.
            foreach(string setting in updatedProps.Keys)
                entity.SettingsChangedCount[setting] = entity.SettingsChangedCount.NotContainsKey(setting) ? 1 : entity.SettingsChangedCount[setting] + 1;

            // Builds the audit text from the recorded old and new pairs, for example "Changed
            // Interval setting from '10' to '5'".
            string settingsUpdated = "Changed " + String.Join(", ", updatedProps.Select(setting => $"{setting.Key} setting from '{setting.Value.Key}' to '{setting.Value.Value}'"));

            entity.DynamicUpdate();
            entity.UnLoad();

            // Saved directly rather than via Persist, so add-on stats and LicenseModifiedDateTime
            // stay unchanged.
            if(entity as ITableCache is ITableCache)
                TableCache.PutForType(entityType, entity);

            CostableEntityAudit.Add<T>(entity, ActionName.UPDATE, transactionId, settingsUpdated);
            Log.Info($"Updated costable properties for {entity.Name} ({entityType.FullName})");
            return (true, "Successfully applied the selected settings to '" + entity.Name + "'.");
        }

        /// <summary>
        /// Settles the gap between what the entity has paid and its current cost. The recompute
        /// keeps negative differences. A zero gap returns at once. A positive gap must pass
        /// CanGrantTokens, or the entity goes on a LicenseUnavailable hold, and is then charged. A
        /// negative gap is refunded directly. For example, a cost of 8 with 10 consumed gives −2, a
        /// 2-token refund, leaving 8 consumed.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static (bool, string) UpdateConsumedTokens<T>(ref T entity) where T : class, ICostableEntity {
            Type entityType = entity.GetType();
            string err = "";
            entity.ComputeTotalTokensRequired<T>(true);
            float actualTokensToBeAdded = entity.RequiredTokens;
            Guid transactionId = Guid.Empty;

            if(actualTokensToBeAdded == 0) {
                Log.Info($"No need to update consumed tokens for {entity.Name} ({entityType.Name})");
                return (true, "");
            }

            if(actualTokensToBeAdded > 0) {

                (bool canGrantTokens, string canGrantTokensErr) = entity.CanGrantTokens();
                if(!canGrantTokens)
                    return OnHold<T>(ref entity, CostingOnHoldReason.LicenseUnavailable);

                DynamicUpdateExtension.Load<T>(ref entity);
                (bool bTransaction, Guid tId, string msg) = entity.GrantTokens();
                if(!bTransaction) {
                    entity.UnLoad();
                    return (bTransaction, msg);
                }

                transactionId = tId;
                err = msg;
                Persist<T>(entity, false, -1, true);
            } else {
                // The gap is negative here, so flipping the sign gives the refund amount passed as
                // the ledger's second quantity.
                float tokensToBeReverted = -1 * actualTokensToBeAdded;
                DynamicUpdateExtension.Load<T>(ref entity);

                (int scopeType, int scopeId) = MonitoringEntityConfig.IsScopeEnabled(entityType) ? (entity.ScopeType, entity.ScopeId) : (0, 0);
                var (bTransaction, tId, msg) = TokenTransaction.Do(
                    _addOns[entityType.FullName].MonitoringEntityConfigId,
                    scopeType,
                    scopeId,
                    0,
                    tokensToBeReverted
                );
                if(!bTransaction) {
                    entity.UnLoad();
                    return (bTransaction, err);
                }

                // Lowers the add-on's scope consumption by the same amount refunded from the
                // entity, keeping the two in step.
                ExceptionUtil.Try(() => _addOns[entityType.FullName].ConsumedTokens[scopeType][scopeId] -= tokensToBeReverted);
                transactionId = tId;
                err = msg;
                entity.AddTransactionIds(tId);
                entity.ConsumedTokens -= tokensToBeReverted;
                entity.RequiredTokens = 0;
                Persist<T>(entity, false, -1, true);
            }
            CostableEntityAudit.Add<T>(entity, ActionName.UPDATE, transactionId, $"{entity.Name} is updated with {actualTokensToBeAdded} tokens");

            err = $"{entity.Name} ({entityType.Name}) is updated with {actualTokensToBeAdded} tokens";

            Log.Info(err);
            return (true, err);            
        }

        /// <summary>
        /// Fetches the pricing slab from the license host. A null reply or an exception keeps the
        /// previous table, so an unreachable host leaves the last known prices in place.
        /// </summary>
        public static void GetAddonsPricing() {
            try {
                string response = HttpUtil.Get(WebSiteLink.licenseHost + "api/license/website/getAddonPricingSlab");
                Dictionary<string, TokenPricingComponent> reply = response.DeserializeFromJson<Dictionary<string, TokenPricingComponent>>();
                if(reply != null)
                    AddonsPricing = reply;
            }
            catch(Exception exc) {
                Log.Exception(exc);
            }
        }

        /// <summary>
        /// Pricing slab keyed by costable entity type FullName. It stays empty until
        /// GetAddonsPricing gets its first reply.
        /// </summary>
        private static Dictionary<string, TokenPricingComponent> AddonsPricing = new Dictionary<string, TokenPricingComponent>();
        /// <summary>
        /// Overrides keyed by pack name. They are read only in UpdateAddOnsPricing, so edits take
        /// effect at the next initialization.
        /// </summary>
        public static CustomAddonsConfig customAddonsConfig = new CustomAddonsConfig();

        /// <summary>
        /// Resolved once by name for GetFreeUnitsCountForType. It works because only one public
        /// static method carries that name.
        /// </summary>
        private static MethodInfo GetFreeUnitsCountMethodInfo = typeof(CostableEntityLicenser).GetMethod(nameof(GetFreeUnitsCount), BindingFlags.Public | BindingFlags.Static);
    }
}
