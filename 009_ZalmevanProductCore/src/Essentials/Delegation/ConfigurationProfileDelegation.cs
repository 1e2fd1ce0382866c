using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static Zalmevan.ProductCore.Essentials.Delegation.DelegationManager;
using static Zalmevan.ProductCore.Essentials.Delegation.DelegationRuleManager;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
namespace Zalmevan.ProductCore.Essentials.Delegation
{
    /// <summary>
    /// Serves both as the stored record (one row per user-or-role and source profile) and as the
    /// holder of the static rebuild operations; identity for Equals and GetHashCode is profileType,
    /// id and profileId only.
    /// </summary>
    public class ConfigurationProfileDelegation
    {
        /// <summary>
        /// True for rows written for a user, false for rows written for a role; every delete
        /// criterion in this class filters on it, so a user rebuild never clears role rows and vice
        /// versa.
        /// </summary>
        public virtual bool isUser { get; set; }
        /// <summary>
        /// The user id when isUser is true, otherwise the role id (roles are widened to long when
        /// queried).
        /// </summary>
        public virtual long id { get; set; }
        public virtual int profileType { get; set; }
        public virtual int profileId { get; set; }
        public virtual int delegationControlId { get; set; }
        /// <summary>
        /// Maps a matched ManagementProfileDetail's profileId to the itemIds of the matched details
        /// sharing that profileId, as built by PutProfileDelegationRecord.
        /// </summary>
        public virtual Dictionary<int, List<int>> filtersList { get; set; }
        /// <summary>
        /// JSON form of filtersList, captured once in the constructor; later changes to filtersList
        /// are not reflected here.
        /// </summary>
        public virtual string roleSource { get; set; }
        public virtual List<int> intraRole { get; set; }
        /// <summary>
        /// Bitwise OR of the intra-source role, well-known role, cached default and matched-detail
        /// access bits gathered in PutProfileDelegationRecord.
        /// </summary>
        public virtual long accessRule { get; set; }

        /// <summary>
        /// itemId is the source profile's id and is stored as profileId; intraSourceRoleIds
        /// defaults to null when not given.
        /// </summary>
        public ConfigurationProfileDelegation(int profileType, long id, bool isUser, int itemId, int delegationControlId, Dictionary<int, List<int>> filtersList, long accessRule, List<int> intraSourceRoleIds = null)
        {
            this.profileType = profileType;
            this.id = id;
            this.isUser = isUser;
            this.profileId = itemId;
            this.delegationControlId = delegationControlId;
            this.filtersList = filtersList;
            // Serialized here, before PutProfileDelegationRecord clears filtersList, so the map
            // survives only as this string.
            this.roleSource = filtersList.ToJsonString(false, serializeNull: false);
            this.accessRule = accessRule;
            intraRole = intraSourceRoleIds;
        }

        public ConfigurationProfileDelegation() { }

        /// <summary>
        /// Core Method for preparing config delegation
        /// </summary>
        public static void PrepareConfigDelegation()
        {
            // Full rebuild for everything: every account's rows for every cached profile type,
            // then every cached role, then the internal-role initialisation for id 0, the same
            // userProfileId the shared public internal role is stored under.
            UpdateFilterWiseRecordForUsers();
            UpdateFilterWiseRecordForRoles();
            DelegationRuleManager.InitializeInternalRole(0L);   
        }
        /// <summary>
        /// User/Role Specific config delegation preparation
        /// </summary>
        /// <param name="userIds"></param>
        /// <param name="roleIds"></param>
        public static void PrepareConfigDelegation(HashSet<long> userIds = null, HashSet<int> roleIds = null)
        {
            // A missing set becomes empty so its loop simply does nothing; a call with no
            // arguments at all binds to the parameterless overload instead, so this one runs only
            // when at least one argument is passed.
            userIds = userIds ?? new HashSet<long>();
            roleIds = roleIds ?? new HashSet<int>();
            // Roles are rebuilt before users; each role and user is handled independently and
            // failures are logged inside the per-item methods.
            foreach (var roleId in roleIds)
            {
                ConfigurationProfileDelegation.UpdateFilterWiseRecordForRole(roleId);
            }
            foreach (var userId in userIds)
            {
                // The id is narrowed to int before being passed to both the per-user rebuild and
                // DelegationRuleManager.InitializeInternalRole.
                int iuserId = (int)userId;
                ConfigurationProfileDelegation.UpdateFilterWiseRecordForUser(iuserId);
                DelegationRuleManager.InitializeInternalRole(iuserId);
            }
        }

        /// <summary>
        /// Source object specific delegation updating
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sourceObject"></param>
        public static void PrepareConfigDelegation<T>(T sourceObject) where T : ConfigurationProfileInfo
        {
            //Filters updating for this object
            var avaibleDelegationControls = DelegationMapping.getAvaibleDelegationControlsForType(sourceObject.GetType()); //Controls need to be update
            // Stops with no change when the source type has no delegation controls mapped to it,
            // or when the profile cache has no entry for its runtime type name.
            if (avaibleDelegationControls == null) { return; }
            if (ConfigurationProfileCache.GetConfigByClassType(sourceObject.GetType().ToString()) == null) { return; }

            var finalCrit = new Conjunction();
            finalCrit.Add(Restrictions.Eq("profileId", sourceObject.profileId));
            // Clears every IntraSourceAssetPermission row for this profileId, whatever user or
            // profile type it was written for, before the user rows for this source are rebuilt;
            // role rows are not touched here.
            DBService.DeleteDatabaseItems<IntraSourceAssetPermission>(finalCrit);

            UpdateFilterWiseRecordForUsers(sourceObject);
        }

        /// <summary>
        /// Finding all profiles based on filter for all users of the API (consolidated result)
        /// Considering user's management filter only
        /// </summary>
        public static void UpdateFilterWiseRecordForUsers(object sourceObject = null)
        {
            try
            {
                // A non-null argument that is not a ConfigurationProfileInfo makes this cast
                // throw; the exception is caught and logged below and no account is processed.
                var cpi = (ConfigurationProfileInfo)sourceObject;
                ManagementProfileDetail publicFilter = null;
                // Only the public-role refresh depends on having a source object; the account loop
                // below runs in both cases, rebuilding either everything (null) or just this
                // source for each account.
                if (sourceObject != null) 
                    publicFilter = ConfigurationProfileDelegation.UpdatePublicRole(sourceObject);

                    foreach (Account user in TableCache.Get<Account>())
                    {
                        // Each call catches its own exceptions, so one failing account does not
                        // stop the loop over the remaining accounts.
                        UpdateFilterWiseRecordForUser(user.id, sourceObject, publicFilter);
                    }
                    publicFilter = null;
                
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Remove intraSource rule
        /// </summary>
        /// <param name="cpiObject"></param>
        internal static void DeleteSourceRule(ConfigurationProfileInfo cpiObject)
        {
            // Removes user rows (isUser true) for this source profile across all users; role rows
            // for the same profile stay.
            var finalCrit = new Conjunction();
            finalCrit.Add(Restrictions.Eq("profileId", cpiObject.profileId));
            finalCrit.Add(Restrictions.Eq("profileType", cpiObject.profileType));
            finalCrit.Add(Restrictions.Eq("isUser", true));
            DBService.DeleteDatabaseItems<ConfigurationProfileDelegation>(finalCrit);
        }
        /// <summary>
        /// Method for updating config delegation record for single user
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="sourceObject"></param>
        /// <param name="publicFilter"></param>
        public static void UpdateFilterWiseRecordForUser(long userId, object sourceObject = null, ManagementProfileDetail publicFilter = null)
        {
            try
            {
                // Without a source object the criterion matches every row of this user, which the
                // full-rebuild branch then recreates; with one, only the rows for that profile are
                // replaced.
                var crit = new Conjunction();
                crit.Add(Restrictions.Eq("id", userId));
                crit.Add(Restrictions.Eq("isUser", true));
                var sourceCpi = sourceObject == null ? null : (ConfigurationProfileInfo)sourceObject;
                
                if (sourceObject != null)
                {
                    crit.Add(Restrictions.Eq("profileId", sourceCpi.profileId));
                    crit.Add(Restrictions.Eq("profileType", sourceCpi.profileType));
                }
                // The delete runs while DelegationContext.User(userId) is open, matching the
                // context the rows are later evaluated under.
                using (DelegationContext.User(userId))
                {
                    DBService.DeleteDatabaseItems<ConfigurationProfileDelegation>(crit);
                }
                // Explicit delegation settings for the user, read per delegation control id; the
                // internal-role settings read next are merged into overallmgmtFilter so several
                // lists for one id are concatenated rather than replaced.
                var userSettingsInfo = DelegationRuleManager.Get(userId);
                
                var internalRoleSetting = DelegationRuleManager.GetInternalRole(userId);
                Dictionary<int, List<ManagementProfileDetail>> overallmgmtFilter = new Dictionary<int, List<ManagementProfileDetail>>();
                
                foreach (var kvp in internalRoleSetting)
                {
                    if(overallmgmtFilter.NotContainsKey(kvp.Key))
                        overallmgmtFilter[kvp.Key] = new List<ManagementProfileDetail> { };
                    overallmgmtFilter[kvp.Key].AddRange(kvp.Value);
                }
                // Full rebuild: one pass per cached profile type, each evaluated against its
                // delegation control's data source.
                if (sourceObject == null)//Update all the filtered records(usually applied for rules creation)
                {
                    
                    foreach (var cached in ConfigurationProfileCache.cacheByClassType)
                    {
                        var id = cached.Value.id;
                        // Ids below 1000 are skipped, the same threshold the role rebuild uses for
                        // non-user config delegation.
                        if (id < 1000)
                            continue;
                        var userSettingFilters = new List<ManagementProfileDetail>();

                        if (userSettingsInfo.ContainsKey(id) && userSettingsInfo[id] != null && userSettingsInfo[id].Count > 0)
                            userSettingFilters = userSettingsInfo[id];

                        // The copy is taken before the generated current-user rule and the
                        // internal-role filters are added, so alreadyAlloted below reflects only
                        // the user's explicit settings.
                        var userSettingFiltersForPublic = new List<ManagementProfileDetail>(userSettingFilters);
                        var curUserDelegation = DelegationManager.GetDelegationControl(id);

                        // The generated rule is built while DelegationContext.User(userId) is
                        // open, so its isUserScope and userId checks read this user's scope and it
                        // can include a createdBy rule for userId.
                        using (DelegationContext.User(userId))
                        {
                            ManagementProfileDetail currentUserDelegation = GetConfigurationProfileDelegationForCurrentUser(curUserDelegation.id);
                            userSettingFilters.Add(currentUserDelegation);
                        }
                        if (overallmgmtFilter.ContainsKey(id) && overallmgmtFilter[id].Count > 0)
                            userSettingFilters.AddRange(overallmgmtFilter[id]);


                        var combinedRecords = ProcessFilterWiseRecord(curUserDelegation.dataSource, userSettingFilters, userId);
                        // A profile already matched by the explicit settings is passed with
                        // alreadyAlloted true, which lets VerifyLowLevelAccess grant it without
                        // the instance-level check once its private, selective, public and creator
                        // checks are passed; rows are written only for latest versions with at
                        // least one matching detail.
                        foreach (var itemAndFilters in combinedRecords)
                        {
                            /*Validations for Roles */
                            bool alreadyAlloted = userSettingFiltersForPublic.Count > 0 && ManagementProfileDetail.GetMatchedProfiles(itemAndFilters.Key, null, userSettingFiltersForPublic).Count > 0;
                            var itemInfo = (ConfigurationProfileInfo)itemAndFilters.Key;
                            if (itemInfo.isLatestVersion && VerifyLowLevelAccess(itemInfo, userId, alreadyAlloted) && itemAndFilters.Value.Count > 0)
                                PutProfileDelegationRecord(itemAndFilters, userId, curUserDelegation.id);
                        }
                    }
                }
                else //Update only source object(usually applied for new profiles)
                {
                    // Single-source update: only this profile is matched, and the delegation
                    // control id comes from the cached type entry rather than from
                    // GetDelegationControl.
                    var cachedSourceInfo = ConfigurationProfileCache.GetConfigByClassType(sourceObject.GetType().ToString());
                    
                    var userSettingFilters = new List<ManagementProfileDetail>();
                    // Unlike the full rebuild, a null settings map is tolerated here and yields no
                    // explicit filters.
                    if (userSettingsInfo != null && userSettingsInfo.ContainsKey(cachedSourceInfo.id))
                        userSettingFilters.AddRange(userSettingsInfo[cachedSourceInfo.id]);

                    // alreadyAlloted is decided from explicit settings only, before the
                    // internal-role, public, intra and current-user filters are appended.
                    var userSettingFiltersForPublic = new List<ManagementProfileDetail>(userSettingFilters);
                    bool alreadyAlloted = userSettingFiltersForPublic.Count>0 && ManagementProfileDetail.GetMatchedProfiles(sourceObject, null, userSettingFiltersForPublic).Count > 0;
                    if (overallmgmtFilter.ContainsKey(cachedSourceInfo.id) && overallmgmtFilter[cachedSourceInfo.id].Count > 0)
                        userSettingFilters.AddRange(overallmgmtFilter[cachedSourceInfo.id]);

                    // The public filter is the detail created by UpdatePublicRole for this source;
                    // it is added only when the source is public and the caller supplied it.
                    if (sourceCpi.isPublic && publicFilter != null)
                        userSettingFilters.Add(publicFilter);
                    // The source's own accessRule seeds the access bits that
                    // PutProfileDelegationRecord ORs further values into.
                    long intraValue = sourceCpi.accessRule;
                    // Only when access is granted does this user get an internal-role filter for
                    // the source (UpdateInternalRole returns null unless the source is selective
                    // with the user listed or as creator, or private and created by this user).
                    if (VerifyLowLevelAccess(sourceCpi, userId, alreadyAlloted))
                    {
                        var intraFilters = UpdateInternalRole(sourceObject, userId);
                        if (intraFilters != null)
                            userSettingFilters.Add(intraFilters);
                        using (DelegationContext.User(userId))
                        {
                            userSettingFilters.Add(GetConfigurationProfileDelegationForCurrentUser(cachedSourceInfo.id));
                        }

                        // No row is written unless at least one of the collected details matches
                        // the source object.
                        var combinedResult = ManagementProfileDetail.GetMatchedProfiles(sourceObject, null, userSettingFilters);
                        if(combinedResult.Count>0)
                            PutProfileDelegationRecord(new KeyValuePair<object, List<ManagementProfileDetail>>(sourceObject, combinedResult), userId, cachedSourceInfo.id, true, intraValue);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Delete CPI delegation logic
        /// </summary>
        /// <param name="idValue"></param>
        /// <param name="isUser"></param>
        internal static void DeleteCPIRecord(long idValue, bool isUser = true)
        {
            Log.Info($"Deleting CPI delegation entry for {idValue},isUser:{isUser}");
            Conjunction finalCrit = new Conjunction();
            finalCrit.Add(Restrictions.Eq("id", idValue));
            finalCrit.Add(Restrictions.Eq("isUser", isUser));
            using (MicroserviceContext.NotSet())
            {
                DBService.DeleteDatabaseItems<ConfigurationProfileDelegation>(finalCrit);
            }
        }

        /// <summary>
        /// Removing all filters for the given source for all users/roles
        /// </summary>
        /// <param name="sourceObject"></param>
        public static void DeleteFilterForSource(object sourceObject)
        {
            var cpi = (ConfigurationProfileInfo)sourceObject;
            var cacheInfo = ConfigurationProfileCache.GetConfigByClassType(sourceObject.GetType().ToString());
            // Nothing is deleted when the runtime type has no cache entry; the cast above still
            // throws first for a non-profile object.
            if (cacheInfo == null) return;
            DelegationControl delegationControl = DelegationManager.GetDelegationControl(cacheInfo.delegationName);
            // Filter details created for a source store itemId as the negated profile id, e.g.
            // profile 42 is stored as -42; this removes that source's details under its delegation
            // control from every internal role, then the matching cached rule and the user rows.
            DBService.DeleteDatabaseItems<ManagementProfileDetail>(Restrictions.And(Restrictions.Eq("itemId", cpi.profileId*-1), Restrictions.Eq("delegationId", delegationControl.id)));
            DelegationRuleManager.DeleteInternalRule(cpi.profileId * -1, delegationControl.id);
            DeleteSourceRule(cpi);
        }

        /// <summary>
        /// Always clears the source's old filters first, then, only for a public source, adds a
        /// filter for it to the shared public internal role and returns that detail; non-public
        /// sources yield null.
        /// </summary>
        private static ManagementProfileDetail UpdatePublicRole(object sourceObject)
        {
            var sourceCPI = (ConfigurationProfileInfo)sourceObject;
            var cacheInfo = ConfigurationProfileCache.GetConfigByClassType(sourceObject.GetType().ToString());
            DelegationControl delegationControl = DelegationManager.GetDelegationControl(cacheInfo.delegationName);
            ConfigurationProfileDelegation.DeleteFilterForSource(sourceObject);
            if (sourceCPI.isPublic)
            {
                // The shared public internal role is the settings row with userProfileId 0 and
                // ruleType 0; it is created on first use together with a new internal management
                // profile.
                var publicSettings = DBService.FetchDatabaseFirstItem<UserDelegationSettings>(Restrictions.And(Restrictions.Eq("userProfileId", 0L), Restrictions.Eq("ruleType", 0)));
                int internalRoleId = publicSettings != null ? publicSettings.profileId : 0;
                if (publicSettings == null)
                {
                    ManagementProfileInfo newInternalRole = ManagementProfileInfo.CreateManagementProfileInfo();
                    newInternalRole.isInternal = true;
                    DBService.Insert(newInternalRole);
                    UserDelegationSettings newPublicSettings = new UserDelegationSettings();
                    newPublicSettings.userProfileId = 0;
                    newPublicSettings.ruleType = 0;
                    newPublicSettings.profileType = (int)ConfigurationProfileType.ManagementProfile;
                    newPublicSettings.profileId = newInternalRole.profileId;
                    DBService.Insert(newPublicSettings);
                    internalRoleId = newPublicSettings.profileId;
                }
                // The filter is a single ReportRule on profileId carrying the source's profileId,
                // serialized to JSON for storage in the detail.
                string listString = ConfigurationProfileDelegation.CreateFilters(sourceObject, sourceCPI.profileId).ToJsonString(false);
                
                // userId 0 makes PutMgmtDetail register the detail as a shared internal rule
                // rather than a per-user one.
                return ConfigurationProfileDelegation.PutMgmtDetail(internalRoleId, sourceCPI, delegationControl.id, listString, 0);
            }
            else
            {
                return null;
            }
        }
        //Eg: isDefault,isPublic,Isprivate
        private static ManagementProfileDetail UpdateInternalRole(object sourceObject, long userId)
        {
            var sourceCPI = (ConfigurationProfileInfo)sourceObject;
            // Qualifies when the source is selective and the user is either listed in
            // userBasedIntraRole or its creator, or when it is private and the user created it;
            // any other case returns null without database work.
            if ((sourceCPI.isSelective && ( sourceCPI.userBasedIntraRole.ContainsKey(userId) || sourceCPI.createdBy==userId))|| (sourceCPI.isPrivate && sourceCPI.createdBy == userId))
            {
                var crit = new Conjunction();
                crit.Add(Restrictions.Eq("userProfileId", userId));
                crit.Add(Restrictions.Eq("ruleType", 0));
                crit.Add(Restrictions.Eq("profileType", (int)ConfigurationProfileType.ManagementProfile));
                // The user's internal role is the first management-profile settings row with
                // ruleType 0 for this user.
                var dbUserSettings = DBService.FetchDatabaseItems<UserDelegationSettings>(crit, null, 1000).FirstOrDefault();
                var cacheInfo = ConfigurationProfileCache.GetConfigByClassType(sourceObject.GetType().ToString());
                var delegationControl = DelegationManager.GetDelegationControl(cacheInfo.delegationName);

                // With an existing internal role, the old detail for this source and delegation
                // control is deleted before a new one is written, so repeated updates leave one
                // detail per source in that role.
                if (dbUserSettings != null)
                {
                    var UDcrit = new Conjunction();
                    UDcrit.Add(Restrictions.Eq("itemId", sourceCPI.profileId * -1));
                    UDcrit.Add(Restrictions.Eq("profileId", dbUserSettings.profileId));
                    UDcrit.Add(Restrictions.Eq("delegationId", delegationControl.id));

                    DBService.DeleteDatabaseItems<ManagementProfileDetail>(UDcrit);
                    string listString = ConfigurationProfileDelegation.CreateFilters(sourceObject, sourceCPI.profileId).ToJsonString(false);
                    return PutMgmtDetail(dbUserSettings.profileId, sourceCPI, delegationControl.id, listString, userId);
                }
                else
                {
                    // No existing lookup is needed here, since the search above already found
                    // none.
                    int internalRoleId = CreateInternalRole(userId);

                    string listString = ConfigurationProfileDelegation.CreateFilters(sourceObject, sourceCPI.profileId).ToJsonString(false);
                    return PutMgmtDetail(internalRoleId, sourceCPI, delegationControl.id, listString, userId);
                }
            }
            else
            {
                return null;
            }
        }


        public static int CreateInternalRole(long userId, bool checkIsExist = false)
        {
            // With checkIsExist, an existing internal role for the user is reused; without it a
            // new internal management profile and settings row are always inserted, even if one
            // already exists.
            if (checkIsExist)
            {
                var crit = new Conjunction();
                crit.Add(Restrictions.Eq("userProfileId", userId));
                crit.Add(Restrictions.Eq("ruleType", 0));
                crit.Add(Restrictions.Eq("profileType", (int)ConfigurationProfileType.ManagementProfile));
                var dbUserSettings = DBService.FetchDatabaseItems<UserDelegationSettings>(crit, null, 1000).FirstOrDefault();
                if (dbUserSettings != null)
                    return dbUserSettings.profileId;
            }
            ManagementProfileInfo newInternalRole = ManagementProfileInfo.CreateManagementProfileInfo();
            newInternalRole.isInternal = true;
            DBService.Insert(newInternalRole);
            UserDelegationSettings settings = new UserDelegationSettings();
            settings.userProfileId = userId;
            settings.ruleType = 0;
            settings.profileType = (int)ConfigurationProfileType.ManagementProfile;
            // The settings row points to the profileId the new role holds after its insert, and
            // that same id is returned.
            settings.profileId = newInternalRole.profileId;
            DBService.Insert(settings);
            return newInternalRole.profileId;

        }
        /// <summary>
        /// Create filter based on the Source Object; Eg: Profile delegation records needed to be created based on :IsPublic,IsDefault Permissions;
        /// </summary>
        /// <param name="sourceObject"></param>
        /// <returns></returns>
        public static List<ReportRule> CreateFilters(object sourceObject, object value = null, string propertyName = "profileId", int condition = 0)
        {
            var config = (ConfigurationProfileInfo)sourceObject;
            var method = typeof(ReportRule).GetMethod("Create", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            // Calls the generic static ReportRule.Create closed over the source's runtime type,
            // passing null, the property name, the condition and the value in that order; the
            // result is always a one-element list.
            var filter = (ReportRule)GenericUtil.InvokeGenericMethod(method, sourceObject.GetType(), null, propertyName, condition, value);
            return new List<ReportRule>() { filter };
        }
        /// <summary>
        /// Generating a new identity profile based on the sourceObject
        /// It's used to inject filter for the sourceObjects for only for THE specific filter
        /// </summary>
        /// <param name="profileId"></param>
        /// <param name="sourceObject"></param>
        /// <param name="delegationId"></param>
        /// <param name="filter"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static ManagementProfileDetail PutMgmtDetail(int profileId, ConfigurationProfileInfo sourceObject, int delegationId, string filter, long userId)
        {
            var detail = new ManagementProfileDetail();
            detail.profileType = (int)ConfigurationProfileType.ManagementProfile;
            detail.profileId = profileId;
            detail.delegationId = delegationId;
            detail.filter = filter;
            // The negated source id marks this detail as belonging to one source object;
            // DeleteFilterForSource and UpdateInternalRole delete by the same negated value.
            detail.itemId = (sourceObject.profileId * -1);
            detail.toInclude = true;
            detail.filterPersistentModel = sourceObject.GetType().FullName;
            // Upserted so rewriting the same detail does not add a duplicate row.
            DBService.InsertIfUpdateFails(detail);
            // userId 0 registers the detail as an internal rule shared by all users; any other
            // value registers it for that user only.
            if (userId == 0)
                DelegationRuleManager.AddInternalRuleFilter(delegationId, detail);
            else
                DelegationRuleManager.AddInternalRuleFilterByUser(userId, delegationId, detail);
            return detail;
        }

        /// <summary>
        /// Verify low Level Access for the users
        /// </summary>
        /// <param name="sourceObject"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static bool VerifyLowLevelAccess(ConfigurationProfileInfo sourceObject, long userId,bool skipLowLeveVerify=false)
        {
            try
            {
                
                // Checks run in a fixed order and the first that applies decides: creator of a
                // private profile, listed user of a selective profile, public with
                // grantAccessToAll or any creator, then any other private profile is denied.
                // Example: a private profile created by user 5 checked for user 7 fails the first
                // three checks and returns false, even with skipLowLeveVerify set.
                if (sourceObject.isPrivate && sourceObject.createdBy == userId)
                    return true;
                if(sourceObject.isSelective && sourceObject.userBasedIntraRole.ContainsKey(userId))
                {
                    return true;
                }
                if ((sourceObject.isPublic && sourceObject.grantAccessToAll) || sourceObject.createdBy==userId)
                    return true;
                if (sourceObject.isPrivate)
                    return false;
                
                // Only profiles that are not private and were not granted above reach this point;
                // the skip flag grants them without the instance-level check.
                if (skipLowLeveVerify)
                    return true;
                // The final decision is delegated to the source object's own VerifyLowLevelAccess;
                // a denial is logged with the profile and user ids.
                var accessFeasbility = sourceObject.VerifyLowLevelAccess(sourceObject, userId);
                if (!accessFeasbility)
                    Log.Info($"Access denied due to low level access for id :{sourceObject.profileId} , UserId : {userId}");
                return accessFeasbility;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // Any exception is logged and treated as no access.
                return false;
            }
        }
        /// <summary>
        /// Finding all profiles based on filter roles and storing the result of the API;
        /// </summary>
        public static void UpdateFilterWiseRecordForRoles(object sourceObject = null)
        {
            try
            {
                
                // Each role id in DelegationProfileManager.RoleCache is rebuilt; the per-role
                // method catches its own failures, so one bad role does not stop the rest.
                foreach (var role in DelegationProfileManager.RoleCache)
                {
                    UpdateFilterWiseRecordForRole(role.Key, sourceObject);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
/// <summary>
        /// Method for updating config delegation record for single role
        /// </summary>
        /// <param name="roleId"></param>
        /// <param name="sourceObject"></param>
        public static void UpdateFilterWiseRecordForRole(int roleId, object sourceObject = null)
        {
            try
            {
                var crit = new Conjunction();
                // The role id is widened to long to match the id property the rows are stored
                // under, and isUser false keeps user rows out of the delete.
                crit.Add(Restrictions.Eq("id", (long)roleId));
                crit.Add(Restrictions.Eq("isUser", false));
                if (sourceObject != null)
                {
                    var sourceCpi = (ConfigurationProfileInfo)sourceObject;
                    crit.Add(Restrictions.Eq("profileId", sourceCpi.profileId));
                    crit.Add(Restrictions.Eq("profileType", sourceCpi.profileType));
                }
                DBService.DeleteDatabaseItems<ConfigurationProfileDelegation>(crit);
                Dictionary<int, List<ManagementProfileDetail>> finalResult = new Dictionary<int, List<ManagementProfileDetail>>();
                // The role's management profile details are grouped by delegation control id, so
                // each control is evaluated once with all of that role's details for it.
                var mgmtProfiles = ConfigurationProfileInfo.Get<ManagementProfileInfo>(roleId).managementProfiles;
                foreach (var item in mgmtProfiles)
                {
                    if (finalResult.NotContainsKey(item.delegationId))
                        finalResult[item.delegationId] = new List<ManagementProfileDetail> { };
                    finalResult[item.delegationId].Add(item);
                }
                foreach (var finalRules in finalResult)
                {
                    // Grouped entries for control ids below 1000 produce no role rows.
                    if (finalRules.Key < 1000) //Non-User Config delegation is of this type
                        continue;
                    var curUserDelegation = DelegationManager.GetDelegationControl(finalRules.Key);
                    if (sourceObject == null)
                    {
                        var lstMgmt = new List<ManagementProfileDetail>();
                        // The list comes from finalResult, built above, so appending the generated
                        // rule does not change the role's own managementProfiles list.
                        lstMgmt = finalRules.Value;
                        // Built in the caller's ambient delegation context, not inside a per-user
                        // scope, so whether a createdBy rule is added depends on that context.
                        lstMgmt.Add(ConfigurationProfileDelegation.GetConfigurationProfileDelegationForCurrentUser(curUserDelegation.id));

                        // Role rows are evaluated while impersonating the most recently logged-in
                        // super admin; unlike user rows, no VerifyLowLevelAccess check is applied,
                        // though PutProfileDelegationRecord still writes only latest versions.
                        var combinedRecords = ProcessFilterWiseRecord(curUserDelegation.dataSource, lstMgmt, AccountManager.GetRecentlyLoggedInSuperAdmin().id);
                        foreach (var itemAndFilters in combinedRecords)
                        {
                            if (itemAndFilters.Value.Count > 0)
                                PutProfileDelegationRecord(itemAndFilters, roleId, curUserDelegation.id, false);
                        }
                    }
                    else
                    {
                        var avaibleDelegationControls = DelegationMapping.getAvaibleDelegationControlsForType(sourceObject.GetType()); //Controls need to be update
                        // With a source object, only delegation controls mapped to the source's
                        // type are re-evaluated for this role.
                        if(avaibleDelegationControls.Contains(finalRules.Key))
                        {
                            var lstMgmt = new List<ManagementProfileDetail>();
                            lstMgmt = finalRules.Value;
                            lstMgmt.Add(ConfigurationProfileDelegation.GetConfigurationProfileDelegationForCurrentUser(curUserDelegation.id));
                            var matchResult = ManagementProfileDetail.GetMatchedProfiles(sourceObject, null, lstMgmt);
                            if (matchResult?.Count > 0)
                                PutProfileDelegationRecord(new KeyValuePair<object, List<ManagementProfileDetail>>(sourceObject, matchResult), roleId, curUserDelegation.id, false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Stores the intra source asset permissions of the source object for the user
        /// </summary>
        /// <param name="sourceObject"></param>
        /// <param name="userId"></param>
        public static long UpdateIntraAssestAccess(object sourceObject, long userId)
        {
            // Returns 0 with nothing written when there is no source, when it is public without a
            // positive intra role id, or when it is selective and the user is not listed.
            long accessRuleVal= 0b0;
            List<int> intraSourceRoleIds = new List<int>();
            if (sourceObject == null)
                return accessRuleVal;
            var cpi = (ConfigurationProfileInfo)sourceObject;
            if ((cpi.isPublic && cpi.intraRoleId <= 0))
                return accessRuleVal;
            intraSourceRoleIds.Add(cpi.intraRoleId);
            if (cpi.isSelective && !cpi.userBasedIntraRole.ContainsKey(userId))
                return accessRuleVal;
            intraSourceRoleIds = cpi.userBasedIntraRole[userId];
            // Each intra-source role listed for the user in userBasedIntraRole is looked up by
            // profileId and its filters evaluated separately.
            foreach (int intraSourceRoleId in intraSourceRoleIds)
            {
                var crit = new Conjunction();

                //Source Role related.
                crit.Add(Restrictions.Eq("profileId", intraSourceRoleId));
                var intraSourceRole = DBService.FetchDatabaseFirstItem<IntraSourceRole>(crit);
                //Filter Details.
                List<ManagementProfileDetail> intraSources = IntraSourceRole.GetRoleFilters(intraSourceRole);
                // A role without filters is skipped and the remaining roles are still processed.
                if (intraSources == null || intraSources.Count == 0)
                    continue;
                // The role's filters are evaluated against BoardItem records while impersonating
                // the user; each matched board item gets its own permission row.
                var intraDelegations = ProcessFilterWiseRecord(typeof(BoardItem), intraSources, userId);
                //Actual Record Creation.
                foreach (var intraDelegation in intraDelegations)
                {
                    var boardItem = (BoardItem)intraDelegation.Key;
                    //As part of the single board item adding all the permissions.
                    long itemAccessRuleVal = 0b0;
                    // Example: two filters with accessRule 0b01 and 0b10 give the item 0b11.
                    foreach (var intraSource in intraSources)
                    {
                        // Each permission row holds only its own role's rights; the returned value
                        // gathers the rights of all roles.
                        itemAccessRuleVal |= intraSource.accessRule;
                    }
                    // Rows are inserted without clearing earlier ones; the generic
                    // PrepareConfigDelegation deletes this type's rows by profileId before a
                    // source rebuild.
                    accessRuleVal |= itemAccessRuleVal;
                    IntraSourceAssetPermission intraSourceAssetPermisssion = new IntraSourceAssetPermission(userId, boardItem.id, cpi.profileId, cpi.profileType, boardItem.type, itemAccessRuleVal);
                    DBService.Insert(intraSourceAssetPermisssion);
                }
            }
            return accessRuleVal;
        }

        /// <summary>
        /// Internal static method for db entriy creation purposes.
        /// </summary>
        /// <param name="itemAndFilters"></param>
        /// <param name="id"></param>
        /// <param name="isUser"></param>
        public static void PutProfileDelegationRecord(KeyValuePair<object, List<ManagementProfileDetail>> itemAndFilters, long id, int delegationControlId, bool isUser = true, long accessRuleVal = 0b0)
        {
            var sourceCPI = (ConfigurationProfileInfo)itemAndFilters.Key;
            List<int> intraSourceRoleIds = new List<int>();
            // Nothing is written for a profile that is not the latest version.
            if (sourceCPI.isLatestVersion)
            {

                var cachedInfo = ConfigurationProfileCache.GetConfigByClassType(sourceCPI.GetType().ToString());
                // Only user rows on public or selective sources collect intra-source roles: a
                // public source's positive intraRoleId, otherwise the selective list for this
                // user; each positive id's role accessRule is ORed in and the id kept for the row.
                if (isUser && (sourceCPI.isPublic || sourceCPI.isSelective))
                {
                    var intraSourceRoleIdsCandidate = new List<int>();
                    if (sourceCPI.isPublic && sourceCPI.intraRoleId > 0)
                        intraSourceRoleIdsCandidate.Add(sourceCPI.intraRoleId);
                    else if (sourceCPI.isSelective && sourceCPI.userBasedIntraRole.ContainsKey(id))
                        intraSourceRoleIdsCandidate = sourceCPI.userBasedIntraRole[id];
                    foreach (var intraSourceRoleId in intraSourceRoleIdsCandidate)
                    {
                        if (intraSourceRoleId > 0)
                        {
                            var crit = new Conjunction();
                            crit.Add(Restrictions.Eq("profileId", intraSourceRoleId));
                            intraSourceRoleIds.Add(intraSourceRoleId);
                            var intraSourceRole = DBService.FetchDatabaseFirstItem<IntraSourceRole>(crit);
                            accessRuleVal |= intraSourceRole.accessRule;
                        }
                    }
                }
                if(cachedInfo != null)
                {
                    long privateOrPublicAccessValue = cachedInfo.ownerAccessValue;
                    // Defaults to the owner access value with well-known id 1; the conditions
                    // below switch to the public value with well-known id 2.
                    int wellknowId = 1;
                    bool populateWellKnow = true;
                    // Switches for drafts, for default profiles that fail VerifyLowLevelAccess,
                    // and for non-default profiles when the row is for a role or for a user who is
                    // not the creator. Example: a non-default profile created by user 5 keeps the
                    // owner value for user 5 but gets the public value for user 7 or any role.
                    if (sourceCPI.isDraft || (sourceCPI.isDefault && !ConfigurationProfileDelegation.VerifyLowLevelAccess(sourceCPI, id)) || (!sourceCPI.isDefault && (!isUser || sourceCPI.createdBy != id)))
                    {
                        privateOrPublicAccessValue = cachedInfo.publicRoleAccessValue;
                        wellknowId = 2;
                        // In the public case, explicit intra-source roles already found take the
                        // place of the well-known role, so its lookup is skipped.
                        if(intraSourceRoleIds.Count>0)
                        {
                            populateWellKnow = false;
                        }

                    }
                    if(populateWellKnow)
                    {
                        var criterion = new Conjunction();
                        criterion.Add(Restrictions.And(Restrictions.Eq("sourceProfileId", sourceCPI.profileId), Restrictions.Eq("sourceProfileType", sourceCPI.profileType)));
                        criterion.Add(Restrictions.Eq("wellKnowId", wellknowId));
                        var wellKnow = DBService.FetchDatabaseFirstItem<IntraSourceRole>(criterion);
                        // The well-known role for this source and id contributes its accessRule
                        // and profileId; when none exists the cached default value is used
                        // instead.
                        accessRuleVal |= wellKnow == null ? privateOrPublicAccessValue : wellKnow.accessRule;
                        if (wellKnow != null)
                        {
                            if (!intraSourceRoleIds.Contains(wellKnow.profileId))
                                intraSourceRoleIds.Add(wellKnow.profileId);
                        }
                    }
                    // Public sources always also get the cached public-role access bits, whether
                    // or not the owner branch was taken.
                    if(sourceCPI.isPublic)
                    {
                        accessRuleVal |= cachedInfo.publicRoleAccessValue;
                    }
                } 
                // Groups matched detail itemIds by the detail's profileId and ORs every detail's
                // accessRule into the total; the generated current-user detail takes part too,
                // under its negated delegation id.
                var finalResult = new Dictionary<int, List<int>>();
                var accessRuleTemp = accessRuleVal;
                foreach (ManagementProfileDetail detail in itemAndFilters.Value)
                {
                    if (finalResult.NotContainsKey(detail.profileId))
                        finalResult[detail.profileId] = new List<int> { };
                    finalResult[detail.profileId].Add(detail.itemId);
                    accessRuleTemp |= detail.accessRule;
                }

                ConfigurationProfileDelegation new_mdetail = new ConfigurationProfileDelegation(sourceCPI.profileType, id, isUser, sourceCPI.profileId, delegationControlId, finalResult, accessRuleTemp, intraSourceRoleIds);
                // The constructor has already serialized the map into roleSource, so filtersList
                // is cleared before the upsert; InsertIfUpdateFails replaces an existing row
                // instead of duplicating it.
                new_mdetail.filtersList = null;
                DBService.InsertIfUpdateFails(new_mdetail);
            }
        }
        /// <summary>
        /// Internal method for creating internal target ObjectFilters and source objectFilters;
        /// </summary>
        /// <param name="dataSourceType"></param>
        /// <param name="managementProfileDetails"></param>
        /// <param name="userId"></param>
        /// <param name="propertyNames"></param>
        /// <param name="criterion"></param>
        /// <returns></returns>
        public static IEnumerable<KeyValuePair<object, List<ManagementProfileDetail>>> ProcessFilterWiseRecord(Type dataSourceType, List<ManagementProfileDetail> managementProfileDetails, long userId, List<string> propertyNames = null, ICriterion criterion = null, List<Order> orders = null)
        {
            Dictionary<Type, (Dictionary<string, string>, List<ReportRule>)> joins = new Dictionary<Type, (Dictionary<string, string>, List<ReportRule>)>();
            foreach (var profileDetail in managementProfileDetails)
            {
                // Details with toInclude false (such as the generated current-user rule) and
                // details whose filters target the data source type itself add no join; they still
                // take part in the impersonated context and in the per-item matching below.
                if (!profileDetail.toInclude || profileDetail.filterPersistentModel == dataSourceType.FullName)
                    continue;
                var filters = profileDetail.filter.DeserializeFromJson<List<ReportRule>>(true);
                if (filters == null || filters.Count == 0)
                    continue;
                // Filters are grouped by the persistent type they target; details for a type seen
                // before reuse its property map and add their rules to the same list.
                var filterPersistentModel = PersistentModelInfo.Get(profileDetail.filterPersistentModel).PersistentTypeAsType;
                var matchedProperties = new Dictionary<string, string>();
                var filtersToBePassed = new List<ReportRule>();
                if (joins.ContainsKey(filterPersistentModel))
                {
                    matchedProperties = joins[filterPersistentModel].Item1;
                    filtersToBePassed = joins[filterPersistentModel].Item2;
                }
                else
                {
                    foreach (var delegationControl in DelegationMapping.GetApplicableDelegationControlsForType(dataSourceType))
                    {
                        // Property pairs from every applicable delegation control are inverted
                        // into matchedProperties (value to key), linking the filter type to the
                        // data source type.
                        var matchingProperties = DelegationManager.GetMatchingProperty(delegationControl, dataSourceType, filterPersistentModel);
                        if (matchingProperties == null || matchingProperties.Count <= 0)
                            continue;
                        foreach (var propertyPair in matchingProperties)
                            matchedProperties[propertyPair.Value] = propertyPair.Key;
                    }
                }
                foreach (var filter in filters)
                    filtersToBePassed.Add(filter);
                joins[filterPersistentModel] = (matchedProperties, filtersToBePassed);
            }
            // This is an iterator: the fetch and both contexts start only when the caller
            // enumerates and stay open until enumeration ends, so the callers'
            // PutProfileDelegationRecord writes inside their foreach loops run while impersonation
            // is active.
            using (MicroserviceContext.NotSet())
            {
                using (DelegationContext.ImpersonatedContext(userId, managementProfileDetails, ImpersonationType.Logic))
                {
                    // Each fetched item is paired with the subset of the passed details that
                    // GetMatchedProfiles reports for it, using the extra data returned with the
                    // item.
                    foreach (var item in DBService.FetchDBItemsOnlyForPropertiesForType(dataSourceType, propertyNames, joins, criterion, orders))
                        yield return new KeyValuePair<object, List<ManagementProfileDetail>>(item.Item1, ManagementProfileDetail.GetMatchedProfiles(item.Item1, item.Item2, managementProfileDetails));
                }
            }

        }

        public override bool Equals(object obj)
        {
            // Rows with the same profileType, id and profileId are equal regardless of isUser or
            // delegationControlId, so a user row and a role row with the same numbers compare
            // equal.
            if (obj is ConfigurationProfileDelegation)
            {
                var sourceObj = (ConfigurationProfileDelegation)obj;
                if (profileType == sourceObj?.profileType && id == sourceObj.id && profileId == sourceObj.profileId)
                    return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the concatenated digits; e.g. profileType 1, id 23, profileId 4 and
            // profileType 12, id 3, profileId 4 both give "1234" and share a hash while Equals
            // still tells them apart.
            return string.Format("{0}{1}{2}",profileType.ToString(),id.ToString(),profileId.ToString()).GetHashCode();
        }

        internal static ManagementProfileDetail GetConfigurationProfileDelegationForCurrentUser(int delegationId)
        {
            // Builds rules for isPrivate and isLatestVersion against the delegation control's data
            // source, plus a createdBy rule for the current user when the context is user-scoped.
            var dataSource= DelegationManager.GetDelegationControl(delegationId).dataSource;
            var method = typeof(ReportRule).GetMethod("Create", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            var isLatestVersion = (ReportRule)GenericUtil.InvokeGenericMethod(method, dataSource, null, "isLatestVersion", 0, true);
            var filterIsPrivate = (ReportRule)GenericUtil.InvokeGenericMethod(method, dataSource, null, "isPrivate", 0, true);
            List<ReportRule> obj = new List<ReportRule>() { filterIsPrivate, isLatestVersion };
            if (DelegationContext.GetCurrentContext().isUserScope)
            {
                var filter = (ReportRule)GenericUtil.InvokeGenericMethod(method, dataSource, null, "createdBy", 1, DelegationContext.GetCurrentContext().userId);
                obj.Add(filter);
            }
            // toInclude is false so ProcessFilterWiseRecord adds no join for it; profileId is the
            // negated delegation id (delegation 1005 gives -1005) and filterId is -1.
            return new ManagementProfileDetail() { delegationId = delegationId, _filterObj = obj, toInclude = false, profileId = delegationId * -1, filterId = -1 };
        }
    }
}
