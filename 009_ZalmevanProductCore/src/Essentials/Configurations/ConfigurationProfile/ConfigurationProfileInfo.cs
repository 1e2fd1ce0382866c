/*
 * Provides an abstract base for stored configuration profiles and the static helpers that fetch,
 * create, clone, draft, save and delete them through DBService with NHibernate criteria. All rows
 * sharing a profileId form one history. Saved versions carry draftId 0, drafts carry isDraft and a
 * rising draftId, and isLatestVersion marks the current row. Subclasses plug in behaviour through
 * virtual hooks such as InitialSetup, Insert, Update, UpdateSourceDependency and
 * verifyActionAccess, whose defaults log a warning and return a fallback. The helpers read the
 * current user from DelegationContext and license bits from LicenseManagement. Along the way they
 * update delegation records, the service id map, the version cache and the audit track.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.ProductLabels;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Utils;
using NHibernate;
using NHibernate.Criterion;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile
{
    /// <summary>
    /// Equality and hashing use only profileId, so every version and draft of one profile, even
    /// across subclasses, compares equal and lands in the same hash bucket.
    /// </summary>
    public abstract class ConfigurationProfileInfo : IConfigurationProfileInfoBasic
    {
        // ==================================
        // Properties
        // ==================================

        // used in case conversion for backward compatibility: UserBasedIntraRoleBlob -> UserBasedIntraRole
        [JsonIgnore]
        public virtual System.Collections.Generic.Dictionary<long, List<int>> userBasedIntraRoleBlob { get; set; }

        /// <summary>
        /// Backing field for userBasedIntraRole; while it is null the getter falls back to
        /// userBasedIntraRoleBlob, so data loaded only into the blob is still readable.
        /// </summary>
        private System.Collections.Generic.Dictionary<long, List<int>> _userBasedIntraRole;

        /// <summary>
        /// GetNextProfileId adds this value plus 1000 to the sequence number, so a sequence value
        /// of 5 yields profileId 1001005.
        /// </summary>
        public static readonly int CustomProfileIdStartRange = 1000000; // 1000000

        /// <summary>
        /// Shared by all versions and drafts of one profile; 0 means never saved (CreateDraft and
        /// PreserveObject assign an id then), and temporary profiles get a negative id from
        /// PrepareNew.
        /// </summary>
        public virtual int profileId { get; set; }

        public virtual int profileType { get; set; }

        public virtual string name { get; set; }

        /// <summary>
        /// InternalAuditTrackWithHistory collects this from the drafts of the previous version and
        /// passes the names to the audit track.
        /// </summary>
        public virtual string draftName { get; set; }

        public virtual string description { get; set; }

        public virtual string thumbnail { get; set; }

        /// <summary>
        /// PrepareNew sets 0; PreserveObject sets previous version plus 1, or 1 when no previous
        /// row is found.
        /// </summary>
        public virtual int version { get; set; }

        public virtual bool isDefault { get; set; }

        public virtual bool isInternal { get; set; }

        public virtual bool isTemporary { get; set; }

        public virtual long createdBy { get; set; }

        public virtual long updatedBy { get; set; }

        public virtual DateTime creationTime { get; set; }

        public virtual DateTime updateTime { get; set; }

        public virtual DateTime lastUsedTime { get; set; }

        public virtual int numberOfTimesUsed { get; set; }

        /// <summary>
        /// Set on a saved row while a draft of it exists (CreateDraft, SaveDraft) and cleared again
        /// by PreserveObject.
        /// </summary>
        public virtual bool hasDraft { get; set; }

        public virtual bool isDraft { get; set; }

        /// <summary>
        /// Chooses the PreserveObject path: true inserts a new row and retires the previous one,
        /// false updates the existing row in place.
        /// </summary>
        public virtual bool isVersionNeeded { get; set; }

        /// <summary>
        /// 0 on saved version rows and on the blank draft; CreateDraft adds 1 per draft, and the
        /// first real draft (draftId 1) removes the blank draft row.
        /// </summary>
        public virtual int draftId { get; set; }

        public virtual long accessRule { get; set; }

        /// <summary>
        /// isPublic, isPrivate and isSelective are copied from the previous row when someone other
        /// than the creator or source owner saves, so such editors cannot change sharing.
        /// </summary>
        public virtual bool isPublic { get; set; }

        public virtual bool isPrivate { get; set; }

        public virtual bool isSelective { get; set; }

        /// <summary>
        /// Rewritten by UpdateSourceStateByLicense: false when the active license lacks any bit of
        /// licenseMask.
        /// </summary>
        public virtual bool isActive { get; set; }

        public virtual List<FeatureDetail> LicenseUsageData { get; set; }

        public virtual string DefaultLicenseInfo { get; set; }

        /// <summary>
        /// Maintained by UpdateUsedModulesData; a module key is removed as soon as its id set
        /// becomes empty.
        /// </summary>
        public virtual Dictionary<SubModulesEnum, HashSet<int>> usedModulesAndIds { get; set; } = new Dictionary<SubModulesEnum, HashSet<int>>();


        /// <summary>
        /// Bits a profile requires; it counts as licensed only if every bit is active, e.g. mask
        /// 0b0110 with active 0b0111 gives 0b0110 &amp; 0b0111 = 0b0110, which passes. A mask of 0
        /// always passes.
        /// </summary>
        public virtual long licenseMask { get; set; }

        public virtual long featureMask { get; set; }

        /// <summary>
        /// Returns the assigned value or, when none was assigned, the legacy blob value.
        /// </summary>
        public virtual System.Collections.Generic.Dictionary<long, List<int>> userBasedIntraRole
        {
            get => _userBasedIntraRole ?? userBasedIntraRoleBlob;
            set => _userBasedIntraRole = value;
        }

        public virtual bool grantAccessToAll { get; set; }

        public virtual int intraRoleId { get; set; }

        public virtual string label { get; set; }

        /// <summary>
        /// Marks the current row of a profile; name checks, on-hold lookups and license refresh
        /// only consider rows where this is true.
        /// </summary>
        public virtual bool isLatestVersion { get; set; }

        public virtual string color { get; set; }

        public virtual string iconClassName { get; set; }

        public virtual string notes { get; set; }


        // ==================================
        // Required
        // ==================================

        public virtual (long, List<FeatureDetail>) ValidateLicenseMask(dynamic sourceObject)
        {
            // PreserveObject calls this hook and ignores the returned tuple, so only side effects
            // of an override matter there.
            Log.Warn("ValidateLicenseMask not implemented in your class");
            return (-1, null);
        }

        public virtual void OnHoldSource(dynamic sourceObject, bool isOnHold)
        {
            // UpdateSourceStateByLicense calls this for each latest source after setting isActive;
            // the default does nothing more than warn.
            Log.Warn("OnHoldSource not implemented in your class");
        }

        public virtual bool verifyActionAccess(dynamic sourceObject, string actionName)
        {
            // The default grants every action, so GetClone and Delete only refuse through this
            // check when a subclass overrides it.
            Log.Warn("verifyAccess not implemented in your class");
            return true;
        }

        /// <summary>
        /// Called after PrepareNew by CreateBlankDraft, and by GetClone with isClone true.
        /// </summary>
        public virtual bool InitialSetup(dynamic obj, bool isClone = false) { Log.Warn("InitialSetup not implemented in your class"); return true; } // must

        /// <summary>
        /// PreserveObject uses this for in-place saves of non-versioned profiles and returns its
        /// result to the caller.
        /// </summary>
        public virtual dynamic Update(dynamic obj) { Log.Warn("Update not implemented in your class"); return obj; } // optional

        /// <summary>
        /// UpdateCPIObjectLabel invokes this by reflection with propertyName "label"; the default
        /// changes nothing and returns false.
        /// </summary>
        public virtual bool UpdatePropertyValue(dynamic obj, string propertyName, dynamic propertyValue) { Log.Warn("UpdatePropertyValue not implemented in your class"); return false; } // optional

        /// <summary>
        /// CreateDraft and PreserveObject persist rows only through this hook, so with the default
        /// nothing is written there.
        /// </summary>
        public virtual dynamic Insert(dynamic obj) { Log.Warn("Insert not implemented in your class"); return obj; } // must

        // delete source dependants or other stuffs.
        public virtual bool DeleteDependencies(dynamic deletedObject) { Log.Warn("DeleteDependencies not implemented in your class"); return true; } // optional in some cases

        /// <summary>
        /// Every fetch helper that applies this replaces the fetched object with its return value,
        /// so an override must return the object it was given or a fitting replacement.
        /// </summary>
        public virtual dynamic UpdateSourceDependency(dynamic sourceObject) { Log.Warn("UpdateSourceDependency not implemented in your class"); return sourceObject; } // optional

        public virtual bool VerifyLowLevelAccess(dynamic sourceObject, long userId) { Log.Warn("VerifyLowLevelAccess not implemented in your class"); return false; } // optional: without its own check, no low-level access


        // ==================================
        // Override
        // ==================================

        public override bool Equals(object obj)
        {
            // Any ConfigurationProfileInfo subclass is accepted, so objects of different
            // subclasses with the same profileId are equal.
            if (obj is not ConfigurationProfileInfo) return false;

            ConfigurationProfileInfo objInfo = (ConfigurationProfileInfo)obj;

            if (objInfo.profileId == this.profileId) return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the string form of profileId alone, e.g. "1001005", matching Equals which
            // also compares only profileId.
            return string.Join("|", new List<object>() { profileId }).GetHashCode();
        }

        /// <summary>
        /// Runs once per application domain before the type is first used; a failed registration is
        /// logged and swallowed, leaving label callbacks unregistered.
        /// </summary>
        static ConfigurationProfileInfo()
        {
            try
            {
                // Wires label reading and writing to the two static methods below for all
                // ConfigurationProfileInfo objects.
                Label.RegisterLabelModificationCallbacks<ConfigurationProfileInfo>(GetCPILabelsString, UpdateCPIObjectLabel);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Returns the label of the stored row rather than of the object passed in. It returns null
        /// for null, for objects that are not a subclass, for profiles not found, and on any
        /// exception.
        /// </summary>
        public static string GetCPILabelsString(dynamic obj)
        {
            try
            {
                // check if object is of ConfigurationProfileInfo
                if (obj != null && obj.GetType().IsSubclassOf(typeof(ConfigurationProfileInfo)))
                {
                    var objType = obj.GetType();
                    dynamic profileId = objType.GetProperty("profileId").GetValue(obj);
                    // Resolves the public static generic Get and closes it over the runtime
                    // subclass, so the query runs against that subclass's mapping.
                    MethodInfo method = typeof(ConfigurationProfileInfo).GetMethod("Get", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(objType);
                    var result = method.Invoke(null, new object[] { profileId });

                    if (result != null)
                    {
                        PropertyInfo objectLabelProperty = objType.GetProperty("label");
                        if (objectLabelProperty != null)
                            return (string)objectLabelProperty.GetValue(result);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Can not get labels string from CPI.");
            }

            return null;
        }

        /// <summary>
        /// Looks up the stored profile the same way as GetCPILabelsString and hands the new labels
        /// to its UpdatePropertyValue; whether anything is saved depends on the subclass override.
        /// </summary>
        public static void UpdateCPIObjectLabel(dynamic obj, string labels)
        {
            try
            {
                // check if object is of ConfigurationProfileInfo
                if (obj != null && obj.GetType().IsSubclassOf(typeof(ConfigurationProfileInfo)))
                {
                    var objType = obj.GetType();
                    dynamic profileId = objType.GetProperty("profileId").GetValue(obj);
                    MethodInfo method = typeof(ConfigurationProfileInfo).GetMethod("Get", BindingFlags.Static | BindingFlags.Public).MakeGenericMethod(objType);
                    var result = method.Invoke(null, new object[] { profileId });

                    if (result != null)
                    {
                        // UpdatePropertyValue receives the stored object as both the target and
                        // the first argument.
                        objType.GetMethod("UpdatePropertyValue").Invoke(result, new object[] { result, "label", labels });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Unable to update labels string for AlertPolicy");
            }
        }



        // ==================================
        // Methods
        // ==================================


        // default values
        public virtual void PrepareNew<T>(ConfigurationProfileType profileType, bool isTemporary = false) where T : ConfigurationProfileInfo
        {
            // Temporary profiles draw from a separate "temporary" sequence and are negated:
            // sequence value 7 gives -(7 + 1000000 + 1000) = -1001007.
            if (isTemporary)
                this.profileId = GetNextProfileId<T>("temporary") * -1;
            else
                this.profileId = GetNextProfileId<T>();
            // Creator comes from the current delegation context; both timestamps are the same UTC
            // instant and version restarts at 0.
            this.profileType = (int)profileType;
            this.createdBy = DelegationContext.GetCurrentContext().userId;
            this.creationTime = DateTime.UtcNow;
            this.updateTime = this.creationTime;
            this.version = 0;

            // Registers the new profile in the service id map; GetOnholdSource only returns
            // profiles present in that map for the current product.
            ConfigurationProfileServiceIdMap.CreateConfigurationProfileRequest(this);
        }

        /// <summary>
        /// Keeps the original creationTime from the old row while stamping a new updateTime.
        /// </summary>
        public virtual void PrepareUpdate<T>(T oldObject) where T : ConfigurationProfileInfo
        {
            this.updateTime = DateTime.UtcNow;
            this.creationTime = oldObject.creationTime;

            // for draft creation from finalized object
            if (!oldObject.isDraft)
            {
                // A draft started from a finalized row begins with draftId 0.
                this.draftId = 0;
            }
        }

        /// <summary>
        /// Returns the existing row of type T marked both draft and latest if there is one, without
        /// filtering by profileType or user; otherwise builds, sets up and inserts a new blank
        /// draft. Returns null on any exception.
        /// </summary>
        public static T CreateBlankDraft<T>(int profileType) where T : ConfigurationProfileInfo, new()
        {
            try
            {
                // fetch any ongoing draft
                var conjunction = new Conjunction();
                conjunction.Add(Restrictions.Eq("isDraft", true));
                conjunction.Add(Restrictions.Eq("isLatestVersion", true));

                var draftObject = DBService.FetchDatabaseFirstItem<T>(conjunction);
                if (draftObject != null)
                {
                    draftObject = draftObject.UpdateSourceDependency(draftObject);
                    return draftObject;
                }

                var newObject = new T();
                // newObject.isTemporary is the default of a freshly constructed T, so a subclass
                // only gets a temporary id if its constructor sets that flag.
                newObject.PrepareNew<T>((ConfigurationProfileType)profileType, newObject.isTemporary);

                // initial setup
                newObject.InitialSetup((object)newObject);
                newObject.isPublic = true;

                newObject.isDraft = true;
                newObject.isLatestVersion = true;

                // The default delegation record for users is created before the row is inserted.
                ConfigurationProfileDelegation.UpdateFilterWiseRecordForUsers(newObject);

                // The blank draft is written directly through DBService, not through the subclass
                // Insert hook.
                DBService.Insert(newObject);

                VersionManagerCache.UpdateRecordInCache(newObject);

                return newObject;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Failed to create blank draft");
                return null;
            }
        }

        /// <summary>
        /// Stores a copy of the source as a new draft row and returns a dictionary with profileId,
        /// version and draftId identifying it, or null on failure.
        /// </summary>
        public static dynamic CreateDraft<T>(T sourceObject) where T : ConfigurationProfileInfo, new()
        {
            try
            {
                // Takes the temporary-draft cleanup path first when the source is flagged hasDraft
                // but still has draftId 0.
                if (sourceObject.hasDraft && sourceObject.draftId == 0)
                {
                    // delete temporary draft
                    VersionManager.DeleteTempDraft(sourceObject, false);
                }

                // A profileId of 0 is a never-saved profile, so it gets an id, public access, the
                // latest flag and a default delegation record here.
                if (sourceObject.profileId == 0)
                {
                    // first creation of the object
                    sourceObject.PrepareNew<T>((ConfigurationProfileType)sourceObject.profileType, sourceObject.isTemporary);
                    sourceObject.isPublic = true;
                    sourceObject.isLatestVersion = true;
                    ConfigurationProfileDelegation.UpdateFilterWiseRecordForUsers(sourceObject); // make default delegation record for user
                }
                else if (sourceObject.draftId == 0)
                {
                    // norm clone, it has previous object and not direct draft creation
                    var existingObject = Get<T>(sourceObject.profileId);

                    // Flags the stored finalized row so callers can see that a draft of it exists.
                    if (existingObject != null)
                    {
                        existingObject.hasDraft = true;
                        DBService.Update(existingObject);
                    }
                }

                // The draft row itself is never latest; it gets fresh timestamps, the current user
                // as creator and the next draftId, e.g. source draftId 0 gives 1 and draft 2 gives
                // 3.
                sourceObject.hasDraft = false;

                sourceObject.isDraft = true;
                sourceObject.isLatestVersion = false;

                sourceObject.creationTime = DateTime.UtcNow;
                sourceObject.updateTime = sourceObject.creationTime;
                sourceObject.draftId += 1;
                sourceObject.createdBy = DelegationContext.GetCurrentContext().userId;

                // Persisted through the subclass Insert hook.
                sourceObject.Insert(sourceObject);

                var newDraft = new Dictionary<string, int>()
                {
                    { "profileId", sourceObject.profileId },
                    { "version", sourceObject.version },
                    { "draftId", sourceObject.draftId }
                };

                // On the first real draft, the blank draft row (draftId 0, isDraft,
                // isLatestVersion) of the same profileId is deleted.
                if (sourceObject.draftId == 1)
                {
                    // remove previous blank draft
                    var conjunction = new Conjunction();
                    conjunction.Add(Restrictions.Eq("profileId", sourceObject.profileId));
                    conjunction.Add(Restrictions.Eq("draftId", 0));
                    conjunction.Add(Restrictions.Eq("isDraft", true));
                    conjunction.Add(Restrictions.Eq("isLatestVersion", true));
                    DBService.DeleteDatabaseItems<T>(conjunction);
                }

                // Refreshes the version cache with the new draft row.
                VersionManagerCache.UpdateRecordInCache(sourceObject);

                return newDraft;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Failed to create draft");
                return null;
            }
        }

        /// <summary>
        /// Finds the row with the given profileId, version and draftId 0 and marks it as a
        /// finalized row that has a draft. Returns false if the lookup or update throws.
        /// </summary>
        public static bool SaveDraft<T>(T sourceObject) where T : ConfigurationProfileInfo
        {
            try
            {
                var conjunction = new Conjunction();
                conjunction.Add(Restrictions.Eq("profileId", sourceObject.profileId));
                conjunction.Add(Restrictions.Eq("version", sourceObject.version));
                conjunction.Add(Restrictions.Eq("draftId", 0));

                // fetch the record
                var storedObject = DBService.FetchDatabaseFirstItem<T>(conjunction);

                storedObject.isDraft = false;
                storedObject.hasDraft = true;
                storedObject.draftId = 0;

                DBService.Update(storedObject);

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the new cloned profile, an error dictionary when the source is missing or
        /// cloning is refused, null when profileId is not positive, or false on exception.
        /// </summary>
        public static dynamic GetClone<T>(int profileId) where T : ConfigurationProfileInfo
        {
            try
            {
                // Temporary profiles have negative ids, so they are never cloned.
                if (profileId > 0)
                {
                    //current version of the record to be cloned
                    var conjunction = new Conjunction();
                    conjunction.Add(Restrictions.Eq("profileId", profileId));
                    conjunction.Add(Restrictions.Eq("draftId", 0));
                    // Picks the highest version among rows with draftId 0.
                    var orders = new List<Order> { Order.Desc("version") };

                    var cloneObj = DBService.FetchDatabaseFirstItem<T>(conjunction, orders);

                    if (cloneObj != null)
                    {
                        // Records a Cloned audit entry against the source profile before the copy
                        // is made.
                        ConfigurationProfileAuditTracker.AddConfigurationProfileAuditTrack((ConfigurationProfileType)cloneObj.profileType, ActionName.Cloned, cloneObj.name, cloneObj.profileId, taskDescription: $"Cloned - {cloneObj.name}");

                        cloneObj = cloneObj.UpdateSourceDependency(cloneObj);
                    }
                    else
                        return new Dictionary<string, string>() { { "errorMessage", "You don't have access to this source" } };
                    // Subclass access check for the "Clone" action; the default always allows it.
                    var gravity = cloneObj.verifyActionAccess(cloneObj, "Clone");
                    if (!gravity)
                        return new Dictionary<string, string>() { { "errorMessage", "You don't have access to clone this source" } };

                    // The copy starts as a plain, non-default, non-draft profile with no default
                    // license info.
                    cloneObj.isDraft = false;
                    cloneObj.hasDraft = false;
                    cloneObj.isDefault = false;
                    cloneObj.DefaultLicenseInfo = null;

                    // PrepareNew assigns a fresh profileId, so the copy becomes a separate profile
                    // instead of a new version of the source.
                    cloneObj.PrepareNew<T>((ConfigurationProfileType)cloneObj.profileType, cloneObj.isTemporary);

                    // initial setup
                    cloneObj.InitialSetup(cloneObj, true);

                    cloneObj.isLatestVersion = true;

                    ConfigurationProfileDelegation.UpdateFilterWiseRecordForUsers(cloneObj); // make default delegation record for user
                    var previousObjectName = cloneObj.name;
                    // Naming example: with "Copy of X" and "Copy of X (2)" existing, the regex
                    // matches suffix 2 and the clone becomes "Copy of X (3)"; with only "Copy of
                    // X" existing there are no matches and the clone gets " (1)".
                    cloneObj.name = $"Copy of {cloneObj.name}";
                    var clonesBeginningWithName = Restrictions.And(Restrictions.Like("name", $"{cloneObj.name}%"), Restrictions.And(Restrictions.Eq("isDraft", false), Restrictions.Eq("isLatestVersion", true)));
                    // Only latest, non-draft rows whose name starts with the new name are
                    // considered, capped at 1000.
                    var clonesBeginningWithNameList = DBService.FetchDatabaseItems<T>(clonesBeginningWithName, null, 1000).ToList();
                    if (clonesBeginningWithNameList.Count() >= 1)
                    {
                        // Matches only names ending in the escaped base name, a space and a
                        // bracketed number, capturing that number.
                        Regex r = new Regex($"\\b{Regex.Escape(cloneObj.name)} \\((\\d+)\\)$");
                        List<int> clonedObjectOrders = clonesBeginningWithNameList.Select(previousObject => r.Match(previousObject.name)).Where(match => match.Success).Select(match => int.Parse(match.Groups[1].Value)).ToList();
                        int maxNameSuffix = clonedObjectOrders.Any() ? clonedObjectOrders.Max() + 1 : 1;
                        cloneObj.name += $" ({maxNameSuffix})";
                    }

                    // A second audit entry, this time for the new profile, names the source it
                    // came from.
                    ConfigurationProfileAuditTracker.AddConfigurationProfileAuditTrack((ConfigurationProfileType)cloneObj.profileType, ActionName.Cloned, cloneObj.name, cloneObj.profileId, taskDescription: $"Cloned from {previousObjectName}");

                    DBService.Insert(cloneObj);

                    // After the direct insert, the clone runs through the regular save path for
                    // delegation, license checks and versioning.
                    PreserveObject(cloneObj);

                    return cloneObj;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Main save routine for a profile: it resolves the previous row, assigns identity and
        /// ownership, applies delegation and license checks, then inserts or updates. Returns the
        /// hook result, or false when a default profile is saved outside system scope, or on
        /// exception.
        /// </summary>
        public static dynamic PreserveObject<T>(T sourceObject) where T : ConfigurationProfileInfo
        {
            try
            {
                // Default profiles may only be saved in system scope.
                if (sourceObject.isDefault && !DelegationContext.GetCurrentContext().isSystemScope) return false;

                ConfigurationProfileInfo previousObject = null;

                // Prefers the latest non-draft row and falls back to the latest row including
                // drafts.
                previousObject = Get<T>(sourceObject.profileId);
                if (previousObject == null)
                    previousObject = Get<T>(sourceObject.profileId, true);

                if (sourceObject.isVersionNeeded)
                {
                    // When versioning, a finalized previous row is retired (not latest, no draft
                    // flags); it is written back only at the end, after the new row is saved.
                    if (previousObject != null && !previousObject.isDraft)
                    {
                        previousObject.isDraft = false;
                        previousObject.hasDraft = false;
                        previousObject.draftId = 0;
                        previousObject.isLatestVersion = false;
                    }
                    else
                    {
                        Log.Warn($"Previous object not found: {sourceObject.profileId}");
                    }
                }

                // && binds tighter than ||, so this reads profileId == 0 || (no previous row &&
                // not default); either case gets a new id from PrepareNew.
                if (sourceObject.profileId == 0 || previousObject == null && !sourceObject.isDefault)
                {
                    // first creation of the object
                    sourceObject.PrepareNew<T>((ConfigurationProfileType)sourceObject.profileType, sourceObject.isTemporary);
                }
                else
                {
                    // Keeps the original creator when known, otherwise uses the current user; the
                    // current user always becomes updatedBy.
                    sourceObject.createdBy = previousObject != null && previousObject.createdBy != 0 ? previousObject.createdBy : DelegationContext.GetCurrentContext().userId;
                    sourceObject.updatedBy = DelegationContext.GetCurrentContext().userId;
                    // Default profiles keep their updateTime and instead re-register in the
                    // service id map.
                    if (!sourceObject.isDefault) sourceObject.updateTime = DateTime.UtcNow;
                    else ConfigurationProfileServiceIdMap.CreateConfigurationProfileRequest(sourceObject); // update sid_map 
                }

                // Whatever was passed in, the saved row is finalized and latest.
                sourceObject.hasDraft = false;
                sourceObject.isDraft = false;
                sourceObject.draftId = 0;
                sourceObject.isLatestVersion = true;

                // A saver who is neither the previous creator nor the source owner inherits the
                // previous sharing settings rather than their own.
                if (previousObject != null && !previousObject.isDraft && previousObject.createdBy != DelegationContext.GetCurrentContext().userId && !IsSourceOwner(sourceObject.profileId, sourceObject.GetType().ToString()))
                {
                    sourceObject.userBasedIntraRole = previousObject.userBasedIntraRole;
                    sourceObject.isPublic = previousObject.isPublic;
                    sourceObject.isPrivate = previousObject.isPrivate;
                    sourceObject.isSelective = previousObject.isSelective;
                }

                // handle delegation
                if (previousObject == null || previousObject.createdBy == DelegationContext.GetCurrentContext().userId)
                    ConfigurationProfileDelegation.PrepareConfigDelegation(sourceObject);

                // check license
                sourceObject.ValidateLicenseMask(sourceObject);

                dynamic saved = null;

                // Versioned save: always a new row, followed by an audit entry listing the draft
                // names of the previous version.
                if (sourceObject.isVersionNeeded)
                {
                    // Version becomes previous plus 1, or 1 with no previous row, e.g. previous
                    // version 3 gives 4; a default profile saved in system scope keeps its
                    // version.
                    if (!sourceObject.isDefault || !DelegationContext.GetCurrentContext().isSystemScope)
                        sourceObject.version = previousObject != null ? previousObject.version + 1 : 1;

                    // The first version gets a fresh creationTime.
                    if (sourceObject.version == 1)
                        if (sourceObject.version == 1)
                            sourceObject.creationTime = DateTime.UtcNow;

                    saved = sourceObject.Insert(sourceObject);

                    InternalAuditTrackWithHistory(sourceObject);
                }
                else
                {
                    // Non-versioned save: inserts for the first version or when no previous row
                    // exists, otherwise updates the existing row through the Update hook.
                    if (!sourceObject.isDefault || !DelegationContext.GetCurrentContext().isSystemScope)
                        sourceObject.version = previousObject != null ? previousObject.version + 1 : 1;

                    if (sourceObject.version == 1 || previousObject == null)
                        saved = sourceObject.Insert(sourceObject);
                    else
                        saved = sourceObject.Update(sourceObject);
                }

                // For version 1 or lower, the cached version entry for this type and id is
                // removed.
                if (!(sourceObject.version > 1))
                    VersionManagerCache.DeleteInCache(sourceObject.GetType().ToString(), sourceObject.profileId);

                // Persists the retired previous row after the new row exists.
                if (previousObject != null && !previousObject.isDraft && sourceObject.isVersionNeeded)
                    DBService.Update(previousObject); // existing one so that it can't be modified.

                // Removes any temporary draft left for this profile.
                VersionManager.DeleteTempDraft(sourceObject);

                return saved;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static void UpdateUsersDelegation<T>(List<int> userIds, T sourceObject) where T : ConfigurationProfileInfo
        {
            foreach (var userId in userIds)
            {
                var conjunction = Restrictions.And(Restrictions.Eq("userProfileId", userId), Restrictions.Eq("ruleType", (int)Zalmevan.ProductCore.Essentials.Delegation.Persistence.RuleType.InternalRole));
                var userBasedRule = DBService.FetchDatabaseItems<UserDelegationSettings>(conjunction, null, 1000).FirstOrDefault();

                if (userBasedRule != null)
                {
                }
            }
        }

        /// <summary>
        /// Returns the number of deleted rows, or -1 when the caller is refused. Only when
        /// forceDeleteByProfileId is set and the app runs in dev mode are the ownership check and
        /// default-row protection skipped.
        /// </summary>
        public static int Delete<T>(int profileId, bool forceDeleteByProfileId = false) where T : ConfigurationProfileInfo
        {
            var storedObject = (ConfigurationProfileInfo)Get<T>(profileId);

            // Outside forced dev mode the stored profile must exist, and the caller must be its
            // creator or the source owner.
            if ((!forceDeleteByProfileId || !AppConfig.IsDevMode) && (storedObject == null || storedObject.createdBy != DelegationContext.GetCurrentContext().userId &&
                !IsSourceOwner(profileId, storedObject.GetType().ToString())))
            {
                return -1;
            }

            // Subclass access check for the "Delete" action.
            var gravity = storedObject.verifyActionAccess(storedObject, "Delete");
            if (!gravity)
                return -1;

            var conjunction = new Conjunction();
            conjunction.Add(Restrictions.Eq("profileId", profileId));

            // Default rows are protected from deletion unless the forced dev-mode path is taken.
            if (!forceDeleteByProfileId || !AppConfig.IsDevMode)
            {
                conjunction.Add(Restrictions.Eq("isDefault", false));
            }

            // delete items/dependant objects
            var profileObjects = DBService.FetchDatabaseItems<T>(conjunction, null, 1000);
            // The latest stored object's DeleteDependencies hook runs once per matching row (up to
            // 1000 fetched) before the rows are removed.
            foreach (T typedObject in profileObjects)
            {
                // call object specific proper dependant deletion
                storedObject.DeleteDependencies(typedObject);
            }

            var deletedDependantCounter = DBService.DeleteDatabaseItems<T>(conjunction);

            // After the rows, the delegation filter and the service id map entry of the profile
            // are removed.
            ConfigurationProfileDelegation.DeleteFilterForSource(storedObject);

            ConfigurationProfileServiceIdMap.Delete(storedObject.profileType, storedObject.profileId);

            return deletedDependantCounter;
        }

        /// <summary>
        /// Super admins and the creator have write access.
        /// </summary>
        public virtual bool VerifyWriteAccess()
        {
            Account user = DelegationContext.GetCurrentContext().user;
            return user.isSuperAdmin || createdBy == user.id;
        }

        /// <summary>
        /// Adds CustomProfileIdStartRange plus 1000 to the next value of the per-type sequence (or
        /// the named custom sequence).
        /// </summary>
        public static int GetNextProfileId<T>(string custom = null) where T : ConfigurationProfileInfo
        {
            return SequenceIdGenerator.GetNextInt<T>(custom) + ConfigurationProfileInfo.CustomProfileIdStartRange + 1000;
        }

        /// <summary>
        /// Returns the newest row by version then draftId, after UpdateSourceDependency, or null.
        /// Drafts are excluded unless includeDraft is set, and profileType 0 means any type.
        /// Example: rows (v3,d0) and (v3,d2 draft) give d2 with includeDraft and d0 without.
        /// </summary>
        public static T Get<T>(int profileId, bool includeDraft = false, int profileType = 0) where T : ConfigurationProfileInfo
        {
            T result;
            var conjunction = new Conjunction();

            conjunction.Add(Restrictions.Eq("profileId", profileId));

            if (profileType != 0)
                conjunction.Add(Restrictions.Eq("profileType", profileType));

            // Inside this branch includeDraft is false, so the restriction is isDraft == false.
            if (!includeDraft)
                conjunction.Add(Restrictions.Eq("isDraft", includeDraft));

            var orders = new List<Order> { Order.Desc("version"), Order.Desc("draftId") };

            result = DBService.FetchDatabaseFirstItem<T>(conjunction, orders);
            if (result != null)
                result = result.UpdateSourceDependency(result);

            return result;
        }

        /// <summary>
        /// Like Get but for one version and without UpdateSourceDependency, so the raw stored row
        /// is returned.
        /// </summary>
        public static T GetByVersion<T>(int profileId, int version, bool includeDraft = false) where T : ConfigurationProfileInfo
        {
            var conjunction = new Conjunction();
            conjunction.Add(Restrictions.Eq("profileId", profileId));
            conjunction.Add(Restrictions.Eq("version", version));
            if (!includeDraft)
                conjunction.Add(Restrictions.Eq("isDraft", includeDraft));

            var orders = new List<Order> { Order.Desc("version"), Order.Desc("draftId") };

            T result = DBService.FetchDatabaseFirstItem<T>(conjunction, orders);

            return result;
        }

        /// <summary>
        /// Returns the row with the highest draftId within one version, drafts included, after
        /// UpdateSourceDependency; null if none.
        /// </summary>
        public static T GetLatest<T>(int profileId, int version) where T : ConfigurationProfileInfo
        {
            var conjunction = new Conjunction();
            conjunction.Add(Restrictions.Eq("profileId", profileId));
            conjunction.Add(Restrictions.Eq("version", version));

            var orders = new List<Order> { Order.Desc("draftId") };
            var orderVersion = new List<Order> { Order.Asc("version") };

            T result = DBService.FetchDatabaseFirstItem<T>(conjunction, orders);
            result = result?.UpdateSourceDependency(result);

            return result;
        }

        /// <summary>
        /// Case-insensitive name match among latest rows, excluding the given profileId so a
        /// profile does not clash with itself; profileType 0 means any type.
        /// </summary>
        public static bool IsGivenNameExist<T>(string givenName, int profileId = 0, int profileType = 0) where T : ConfigurationProfileInfo
        {
            var conjunction = new Conjunction();
            conjunction.Add(Restrictions.InsensitiveLike("name", givenName));
            conjunction.Add(Restrictions.Eq("isLatestVersion", true));
            if (profileId != 0)
            {
                conjunction.Add(Restrictions.Not(Restrictions.Eq("profileId", profileId)));
            }

            if (profileType != 0)
            {
                conjunction.Add(Restrictions.Eq("profileType", profileType));
            }
            bool result = false;
            // The lookup runs inside the DelegationContext.App scope, which is disposed right
            // after the query.
            using (DelegationContext.App)
            {
                result = DBService.FetchDatabaseFirstItem<T>(conjunction) != null;
            }
            return result;
        }

        /// <summary>
        /// Fetches exactly one row by profileId, version and draftId, after UpdateSourceDependency.
        /// </summary>
        public static T GetSelected<T>(int profileId, int version, int draftId) where T : ConfigurationProfileInfo
        {
            var conjunction = new Conjunction();
            conjunction.Add(Restrictions.Eq("profileId", profileId));
            conjunction.Add(Restrictions.Eq("version", version));
            conjunction.Add(Restrictions.Eq("draftId", draftId));

            T result = DBService.FetchDatabaseFirstItem<T>(conjunction);
            result = result?.UpdateSourceDependency(result);
            return result;
        }

        /// <summary>
        /// Returns up to 1000 rows of one version, restricted to drafts when onlyDraft is set.
        /// </summary>
        public static dynamic GetDraftHistory<T>(int profileId, int version, bool onlyDraft = false) where T : ConfigurationProfileInfo
        {
            var conjunction = new Conjunction();
            conjunction.Add(Restrictions.Eq("profileId", profileId));
            conjunction.Add(Restrictions.Eq("version", version));
            if (onlyDraft)
                conjunction.Add(Restrictions.Eq("isDraft", true));

            var orders = new List<Order> { Order.Asc("draftId") };
            var results = DBService.FetchDatabaseItems<T>(conjunction, null, 1000);

            return results;
        }

        /// <summary>
        /// Sets sourceObject to the stored profile and returns true only if it exists, the caller
        /// has write access to it, and createdBy was not changed in the submitted object. A failed
        /// createdBy check is logged.
        /// </summary>
        public static bool VerifyDataTampering<T>(T modifiedObject, out T sourceObject) where T : ConfigurationProfileInfo
        {
            sourceObject = Get<T>(modifiedObject.profileId);

            if(sourceObject != null && !sourceObject.VerifyWriteAccess())
                return false;
            if (sourceObject != null && modifiedObject.createdBy == sourceObject.createdBy)
            {
                // check if the requested user and record owner are same
                return true;
            }
            else
            {
                Log.Info($"Data Integrity Failed for : {modifiedObject.ToJsonString()}");
            }
            return false;
        }

        /// <summary>
        /// Returns the non-draft row with the latest creationTime, optionally limited to one
        /// creator, after UpdateSourceDependency.
        /// </summary>
        public static dynamic GetRecentlyCreated<T>(long createdBy = 0) where T : ConfigurationProfileInfo
        {
            var conjunction = new Conjunction();
            conjunction.Add(Restrictions.Eq("isDraft", false));
            if (createdBy != 0)
                conjunction.Add(Restrictions.Eq("createdBy", createdBy));

            List<Order> orders = new List<Order> { Order.Desc("creationTime") };

            T result = DBService.FetchDatabaseFirstItem<T>(conjunction, orders);
            result = result?.UpdateSourceDependency(result);

            return result;
        }

        /// <summary>
        /// Returns, ordered by profileId and capped at 1000, the non-internal roles tied to this
        /// source plus every default role of the same profileType.
        /// </summary>
        public static dynamic GetIntraSourceRoles(int profileId, int profileType)
        {
            var disJunction = new Disjunction();

            var conjunctionSource = new Conjunction();
            conjunctionSource.Add(Restrictions.Eq("sourceProfileId", profileId));
            conjunctionSource.Add(Restrictions.Eq("sourceProfileType", profileType));
            conjunctionSource.Add(Restrictions.Eq("isInternal", false));

            disJunction.Add(conjunctionSource);
            disJunction.Add(Restrictions.And(Restrictions.Eq("isDefault", true), Restrictions.Eq("profileType", profileType)));

            var orders = new List<Order> { Order.Asc("profileId") };

            return DBService.FetchDatabaseItems<IntraSourceRole>(disJunction, orders, 1000);
        }

        /// <summary>
        /// Adds or removes one module object id for a profile and saves the profile. Duplicate adds
        /// and missing removes are logged as errors but the profile is still updated.
        /// </summary>
        public static void UpdateUsedModulesData<T>(int profileId, SubModulesEnum subModulesEnum, int moduleObjectId, bool isAddition) where T : ConfigurationProfileInfo
        {
            var source = Get<T>(profileId);
            var usedModulesIds = source.usedModulesAndIds;
            if (!usedModulesIds.TryGetValue(subModulesEnum, out var moduleObjectIds))
            {
                moduleObjectIds = new HashSet<int>();
                usedModulesIds[subModulesEnum] = moduleObjectIds;
            }

            if (isAddition)
            {
                if (!moduleObjectIds.Add(moduleObjectId)) Log.Error($"Tried to add duplicate module object id. subModulesEnum:{subModulesEnum}, moduleObjectId:{moduleObjectId}");
            }
            else
            {
                if (!moduleObjectIds.Remove(moduleObjectId)) Log.Error($"Tried to remove non present module object id. subModulesEnum:{subModulesEnum}, moduleObjectId:{moduleObjectId}");
                // Example: removing id 4 from a module whose set is {4} empties it, so the module
                // key is dropped.
                if (moduleObjectIds.Count == 0) usedModulesIds.Remove(subModulesEnum);
            }

            DBService.Update(source);
        }

        /// <summary>
        /// The creator always passes; a private profile refuses everyone else; other users are
        /// checked against their delegation access rule.
        /// </summary>
        public static bool CheckAccessRule<T>(int profileId, long flag) where T : ConfigurationProfileInfo
        {
            var accessRule = (ConfigurationProfileInfo)Get<T>(profileId);

            if (accessRule.createdBy == DelegationContext.GetCurrentContext().userId) return true;
            else if (accessRule.isPrivate && !(accessRule.createdBy == DelegationContext.GetCurrentContext().userId))
                return false;

            var accessValue = GetAccessRule(profileId, typeof(T).FullName);
            if (accessValue == -1) return false;

            // Passes when any bit set in the user's rule equals the flag. GetAccessRule returns -1
            // on error or a missing delegation row, and that refuses access.
            foreach (var bits in ((long)accessValue).GetEnabledPosition())
            {
                if ((1L << bits) == flag)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when the stored profile exists and every bit of its licenseMask is active, e.g.
        /// mask 0b1010 with active 0b1110 passes, but with active 0b0110 it gives 0b0010 and fails.
        /// </summary>
        public static bool CheckLicenseAccess<T>(int profileId) where T : ConfigurationProfileInfo
        {
            ProductLicensePack productLicensePack = LicenseManagement.GetActiveProductPack();

            var storedObject = (ConfigurationProfileInfo)Get<T>(profileId);

            return storedObject != null && (storedObject.licenseMask & productLicensePack.activeLicenseMask) == storedObject.licenseMask;
        }

        /// <summary>
        /// Same bit test as CheckLicenseAccess for a mask given directly; a mask of 0 always
        /// passes.
        /// </summary>
        public static bool CheckLicenseWithMask(long licenseMask)
        {
            ProductLicensePack productLicensePack = LicenseManagement.GetActiveProductPack();

            return (licenseMask & productLicensePack.activeLicenseMask) == licenseMask;
        }

        /// <summary>
        /// A user owns a source when their delegation access rule equals the configured
        /// ownerAccessValue. A missing config or an ownerAccessValue of 0 never grants ownership.
        /// </summary>
        public static bool IsSourceOwner(int profileId, string classTypeInfo)
        {
            var configBaseInfo = ConfigurationProfileCache.GetConfigByClassType(classTypeInfo);

            if (configBaseInfo == null || configBaseInfo.ownerAccessValue == 0) return false;

            return configBaseInfo.ownerAccessValue == GetAccessRule(profileId, classTypeInfo);
        }

        /// <summary>
        /// Reads the current user's delegation row for this profile and delegation control. A
        /// missing config or row throws inside the try and yields -1.
        /// </summary>
        public static long GetAccessRule(int profileId, string classTypeInfo)
        {
            try
            {
                var configBaseInfo = ConfigurationProfileCache.GetConfigByClassType(classTypeInfo);

                var conjunction = new Conjunction();
                conjunction.Add(Restrictions.Eq("profileId", profileId));
                conjunction.Add(Restrictions.Eq("delegationControlId", configBaseInfo.id));
                conjunction.Add(Restrictions.Eq("id", DelegationContext.GetCurrentContext().userId));
                conjunction.Add(Restrictions.Eq("isUser", true));

                ConfigurationProfileDelegation delegationInfo = DBService.FetchDatabaseFirstItem<ConfigurationProfileDelegation>(conjunction);
                return delegationInfo.accessRule;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return -1;
            }
        }

        /// <summary>
        /// Collects the draft names recorded under the previous version and logs New for version 1,
        /// otherwise Edited; errors are logged and not rethrown.
        /// </summary>
        public static void InternalAuditTrackWithHistory<T>(T sourceObject) where T : ConfigurationProfileInfo
        {
            try
            {
                dynamic history = GetDraftHistory<T>(sourceObject.profileId, version: sourceObject.version - 1, true);
                List<string> history_names = new List<string>();
                foreach (T item in history)
                {
                    history_names.Add(item.draftName);
                }
                ConfigurationProfileAuditTracker.AddConfigurationProfileAuditTrack(sourceObject, sourceObject.version == 1 ? ActionName.New : ActionName.Edited, draftNames: history_names);
            }
            catch (Exception e)
            {
                Log.Exception(e, "In Audit Tracking " + sourceObject.name);
            }

        }

        /// <summary>
        /// Report access is only checked when the microservice context is set and the requested
        /// resource type is ConfigurationProfileInfo; otherwise it logs an error and returns false.
        /// </summary>
        public static bool VerifyReport(int reportId)
        {
            MicroserviceContext context = MicroserviceContext.GetCurrentContext();

            if (context.IsSet && context.requestedResource != null && context.requestedResource.resourceType == nameof(ConfigurationProfileInfo))
            {
                return Essentials.Delegation.DelegationDependentItems.BoardItemsByRoles.VerifyAccess(FeatureType.CPI, reportId);
            }

            Log.Error("CPI reports require targetResource value to verify report permission. (reportId:" + reportId + ")");
            return false;
        }

        /// <summary>
        /// Recomputes isActive for up to 1000 latest rows from the active license and writes them
        /// back in one bulk call. A missing config entry is logged but processing continues.
        /// </summary>
        public static void UpdateSourceStateByLicense<T>() where T : ConfigurationProfileInfo
        {
            ProductLicensePack productLicensePack = LicenseManagement.GetActiveProductPack();

            var type = typeof(T);
            ConfigurationProfileBaseInfo configBaseInfo = ConfigurationProfileCache.GetConfigByClassType(type.FullName);

            if (configBaseInfo == null) Log.Error(type.FullName + " need to ad entry in Configuration Profile Info Config");

            var delegationDictionary = new Dictionary<int, ConfigurationProfileDelegation>();
            var delegations = DBService.FetchDatabaseItems<ConfigurationProfileDelegation>(Restrictions.Eq("isUser", true), null, 1000);

            foreach (var delegation in delegations)
            {
                if (delegationDictionary.NotContainsKey(delegation.profileId))
                    delegationDictionary.Add(delegation.profileId, delegation);
            }

            List<object> modifiedSources = new List<object>();
            var sources = DBService.FetchDatabaseItems<T>(Restrictions.Eq("isLatestVersion", true), null, 1000);

            foreach (var source in sources)
            {
                var sourceObject = source;
                long reqLicenseMask = source.licenseMask;
                // Example: licenseMask 0b0101 with active 0b0100 gives 0b0100, which differs from
                // the mask, so the source is on hold and inactive.
                bool onHold = (reqLicenseMask & productLicensePack.activeLicenseMask) != reqLicenseMask;

                sourceObject.isActive = !onHold;

                sourceObject.OnHoldSource(sourceObject, onHold);

                modifiedSources.Add(sourceObject);
            }

            DBService.BulkInsertOrUpdate(modifiedSources); // source updated -> AA handles the following part...
        }

        /// <summary>
        /// Returns up to 1000 latest rows with a non-zero licenseMask that the active license does
        /// not fully cover and that are mapped to the current product in the service id map. An
        /// optional extra conjunction is ANDed in.
        /// </summary>
        public static List<T> GetOnholdSource<T>(Conjunction conjunction = null) where T : ConfigurationProfileInfo
        {
            ProductLicensePack productLicensePack = LicenseManagement.GetActiveProductPack();

            Conjunction conjunctions = new Conjunction();
            conjunctions.Add(Restrictions.And(Restrictions.Eq("isLatestVersion", true), Restrictions.Not(Restrictions.Eq("licenseMask", (long)0))));
            // The bit test runs in SQL against the underscore form of the column name:
            // (license_mask & active) != license_mask.
            conjunctions.Add(Expression.Sql($"({StringUtil.CamelCaseToUnderscroreCase(nameof(licenseMask))} & ?) != {StringUtil.CamelCaseToUnderscroreCase(nameof(licenseMask))}", new object[] { productLicensePack?.activeLicenseMask }, new NHibernate.Type.IType[] { NHibernateUtil.Int64 }));

            if (conjunction != null)
                conjunctions.Add(conjunction);

            // Projects the (ManagementProfileType, ManagementProfileId) pairs mapped to the
            // current product id.
            DetachedCriteria criteria = DetachedCriteria.For<ConfigurationProfileServiceIdMap>()
                .Add(Restrictions.Eq(nameof(ConfigurationProfileServiceIdMap.ServiceId), MicroserviceContext.GetCurrentContext().GetCurrentProductId()))
                .SetProjection(Projections.ProjectionList()
                .Add(Projections.Property(nameof(ConfigurationProfileServiceIdMap.ManagementProfileType)))
                .Add(Projections.Property(nameof(ConfigurationProfileServiceIdMap.ManagementProfileId))));

            // Keeps only profiles whose (profileType, profileId) pair appears in that projection.
            MultiPropertiesSubqueryExpression subqueryExpression = new MultiPropertiesSubqueryExpression(new string[] { nameof(ConfigurationProfileInfo.profileType), nameof(ConfigurationProfileInfo.profileId) }, "in", criteria);

            conjunctions.Add(subqueryExpression);

            return DBService.FetchDatabaseItems<T>(conjunctions, null, 1000).ToList();
        }

        /// <summary>
        /// For types whose config has an onHoldFilterRule, gathers on-hold profile names both in
        /// total and grouped by creator. If any exist, it queues one super admin notification,
        /// registers the report rule callbacks, and queues one admin notification per creator.
        /// </summary>
        public static void PrepareMailNotifyData<T>(string licenseModifiedProduct) where T : ConfigurationProfileInfo
        {
            try
            {
                var productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                var superAdminNotification = new Dictionary<long, List<string>>();
                List<string> onHoldObjsName = new List<string>();
                Type type = typeof(T);

                var conjunction = new Conjunction();

                ConfigurationProfileBaseInfo configBaseInfo = ConfigurationProfileCache.GetConfigByClassType(type.FullName);
                if (configBaseInfo != null && configBaseInfo.onHoldFilterRule != null)
                {
                    // Translates the configured on-hold filter rule into criteria added to the
                    // conjunction passed to GetOnholdSource.
                    CustomFilterHelper.SetCustomFilterCriteria(null, PropertyDescriptorCollectionCache.Get(type), conjunction, type, configBaseInfo.onHoldFilterRule, true);

                    foreach (var item in GetOnholdSource<T>(conjunction))
                    {
                        ConfigurationProfileInfo onHoldObject = item;

                        // for admin. group by creator of objects
                        if (superAdminNotification.ContainsKey(onHoldObject.createdBy))
                            superAdminNotification[onHoldObject.createdBy].Add(onHoldObject.name);
                        else
                            superAdminNotification[onHoldObject.createdBy] = new List<string>() { onHoldObject.name };

                        onHoldObjsName.Add(onHoldObject.name);
                    }

                    if (onHoldObjsName.Count > 0)
                    {
                        ExpiryNotificationManager.AddNotificationEntryForSuperAdmin(productId, "PrepareMacroDataForFeaturePacks"
                            , new Dictionary<string, List<string>>() { { type.FullName, onHoldObjsName } });

                        ExpiryNotificationManager.RegisterNotificationSuperAdminReportRule(type.FullName, GetReportRuleForOnHoldObj);
                        ExpiryNotificationManager.RegisterNotificationAdminReportRule(type.FullName, GetAdminReportRuleForOnHoldObj);

                        foreach (var adminSuperAdminNotification in superAdminNotification)
                            ExpiryNotificationManager.AddNotificationEntryForAdmin(productId, adminSuperAdminNotification.Key,
                                "PrepareMacroDataForFeaturePacks", type.FullName, adminSuperAdminNotification.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occurred while collecting the on-hold objects from CPI Data preparation ----> " + ex);
            }
        }

        /// <summary>
        /// When the type has a main report, stores report details for it in the scheduled report:
        /// latest rows with a positive licenseMask, a BitwiseIn rule against the active license,
        /// and the configured on-hold query rules.
        /// </summary>
        public static void GetReportRuleForOnHoldObj(string moduleFullName, ScheduledReportInfo scheduledReportInfo, dynamic item = null)
        {
            try
            {
                PersistentModelInfo persistantModelInfo = PersistentModelInfo.Get(moduleFullName);

                if (persistantModelInfo.mainReport != 0)
                {
                    ProductLicensePack productLicensePack = LicenseManagement.GetActiveProductPack();

                    ReportDetails onholdObjReportRule = new ReportDetails()
                    {
                        reportId = persistantModelInfo.mainReport,
                        unSavedFilterRules = new List<ReportRule> {
                            ReportRule.CreateWithType(persistantModelInfo.PersistentTypeAsType, nameof(ConfigurationProfileInfo.isLatestVersion), ComparisonOperator.Equals_Boolean, true),
                            ReportRule.CreateWithType(persistantModelInfo.PersistentTypeAsType,nameof(ConfigurationProfileInfo.licenseMask), ComparisonOperator.Greater, 0L),
                            ReportRule.CreateWithType(persistantModelInfo.PersistentTypeAsType,nameof(ConfigurationProfileInfo.licenseMask), ComparisonOperator.BitwiseIn, productLicensePack.activeLicenseMask)
                        },
                        unsavedQueryRules = ConfigurationProfileCache.GetConfigByClassType(persistantModelInfo.name).onHoldFilterRule,
                    };

                    scheduledReportInfo.reportsDetailsObject[persistantModelInfo.mainReport] = onholdObjReportRule;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Issue occured while setting the report rule in scheduledReportInfo for {moduleFullName} ---> {ex}");
            }
        }

        /// <summary>
        /// Adds a createdBy equals addedBy filter so admins only see their own objects; it expects
        /// a details entry for mainReport to exist already, such as the one
        /// GetReportRuleForOnHoldObj writes.
        /// </summary>
        public static void GetAdminReportRuleForOnHoldObj(string moduleFullName, ScheduledReportInfo scheduledReportInfo, dynamic item = null)
        {
            PersistentModelInfo persistantModelInfo = PersistentModelInfo.Get(moduleFullName);

            if (persistantModelInfo.mainReport != 0)
                scheduledReportInfo.reportsDetailsObject[persistantModelInfo.mainReport].unSavedFilterRules.Add
                    (ReportRule.CreateWithType(persistantModelInfo.PersistentTypeAsType, nameof(ConfigurationProfileInfo.createdBy), ComparisonOperator.Equal, scheduledReportInfo.addedBy));
        }

        /// <summary>
        /// True when the cached report config was created from the WorkflowProfile type.
        /// </summary>
        public static bool IsUserSpecificReport(int reportId) => ReportConfigCache.Get(reportId).createFromConfigurationProfileType == ConfigurationProfileType.WorkflowProfile;
    }
}
