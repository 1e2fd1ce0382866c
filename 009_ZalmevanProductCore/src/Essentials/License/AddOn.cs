/*
 * Models one token-billed add-on pack tied to a single costable entity type, and moves that type's
 * entities through licensing transitions: expiry, trial expiry and extension, renewal, edition
 * change and token shortfalls. Each instance holds config-derived limits plus per-scope statistics
 * dictionaries keyed by scope type and then scope id. Static flags set by TokensChanged,
 * LicenseRenewed and LicenseChanged are consumed later, in a fixed order, by
 * RunLicenseChangeHooks, while Refresh consumes the per-instance one-shot flags. Most transitions
 * select entities through NHibernate criteria and pass each to CostableEntityLicenser calls such
 * as OnHold, Enable, ConvertToFree and ConvertToPremium. They often work in small re-queried
 * batches, so each pass sees the effect of the previous one.
 */
using System.Data;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Newtonsoft.Json;
using ZalmeVan.Essentials.Core;
using Zalmevan.ProductCore.Configurations;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Quartz;
using System.Runtime.CompilerServices;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.Essentials.AddonInfoCards;


namespace Zalmevan.ProductCore.Essentials.License
{
    public class AddOn : LicenseComponent, IDataSyncObject
    {
        /// <summary>
        /// Static one-shot flags shared by every AddOn instance. TokensChanged, LicenseChanged and
        /// LicenseRenewed set them, and RunLicenseChangeHooks clears each one before acting on it,
        /// so a hook runs once per notification however many add-ons exist.
        /// </summary>
        private static bool _isTokensIncreased;
        private static bool _isTokensDecreased;
        private static bool _isLicenseChanged;
        private static bool _isLicenseRenewed;
        /// <summary>
        /// Per-instance one-shot requests. Refresh consumes _autoEnableOnPurchase and then calls
        /// Activate(true); TryEnableOnRenew consumes _canTryEnableOnRenew during OnRenew. Each flag
        /// is reset before its action runs.
        /// </summary>
        private bool _autoEnableOnPurchase;
        private bool _canTryEnableOnRenew;
        
        /// <summary>
        /// Resolved pack object cached for DependentPack. It is excluded from JSON, so only the
        /// _dependentPack name is serialized, and the object is looked up again lazily after a
        /// round trip.
        /// </summary>
        [JsonIgnore]
        private LicenseComponent _dependentPackComponent;
        
        /// <summary>
        /// Stores one callback per key and replaces any earlier one for the same key.
        /// RunAfterExpiryAction looks the callback up by the costable entity type's full name, so
        /// the key must match that name for the action ever to run. Null or empty keys and null
        /// actions are logged and ignored.
        /// </summary>
        public static void RegisterAfterExpiryAction(string addOnId, Action afterExpiryAction)
        {
            if (addOnId.IsNullOrEmpty())
            {
                Log.Error("AddOn id is null or empty!!!");
                return;
            }
            if (afterExpiryAction == null)
            {
                Log.Error("Action is null!!!");
                return;
            }
            Log.Info($"Registering After Expiry Action with Key: '{addOnId}'");
            _afterExpiryActions[addOnId] = afterExpiryAction;
        }
        
        /// <summary>
        /// These requests only set flags; the work happens later in Refresh and TryEnableOnRenew.
        /// </summary>
        public void SetAutoEnableOnPurchase() => _autoEnableOnPurchase = true;
        public void SetCanTryEnableOnRenew() => _canTryEnableOnRenew = true;

        /// <summary>
        /// Serialized name of the dependent pack. When nothing is cached, the DependentPack getter
        /// uses it as the key into ComputedLicenseDetails.LCsByProduct[productName].
        /// </summary>
        public string _dependentPack {get; set;}

        [JsonIgnore]
        public LicenseComponent DependentPack
        {
            get
            {
                // Resolves only when nothing is cached and a name is present. Each level of the
                // lookup is checked, so a missing product or pack leaves the result null, and the
                // lookup is tried again on the next access.
                if (_dependentPackComponent == null && !_dependentPack.IsNullOrEmpty())
                {
                    var computedLicenseDetails = ComputedLicenseDetails.Get();
                    if (computedLicenseDetails != null &&
                        computedLicenseDetails.LCsByProduct != null &&
                        computedLicenseDetails.LCsByProduct.ContainsKey(productName) &&
                        computedLicenseDetails.LCsByProduct[productName] != null &&
                        computedLicenseDetails.LCsByProduct[productName].ContainsKey(_dependentPack))
                        _dependentPackComponent = computedLicenseDetails.LCsByProduct[productName][_dependentPack];
                }

                return _dependentPackComponent;
            }

            set
            {
                // A null assignment is logged and ignored, leaving both the cached object and the
                // stored name unchanged.
                if (value == null)
                {
                    Log.Error("Dependent pack can't be null");
                    return;
                }
                _dependentPackComponent = value;
                // Keeps the serialized name in step with the object so the link survives a JSON
                // round trip.
                _dependentPack = value.packName;
            }
        }

        /// <summary>
        /// With HasUnlimitedTrialUnits, OnTrialExtend uses a fixed batch of 1000 instead of the
        /// remaining free-plus-trial capacity, and UtilizeFree's loop condition stays true during
        /// an active trial.
        /// </summary>
        public bool HasUnlimitedTrialUnits { get; set; }
        public int TrialLimit { get; set; }
        /// <summary>
        /// GetRequiredTokenOnEditionChange treats TokensConsumptionPerUnit as the current edition's
        /// per-unit rate.
        /// </summary>
        public float TokensConsumptionPerUnit { get; set; }

        /// <summary>
        /// isInActivePack keeps the free limit available and prevents Deactivate after expiry, even
        /// when isActive is false. FreeAndTrialUnitsCount feeds
        /// GetTotalRequiredTokensToEnableTrialEntities.
        /// </summary>
        public bool isInActivePack { get; set; }
        public int FreeAndTrialUnitsCount { get; set; }

        /// <summary>
        /// Each Total property sums its per-scope dictionary over every scope type and scope id.
        /// The setters discard any assigned value, so a deserialized or assigned total never
        /// replaces the recomputed one.
        /// </summary>
        public float TotalAllocatedTokens
        {
            get => GetTotal(AllocatedTokens);
            set { }
        }

        public float TotalConsumedTokens
        {
            get => GetTotal(ConsumedTokens);
            set { }
        }

        public float TotalAvailableTokens
        {
            get => GetTotal(AvailableTokens);
            set { }
        }

        public float TotalRequiredTokens
        {
            get => GetTotal(RequiredTokens);
            set { }
        }

        public int TotalTrackingEntities
        {
            get => GetTotal(TrackingEntities);
            set { }
        }

        public int TotalEnabledEntities
        {
            get => GetTotal(EnabledEntities);
            set { }
        }

        public int TotalOnHoldEntities
        {
            get => GetTotal(OnHoldEntities);
            set { }
        }

        public int TotalDisabledEntities
        {
            get => GetTotal(DisabledEntities);
            set { }
        }
        
        /// <summary>
        /// Set to UTC now at the end of each UpdateStats(profile) pass.
        /// </summary>
        public DateTime LastStatComputationDateTime { get; set; }
        
        //Stats By ScopeType And ScopeId
        public Dictionary<int, Dictionary<int, float>> AllocatedTokens { get; set; }

        /// <summary>
        /// Like AllocatedTokens above, these are keyed by scope type and then scope id.
        /// InitializeStatsIfNot must create the inner dictionary for a scope type before any
        /// indexer write to it, or the write throws.
        /// </summary>
        public Dictionary<int, Dictionary<int, float>> ConsumedTokens { get; set; }

        public Dictionary<int, Dictionary<int, float>> AvailableTokens { get; set; }

        public Dictionary<int, Dictionary<int, float>> RequiredTokens { get; set; }

        public Dictionary<int, Dictionary<int, int>> TrackingEntities { get; set; }

        public Dictionary<int, Dictionary<int, int>> EnabledEntities { get; set; }

        public Dictionary<int, Dictionary<int, int>> OnHoldEntities { get; set; }

        public Dictionary<int, Dictionary<int, int>> DisabledEntities { get; set; }

        /// <summary>
        /// Records per scope whether the profile has a token consumption limit; Update&lt;T&gt;
        /// writes it alongside AllocatedTokens.
        /// </summary>
        public Dictionary<int, Dictionary<int, bool>> HasAllocatedTokens { get; set; }

        /// <summary>
        /// Behaviour switches copied from MonitoringEntityConfig. HasRevertibleTokens gates
        /// ForceUtilizeFreeUnits, and InvalidateFreeOnExceed changes how
        /// GetTotalRequiredTokensToEnableTrialEntities counts units. OnTokensIncreased only
        /// considers add-ons whose CanConsumeTokens is true, which Activate sets.
        /// </summary>
        public bool HasRevertibleTokens { get; set; }
        public bool CanConsumeTokens { get; set; }
        public bool InvalidateFreeOnExceed { get; set; }
        public bool StartTrialOnFreeExceed { get; set; }
        public bool isLicensedByDefault { get; set; }
        
        /// <summary>
        /// Restrictions on which entities may be free units. UpdateFreeEntityRestrictions recounts
        /// their Utilized values, and CanAvailAsFreeUnit checks a single entity against them.
        /// </summary>
        public List<FreeEntityRestriction> FreeEntityRestrictions { get; set; }
        
        [JsonIgnore]
        public bool HasFreeEntityRestrictions => FreeEntityRestrictions != null && FreeEntityRestrictions.Count > 0;
        
        /// <summary>
        /// Resolved from MonitoringEntityConfig on every access, so MonitoringEntityConfigId must
        /// be set before any member that reads this property runs.
        /// </summary>
        [JsonIgnore]
        public Type CostableEntityType => MonitoringEntityConfig.Get(MonitoringEntityConfigId).MonitoringEntityType;
        
        public int MonitoringEntityConfigId { get; set; }

        /// <summary>
        /// Groups of report rules; FetchAvailableItems turns each non-empty group into a board item
        /// query.
        /// </summary>
        public List<List<ReportRule>> packRule { get; set; } = null;
        
        /// <summary>
        /// Leaves every stats dictionary null, because Initialize runs only in the config
        /// constructor. An instance built this way needs its dictionaries assigned before any stats
        /// method uses them.
        /// </summary>
        public AddOn() { }

        public AddOn(LicenseComponent dependentPack, MonitoringEntityConfig mEntityConfig)
        {          
            // The id is the monitored entity type's full name; AddNotificationEntryForSuperAdmin
            // groups its notification entries under this id.
            id = mEntityConfig.MonitoringEntityType.FullName;
            DependentPack = dependentPack;
            // Must be assigned before Initialize, because Initialize reads CostableEntityType,
            // which looks the config up by this id.
            MonitoringEntityConfigId = mEntityConfig.Id;
            // Combines the camel-cased add-on pack name with the config id, so two configs sharing
            // a pack name still get distinct pack names. For config id 7 the name ends in /7.
            packName = $"{mEntityConfig.AddOnPackName.SpaceSeparatedToCamelCase()}/{mEntityConfig.Id}";
            packDisplayName = mEntityConfig.AddOnDisplayName;
            suffixTextSingular = mEntityConfig.ItemNameSingular;
            suffixTextPlural = mEntityConfig.ItemNamePlural;
            freeLimit = mEntityConfig.FreeLimit;
            HasUnlimitedTrialUnits = mEntityConfig.HasUnlimitedTrialUnits;
            TrialLimit = mEntityConfig.TrialLimit;
            TokensConsumptionPerUnit = mEntityConfig.TokenConsumptionPerEntity;
            HasRevertibleTokens = mEntityConfig.HasRevertibleTokens;
            InvalidateFreeOnExceed = mEntityConfig.InvalidateFreeOnExceed;
            StartTrialOnFreeExceed = mEntityConfig.StartTrialOnFreeExceed;
            // productName comes from the dependent pack, and DependentPack's lazy lookup later
            // needs it as its outer key.
            productName = dependentPack.productName;
            packRule = mEntityConfig.packRule;
            isLicensedByDefault = mEntityConfig.isLicensedByDefault;
            FreeEntityRestrictions = mEntityConfig.FreeEntityRestrictions;
            Initialize();
        }

        /// <summary>
        /// Creates empty stats dictionaries. Scope type 0 is pre-created for entity types that are
        /// not IMonitoringEntity. UpdateStats without a profile writes to scope type 0, scope id 0,
        /// and that indexer write needs the inner dictionary to exist.
        /// </summary>
        private void Initialize()
        {
            AllocatedTokens = new Dictionary<int, Dictionary<int, float>>();
            ConsumedTokens = new Dictionary<int, Dictionary<int, float>>();
            AvailableTokens = new Dictionary<int, Dictionary<int, float>>();
            RequiredTokens = new Dictionary<int, Dictionary<int, float>>();
            TrackingEntities = new Dictionary<int, Dictionary<int, int>>();
            EnabledEntities = new Dictionary<int, Dictionary<int, int>>();
            OnHoldEntities = new Dictionary<int, Dictionary<int, int>>();
            DisabledEntities = new Dictionary<int, Dictionary<int, int>>();
            HasAllocatedTokens = new Dictionary<int, Dictionary<int, bool>>();

            if(!typeof(IMonitoringEntity).IsAssignableFrom(CostableEntityType))
                InitializeStatsIfNot(0);
        }

        /// <summary>
        /// Drops one scope id from each of the nine stats dictionaries and skips missing scope
        /// types or ids. The inner dictionaries stay in place, so later writes for that scope type
        /// still work.
        /// </summary>
        internal void Clear(int scopeType, int scopeId)
        {
            if (AllocatedTokens.ContainsKey(scopeType) && AllocatedTokens[scopeType].ContainsKey(scopeId))
                AllocatedTokens[scopeType].Remove(scopeId);

            if (ConsumedTokens.ContainsKey(scopeType) && ConsumedTokens[scopeType].ContainsKey(scopeId))
                ConsumedTokens[scopeType].Remove(scopeId);

            if (AvailableTokens.ContainsKey(scopeType) && AvailableTokens[scopeType].ContainsKey(scopeId))
                AvailableTokens[scopeType].Remove(scopeId);

            if (RequiredTokens.ContainsKey(scopeType) && RequiredTokens[scopeType].ContainsKey(scopeId))
                RequiredTokens[scopeType].Remove(scopeId);

            if (TrackingEntities.ContainsKey(scopeType) && TrackingEntities[scopeType].ContainsKey(scopeId))
                TrackingEntities[scopeType].Remove(scopeId);

            if (EnabledEntities.ContainsKey(scopeType) && EnabledEntities[scopeType].ContainsKey(scopeId))
                EnabledEntities[scopeType].Remove(scopeId);

            if (OnHoldEntities.ContainsKey(scopeType) && OnHoldEntities[scopeType].ContainsKey(scopeId))
                OnHoldEntities[scopeType].Remove(scopeId);

            if (DisabledEntities.ContainsKey(scopeType) && DisabledEntities[scopeType].ContainsKey(scopeId))
                DisabledEntities[scopeType].Remove(scopeId);

            if (HasAllocatedTokens.ContainsKey(scopeType) && HasAllocatedTokens[scopeType].ContainsKey(scopeId))
                HasAllocatedTokens[scopeType].Remove(scopeId);
        }

        /// <summary>
        /// Free units count only while the add-on is active or part of an active pack; freeLimit 5
        /// with both flags false gives 0. GetTrialLimit returns TrialLimit only during an active
        /// trial. GetFreeAndTrialLimit is their sum, and the free-unit loops use it as their
        /// capacity.
        /// </summary>
        public int GetFreeLimit() => !isActive && !isInActivePack ? 0 : freeLimit;
        
        public int GetTrialLimit() => !hasActiveTrial ? 0 : TrialLimit;
        
        public int GetFreeAndTrialLimit() => GetFreeLimit() + GetTrialLimit();

        /// <summary>
        /// Creates the scope type's dictionaries first so the indexer writes below can't throw. It
        /// then records the profile's allocation and recomputes all counts for that scope.
        /// UpdateStats derives AvailableTokens from the AllocatedTokens value set here.
        /// </summary>
        public void Update<T>(T profile) where T : class, ICostableEntityProfile
        {
            InitializeStatsIfNot(profile.ScopeType);
            HasAllocatedTokens[profile.ScopeType][profile.ScopeId] = profile.HasTokenConsumptionLimit;
            AllocatedTokens[profile.ScopeType][profile.ScopeId] = profile.TokenConsumptionLimit;
            UpdateStats(profile);
        }
        
        /// <summary>
        /// Reconciles a freshly-loaded (config-derived) list of add-ons with the cached one,
        /// preserving the runtime state (activation / license / usage / stats) of packs whose
        /// name still exists in config, and dropping cached packs that config no longer has.
        /// </summary>
        public static List<AddOn> MergeFromCache(List<AddOn> cachedAddOns, List<AddOn> configAddOns)
        {
            // A null config list keeps the cache as it is. An empty or missing cache has nothing
            // to carry over, so the config list is returned untouched.
            if (configAddOns == null) return cachedAddOns;
            if (cachedAddOns == null || cachedAddOns.Count == 0) return configAddOns;

            foreach (var configAddOn in configAddOns)
            {
                // Matches by packName only; if the cache holds duplicates, the first one wins.
                var cached = cachedAddOns.FirstOrDefault(a => a.packName == configAddOn.packName);
                if (cached == null)
                {
                    Log.Info($"Add-on '{configAddOn.packName}' is new in config; no cached state to carry over");
                    continue;
                }
                // The stats dictionaries are assigned by reference, so the config add-on and the
                // cached one share them afterwards.
                configAddOn.CopyRuntimeStateFrom(cached);
            }

            // Cached packs absent from config are only logged here; they drop out because only
            // configAddOns is returned.
            foreach (var removed in cachedAddOns.Where(c => configAddOns.All(a => a.packName != c.packName)))
                Log.Info($"Cached add-on '{removed.packName}' is no longer in config; dropping it");

            return configAddOns;
        }

        /// <summary>
        /// Carries over runtime fields only; limits, rules and other values set by the constructor
        /// keep their config values.
        /// </summary>
        private void CopyRuntimeStateFrom(AddOn cached)
        {
            AllocatedTokens = cached.AllocatedTokens;
            ConsumedTokens = cached.ConsumedTokens;
            AvailableTokens = cached.AvailableTokens;
            RequiredTokens = cached.RequiredTokens;
            TrackingEntities = cached.TrackingEntities;
            EnabledEntities = cached.EnabledEntities;
            OnHoldEntities = cached.OnHoldEntities;
            DisabledEntities = cached.DisabledEntities;
            HasAllocatedTokens = cached.HasAllocatedTokens;
            FreeAndTrialUnitsCount = cached.FreeAndTrialUnitsCount;
            LastStatComputationDateTime = cached.LastStatComputationDateTime;

            activated = cached.activated;
            expired = cached.expired;
            isExpired = cached.isExpired;
            isActive = cached.isActive;
            isLicensed = cached.isLicensed;
            isInActivePack = cached.isInActivePack;
            CanConsumeTokens = cached.CanConsumeTokens;
            startDate = cached.startDate;
            endDate = cached.endDate;
            licenseEndDate = cached.licenseEndDate;
            usedQuantity = cached.usedQuantity;
            purchasedQuantity = cached.purchasedQuantity;
            toPurchaseQuantity = cached.toPurchaseQuantity;
            isForceExtendedTrial = cached.isForceExtendedTrial;
            autoTrialActivation = cached.autoTrialActivation;
            executeOnExpiry = cached.executeOnExpiry;
            executeOnTrialExpiry = cached.executeOnTrialExpiry;
            executeOnTrialExtend = cached.executeOnTrialExtend;
            executeOnUpgrade = cached.executeOnUpgrade;
            executeOnDowngrade = cached.executeOnDowngrade;
        }

        /// <summary>
        /// Recounts how many current free units match each restriction, resetting Utilized first so
        /// repeated calls don't accumulate. Each free entity is tested against every restriction
        /// and may count toward several. Once a restriction's trial-aware TotalRestrictedCount is
        /// reached, further matching entities are logged and, when onHoldIfExceed is set, put on
        /// hold. With a limit of 2 and three matching entities, the third one fetched exceeds, so
        /// which entity exceeds depends on the fetch order.
        /// </summary>
        internal void UpdateFreeEntityRestrictions(bool onHoldIfExceed = false)
        {
            if (HasFreeEntityRestrictions)
            {
                foreach (var restriction in FreeEntityRestrictions)
                    restriction.Utilized = 0;

                using (DelegationContext.App)
                {
                    foreach (var entity in DBService.FetchDatabaseItemsForType(CostableEntityType, Restrictions.Where<ICostableEntity>(e => e.IsFreeUnit)))
                    {
                        foreach (var restriction in FreeEntityRestrictions)
                        {
                            if (restriction.Satisfies(entity))
                            {
                                if (restriction.Utilized < restriction.TotalRestrictedCount(hasActiveTrial))
                                    restriction.Utilized++;
                                else
                                {
                                    var e = (ICostableEntity) entity;
                                    var reason = $"{e.Name} ({CostableEntityType.Name}) exceeds the restricted '{restriction.Name}' rule!!!";
                                    Log.Info(reason);
                                    if (onHoldIfExceed)
                                        CostableEntityLicenser.OnHold(ref e, CostingOnHoldReason.None, false, reason);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void AutoEnableOnHoldEntities()
        {
            Log.Info("INVOKED for " + CostableEntityType.FullName);
            
            // Selects entities held for LicenseUnavailable or LicenseExpiry and leaves other hold
            // reasons alone. Monitoring types also require IsUnderTracking, so untracked entities
            // stay on hold.
            var criteria = Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int) CostingStatus.OnHold &&
                                                                    (e.CostingOnHoldReason == (int) CostingOnHoldReason.LicenseUnavailable ||
                                                                     e.CostingOnHoldReason == (int) CostingOnHoldReason.LicenseExpiry));
            
            if(typeof(IMonitoringEntity).IsAssignableFrom(CostableEntityType))
                criteria = Restrictions.And(criteria, Restrictions.Where<IMonitoringEntity>(e => e.IsUnderTracking));

            using (DelegationContext.App)
            {
                foreach (var entity in DBService.FetchDatabaseItemsForType(CostableEntityType, criteria))
                {
                    var e = (ICostableEntity) entity;
                    CostableEntityLicenser.Enable(ref e);
                }
            }
        }

        /// <summary>
        /// Synchronized locks on this instance for the whole call, so two InvalidateFree calls on
        /// the same add-on don't interleave. Every enabled free unit is passed to ConvertToPremium.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void InvalidateFree()
        {
            Log.Info("Invalidating free for type: " + CostableEntityType.FullName);
            
            using (DelegationContext.App)
            {
                foreach (var entity in DBService.FetchDatabaseItemsForType(CostableEntityType, Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int) CostingStatus.Enabled && e.IsFreeUnit)))
                {
                    var e = (ICostableEntity) entity;
                    CostableEntityLicenser.ConvertToPremium(ref e);
                }
            }
        }

        /// <summary>
        /// Looks the callback up by the entity type's full name. Exceptions from it are logged and
        /// swallowed, so Refresh still goes on to Deactivate after a failing callback.
        /// </summary>
        private void RunAfterExpiryAction()
        {
            Log.Info($"INVOKED for " + CostableEntityType.FullName);
            
            if (!_afterExpiryActions.ContainsKey(CostableEntityType.FullName))
            {
                Log.Info($"No actions registered for " + CostableEntityType.FullName);
                return;
            }
            
            Log.Info($"Executing After Expiry Action for " + CostableEntityType.FullName);
            try
            {
                _afterExpiryActions[CostableEntityType.FullName]();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Runs the base refresh, then acts on one-shot flags, clearing each before its handler
        /// runs. For _autoEnableOnPurchase, clearing first also stops recursion, since Activate
        /// calls Refresh again. Trial expiry holds excess free units. Full expiry first calls
        /// UtilizeFree and then holds the enabled premium units. In both cases the pack is
        /// deactivated unless it is still in an active pack.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();

            if (executeOnTrialExpiry)
            {
                // Records the product in the shared static set before the expiry is handled.
                TrialExpiredAddOnProducts.Add(productName);
                executeOnTrialExpiry = false;
                ExpireTrial();
                RunAfterExpiryAction();
                if (!isInActivePack) Deactivate();
            }

            if (executeOnExpiry)
            {
                executeOnExpiry = false;
                UtilizeFree();
                OnLicenseExpiry();
                RunAfterExpiryAction();
                if (!isInActivePack) Deactivate();
            }

            if (executeOnTrialExtend)
            {
                executeOnTrialExtend = false;
                OnTrialExtend();
            }

            if (_autoEnableOnPurchase)
            {
                _autoEnableOnPurchase = false;
                Activate(true);
            }
        }

        /// <summary>
        /// Consumes the static flags in a fixed order: renewal work first, then the edition change
        /// across all add-ons. The negative-balance recovery comes last and runs on every call,
        /// whether or not any flag was set. The token-change flags are only cleared here.
        /// </summary>
        public static void RunLicenseChangeHooks()
        {
            if (_isLicenseRenewed)
            {
                _isLicenseRenewed = false;
                OnRenew();
            }

            if (_isLicenseChanged)
            {
                _isLicenseChanged = false;
                TriggerOnEditionChangeForAllAddOns();
            }
            
            if (_isTokensIncreased)
            {
                _isTokensIncreased = false;
            }

            if (_isTokensDecreased)
            {
                _isTokensDecreased = false;
            }

            RevertTokensIfAvailableTokensIsNegative();
        }

        /// <summary>
        /// Estimates the tokens needed to bring this type's enabled and on-hold entities back under
        /// an edition; nothing is needed while their count stays within the free limit. Types with
        /// costable properties sum, per entity, the price plus settings tokens minus consumed
        /// tokens (price 2, settings 1, consumed 1 gives 2). Other types use count times price (3
        /// units at 2 gives 6). Any exception is logged, and whatever had been summed so far is
        /// returned.
        /// </summary>
        public float GetRequiredTokensToReactivateByEdition(int edition, ICriterion criterion = null)
        {
            var requiredTokens = 0f;
            try
            {
                var enabledAndOnholdEntitiesCount = EntityHelper.GetCountForType(CostableEntityType, CostableEntityHelper.EnabledAndOnholdEntitiesCriteria);
                var freeLimit = GetFreeLimit();

                Log.Info($"Total enabled and on-hold entities in '{packName}' with free limit: {freeLimit} => {enabledAndOnholdEntitiesCount}");
                
                if (enabledAndOnholdEntitiesCount <= freeLimit)
                {
                    Log.Info($"Skipped token calculation for '{packName}' as the total enabled and on-hold entities not exceeds free limit");
                    return requiredTokens;
                }

                var perUnitPrice = CostableEntityLicenser.GetTokensPerUnitByEdition(CostableEntityType.FullName, edition);
                // This fallback skips the enabled, on-hold and partition filters built below and
                // applies only the caller's criterion.
                if (perUnitPrice <= 0)
                {
                    // No per-unit price configured for this type+edition. Fall back to
                    // the entity's stamped RequiredTokens so the upgrade estimate is non-zero.
                    Log.Error($"No per-unit price for '{packName}' in edition {edition}; using the stamped required tokens instead");
                    return CostableEntityHelper.GetRequiredTokensForType(CostableEntityType, criterion);
                }

                // Only entities that currently require tokens are priced. The caller's criterion
                // and, for partitioned types, the current partition id narrow the set further.
                var commonCriterion = Restrictions.And(
                    CostableEntityHelper.EnabledAndOnholdEntitiesCriteria,
                    Restrictions.Where<ICostableEntity>(e => e.RequiredTokens > 0));

                if (criterion != null)
                    commonCriterion = Restrictions.And(commonCriterion, criterion);

                // Partitioned types are limited to the partition id returned by the generic
                // partition method invoked for this type.
                if(typeof(IPartitionRecord).IsAssignableFrom(CostableEntityType))
                    commonCriterion = Restrictions.And(commonCriterion,
                        Restrictions.Eq($"{nameof(IPartitionRecord.partitionId)}",
                            GenericUtil.InvokeGenericMethod(PartitionRecordManager.GetUpdatedPartitionIdMethodInfo,
                                CostableEntityType, null, Type.Missing)));
                
                //We must recompute the required tokens for each entity to consider the changes in the free limit configuration effected in the edition change no matter entity has costable property or not

                if (CostableEntityManager.HasCostableProperty(CostableEntityType))
                {
                    using (DelegationContext.App)
                    {
                        foreach (var entity in DBService.FetchDatabaseItemsForType(CostableEntityType, commonCriterion))
                        {
                            var settingsRequiredTokens = CostableEntityManager.GetRequiredTokensForCostableProperty((ICostableEntity) entity);
                            var reactivateTokens = perUnitPrice + settingsRequiredTokens - ((ICostableEntity) entity).ConsumedTokens;
                            if (reactivateTokens < 0)
                            {
                                // Stale/incoherent data (e.g. settings-derived tokens exceed the edition
                                // price) would otherwise corrupt the balance. Clamp at 0.
                                Log.Error($"Negative reactivate-token amount ({reactivateTokens}) for '{packName}' in edition {edition} (perUnit={perUnitPrice}, settings={settingsRequiredTokens}, consumed={((ICostableEntity) entity).ConsumedTokens}); clamping to 0");
                                reactivateTokens = 0;
                            }
                            requiredTokens += reactivateTokens;
                        }
                    }
                    
                    Log.Info($"Total tokens required to reactivate '{packName}' in edition: {edition} => {requiredTokens}");
                    return requiredTokens;
                }
                
                // Without costable properties, every matching entity costs exactly the edition's
                // per-unit price.
                var count = EntityHelper.GetCountForType(CostableEntityType, commonCriterion);
                requiredTokens = count * perUnitPrice;
                
                Log.Info($"Total tokens required to reactivate '{packName}' in edition: {edition} => {count} unit(s) x {perUnitPrice} = {requiredTokens}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return requiredTokens;
        }

        /// <summary>
        /// Collects the board items matched by each non-empty rule group as serviceId/type/id
        /// strings. Items with id 0 or a non-positive type are skipped, as is any string already
        /// listed. A type 1 item that is a grouped report also adds one string per report in its
        /// group. Any failure is logged, and the items gathered so far are returned.
        /// </summary>
        public List<string> FetchAvailableItems(int serviceId)
        {
            var items = new List<string>();
            try
            {
                if (packRule != null && !packRule.ListEquals(new List<List<ReportRule>>()) && packRule.Any())
                {
                    foreach (var ruleGroup in packRule)
                    {
                        if (ruleGroup.Count > 0)
                        {
                            var ruleRestriction = LicenseCapabilityPack.GetRuleRestriction(ruleGroup);

                            var boardItems = DBService.FetchDatabaseItems<BoardItem>(ruleRestriction).ToList();
                            foreach (var boardItem in boardItems)
                            {
                                if (boardItem.id != 0 && boardItem.type > 0)
                                {
                                    var itemUrl = $"{serviceId}/{boardItem.type}/{boardItem.id}";
                                    if (!items.Contains(itemUrl))
                                    {
                                        items.Add(itemUrl);

                                        try
                                        {
                                            // Member reports copy the board item's fields and take
                                            // the member id; their strings use the board item's
                                            // own serviceId, not the serviceId argument. A failure
                                            // here is caught on its own, so the parent item stays
                                            // listed.
                                            if (boardItem.type == 1 && ReportConfigCache.isGroupedReport(boardItem.id))
                                            {
                                                var reportsInGroup = ReportConfigCache.GetReportsInsideReportGroupForReportId(boardItem.id);
                                                foreach (var reportInGroup in reportsInGroup)
                                                {
                                                    var groupReportItem = new BoardItem();
                                                    boardItem.CopyPropertiesTo(groupReportItem);
                                                    groupReportItem.id = reportInGroup;
                                                    
                                                    var groupReportItemUrl = $"{boardItem.serviceId}/{boardItem.type}/{groupReportItem.id}";
                                                    if (!items.Contains(groupReportItemUrl))
                                                    {
                                                        items.Add(groupReportItemUrl);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Exception(ex, $"Report group reports for reportId {boardItem.id} of type {boardItem.type} were not added into Product Item.");
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error while fetching items from {packName}");
            }

            return items;
        }

        /// <summary>
        /// Checks whether the token balance, plus any tokens just purchased, covers re-enabling the
        /// on-hold entities of the selected add-ons. The second tuple value is the balance left on
        /// success, the shortfall on failure, the full balance for an empty selection and 0 for
        /// unknown keys. A balance of 100 plus 20 purchased against 150 required returns false with
        /// 30. Keys must match those of CostableEntityLicenser.GetAddOns.
        /// </summary>
        public static (bool canAutoEnable, float remainingTokens, string reason, Dictionary<string, object> info) CanAutoEnableAddOns(string[] selectedAddOns, float currentlyPurchasedTokens = 0f, ICriterion criterion = null, int? edition = null)
        {
            var addOns = CostableEntityLicenser.GetAddOns();
            var availableTokens = CostableEntityLicenser.GetAvailableTokens() + currentlyPurchasedTokens;
            var reason = "";
            var resultInfo = new Dictionary<string, object>();
            var addOnInfos = new Dictionary<string, object>();

            if (selectedAddOns == null || !selectedAddOns.Any())
            {
                reason = "No addons selected...";
                Log.Info("Null or empty list passed...");
                return (false, availableTokens, reason, resultInfo);
            }

            var unrecognizedAddOns = new List<string>();

            foreach (var selectedAddOn in selectedAddOns)
                if (!addOns.ContainsKey(selectedAddOn))
                    unrecognizedAddOns.Add(selectedAddOn);

            if (unrecognizedAddOns.Count > 0)
            {
                reason = $"Unrecognized addons listed in the selected addons, Please check the list... \n\t" +
                         string.Join("\n\t", unrecognizedAddOns);
                Log.Error(reason);
                return (false, 0f, reason, resultInfo);
            }

            var totalRequiredTokens = 0f;
            var totalEntitiesCountToBeEnabled = 0;

            // Only the required tokens and the to-be-enabled counts feed the totals; the two other
            // counts appear only in the per-add-on info.
            foreach (var addOn in addOns)
            {
                if (selectedAddOns.Contains(addOn.Key))
                {
                    // pCriteriaAdded records whether the conjunction got any term, so the token
                    // calculators receive null instead of an empty conjunction.
                    var pCriteria = new Conjunction();
                    var pCriteriaAdded = false;

                    if (typeof(IMonitoringEntity).IsAssignableFrom(addOn.Value.CostableEntityType))
                    {
                        pCriteria.Add(Restrictions.Where<IMonitoringEntity>(m => m.IsUnderTracking));
                        pCriteriaAdded = true;
                    }

                    if (criterion != null)
                    {
                        pCriteria.Add(criterion);
                        pCriteriaAdded = true;
                    }

                    var entitiesCountToBeEnabled = EntityHelper.GetCountForType
                        (
                            addOn.Value.CostableEntityType, Restrictions.And(
                                Restrictions.Where<ICostableEntity>(c => c.CostingStatus == (int) CostingStatus.OnHold),
                                pCriteria
                            )
                        );

                    var tokenConsumingEntitiesCount = EntityHelper.GetCountForType(
                        addOn.Value.CostableEntityType,
                        Restrictions.And(
                            Restrictions.Where<ICostableEntity>(c => c.RequiredTokens > 0),
                            CostableEntityHelper.EnabledAndOnholdEntitiesCriteria
                        ));

                    var expiredTokenConsumingEnabledEntitiesCount = EntityHelper.GetCountForType
                    (
                        addOn.Value.CostableEntityType,
                        Restrictions.Where<ICostableEntity>(c =>
                                c.RequiredTokens > 0 &&
                                (c.CostingStatus == (int) CostingStatus.Enabled ||
                                 (c.CostingStatus == (int) CostingStatus.OnHold &&
                                  c.CostingOnHoldReason == (int) CostingOnHoldReason.LicenseUnavailable)))
                    );
                    
                    // When an edition is given, non-fixed-cost add-ons are priced at that
                    // edition's rates. Otherwise, and for fixed-cost add-ons, the stamped required
                    // tokens are used.
                    var requiredTokens = edition.HasValue && !CostableEntityLicenser.IsFixedCost(addOn.Value.id)
                        ? addOn.Value.GetRequiredTokensToReactivateByEdition(edition.Value, pCriteriaAdded ? pCriteria : null)
                        : CostableEntityHelper.GetRequiredTokensForType(addOn.Value.CostableEntityType, pCriteriaAdded ? pCriteria : null);
                    
                    addOnInfos[addOn.Key] = new Dictionary<string, object>
                    {
                        {"totalTokenConsumingEntitiesCount", tokenConsumingEntitiesCount},
                        {"totalTokenConsumingExpiredEntitiesCount", expiredTokenConsumingEnabledEntitiesCount},
                        {"entitiesCountToBeEnabled", entitiesCountToBeEnabled},
                        {"requiredTokens", requiredTokens},
                    };

                    totalEntitiesCountToBeEnabled += entitiesCountToBeEnabled;
                    totalRequiredTokens += requiredTokens;
                }
            }

            resultInfo["totalRequiredTokens"] = totalRequiredTokens;
            resultInfo["totalEntitiesCountToBeEnabled"] = totalEntitiesCountToBeEnabled;
            resultInfo["addOnInfo"] = addOnInfos;
            // Equal totals count as affordable and leave 0 tokens.
            return totalRequiredTokens <= availableTokens
                ? (true, availableTokens - totalRequiredTokens, "You've enough tokens to auto enable selected add ons!", resultInfo)
                : (false, totalRequiredTokens - availableTokens, $"Your selection requires {totalRequiredTokens} tokens, but your balance is {availableTokens}.", resultInfo);
        }
        
        /// <summary>
        /// Lazily yields enabled free units (only tracked ones for monitoring types) beyond the
        /// free-plus-trial limit while no trial is active. Each pass queries at most 5, newest
        /// LicenseModifiedDateTime first unless the config gives an expiry order, and closes its
        /// session before yielding. The caller acts on each entity before the next is pulled, so
        /// the condition and batch size are recomputed after each batch. With 12 free units, a
        /// limit of 5 and each handled entity leaving the free count, batches of 5 and then 2 are
        /// yielded.
        /// </summary>
        private IEnumerable<ICostableEntity> EnumerateTrialExpiredEntities()
        {
            var breaker = false;
            var count = 0;

            while (!hasActiveTrial && CostableEntityLicenser.GetFreeUnitsCountForType(CostableEntityType) > GetFreeAndTrialLimit())
            {
                var totalEntityCount = EntityHelper.GetCountForType(CostableEntityType);
                var maxResultCount = CostableEntityLicenser.GetFreeUnitsCountForType(CostableEntityType) - GetFreeAndTrialLimit();
                maxResultCount = maxResultCount < 5 ? maxResultCount : 5;
                if (maxResultCount == 0)
                {
                    Log.Info("Breaking the loop as the maxResultCount is 0");
                    break;
                }

                IList<ICostableEntity> entities;
                using (var session = DBService.GetSession(false))
                {
                    var customExpiryOrder = MonitoringEntityConfig.Get(CostableEntityType).EnumerateExpiryOrder().ToList();

                    var criteria = session.CreateCriteria(CostableEntityType)
                        .Add(Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int) CostingStatus.Enabled && e.IsFreeUnit));
                    if(typeof(IMonitoringEntity).IsAssignableFrom(CostableEntityType))
                        criteria.Add(Restrictions.Where<IMonitoringEntity>(e => e.IsUnderTracking));
                    if (customExpiryOrder.Count > 0)
                    {
                        foreach (var order in customExpiryOrder)
                            criteria.AddOrder(order);
                    }
                    else
                        criteria.AddOrder(Order.Desc(Projections.Property<ICostableEntity>(e => e.LicenseModifiedDateTime)));

                    criteria.SetMaxResults(maxResultCount);
                    entities = criteria.List<ICostableEntity>();
                }
                
                if (entities.Count == 0)
                {
                    Log.Info("Breaking the loop as the entities count is 0");
                    break;
                }

                foreach (var mEntity in entities)
                {
                    // Safety stop: after one more yield than the type's total entity count, the
                    // loop is treated as endless and ends.
                    if (count > totalEntityCount)
                    {
                        Log.Error("Breaking the loop by considering it was an infinite as the iteration count greater than total entity count");
                        breaker = true;
                        break;
                    }

                    yield return mEntity;
                    count++;
                }

                // A short batch means there are no more candidates, so the loop ends without
                // another query.
                if (breaker || entities.Count < maxResultCount)
                    break;
            }
        }

        /// <summary>
        /// Uses the same batching for enabled premium units, with a caller-supplied loop condition,
        /// batch size (capped at 5), order and extra criterion; the default order is oldest
        /// LicenseModifiedDateTime first. Callers passing () =&gt; true and () =&gt; 1 walk one
        /// entity per query until the query returns nothing or the safety count is hit. The
        /// caller's action on each entity must therefore move it out of the query.
        /// </summary>
        private IEnumerable<ICostableEntity> EnumeratePremiumEntities
            (
                Func<bool> whileCondition, 
                Func<int> maxResultCountGetter, 
                List<Order> customOrder, 
                ICriterion externalRestriction = null
            )
        {
            var breaker = false;
            var count = 0;

            while (whileCondition())
            {
                var baseRestriction = Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int) CostingStatus.Enabled && !e.IsFreeUnit);
                var restrictions = externalRestriction == null
                    ? baseRestriction
                    : Restrictions.And(baseRestriction, externalRestriction);

                var totalEntityCount = EntityHelper.GetCountForType(CostableEntityType);
                var maxResultCount = maxResultCountGetter();
                maxResultCount = maxResultCount < 5 ? maxResultCount : 5;

                if (maxResultCount == 0)
                {
                    Log.Info("Breaking the loop as the maxResultCount is 0");
                    break; 
                }

                IList<ICostableEntity> entities;
                using (var session = DBService.GetSession(false))
                {
                    var criteria = session.CreateCriteria(CostableEntityType)
                        .Add(restrictions);

                    if (customOrder is {Count: > 0})
                    {
                        foreach (var order in customOrder)
                            criteria.AddOrder(order);
                    }
                    else
                        criteria.AddOrder(Order.Asc(Projections.Property<ICostableEntity>(e => e.LicenseModifiedDateTime)));

                    criteria.SetMaxResults(maxResultCount);
                    entities = criteria.List<ICostableEntity>();
                }
                
                if (entities.Count == 0)
                {
                    Log.Info("Breaking the loop as the entities count is 0");
                    break;
                }

                foreach (var entity in entities)
                {
                    if (count > totalEntityCount)
                    {
                        Log.Error("Breaking the loop by considering it was an infinite as the iteration count greater than total entity count");
                        breaker = true;
                        break;
                    }

                    yield return entity;
                    count++;
                }

                if (breaker || entities.Count < maxResultCount)
                    break;
            }
        }

        /// <summary>
        /// True only when no enabled free units remain while the type still has consumed tokens.
        /// </summary>
        internal bool IsFreeInvalidated()
        {
            var enabledEntitiesCount = EntityHelper.GetCountForType(CostableEntityType, Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int)CostingStatus.Enabled && e.IsFreeUnit));
            var consumedTokens = CostableEntityHelper.GetTotalConsumedTokensForType(CostableEntityType);

            return enabledEntitiesCount == 0 && consumedTokens > 0;
        }
        
        /// <summary>
        /// Uses the first info card whose entityId equals the type's full name. The add-on is
        /// available when that card's appliesToEdition is at most the given edition; with no card,
        /// it logs and reports unavailable.
        /// </summary>
        internal bool IsAvailableOnEdition(int edition)
        {
            var info = AddonInfoCardsConfig.AddOnInfoCardsCache.Values
                .Where(c => c.entityId == CostableEntityType.FullName)
                .FirstOrDefault();

            if (info != null)
                return info.appliesToEdition <= edition;

            Log.Error($"AddOn config for '{packName}' is not available in AddOnInfoCardsCache!");
            return false;
        }

        /// <summary>
        /// Returns the token difference for the current enabled premium units between the current
        /// per-unit rate and the target edition's rate. Ten units going from 2 to 3 tokens each
        /// gives 30 − 20 = 10, and a cheaper edition gives a negative value. It returns 0 when the
        /// add-on is unavailable in that edition, the edition is unchanged, there are no premium
        /// units or the rates match.
        /// </summary>
        internal float GetRequiredTokenOnEditionChange(int edition)
        {
            Log.Info("Calculating for " + packName);
            if (!IsAvailableOnEdition(edition))
            {
                Log.Info($"Skipping calculation (returning 0) as the add-on:{packName} is not available in edtion:{edition}");
                return 0;
            }

            var requiredTokens = 0f;
            // The Essentials product is looked up under an empty product name; other products use
            // their own name.
            var productName = this.productName == EssentialsLicenseComponents.ProductName ? "" : this.productName;
            var currentEpition = LicenseManagement.GetActiveProductPack(productName).edition;

            Log.Info($"currentEdition: {currentEpition} | editionToUpgrade: {edition}");
            if (currentEpition == edition) return requiredTokens;

            var criteria = Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int) CostingStatus.Enabled && !e.IsFreeUnit);
            var premiumUnitsCount = EntityHelper.GetCountForType(CostableEntityType, criteria);

            Log.Info($"total enabled premium units: {premiumUnitsCount}");

            if (premiumUnitsCount == 0) return requiredTokens;

            var inEditionToConsume = CostableEntityLicenser.GetTokensPerUnitByEdition(CostableEntityType.FullName, edition);
            
            Log.Info($"tokens => currentEdition: {TokensConsumptionPerUnit} | inEditionToBeUpgraded: {inEditionToConsume}");
            if (TokensConsumptionPerUnit == inEditionToConsume) return requiredTokens;

            var currentEditionConsumption = premiumUnitsCount * TokensConsumptionPerUnit;
            var inEditionToBeConsumption = premiumUnitsCount * inEditionToConsume;
            
            Log.Info($"tokens upgrading from {currentEditionConsumption} to {inEditionToBeConsumption}");
            return inEditionToBeConsumption - currentEditionConsumption;
        }
        
        /// <summary>
        /// Sums ConsumedTokens over enabled entities in one projection query; an empty or null sum
        /// gives 0.
        /// </summary>
        internal float GetEnabledEntitiesTokenConsumption()
        {
            Log.Info("Calculating for " + packName);
            float consumed = 0;
            using (var session = DBService.GetSession(false))
            {
                var criteria = session.CreateCriteria(CostableEntityType)
                    .Add(Restrictions.Where<ICostableEntity>(e => (e.CostingStatus == (int)CostingStatus.Enabled)))
                    .SetProjection(Projections.Sum<ICostableEntity>(e => e.ConsumedTokens));

                var result = criteria.List();
                consumed = (result.Count > 0 && result[0] != null) ? (float)result[0] : 0;
            }

            Log.Info($"for {packName} => {consumed}");
            return consumed;
        }
        
        /// <summary>
        /// For each deleted tracking profile of this config, archives its scope's transactions and
        /// clears its statistics before deleting the profile record, since the scope values come
        /// from that record. Transactions marked separately are archived afterwards.
        /// </summary>
        internal void ArchiveTokenTransactions()
        {
            using (DelegationContext.App)
            {
                var tInfos = DBService.FetchDatabaseItems<EntityTrackingProfileInfo>(
                    Restrictions.Where<EntityTrackingProfileInfo>(p => p.monitoringEntityConfigId == MonitoringEntityConfigId && p.IsDeleted));
                foreach (var tInfo in tInfos)
                {
                    TokenTransaction.Archive(MonitoringEntityConfigId, tInfo.ScopeType, tInfo.ScopeId);
                    EntityTrackingStatistics.Clear(tInfo.ScopeType, tInfo.ScopeId);
                    DBService.Delete(tInfo);
                }
            }

            TokenTransaction.ArchiveMarked(MonitoringEntityConfigId);
        }
        
        /// <summary>
        /// Checks one entity against every free-entity restriction, using trial counts while a
        /// trial is active. A rejection by any restriction fails the check and builds a message
        /// listing all limits, such as Only 2 A and 3 B can be enabled during Trial period for two
        /// restrictions. Without restrictions, the entity passes with an empty reason; an exception
        /// yields false with a generic reason.
        /// </summary>
        internal (bool canAvail, string reason) CanAvailAsFreeUnit(object entity)
        {
            try
            {
                var hasAny = false;
                var type = hasActiveTrial ? "Trial" : "Free";
                var statements = new List<string>();
                var reason = "";

                if (HasFreeEntityRestrictions)
                {
                    foreach (var restriction in FreeEntityRestrictions)
                    {
                        statements.Add(restriction.TotalRestrictedCount(hasActiveTrial) + " " + restriction.Name);
                        if (!restriction.CanAvail(entity, hasActiveTrial))
                        {
                            hasAny = true;
                        }
                    }
                }

                if (hasAny)
                {
                    reason = $"Only " +
                             $"{string.Join(", ", statements.Take(statements.Count - 1))} and {statements.Last()} can" +
                             $" be enabled during {type} period";
                }

                return (!hasAny, reason);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return (false, "Unexpected error occurred!!!");
            }
        }

        /// <summary>
        /// Reinitializes the licenser at once but only flags the direction of the change;
        /// RunLicenseChangeHooks clears the flag later.
        /// </summary>
        public static void TokensChanged(bool isIncreased)
        {
            CostableEntityLicenser.Initialize(true);
            if (isIncreased)
            {
                Log.Info("INCREASED!!!");
                _isTokensIncreased = true;
            }
            else
            {
                Log.Info("DECREASED!!!");
                _isTokensDecreased = true;
            }
        }
        
        /// <summary>
        /// Only sets the flag; the renewal work runs later in RunLicenseChangeHooks through
        /// OnRenew.
        /// </summary>
        public static void LicenseRenewed()
        {
            Log.Info("Invoked");
            _isLicenseRenewed = true;
        }
        
        /// <summary>
        /// Reinitializes the licenser immediately and defers the per-add-on edition change to
        /// RunLicenseChangeHooks.
        /// </summary>
        public static void LicenseChanged()
        {
            Log.Info("Invoked");
            CostableEntityLicenser.Initialize(true);
            _isLicenseChanged = true;
        }
        
        /// <summary>
        /// Holds, with reason LicenseExpiry, each free unit yielded beyond the free-plus-trial
        /// limit, and sends a notification only when at least one entity was held.
        /// </summary>
        private void ExpireTrial()
        {
            Log.Info($"Invoked for {packName} ({CostableEntityType.Name})");

            var entityNames = new List<string>();
            foreach (var entity in EnumerateTrialExpiredEntities())
            {
                var e = entity;
                CostableEntityLicenser.OnHold(ref e, CostingOnHoldReason.LicenseExpiry);
                entityNames.Add(e.Name);
            }

            if(entityNames.Count > 0)
                AddNotificationEntryForSuperAdmin(entityNames);
        }
        
        /// <summary>
        /// Overwrites this pack's trial window in the product's trial config with a start and end
        /// both one hour before now, then saves it, so the trial period reads as over.
        /// </summary>
        private void ForceTrialExpire()
        {
            var trialInfo = ProductSettings.GetTrialConfig(productName);
            var yesterday = DateTime.UtcNow.AddHours(-1);
            trialInfo.trialInfo[packName] = new List<DateTime> {yesterday, yesterday};
            
            //Update trial info in product settings.
            ProductSettings.UpdateTrialInfo(productName, trialInfo);
            Log.Info($"Trial expired for '{packName} ({packDisplayName})' in {productName}");
        }
        
        /// <summary>
        /// To call this from a on-page after payment success.
        /// Note!, DB_ACCESS is available
        /// </summary>
        public (bool status, string reason) Activate(bool autoEnable = false)
        {
            Log.Info($"Invoked for {packName} ({CostableEntityType.Name})");

            // Refresh here also consumes any pending one-shot flags, including
            // _autoEnableOnPurchase, which calls back into Activate(true) only after clearing that
            // flag.
            ForceTrialExpire();
            Refresh();
            CanConsumeTokens = true;
            ComputedLicenseDetails.Set(reset: false);
            
            // Auto-enable runs only when the balance covers re-enabling this single add-on's
            // on-hold entities. Otherwise the call still reports success and the entities stay on
            // hold.
            if(autoEnable && CanAutoEnableAddOns(new []{CostableEntityType.FullName}).canAutoEnable)
                AutoEnableOnHoldEntities();
            
            return (true, "Addon Enabled Successfully");
        }

        /// <summary>
        /// Only revertible-token add-ons qualify, and the enabled entities must fit within the
        /// free-plus-trial limit; allowed 5 with 8 enabled asks the user to disable 3. Otherwise
        /// premium units are converted to free up to that limit, and license details are
        /// recomputed.
        /// </summary>
        public (bool status, string message) ForceUtilizeFreeUnits()
        {
            Log.Info($"Force utilize-free-units invoked for {packName} ({CostableEntityType.Name})");

            if (!HasRevertibleTokens)
            {
                Log.Info("Skipping force-utilize-free for " + packName + ": not a revertible-token add-on.");
                return (false, "'" + packName + "' isn't eligible for free unit conversion. Please contact ZalmeVan support.");
            }

            using (DelegationContext.App)
            {
                var allowed = GetFreeAndTrialLimit();
                var enabled = EntityHelper.GetCountForType(CostableEntityType, Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int) CostingStatus.Enabled));

                if (enabled > allowed)
                {
                    return (false, $"'{packName}' has {enabled} enabled item(s), but only {allowed} can use free units. " +
                                   $"Please disable {enabled - allowed} item(s) (keep at most {allowed} enabled) and try again.");
                }

                UtilizeFree();
                ComputedLicenseDetails.Set(reset: false);
            }

            return (true, "Success! Enabled items for '" + packName + "' are now using free units, and their tokens have been released.");
        }

        /// <summary>
        /// Holds every enabled premium unit one at a time, in the config's expiry order, with
        /// reason LicenseExpiry. It then archives all of this config's token transactions.
        /// </summary>
        private void OnLicenseExpiry()
        {
            Log.Info($"Invoked for {packName} ({CostableEntityType.Name})");

            var entityNames = new List<string>();

            foreach (var entity in EnumeratePremiumEntities(
                () => true,
                () => 1,
                MonitoringEntityConfig.Get(CostableEntityType).EnumerateExpiryOrder().ToList()))
            {
                var e = entity;
                CostableEntityLicenser.OnHold(ref e, CostingOnHoldReason.LicenseExpiry, true);
                entityNames.Add(e.Name);
            }

            if(entityNames.Count > 0)
                AddNotificationEntryForSuperAdmin(entityNames);

            TokenTransaction.ArchiveAll(MonitoringEntityConfigId);
        }
        
        /// <summary>
        /// Runs only when a free unit is available. It re-enables entities held for
        /// LicenseUnavailable or LicenseExpiry (only tracked ones for monitoring types), oldest
        /// first. Batches use the remaining free-plus-trial capacity, or 1000 for unlimited trial
        /// units, capped at 1000. With a limit of 5 and 2 free units in use, batches of 3 are
        /// fetched. A full batch triggers another pass with the limit recomputed, and a limit of 0
        /// stops the loop.
        /// </summary>
        private void OnTrialExtend()
        {
            Log.Info($"Invoked for {packName} ({CostableEntityType.Name})");

            if (CostableEntityLicenser.IsFreeUnitAvailable(CostableEntityType.FullName))
            {
                IList<ICostableEntity> entities;
                int limit;
                const int maxResultCount = 1000;
                var onHoldByLicenseUnavailableCriterion = Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int)CostingStatus.OnHold && (e.CostingOnHoldReason == (int)CostingOnHoldReason.LicenseUnavailable || e.CostingOnHoldReason == (int)CostingOnHoldReason.LicenseExpiry));
                var onHoldByLicenseUnavailableCriterion4Monitoring = typeof(IMonitoringEntity).IsAssignableFrom(CostableEntityType) ? Restrictions.And(onHoldByLicenseUnavailableCriterion, Restrictions.Where<IMonitoringEntity>(e => e.IsUnderTracking)) : onHoldByLicenseUnavailableCriterion;

                do
                {
                    limit = HasUnlimitedTrialUnits
                        ? maxResultCount
                        : GetFreeAndTrialLimit() - CostableEntityLicenser.GetFreeUnitsCountForType(CostableEntityType);
                    limit = limit < maxResultCount ? limit : maxResultCount;

                    if (limit == 0)
                        break;

                    using (var session = DBService.GetSession(false))
                    {
                        entities = session.CreateCriteria(CostableEntityType)
                            .Add(onHoldByLicenseUnavailableCriterion4Monitoring)
                            .AddOrder(Order.Asc(Projections.Property<ICostableEntity>(m => m.LicenseModifiedDateTime)))
                            .SetMaxResults(limit)
                            .List<ICostableEntity>();
                    }

                    foreach (var entity in entities)
                    {
                        var e = entity;
                        CostableEntityLicenser.Enable(ref e);
                    }
                } while (entities.Count == limit);
            }

            Log.Info("OnTrialExtend Executed for AddOn => " + packName);
        }
        
        /// <summary>
        /// Re-enables held entities of every add-on that can consume tokens, but only when
        /// CanAutoEnableAddOns says the balance covers all of them together. Otherwise nothing is
        /// enabled and the reason is logged.
        /// </summary>
        private static void OnTokensIncreased()
        {
            Log.Info("INVOKED");

            var addOns = CostableEntityLicenser.GetAddOns();
            var selectedAddOns = addOns.Where(a => a.Value.CanConsumeTokens).Select(a => a.Key).ToArray();
                
            Log.Info("SELECTED ADDONS TO CHECK AUTO ENABLE: " + selectedAddOns.ToJsonString());
            
            var (canAutoEnable, remainingTokens, reason, _) = CanAutoEnableAddOns(selectedAddOns);
            
            Log.Info($"Response from {nameof(CanAutoEnableAddOns)} => {nameof(canAutoEnable)}: {canAutoEnable} | {nameof(remainingTokens)}: {remainingTokens} | {nameof(reason)}: {reason}");
           
            if (canAutoEnable)
            {
                var criteria = Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int)CostingStatus.OnHold &&
                                                                        (e.CostingOnHoldReason == (int)CostingOnHoldReason.LicenseUnavailable ||
                                                                         e.CostingOnHoldReason == (int)CostingOnHoldReason.LicenseExpiry));
            
                foreach (var addOn in selectedAddOns)
                {
                    Log.Info($"Auto enabling entities from {addOns[addOn].packName} (Type: {addOn})");
                    foreach (var entity in DBService.FetchDatabaseItemsForType(addOns[addOn].CostableEntityType, criteria))
                    {
                        var e = (ICostableEntity) entity;
                        Log.Info($"\tAuto enabling entity => {e.Name} ({e.Ids})");
                        CostableEntityLicenser.Enable(ref e);
                    }
                }
            }
            else
                Log.Info("Unable to auto enable addons due to " + reason.FirstCharacterToLower());
        }
        
        /// <summary>
        /// Holds the entity for LicenseUnavailable, then converts premium units to free only under
        /// UtilizeFree's guarded conditions.
        /// </summary>
        private void RevertTokensFromUnusedEntities(ICostableEntity entity)
        {
            CostableEntityLicenser.OnHold(ref entity, CostingOnHoldReason.LicenseUnavailable, true);
            UtilizeFree(true);
        }
        
        /// <summary>
        /// Each of the three revert helpers handles at most one entity per call (top: 1), chosen
        /// from the entities in the given status that have consumed tokens.
        /// </summary>
        private void RevertTokensFromOnHoldEntities()
        {
            Log.Info($"Invoked for {packName} ({CostableEntityType.Name})");
            using (DelegationContext.App)
            {
                foreach (var entity in DBService.FetchDatabaseItemsForType(CostableEntityType, Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int) CostingStatus.OnHold && e.ConsumedTokens > 0), top: 1))
                    RevertTokensFromUnusedEntities((ICostableEntity) entity);
            }
        }

        /// <summary>
        /// Disabled entities go to RevertTokensIfNotEnabled instead of being held again.
        /// </summary>
        private void RevertTokensFromDisabledEntities()
        {
            Log.Info($"Invoked for {packName} ({CostableEntityType.Name})");
            using (DelegationContext.App)
            {
                foreach (var entity in DBService.FetchDatabaseItemsForType(CostableEntityType, Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int) CostingStatus.Disabled && e.ConsumedTokens > 0), top: 1))
                {
                    var e = (ICostableEntity) entity;
                    CostableEntityLicenser.RevertTokensIfNotEnabled(ref e);
                }
            }
        }
        
        private void RevertTokensFromEnabledEntities()
        {
            Log.Info($"Invoked for {packName} ({CostableEntityType.Name})");
            using (DelegationContext.App)
            {
                foreach (var entity in DBService.FetchDatabaseItemsForType(CostableEntityType, Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int) CostingStatus.Enabled && e.ConsumedTokens > 0), top: 1))
                    RevertTokensFromUnusedEntities((ICostableEntity) entity);
            }
        }

        /// <summary>
        /// After reinitializing the licenser, each add-on in turn archives deleted-profile
        /// transactions and reverts tokens from one held and one disabled entity. It then converts
        /// premium units to free where the guard allows and finally tries its one-shot re-enable.
        /// </summary>
        private static void OnRenew()
        {
            Log.Info("Invoked");
            CostableEntityLicenser.Initialize(true);
            
            var addOns = CostableEntityLicenser.GetAddOns().Values;
            foreach (var addOn in addOns)
            {
                Log.Info($"Invoked for {addOn.packName} ({addOn.CostableEntityType.Name})");
                addOn.ArchiveTokenTransactions();
                addOn.RevertTokensFromOnHoldEntities();
                addOn.RevertTokensFromDisabledEntities();
                addOn.UtilizeFree(true);
                addOn.TryEnableOnRenew();
            }
        }
        

        /// <summary>
        /// Acts only when SetCanTryEnableOnRenew was called since the last attempt. The flag is
        /// cleared first, and at most one entity held for LicenseUnavailable is re-enabled.
        /// </summary>
        private void TryEnableOnRenew()
        {
            Log.Info($"Invoked for {packName} ({CostableEntityType.Name})");
            if (!_canTryEnableOnRenew)
            {
                Log.Info("Returning as the _canTryEnableOnRenew is not set");
                return;
            }

            _canTryEnableOnRenew = false;

            using (DelegationContext.App)
            {
                foreach (var entity in DBService.FetchDatabaseItemsForType(CostableEntityType, Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int) CostingStatus.OnHold && e.CostingOnHoldReason == (int) CostingOnHoldReason.LicenseUnavailable), top: 1))
                {
                    var e = (ICostableEntity) entity;
                    CostableEntityLicenser.Enable(ref e);
                }
            }
        }
        
        private static void OnTokensDecreased()
        {
            Log.Info("Invoked");

            if (CostableEntityLicenser.GetAvailableTokens() >= 0)
            {
                Log.Info("Exiting as the AvailableTokens Greater than 0.");
                return;
            }
        }

        /// <summary>
        /// Escalates only while the balance stays negative. It first archives transactions and
        /// reverts from held entities across all add-ons, then from disabled ones and last from
        /// enabled ones. The balance is rechecked between tiers, and each revert helper handles at
        /// most one entity per add-on per tier.
        /// </summary>
        private static void RevertTokensIfAvailableTokensIsNegative()
        {
            Log.Info("Invoked");
            if (CostableEntityLicenser.GetAvailableTokens() < 0)
            {
                //First again try to archive (incase some entities not archived when editionChange called)
                Log.Info("Archiving transactions to be archived and reverting tokens from on-hold entities.");
                foreach (var addOn in CostableEntityLicenser.GetAddOns().Values)
                {
                    addOn.ArchiveTokenTransactions();
                    addOn.RevertTokensFromOnHoldEntities();
                }
                
                //Still negative, So try reverting from Disabled Entities
                if (CostableEntityLicenser.GetAvailableTokens() < 0)
                {
                    Log.Info("Reverting Tokens from Disabled Entities.");
                    foreach (var addOn in CostableEntityLicenser.GetAddOns().Values)
                        addOn.RevertTokensFromDisabledEntities();
                    
                    //Still negative, As now the entities consume token by default, revert from them too.
                    if (CostableEntityLicenser.GetAvailableTokens() < 0)
                    {
                        Log.Info("Reverting Tokens from Enabled Entities.");
                        foreach (var addOn in CostableEntityLicenser.GetAddOns().Values)
                            addOn.RevertTokensFromEnabledEntities();
                    }
                }
            }
        }

        /// <summary>
        /// An add-on with neither an active trial nor an active pack is deactivated and skips the
        /// recalculation. Otherwise up to 1000 enabled premium entities get their RequiredTokens
        /// recomputed first. Consumed tokens are then updated one entity at a time, in
        /// premium-to-free conversion order, for those with non-zero RequiredTokens.
        /// </summary>
        private void OnEditionChange()
        {
            Log.Info($"Invoked for {packName} ({CostableEntityType.Name})");
            
            if (!hasActiveTrial && !isInActivePack)
            {
                Log.Info($"Deactivating " + packName + " as it not in active pack!");
                Deactivate();
                return;
            }

            using (DelegationContext.App)
            {
                //Update RequiredTokens for all premium entities as it depends on addon pack and edition.
                foreach (var entity in DBService.FetchDatabaseItemsForType(CostableEntityType, 
                    Restrictions.Where<ICostableEntity>(e => e.CostingStatus == (int) CostingStatus.Enabled && !e.IsFreeUnit), top: 1000))
                {
                    var e = (ICostableEntity) entity;
                    CostableEntityLicenser.ComputeAndUpdateTotalTokensRequired(ref e, true);
                }
            }
            

            //Re-compute the consumed tokens
            var customExpiryOrder = MonitoringEntityConfig.Get(CostableEntityType).EnumerateOrderToConvertPremiumToFree().ToList(); 
            var restriction = Restrictions.Where<ICostableEntity>(e => e.RequiredTokens != 0);
            foreach (var entity in EnumeratePremiumEntities(() => true, () => 1, customExpiryOrder, restriction))
            {
                var e = entity;
                CostableEntityLicenser.UpdateConsumedTokens(ref e);
            }
        }
        /// <summary>
        /// OrderBy on a bool puts false first, so add-ons without an active trial or pack are
        /// handled, and deactivated, before the others recompute their tokens.
        /// </summary>
        private static void TriggerOnEditionChangeForAllAddOns()
        {
            Log.Info("Invoked");
            foreach (var addOn in CostableEntityLicenser.GetAddOns().Values.OrderBy(x => x.hasActiveTrial || x.isInActivePack))
                addOn.OnEditionChange();
        }

        /// <summary>
        /// Holds up to 1000 enabled entities of this type, free or premium, for LicenseUnavailable,
        /// and sends a notification when any were held.
        /// </summary>
        private void Deactivate() 
        {
            Log.Info($"Invoked for {packName} ({CostableEntityType.Name})");

            var entityNames = new List<string>();
            foreach (var entity in DBService.FetchDatabaseItemsForType(CostableEntityType, 
                Restrictions.Eq("CostingStatus", (int)CostingStatus.Enabled),
                top: 1000))
            {
                var e = (ICostableEntity)entity;
                CostableEntityLicenser.OnHold(ref e, CostingOnHoldReason.LicenseUnavailable, true);
                entityNames.Add(e.Name);
            }
            
            if(entityNames.Count > 0)
                AddNotificationEntryForSuperAdmin(entityNames);
            
            Log.Info("Deactivated addon => " + packName);
        }

        //Other methods
        private void UtilizeFree(bool onlyIfPremiumUnitsLessThanOrEqualsFreeUnitsAvailable = false)
        {
            Log.Info($"Invoked for {packName} ({CostableEntityType.Name})");
            
            // With the guard flag, conversion runs only when no free units are in use and the
            // count of entities with consumed tokens is within the free limit. Three premium
            // units, a limit of 5 and 0 free units proceed; any free unit in use returns early.
            if (onlyIfPremiumUnitsLessThanOrEqualsFreeUnitsAvailable)
            {
                var premiumUnits = EntityHelper.GetCountForType(CostableEntityType, Restrictions.Where<ICostableEntity>(e => e.ConsumedTokens > 0));
                var freeLimit = GetFreeLimit();
                var freeUnitsAvailable = CostableEntityLicenser.GetFreeUnitsCountForType(CostableEntityType);
                
                Log.Info($"Entity Type => {CostableEntityType.FullName} | Premium Units => {premiumUnits} | Free Limit => {freeLimit} | Free Units => {freeUnitsAvailable}");
                
                if(premiumUnits > freeLimit || freeUnitsAvailable != 0)
                {
                    Log.Info("Returing as the premium units greater than free limit or free units not equals 0");
                    return;
                }
            }
            
            // Converts enabled premium units to free, in the config's premium-to-free order, while
            // the free units in use stay below the free-plus-trial limit or an unlimited trial is
            // active. The batch size is the remaining capacity, which the enumerator caps at 5.
            Func<bool> whileCondition = () => 
                (hasActiveTrial && HasUnlimitedTrialUnits) || CostableEntityLicenser.GetFreeUnitsCountForType(CostableEntityType) < GetFreeAndTrialLimit();
            Func<int> getMaxResultCount = () => GetFreeAndTrialLimit() - CostableEntityLicenser.GetFreeUnitsCountForType(CostableEntityType);
            var customExpiryOrder = MonitoringEntityConfig.Get(CostableEntityType).EnumerateOrderToConvertPremiumToFree().ToList(); 

            foreach (var entity in EnumeratePremiumEntities(whileCondition, getMaxResultCount, customExpiryOrder))
            {
                var e = entity;
                CostableEntityLicenser.ConvertToFree(ref e);
            }
        }

        /// <summary>
        /// Accounts map to microservice 1. Other types resolve the microservice from their scope
        /// type, read from the scope cache when the config disables scopes. Nothing is sent without
        /// a mail identifier or when the id resolves to 0. Entity names are grouped under this
        /// add-on's id.
        /// </summary>
        private void AddNotificationEntryForSuperAdmin(List<string> entityNames)
        {
            var config = MonitoringEntityConfig.Get(CostableEntityType);
            var microserviceId = 0;

            if (CostableEntityType == typeof(Authentication.Account))
                microserviceId = 1;
            else if (config.IsScopeDisabled)
            {
                var scopeType = ScopeInfoCache.GetScopeType(CostableEntityType);
                microserviceId = MicroserviceConfigCache.GetMicroserviceIdByScopeType(scopeType);
            }
            else
                microserviceId = MicroserviceConfigCache.GetMicroserviceIdByScopeType(config.scopeType);

            if(!config.MailIntimationIdentifier.IsNullOrEmpty() && microserviceId != 0)
                ExpiryNotificationManager.AddNotificationEntryForSuperAdmin(microserviceId, config.MailIntimationIdentifier, new Dictionary<string, List<string>>() { {id, entityNames} });
        }

        #region IDataSyncObject

        public string id { get; set; }

        /// <summary>
        /// Every profile may receive this object, and Normalize returns it unchanged with
        /// isNormalized false.
        /// </summary>
        public bool CanPush(long profileId)
        {
            return true;
        }

        public IDataSyncObject Normalize(long profileId, out bool isNormalized)
        {
            isNormalized = false;
            return this;
        }
        #endregion

        #region Adv_Wallet_Attributes
        
        /// <summary>
        /// Shared by all instances. The set holds products whose trial expired, added by Refresh,
        /// and the dictionary holds the after-expiry callbacks stored by RegisterAfterExpiryAction.
        /// </summary>
        internal static HashSet<string> TrialExpiredAddOnProducts = new HashSet<string>();
        private static Dictionary<string, Action> _afterExpiryActions = new Dictionary<string, Action>();

        /// <summary>
        /// Creates any missing inner dictionary for the scope type and keeps existing ones, so
        /// repeated calls are harmless.
        /// </summary>
        private void InitializeStatsIfNot(int scopeType)
        {
            if (!AllocatedTokens.ContainsKey(scopeType)) AllocatedTokens[scopeType] = new Dictionary<int, float>();
            if (!ConsumedTokens.ContainsKey(scopeType)) ConsumedTokens[scopeType] = new Dictionary<int, float>();
            if (!AvailableTokens.ContainsKey(scopeType)) AvailableTokens[scopeType] = new Dictionary<int, float>();
            if (!RequiredTokens.ContainsKey(scopeType)) RequiredTokens[scopeType] = new Dictionary<int, float>();
            if (!EnabledEntities.ContainsKey(scopeType)) EnabledEntities[scopeType] = new Dictionary<int, int>();
            if (!OnHoldEntities.ContainsKey(scopeType)) OnHoldEntities[scopeType] = new Dictionary<int, int>();
            if (!DisabledEntities.ContainsKey(scopeType)) DisabledEntities[scopeType] = new Dictionary<int, int>();
            if (!TrackingEntities.ContainsKey(scopeType)) TrackingEntities[scopeType] = new Dictionary<int, int>();
            if (!HasAllocatedTokens.ContainsKey(scopeType)) HasAllocatedTokens[scopeType] = new Dictionary<int, bool>();
        }

        /// <summary>
        /// Recomputes one scope's figures from the database; without a profile, it targets scope
        /// type 0, scope id 0. Monitoring types count only tracked entities and, unless their
        /// config disables scopes, only the profile's scope. TrackingEntities is the sum of the
        /// three status counts. AvailableTokens is refreshed only where an allocation exists: 100
        /// allocated and 40 consumed gives 60. The scope type's dictionaries must already exist.
        /// </summary>
        public void UpdateStats(ICostableEntityProfile profile = null)
        {
            var scopeType = 0;
            var scopeId = 0;
            if (profile != null)
            {
                scopeType = profile.ScopeType;
                scopeId = profile.ScopeId;
            }

            var scopeCriteria = new Conjunction();
            if (typeof(IMonitoringEntity).IsAssignableFrom(CostableEntityType))
            {
                if(!MonitoringEntityConfig.Get(CostableEntityType).IsScopeDisabled) 
                {
                    scopeCriteria.Add(Restrictions.Eq("ScopeType", profile.ScopeType));
                    scopeCriteria.Add(Restrictions.Eq("ScopeId", profile.ScopeId));
                }
                    
                scopeCriteria.Add(Restrictions.Eq("IsUnderTracking", true));
            }

            // Consumed tokens are queried by scope type and id directly, while required tokens and
            // the counts use the criteria built above.
            ConsumedTokens[scopeType][scopeId] = CostableEntityHelper.GetTotalConsumedTokensForType(CostableEntityType, scopeType, scopeId);
            RequiredTokens[scopeType][scopeId] = CostableEntityHelper.GetRequiredTokensForType(CostableEntityType, scopeCriteria);

            EnabledEntities[scopeType][scopeId] = EntityHelper.GetCountForType(CostableEntityType, Restrictions.And(scopeCriteria, Restrictions.Eq("CostingStatus", (int) CostingStatus.Enabled)));
            OnHoldEntities[scopeType][scopeId] = EntityHelper.GetCountForType(CostableEntityType, Restrictions.And(scopeCriteria, Restrictions.Eq("CostingStatus", (int) CostingStatus.OnHold)));
            DisabledEntities[scopeType][scopeId] = EntityHelper.GetCountForType(CostableEntityType, Restrictions.And(scopeCriteria, Restrictions.Eq("CostingStatus", (int) CostingStatus.Disabled)));
            TrackingEntities[scopeType][scopeId] = EnabledEntities[scopeType][scopeId] + OnHoldEntities[scopeType][scopeId] + DisabledEntities[scopeType][scopeId];

            if (AllocatedTokens[scopeType].ContainsKey(scopeId))
                AvailableTokens[scopeType][scopeId] = AllocatedTokens[scopeType][scopeId] - ConsumedTokens[scopeType][scopeId];
            
            LastStatComputationDateTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Adjusts counts on a status change, where 1 is enabled, 0 disabled and 2 on hold. Moving
        /// from 2 to 1 adds one enabled and removes one on hold, leaving TrackingEntities
        /// unchanged. Other codes leave the counts alone, and the whole update runs inside
        /// ExceptionUtil.Try.
        /// </summary>
        public void UpdateStats(int scopeType, int scopeId, int curStatus, int prevStatus)
        {
            ExceptionUtil.Try(() =>
            {
                switch (curStatus)
                {
                    case 1: EnabledEntities[scopeType][scopeId]++; break;
                    case 0: DisabledEntities[scopeType][scopeId]++; break;
                    case 2: OnHoldEntities[scopeType][scopeId]++; break;
                }

                switch (prevStatus)
                {
                    case 1: EnabledEntities[scopeType][scopeId]--; break;
                    case 0: DisabledEntities[scopeType][scopeId]--; break;
                    case 2: OnHoldEntities[scopeType][scopeId]--; break;
                }

                TrackingEntities[scopeType][scopeId] = EnabledEntities[scopeType][scopeId] + OnHoldEntities[scopeType][scopeId] + DisabledEntities[scopeType][scopeId];
            });
        }
        
        /// <summary>
        /// Sums every value across all scope types and scope ids; null or empty input gives 0. The
        /// float overload below works the same way.
        /// </summary>
        private static int GetTotal(Dictionary<int, Dictionary<int, int>> stat)
        {
            var total = 0;
            if (stat != null && stat.Count > 0)
            {
                foreach (var scopeType in stat.Keys)
                {
                    foreach (var scopeId in stat[scopeType].Keys)
                        total += stat[scopeType][scopeId];
                }
            }
            
            return total;
        }
        
        private static float GetTotal(Dictionary<int, Dictionary<int, float>> stat)
        {
            var total = 0f;
            if (stat != null && stat.Count > 0)
            {
                foreach (var scopeType in stat.Keys)
                {
                    foreach (var scopeId in stat[scopeType].Keys)
                        total += stat[scopeType][scopeId];
                }
            }
            
            return total;
        }
        
        /// <summary>
        /// Estimates the tokens needed to keep current free and trial units enabled as paid units.
        /// Normally only units beyond freeLimit count: 8 units with freeLimit 3 gives 5. With
        /// InvalidateFreeOnExceed and more units than freeLimit, all 8 count. Each counted unit
        /// costs the edition's per-unit price, plus the costable-property tokens of that many
        /// enabled free entities in expiry order (newest first by default). A count of 0 or less
        /// yields 0.
        /// </summary>
        public float GetTotalRequiredTokensToEnableTrialEntities(int edition)
        {
            var freeEntitiesCount = !InvalidateFreeOnExceed || FreeAndTrialUnitsCount <= freeLimit
                ? FreeAndTrialUnitsCount - freeLimit
                : FreeAndTrialUnitsCount;

            var requiredToken = 0f;

            if (freeEntitiesCount > 0)
            {
                requiredToken = freeEntitiesCount * CostableEntityLicenser.GetTokensPerUnitByEdition(CostableEntityType.FullName, edition);
                
                var orders = new List<Order>();
                var customExpiryOrder = MonitoringEntityConfig.Get(CostableEntityType).EnumerateExpiryOrder().ToList();

                if (customExpiryOrder.Count > 0)
                {
                    foreach (var order in customExpiryOrder)
                        orders.Add(order);
                }
                else
                    orders.Add(Order.Desc(Projections.Property<ICostableEntity>(e => e.LicenseModifiedDateTime)));

                var count = 0;
                foreach (var entity in DBService.FetchDatabaseItemsForType(CostableEntityType, 
                             Restrictions.Where<ICostableEntity>(e => (e.CostingStatus == (int)CostingStatus.Enabled) && e.IsFreeUnit), orders))
                {
                    requiredToken += CostableEntityManager.GetRequiredTokensForCostableProperty((ICostableEntity) entity);
                    if (++count == freeEntitiesCount) 
                        break;
                }
            }

            return requiredToken;
        }
        
        #endregion
    }
}
