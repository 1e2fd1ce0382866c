/*
 * Models one licensable pack: its display text, trial window, purchased-license state, and the
 * callbacks run on activation, renewal, expiry, trial extension, upgrade and downgrade. Each
 * parameterised constructor registers the instance in a static name-keyed dictionary. Trial dates
 * are stored in ProductSettings, either in a "trialInfo" custom property or in a per-product trial
 * config. Refresh compares the stored dates and licenseEndDate with the current UTC time, updates
 * the state flags and raises pending-execute flags when a state changes. Each Execute method
 * except ExecuteRefreshHook runs its callback only while its flag is raised, so Refresh or
 * clearLicenseDetails must run first for a transition to fire.
 */
using System.Collections.Generic;
using System;
using Newtonsoft.Json;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ProductCore.Essentials.License
{
    public class LicenseComponent
    {
        /// <summary>
        /// Shared registry of packs by packName. Constructors assign through the indexer rather
        /// than Add, so a second instance with the same name replaces the first instead of
        /// throwing.
        /// </summary>
        public static Dictionary<String, LicenseComponent> ItemByName = new Dictionary<String, LicenseComponent>();

        public string productName { get; set; }
        public string packName { get; set; }
        public string packDisplayName { get; set; }
        public string text { get; set; }
        public string textSingularName { get; set; }
        public string iconClassName { get; set; }
        public string suffixTextSingular { get; set; }
        public string suffixTextPlural { get; set; }
        public DateTime startDate { get; set; }
        public DateTime endDate { get; set; }
        /// <summary>
        /// Reports a full 15 days while the trial is not expired and has no end date yet. For a
        /// future endDate it gives whole days left, truncated: an end 3 days 20 hours away gives 3.
        /// Otherwise it gives 0. The empty setter discards any assigned value.
        /// </summary>
        public int trialRemainingDays { get => !expired && endDate == default ? 15 : !expired && endDate >= DateTime.UtcNow ? (endDate - DateTime.UtcNow).Days : 0; set { } }
        /// <summary>
        /// Fixed at 15. The empty setter means an assigned or deserialized value never changes it.
        /// </summary>
        public int totalTrialDays { get => 15; set { } }
        public bool activated { get; set; }
        public bool expired { get; set; }
        /// <summary>
        /// True only while a trial has been started, has not passed its end date, and the pack is
        /// marked active.
        /// </summary>
        public bool hasActiveTrial => this.activated && !this.expired && this.isActive;
        public int freeLimit { get; set; }
        public int usedQuantity { get; set; }
        public int toPurchaseQuantity { get; set; }
        public bool isLicensed { get; set; }
        public DateTime licenseEndDate { get; set; }
        public int purchasedQuantity { get; set; }
        /// <summary>
        /// Only quantities above 1 use the plural text, so both 0 and 1 are paired with
        /// textSingularName. toPurchaseQuantityText below follows the same rule.
        /// </summary>
        public string purchasedQuantityText { get => purchasedQuantity > 1 ? $"{purchasedQuantity} {this.text}" : $"{purchasedQuantity} {this.textSingularName}"; }
        public string toPurchaseQuantityText { get => toPurchaseQuantity > 1 ? $"{toPurchaseQuantity} {this.text}" : $"{toPurchaseQuantity} {this.textSingularName}"; }
        /// <summary>
        /// Tracks expiry of the purchased license (licenseEndDate), separate from expired, which
        /// Refresh uses for the trial window.
        /// </summary>
        public bool isExpired { get; set; }
        public bool isActive { get; set; }
        public bool isFree { get; set; }
        public LicenseEdition edition { get; set; }
        public List<string> inclusivePacks { get; set; }
        public List<AddOn> addOns { get; set; }
        public bool hasAddOn => addOns != null && addOns.Count > 0;
        /// <summary>
        /// Stays None unless set by the capability constructor or SetPackType. Any other value
        /// makes StartTrialV2 record an edition entry for the pack.
        /// </summary>
        public PackCapability packType { get; set; } = PackCapability.None;
        public bool isCapabilityPack => packType != PackCapability.None;
        public string usageFactor { get; set; }
        public bool isForceExtendedTrial { get; set; }
        /// <summary>
        /// Filled by StartTrialV2 with "startTime" and "startBy" when a trial start was initiated
        /// automatically. Refresh clears it once the trial is over.
        /// </summary>
        public Dictionary<string, object> autoTrialActivation {
            get;
            set;
        }


        /// <summary>
        /// Sub-features keyed by their own packName, filled by IncludeSubFeatures.
        /// </summary>
        public Dictionary<string, FeaturePack> FeatureIncludes = new Dictionary<string, FeaturePack>();

        /// <summary>
        /// JsonProperty lets Newtonsoft serialize these protected flags, so a pending callback run
        /// survives a serialize and deserialize round trip.
        /// </summary>
        [JsonProperty]
        protected bool executeOnExpiry { get; set; }
        [JsonProperty]
        protected bool executeOnTrialExtend { get; set; }
        [JsonProperty]
        protected bool executeOnUpgrade { get; set; }
        [JsonProperty]
        protected bool executeOnDowngrade { get; set; }
        [JsonProperty]
        protected bool executeOnTrialExpiry { get; set; }

        /// <summary>
        /// Read-only accessors. The expiry, trial-expiry and trial-extend flags can only be raised
        /// inside this class, while upgrade and downgrade can also be set from outside.
        /// </summary>
        public bool GetExecuteOnExpiryFlag() => this.executeOnExpiry;
        public bool GetExecuteOnTrialExpiryFlag() => this.executeOnTrialExpiry;
        public bool GetOnTrialExtendFlag() => this.executeOnTrialExtend;
        public bool GetExecuteOnUpgrade() => this.executeOnUpgrade;
        public bool GetExecuteOnDowngrade() => this.executeOnDowngrade;
        public void SetExecuteOnUpgrade(bool value) => this.executeOnUpgrade = value;
        public void SetExecuteOnDowngrade(bool value) => this.executeOnDowngrade = value;

        /// <summary>
        /// Each hook is called with this instance as its argument, and the returned value is
        /// ignored. These protected fields carry no JsonProperty, so Newtonsoft does not serialize
        /// them by default and they must be supplied again through SetLicenseHooks.
        /// </summary>
        protected Func<Object, Object> onActivate;
        protected Func<Object, Object> onRenew;
        protected Func<Object, Object> onExpiry;
        protected Func<Object, Object> onTrialExtend;
        protected Func<Object, Object> onUpgrade;
        protected Func<Object, Object> onDowngrade;
        /// <summary>
        /// Registers nothing in ItemByName and leaves every hook null.
        /// </summary>
        public LicenseComponent()
        {

        }
        /// <summary>
        /// Registers the pack with all six hooks set. edition defaults to Trial and freeLimit to 0.
        /// </summary>
        public LicenseComponent(string packName, Func<Object, Object> onActivate, Func<Object, Object> onExpiry,
                                Func<Object, Object> onRenew, Func<Object, Object> onTrialExtend,
                                Func<Object, Object> onUpgrade, Func<Object, Object> onDowngrade, LicenseEdition edition = LicenseEdition.Trial,
                               int freeLimit = 0, List<String> inclusivePacks = null)
        {
            this.packName = packName;
            this.onActivate = onActivate;
            this.onRenew = onRenew;
            this.onExpiry = onExpiry;
            this.onTrialExtend = onTrialExtend;
            this.onUpgrade = onUpgrade;
            this.onDowngrade = onDowngrade;
            this.freeLimit = freeLimit;
            this.edition = edition;
            this.inclusivePacks = inclusivePacks;

            LicenseComponent.ItemByName[packName] = this;
        }
        /// <summary>
        /// Sets only display data and does not set hooks. Until SetLicenseHooks is called, any
        /// Execute method that reaches its Invoke throws NullReferenceException, which is caught
        /// and logged.
        /// </summary>
        public LicenseComponent(string packName, string packDisplayName, string text, string textSingularName, LicenseEdition edition,
                              string suffixTextSingular, string suffixTextPlural, string iconClassName,
                              int freeLimit = 0, List<String> inclusivePacks = null)
        {
            this.packName = packName;
            this.packDisplayName = packDisplayName;
            this.text = text;
            this.textSingularName = textSingularName;
            this.edition = edition;
            this.suffixTextSingular = suffixTextSingular;
            this.suffixTextPlural = suffixTextPlural;
            this.iconClassName = iconClassName;
            this.freeLimit = freeLimit;
            this.inclusivePacks = inclusivePacks;

            LicenseComponent.ItemByName[packName] = this;
        }

        /// <summary>
        /// Builds a capability pack with its usage factor and free marker. Hooks, edition and
        /// freeLimit keep their defaults.
        /// </summary>
        public LicenseComponent(string packName, string packDisplayName, PackCapability packType, string usageFactor, string text, bool isFree)
        {
            this.packName = packName;
            this.packDisplayName = packDisplayName;
            this.packType = packType;
            this.usageFactor = usageFactor;
            this.text = text;
            this.isFree = isFree;

            LicenseComponent.ItemByName[packName] = this;
        }
        /// <summary>
        /// Replaces all six hooks at once. A null argument clears that hook. The argument order
        /// puts onExpiry before onRenew, matching the hook constructor.
        /// </summary>
        public void SetLicenseHooks(Func<Object, Object> onActivate, Func<Object, Object> onExpiry,
                                Func<Object, Object> onRenew,  Func<Object, Object> onTrialExtend,
                                Func<Object, Object> onUpgrade, Func<Object, Object> onDowngrade)
        {
            this.onActivate = onActivate;
            this.onRenew = onRenew;
            this.onExpiry = onExpiry;
            this.onTrialExtend = onTrialExtend;
            this.onUpgrade = onUpgrade;
            this.onDowngrade = onDowngrade;
        }

        public void SetPackType(PackCapability type)
        {
            this.packType = type;
        }

        /// <summary>
        /// Maps an edition key with case-sensitive string equality. Anything unmatched, including
        /// null or "ProPack", falls through to Enterprise. For example, "proPack" gives Pro and
        /// "Trial" gives Trial.
        /// </summary>
        public void SetLicenseEdition(String activeEdition)
        {
            try
            {
                LicenseEdition edition = LicenseEdition.Enterprise;
                if (activeEdition == "standardPack")
                {
                    edition = LicenseEdition.Standard;
                }
                else if (activeEdition == "proPack")
                {
                    edition = LicenseEdition.Pro;
                }
                else if (activeEdition == "proPlusPack")
                {
                    edition = LicenseEdition.ProPlus;
                }
                else if (activeEdition == "Trial")
                {
                    edition = LicenseEdition.Trial;
                }

                this.edition = edition;

                Log.Info($"License Edition Updated in License Component {edition} - {activeEdition}");
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }
        }

        /// <summary>
        /// A null list is ignored.
        /// </summary>
        public void IncludeSubFeatures(List<FeaturePack> subFeatures)
        {
            try
            {
                if(subFeatures!=null)
                {
                    foreach (FeaturePack feature in subFeatures)
                    {
                        // Add throws on a duplicate packName. The catch logs it and skips the
                        // remaining features, while those already added stay in place.
                        FeatureIncludes.Add(feature.packName, feature);
                    }
                }
            
            }catch (Exception exc)
            {
                Log.Exception(exc);
            }
        }

        /// <summary>
        /// Starts a fixed 15-day trial recorded in the "trialInfo" custom property. Once a pack has
        /// an entry, it is not restarted unless forceStart is true. Exceptions are logged and then
        /// rethrown to the caller.
        /// </summary>
        public void StartTrial(bool forceStart=false)
        {
            try
            {
                // Converts the stored property to JSON and back to get a typed pack-to-dates map.
                // A missing property gives an empty map.
                var trialInfo = (ProductSettings.GetCustomProperty("trialInfo")?.ToJsonString())?.DeserializeFromJson<Dictionary<string, List<DateTime>>>() ?? new Dictionary<string, List<DateTime>>();
                if (forceStart || !trialInfo.ContainsKey(packName))
                {
                    startDate = DateTime.UtcNow;
                    endDate = startDate.AddDays(15);
                    activated = true;
                    isActive = true;
                    // Stores the dates as [start, end]. Refresh and the update methods read index
                    // 0 as the start and index 1 as the end.
                    trialInfo[packName] = new List<DateTime>() { startDate, endDate };
                    ProductSettings.SetCustomProperty("trialInfo", trialInfo);

                    Log.Info($" TRIAL for {packName} activated start date:{trialInfo[packName].ToJsonString()}");
                    // Recomputation runs only after the new trial has been persisted.
                    ComputedLicenseDetails.Set();
                }
            }
            catch (Exception exc)
            {
                Log.Exception(exc, "Pack:"+ packDisplayName); throw;
            }
        }
        /// <summary>
        /// Product-scoped trial start with a configurable length. For example, daysToExtend 30 sets
        /// endDate 30 days after the current UTC time. Retired packs are skipped, and errors are
        /// logged and rethrown.
        /// </summary>
        public void StartTrialV2(bool forceStart=false, int activationPackId = 0, int daysToExtend=15)
        {
            try
            {
                // Returns before any settings are read or written.
                if (isRemovedOldLCs()) { Log.Info("Process stopped as " + packName +" is not available now."); return; }

                // A missing product config is replaced by an empty one, so the lookups below never
                // see a null config.
                ProductSettingsTrialConfig trialConfigInfo = ProductSettings.GetTrialConfig(productName) ?? new ProductSettingsTrialConfig(new Dictionary<string, List<DateTime>>());

                // The edition entry is added whenever a capability pack lacks one, but it is
                // persisted only if a trial actually starts below. An activationPackId of 0 is
                // stored as 99.
                if (!trialConfigInfo.trialPacksEdition.ContainsKey(packName) && isCapabilityPack) {
                    activationPackId = (activationPackId == 0) ? 99 : activationPackId;
                    trialConfigInfo.trialPacksEdition.Add(packName, activationPackId);
                }
                Dictionary<string, List<DateTime>> trialInfo = trialConfigInfo.trialInfo;
                if (forceStart || !trialInfo.ContainsKey(packName))
                {
                    startDate = DateTime.UtcNow;
                    endDate = startDate.AddDays(daysToExtend);
                    activated = true;
                    isActive = true;
                    // The ContainsKey check keeps Add from throwing when forceStart restarts an
                    // existing trial. In that case the existing entry is overwritten instead.
                    if(!trialInfo.ContainsKey(packName)) trialInfo.Add(packName, new List<DateTime>() { startDate, endDate });
                    else trialInfo[packName] = new List<DateTime>() { startDate, endDate };
                    trialConfigInfo.trialInfo = trialInfo;
                    ProductSettings.UpdateTrialInfo(productName, trialConfigInfo);

                    // Records whether this start was forced. An unforced start sets it back to
                    // false.
                    isForceExtendedTrial = forceStart;
                    // The initiator is used once. It is copied into autoTrialActivation and reset
                    // to "", so a later trial start is not credited to it.
                    if(ComputedLicenseDetails.autoTrialInitiatedBy != "")
                    {
                        autoTrialActivation = new Dictionary<string, object>
                        {
                            { "startTime", startDate },
                            { "startBy", ComputedLicenseDetails.autoTrialInitiatedBy }
                        };
                        ComputedLicenseDetails.autoTrialInitiatedBy = "";                        
                    }

                    Log.Info($" TRIAL for {productName} -> {packName} activated start date:{trialInfo[packName].ToJsonString()}");
                    // needRecompute is raised before Set is called.
                    ComputedLicenseDetails.needRecompute = true;
                    ComputedLicenseDetails.Set();
                }
            }
            catch (Exception exc)
            {
                Log.Exception(exc, "Pack:" + packDisplayName); throw;
            }
        }

        /// <summary>
        /// Packs on this fixed name list are treated as retired. StartTrialV2 and Refresh return
        /// early for them.
        /// </summary>
        private Boolean isRemovedOldLCs()
        {
            List<string> removedOldPacks = new List<string>() { "adminPack", "adminPackPro", "tenantPack", "tenantPackPro", "reportPack", "reportPackPro", "auditPack", "auditPackPro" };
            if (removedOldPacks.Contains(packName)) return true;
            return false;
        }

        /// <summary>
        /// Rebuilds trial and license state from persisted settings, raising one-shot flags on
        /// changes. A null productName is looked up as "O365". Errors are logged and rethrown.
        /// </summary>
        public virtual void Refresh()
        {
            try
            {
                if (isRemovedOldLCs()) { Log.Info("Refresh stopped as " + packName +" is not available now."); return; }
                string prodName = (productName == null) ? "O365" : productName;
                ProductSettingsTrialConfig iConfig = ProductSettings.GetTrialConfig(prodName);

                // Re-reads the config through JSON. A missing config gives an empty trial map,
                // which is treated as no trial.
                ProductSettingsTrialConfig trialConfigInfo = iConfig?.ToJsonString()?.DeserializeFromJson<ProductSettingsTrialConfig>(true) ?? new ProductSettingsTrialConfig(new Dictionary<string, List<DateTime>>());
                Dictionary<string, List<DateTime>> trialInfo = trialConfigInfo.trialInfo;
                if (trialInfo.ContainsKey(packName))
                {
                    activated = true;
                    startDate = trialInfo[packName][0];
                    endDate = trialInfo[packName][1];
                    // A strict comparison, so an endDate equal to the current time still counts as
                    // running.
                    bool trialOver = endDate < DateTime.UtcNow;
                    if (!expired && trialOver)
                    {
                        Log.Info(packName + " Trial expired flag set to run");
                        executeOnTrialExpiry = true;
                        ComputedLicenseDetails.needRecompute = true;
                    }
                    else if (expired && !trialOver)
                    {
                        Log.Info(packName + " Trial extend flag set to run");
                        executeOnTrialExtend = true;
                        ComputedLicenseDetails.needRecompute = true;
                    }


                    if (trialOver) { expired = true; isActive = false; clearAutoTrialActivationInfo(); }
                    else { expired = false; isActive = true; }
                }
                else
                {
                    // No trial record means not started. All trial flags are reset and no callback
                    // flag is raised.
                    activated = false; expired = false;  isActive = false;
                }


                // A default licenseEndDate means there is no purchase. Otherwise the license is
                // over once its end date is earlier than the current time.
                if (licenseEndDate != default)
                {
                    bool licenseOver = licenseEndDate < DateTime.UtcNow;
                    if (licenseOver)
                    {
                        // isExpired holds the previous state, so executeOnExpiry is raised only on
                        // the first Refresh after the license runs out.
                        if (!isExpired)
                        {
                            Log.Info((string)$"{packName} executeOnExpiry flag set");
                            if(executeOnExpiry) {
                                Log.Error((string)$"{packName} TODO - Need to verify this executeOnExpiry flag is necessary. As we might have enabled that flag in clearLicenseDetails");
                            }
                            executeOnExpiry = true;
                        }
                        isExpired = true;
                        isLicensed = false;
                    }
                    else { isActive = isLicensed = true; if (isExpired) isExpired = false; }
                }
                else { isLicensed = false; isExpired = false; }

            }
            catch (Exception exc)
            {
                Log.Exception(exc, "Pack:" + packDisplayName); throw;
            }
        }

        /// <summary>
        /// Runs onActivate like ExecuteOnActivate but leaves isExpired unchanged, and logs errors
        /// without the pack name.
        /// </summary>
        public void ExecuteRefreshHook()
        {
            try
            {
                this.onActivate.Invoke(this);
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }
        }
        /// <summary>
        /// isExpired is cleared only if the hook returns without throwing.
        /// </summary>
        public void ExecuteOnActivate()
        {
            try
            {
                this.onActivate.Invoke(this);
                isExpired = false;
            }
            catch (Exception exc)
            {
                Log.Exception(exc, "Pack:"+ packDisplayName);
            }
        }

        /// <summary>
        /// Same pattern as ExecuteOnActivate, using the renew hook.
        /// </summary>
        public void ExecuteOnRenew()
        {
            try
            {
                this.onRenew.Invoke(this);
                isExpired = false;
            }
            catch (Exception exc)
            {
                Log.Exception(exc, "Pack:"+ packDisplayName);
            }
        }

        /// <summary>
        /// Handles both the license-expiry and trial-expiry flags. With neither raised, only the
        /// pack named "featurePack" still gets onExpiry. If both are raised, onExpiry can run twice
        /// in one call. Each flag is cleared after its hook returns, so a hook that throws leaves
        /// its flag raised for the next call.
        /// </summary>
        public void ExecuteOnExpiry()
        {
            try
            {
                if (!executeOnExpiry && !executeOnTrialExpiry)
                {
                    if(packName == "featurePack") {
                        this.onExpiry.Invoke(this);
                    }
                    return;
                }
                if (executeOnExpiry)
                {
                    // Equivalent to !activated || expired. The license-expiry hook is held back
                    // while a trial is still running, but isExpired is set and the flag cleared
                    // either way.
                    if (!activated || (activated && expired))
                    {
                        Log.Info($"{packName} license expiry method called and there are no activeTrial is available. hasActiveTrial {hasActiveTrial}");
                        this.onExpiry.Invoke(this);
                    }
                    else
                    {
                        Log.Info(packName + " license expiry method is not called as this has active trial ");
                    }
                    isExpired = true;

                    executeOnExpiry = false;
                }
               
                // The trial-expiry hook always runs when flagged, then the trial is marked
                // expired.
                if (executeOnTrialExpiry)
                {
                    this.onExpiry.Invoke(this);
                    expired = true;
                    executeOnTrialExpiry = false;
                }
                

            }
            catch (Exception exc)
            {
                Log.Exception(exc, "Pack:"+ packDisplayName);
            }
        }

        /// <summary>
        /// Runs only when Refresh has flagged an extension. The flag is cleared after the hook
        /// succeeds.
        /// </summary>
        public void ExecuteOnTrialExtend()
        {
            try
            {
                if(!executeOnTrialExtend) return;
                this.onTrialExtend.Invoke(this);
                executeOnTrialExtend = false;
            }
            catch (Exception exc)
            {
                Log.Exception(exc, "Pack:" + packDisplayName);
            }
        }
        /// <summary>
        /// Flag-gated like the other Execute methods. The flag can be raised externally through
        /// SetExecuteOnUpgrade.
        /// </summary>
        public void ExecuteOnUpgrade()
        {
            try
            {
                if (!executeOnUpgrade) return;
                this.onUpgrade.Invoke(this);
                executeOnUpgrade = false;
            }
            catch (Exception exc)
            {
                Log.Exception(exc, "");
            }
        }


        /// <summary>
        /// Runs when SetExecuteOnDowngrade or clearLicenseDetails(false) raised the flag, and
        /// clears it after the hook succeeds.
        /// </summary>
        public void ExecuteOnDowngrade()
        {
            try
            {
                if (!executeOnDowngrade)return;
                this.onDowngrade.Invoke(this);
                executeOnDowngrade = false;
            }
            catch (Exception exc)
            {
                Log.Exception(exc, "Pack:"+ packDisplayName);
            }
        }
        /// <summary>
        /// Loads trial dates from the "trialInfo" custom property. With no entry it calls Clear,
        /// which also wipes the license state and all pending flags.
        /// </summary>
        public void updateStartEndDateFromProductSettings()
        {
            try
            {
                var trialInfo = (ProductSettings.GetCustomProperty("trialInfo")?.ToJsonString())?.DeserializeFromJson<Dictionary<string, List<DateTime>>>() ?? new Dictionary<string, List<DateTime>>();
                if (trialInfo.ContainsKey(packName))
                {
                    this.startDate = trialInfo[packName][0];
                    this.endDate = trialInfo[packName][1];
                    activated = true;
                }
                else
                {
                    this.Clear();
                }
            }
            catch (Exception exc)
            {
                Log.Exception(exc, "Pack:"+ packDisplayName);
            }
        }

        /// <summary>
        /// Same as above but reads the product trial config for the given productName argument,
        /// which hides the productName property.
        /// </summary>
        public void updateStartEndDateFromProductTrialConfig(string productName)
        {
            try
            {
                ProductSettingsTrialConfig iConfig = ProductSettings.GetTrialConfig(productName);
                ProductSettingsTrialConfig trialConfigInfo = iConfig?.ToJsonString()?.DeserializeFromJson<ProductSettingsTrialConfig>(true) ?? new ProductSettingsTrialConfig(new Dictionary<string, List<DateTime>>());
                Dictionary<string, List<DateTime>> trialInfo = trialConfigInfo.trialInfo;
                if (trialInfo.ContainsKey(packName))
                {
                    this.startDate = trialInfo[packName][0];
                    this.endDate = trialInfo[packName][1];
                    activated = true;
                }
                else
                {
                    this.Clear();
                }
            }
            catch (Exception exc)
            {
                Log.Exception(exc, "Pack:"+ packDisplayName);
            }
        }
        /// <summary>
        /// True only for a purchased license whose end date is strictly in the future. A default
        /// end date never counts.
        /// </summary>
        public Boolean isLicensedAndActive()
        {
            try
            {
                if(this.isLicensed && this.licenseEndDate > DateTime.UtcNow && this.licenseEndDate != default)
                {
                    return true;
                }
            }
            catch (Exception exc)
            {
                Log.Exception(exc);
            }
            return false;
        }

        /// <summary>
        /// Resets dates, state flags and every pending-execute flag, and sets purchasedQuantity to
        /// 0 rather than freeLimit. Hooks, edition, display text and autoTrialActivation are kept.
        /// </summary>
        public void Clear()
        {
            try
            {
                this.startDate = default;
                this.endDate = default;
                this.activated = false;
                this.expired = false;
                this.isLicensed = false;
                this.licenseEndDate = default;
                this.isExpired = false;
                this.isActive = false;
                purchasedQuantity = 0;
                executeOnTrialExpiry = false;
                executeOnTrialExtend = false;
                executeOnExpiry = false;
                executeOnUpgrade = false;
                executeOnDowngrade = false;
            }
            catch (Exception exc)
            {
                Log.Exception(exc, "Pack:"+ packDisplayName);
            }
        }
        /// <summary>
        /// Drops the purchased license, setting the quantity back to freeLimit. If a license
        /// existed, it raises executeOnExpiry when isLicenseExpired is true and executeOnDowngrade
        /// otherwise. The check must come before licenseEndDate is reset. Afterwards Refresh sees a
        /// default end date and raises no second expiry flag.
        /// </summary>
        public void clearLicenseDetails(Boolean isLicenseExpired)
        {
            try
            {
                Log.Info(packName + " clearing license details ");
                if (this.licenseEndDate != default) //Had license (so this might be either edition downgrade, license expiry)
                {
                    Log.Info((string)$"{packName} You have not purchased this component but earlier it had license with endDate : {licenseEndDate}.");
                    if(isLicenseExpired){
                        executeOnExpiry = true;
                        Log.Info(packName + " executeOnExpiry flag set");
                    }else{
                        executeOnDowngrade = true;
                        Log.Info(packName + " executeOnDownGrade flag set. As you have downgraded higher edition to lower edition in the license");
                    }
                }
                this.licenseEndDate = default;
                this.isLicensed = false;
                this.purchasedQuantity = freeLimit;
            }
            catch (Exception exc)
            {
                Log.Exception(exc, "Pack:"+ packDisplayName);
            }
        }

        /// <summary>
        /// Also called from Refresh once the trial is over, so an ended trial keeps no auto-start
        /// record.
        /// </summary>
        public void clearAutoTrialActivationInfo()
        {
            this.autoTrialActivation = null;
            Log.Info(packName + " cleared autoTrialActivation details ");
        }
    }
}
