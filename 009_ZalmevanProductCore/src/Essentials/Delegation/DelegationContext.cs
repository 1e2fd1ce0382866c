using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Delegation.GlobalFilter;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ProductCore.Essentials.Delegation {
    [Serializable]
    public class DelegationContext : IDisposable {

        /// <summary>
        /// AsyncLocal flows the value into awaited continuations and child tasks, but a value set
        /// inside an async method does not flow back out to its caller.
        /// </summary>
        private static readonly AsyncLocal<DelegationContext> _delegationContext = new AsyncLocal<DelegationContext>();
        public static DelegationContext LogicalGetData() { return _delegationContext.Value; }
        public static void LogicalSetData(DelegationContext context) {
            _delegationContext.Value = context;
        }

        #region Fields

        public bool isUserScope;
        public bool byInteractiveMode;
        public bool isSystemScope;
        public Account user;

        public bool applyDynamicScope;
        public long userId;
        private DelegationContext previousScope = null;
        public string instantiatedAt;

        public ScopeData scopeData;
        public ImpersonationConfig impersonation;
        public GlobalFilterData globalFilterData;

        #endregion

        #region Constructors

        public DelegationContext() {

            // Records the caller two frames up so an unexpected context can be traced to where it
            // was created.
            instantiatedAt = Log.GetMethodInfo(2);
        }

        ///<inheritdoc cref="User"/>
        private DelegationContext(long userId, bool applyDynamicScope, bool byInteractiveMode) {
            // The previous context is captured before this one is published so Dispose can restore
            // it; nesting must be disposed in reverse order or an outer scope is lost.
            previousScope = LogicalGetData();
            isUserScope = true;
            this.applyDynamicScope = applyDynamicScope;
            this.userId = userId;
            user = AccountManager.GetTechnicianById(userId);
            scopeData = DynamicScopeManager.GetScopeData();
            impersonation = new ImpersonationConfig();
            globalFilterData = new GlobalFilterData(false);
            instantiatedAt = Log.GetMethodInfo(2);

            // Published before the impersonation and global filter lookups so that those calls
            // already see this user's context; a second publish follows once they are filled.
            LogicalSetData(this);
            if (user != null && user.isSuperAdmin) {
                impersonation = ImpersonationControl.GetScopeData(user);
            }
            globalFilterData = GlobalFilterData.GetData(userId);
            LogicalSetData(this);
            this.byInteractiveMode = byInteractiveMode;
        }

        ///<inheritdoc cref="User"/>
        private DelegationContext(long userId, ScopeData scopeData, bool byInteractiveMode) {
            previousScope = LogicalGetData();
            isUserScope = true;
            applyDynamicScope = true;
            this.userId = userId;
            user = AccountManager.GetTechnicianById(userId);
            // A null scopeData falls back to the current dynamic scope, so passing null behaves
            // like the boolean constructor with dynamic scope on.
            this.scopeData = scopeData ?? DynamicScopeManager.GetScopeData();
            impersonation = new ImpersonationConfig();
            globalFilterData = new GlobalFilterData(false);
            instantiatedAt = Log.GetMethodInfo(2);

            LogicalSetData(this);
            if (user != null && user.isSuperAdmin) {
                impersonation = ImpersonationControl.GetScopeData(user);
            }
            globalFilterData = GlobalFilterData.GetData(userId);
            LogicalSetData(this);
            this.byInteractiveMode = byInteractiveMode;
        }

        private DelegationContext(long userId, ImpersonationConfig impersonation, bool byInteractiveMode) {
            previousScope = LogicalGetData();
            isUserScope = true;
            applyDynamicScope = true;
            this.userId = userId;
            user = AccountManager.GetTechnicianById(userId);
            // The field is still unset here, so this always loads the current dynamic scope.
            scopeData = scopeData ?? DynamicScopeManager.GetScopeData();
            this.impersonation = impersonation;
            globalFilterData = new GlobalFilterData(false);
            instantiatedAt = Log.GetMethodInfo(2);

            // The supplied impersonation is kept as given; unlike the other user constructors it
            // is never replaced from ImpersonationControl for super admins.
            LogicalSetData(this);
            globalFilterData = GlobalFilterData.GetData(userId);
            LogicalSetData(this);
            this.byInteractiveMode = byInteractiveMode;
        }

        /// <summary>
        /// No user, userId stays 0 and isUserScope stays false, so GetSubQuery never adds the
        /// delegation filter inside this scope.
        /// </summary>
        private DelegationContext(bool isSystemScope) {
            previousScope = LogicalGetData();
            this.isSystemScope = isSystemScope;
            impersonation = new ImpersonationConfig();
            globalFilterData = new GlobalFilterData(false);
            instantiatedAt = Log.GetMethodInfo(2);

            LogicalSetData(this);
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Get a DelegationContext that can be used across Application Scope level methods. <br/>
        /// App context do not have any delegation rules applied to the query. <br/>
        /// The context does not have a user scope. <br/>
        /// </summary>
        /// <returns>DelegationContext configured for Application context</returns>
        public static DelegationContext App {
            get {
                return new DelegationContext(true);
            }
        }

        /// <summary>
        /// Get a DelegationContext that can be used across Application Scope level methods and applies DG for queries.<br/>
        /// The context will be of the logged in user and have a user scope. 
        /// This will use the current Delegation Context's userId, if available.
        /// </summary>
        /// <returns>DelegationContext configured for a logged in user context</returns>
        public static DelegationContext User(bool applyDynamicScope = true, bool byInteractiveMode = true) {
            // An outer context's user is reused first, so nested User() calls keep acting for the
            // same account; 0 means no user was set and falls back to the signed-in login.
            var userId = GetCurrentContext().userId;
            if (userId == 0)
                userId = AppAuthenticator.GetLoggedInUserId();
            return new DelegationContext(userId, applyDynamicScope, byInteractiveMode);
        }

        /// <summary>
        /// Get a DelegationContext that can be used across Application Scope level methods and applies DG for queries
        /// for the provided user id. <br/>
        /// </summary>
        /// <returns>DelegationContext configured for a any user context base on userId</returns>
        public static DelegationContext User(long userId, bool applyDynamicScope = true, bool byInteractiveMode = true) {
            return new DelegationContext(userId, applyDynamicScope, byInteractiveMode);
        }

        /// <summary>
        /// Get a DelegationContext that can be used across Application Scope level methods and applies DG for queries for
        /// the provided user id with the provided scopeData
        /// </summary>
        public static DelegationContext User(long userId, ScopeData scopeData, bool byInteractiveMode = true) {
            return new DelegationContext(userId, scopeData, byInteractiveMode);
        }

        /// <summary>
        /// Publishes an already built context without recording a previous one; disposing it
        /// restores whatever previousScope it was built with.
        /// </summary>
        public static DelegationContext Existing(DelegationContext delegationContext) {
            LogicalSetData(delegationContext);
            return delegationContext;
        }

        [Obsolete("temp logic, will be removed after implementing multi-role inspection")]
        public static DelegationContext ReplaceFullAccessRoleId() {
	        var oldContext = GetCurrentContext();
	        // Copied so that changing roleId does not alter the impersonation still held by the
	        // outer context.
	        var impersonation = oldContext.impersonation.DeepCopy();
            impersonation.roleId = Essentials.CallContext.MicroserviceContext.GetCurrentContext().GetCurrentProductInfo().ProductManagerRole;
	        return new DelegationContext(oldContext.userId, impersonation, true);
        }

        private static DelegationContext LoggedInUser {
            get {
                if (ProductBase.HasLoaded && AppAuthenticator.IsAuthenticated()) {
                    var userIdRaw = AppAuthenticator.GetLoggedInUserId();
                    // Authenticated but without an id is treated as an error rather than silently
                    // running without a user.
                    if (userIdRaw == 0) throw new InvalidOperationException("User context is not available");
                    else {
                        return new DelegationContext(userIdRaw, true, true);
                    }
                } else return null;
            }
        }

        /// <summary>
        /// Generate a `DelegationContext` pre-impersonated for a given `profile`
        /// </summary>
        /// <param name="userId">Admin who has been assumed to impersonate</param>
        /// <param name="profileInfo">Default or user defined profile - result of `*ConfigurationProfile*.GetProfileInfo(id)`</param>
        /// <typeparam name="T">E.g.: C_ORG_ConfigurationProfileInfo</typeparam>
        /// <returns>DelegationContext</returns>
        public static DelegationContext ImpersonatedContextForConfigurationProfile<T>(long userId, T profileInfo)
            where T : ConfigurationProfileInfo {
            var profilesDict = new Dictionary<int, List<ManagementProfileDetail>>();
            // Reads at most 1000 profile detail rows; any beyond that are not included in the
            // impersonation.
            foreach (var mpd in DBService.FetchDatabaseItems<ManagementProfileDetail>(Restrictions.Where<ManagementProfileDetail>(mpd =>
                mpd.profileType == profileInfo.profileType && mpd.profileId == profileInfo.profileId), null, 1000)) {
                // Groups details by delegationId, e.g. rows with ids 1,1,3 give two entries: 1
                // with two details and 3 with one.
                if (profilesDict.NotContainsKey(mpd.delegationId)) profilesDict[mpd.delegationId] = new List<ManagementProfileDetail>();
                profilesDict[mpd.delegationId].Add(mpd);
            }
            // Round-trips through JSON so Parse builds the config against the target account;
            // isSet is not set here, unlike the overload below.
            var context = ImpersonatedContext(userId, ImpersonationConfig.Parse(new ImpersonationConfig {
                delegation = profilesDict,
                impersonationType = ImpersonationType.Logic
            }.ToJsonString(), AccountManager.GetTechnicianById(userId)));
            return context;
        }

        /// <summary>
        /// Generate a `DelegationContext` so that this API can be called on the behalf of the desired `Technician` with
        /// customized linked delegated-role objects.
        /// </summary>
        /// <param name="userId">Admin who has been assumed to impersonate</param>
        /// <param name="profileDetails">
        /// Resolved profile objects containing information like
        /// `"delegationId": 1(preset), "objectId": 'xxxx-objectId', "profileId":'xxxx-accountObjId', "profileType" : 1 (serverside param)`
        /// </param>
        public static DelegationContext ImpersonatedContext(long userId, IEnumerable<ManagementProfileDetail> profileDetails, ImpersonationType impersonationType = ImpersonationType.Account) {
            var profilesDict = new Dictionary<int, List<ManagementProfileDetail>>();
            foreach (var mpd in profileDetails)
                if (profilesDict.ContainsKey(mpd.delegationId)) profilesDict[mpd.delegationId].Add(mpd);
                else profilesDict[mpd.delegationId] = new List<ManagementProfileDetail> { mpd };
            var context = ImpersonatedContext(userId, ImpersonationConfig.Parse(new ImpersonationConfig {
                delegation = profilesDict,
                impersonationType = impersonationType,
                isSet = true
            }.ToJsonString(), AccountManager.GetTechnicianById(userId)));
            return context;
        }

        /// <summary>
        /// Generate a `DelegationContext` so that this API can be called as per the already defined set of rules
        /// </summary>
        /// <param name="userId">Admin who has been assumed to impersonate</param>
        public static DelegationContext ImpersonatedContext(long userId, ImpersonationConfig impersonation, bool byInteractiveMode = true) {
            return new DelegationContext(userId, impersonation, byInteractiveMode);
        }

        /// <returns>the current context; if not defined then, the Logged in user's context.</returns>
        public static DelegationContext GetCurrentContext() {
            try {
                var dataInternal = LogicalGetData();
                if (dataInternal == null) {
                    // Failures while building the logged-in context are swallowed, falling through
                    // to the empty context below.
                    var loggedInUser = ExceptionUtil.Try(() => LoggedInUser, null);
                    if (loggedInUser != null) {
                        return loggedInUser;
                    }
                }
                if (dataInternal != null) {
                    return dataInternal;
                }
            }
            catch (Exception ex) {
                Log.Exception(ex, null);
            }
            Log.Enabled("Returning Unknown Context... If it is a AppContext then wrap the call with DelegationContext.App");
            // The empty context has no user, no impersonation and isUserScope false, so callers
            // get unfiltered behaviour and user is null.
            return new DelegationContext();
        }

        #endregion

        #region Object Methods

        /// <summary>
        /// Gets the user's id that should be used for delegation based on whether impersonation is on or
        /// actual logged in user...
        /// </summary>
        public long GetImpersonatedOrLoggedInAccountId() {
            // With impersonation set but no accountId this falls back to user, like the two
            // methods below.
            return impersonation.isSet && impersonation.accountId != 0 ? impersonation.accountId : user.id;
        }

        /// <summary>
        /// Gets the user object that should be used for delegation based on whether impersonation is on or not..
        /// </summary>
        public Account GetImpersonatedOrLoggedInAccountObject() {
            return impersonation.isSet && impersonation.accountId != 0 ? AccountManager.GetTechnicianById(impersonation.accountId) : user;
        }

        public ProductUser GetImpersonatedOrLoggedInProductUser() {
            var accObj = impersonation.isSet && impersonation.accountId != 0 ? AccountManager.GetTechnicianById(impersonation.accountId) : user;
            // Looked up under an App scope so the read is not itself restricted by delegation;
            // disposing restores the current context.
            using (App) {
                return ProductUser.Get(accObj.objectId);
            }
        }

        public void Print() {
        }

        #endregion

        /// <summary>
        /// Restores the context that was current at construction, which may be null.
        /// </summary>
        public void Dispose() {
            LogicalSetData(previousScope);
        }
    }
}
