/*
 * Keeps an in-memory set of delegated-service mapper records, each tying a tenant, an authorizer
 * profile and a module to the authorizing app, its client id, its scopes and an
 * authentication-required flag, and mirrors that set in the database. The static constructor loads
 * every stored row into the set. Updates and removals change the set and the database together,
 * while lookups by tenant or profile read only the set. The MSP methods instead query the database
 * for a tenant's mappers under the MSP tenant's delegated service client, then use them to request
 * consent and run the token flow. Equality over tenant, profile and module is what lets the set
 * replace a record in place.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.PartnerCenter;
using NHibernate.Criterion;
using NHibernate.Dialect.Schema;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Zalmevan.Office365.Operations.Auth.DelegatedServiceApp
{
    public class DelegatedServiceAppFunctionalityMapper
    {
        /// <summary>
        /// Uniqueness here follows Equals and GetHashCode, so two mappers with the same tenant,
        /// profile and module count as one entry even when their other fields differ.
        /// </summary>
        private static HashSet<DelegatedServiceAppFunctionalityMapper> delegatedServiceAppFunctionalityMappers;

        /// <summary>
        /// Runs once, on first use of the type, so the set is filled from the database before any
        /// static lookup reads it.
        /// </summary>
        static DelegatedServiceAppFunctionalityMapper()
        {
            delegatedServiceAppFunctionalityMappers = new HashSet<DelegatedServiceAppFunctionalityMapper>();
            InitializeCache();
        }

        /// <summary>
        /// TenantId, AppAuthorizerProfileId and Module together form the record's key, both for
        /// Equals and for the composite id in the mapping; the properties are virtual so NHibernate
        /// can proxy them.
        /// </summary>
        public virtual int TenantId { get; set; }
        public virtual long AppAuthorizerProfileId { get; set; }

        public virtual Module Module { get; set; }
        public virtual Guid AppAuthorizerId { get; set; }
        public virtual Guid AppClientId { get; set; }
        public virtual List<string> Scopes { get; set; }
        public virtual bool AuthenticationRequired { get; set; }

        /// <summary>
        /// Parameterless constructor needed by NHibernate to build rows, and used by the object
        /// initializer in UpdateFunctionalityMapper.
        /// </summary>
        public DelegatedServiceAppFunctionalityMapper()
        {

        }

        /// <summary>
        /// Sets only tenant, profile and authorizer id, so Module keeps its enum default and the
        /// client id, scopes and flag stay unset.
        /// </summary>
        public DelegatedServiceAppFunctionalityMapper(int tenantId, long appAuthorizerProfileId, Guid appAuthorizerId)
        {
            this.TenantId = tenantId;
            this.AppAuthorizerProfileId = appAuthorizerProfileId;
            this.AppAuthorizerId = appAuthorizerId;
        }

        /// <summary>
        /// Replaces the set with a new one holding every stored row, so calling it again reloads
        /// from the database and drops entries that exist only in memory.
        /// </summary>
        public static void InitializeCache()
        {
            DelegatedServiceAppFunctionalityMapper.delegatedServiceAppFunctionalityMappers = new HashSet<DelegatedServiceAppFunctionalityMapper>();
            foreach (var functionalityMapper in DBService.FetchDatabaseItems<DelegatedServiceAppFunctionalityMapper>())
            {
                DelegatedServiceAppFunctionalityMapper.delegatedServiceAppFunctionalityMappers.Add(functionalityMapper);
            }
            Log.Info($"DelegatedServiceAppFunctionalityMapper initialized, functionality mapper count:{delegatedServiceAppFunctionalityMappers.Count()}");
        }

        /// <summary>
        /// Builds a mapper from the auth info and the module's registered scopes, then replaces
        /// whatever record GetOldObject matches for that module, or inserts a new one when nothing
        /// matches.
        /// </summary>
        public static void UpdateFunctionalityMapper(ServiceAppAuthInfo serviceAppAuthInfo, Module module)
        {
            DelegatedServiceAppFunctionalityMapper newFunctionalityMapper = new DelegatedServiceAppFunctionalityMapper()
            {
                TenantId = serviceAppAuthInfo.tenantSequenceId,
                AppAuthorizerProfileId = serviceAppAuthInfo.authorizerProfileId,
                Module = module,
                AppAuthorizerId = serviceAppAuthInfo.appAuthorizerId,
                AppClientId = serviceAppAuthInfo.appClientId,
                Scopes = DelegatedServiceAppRegister.GetModuleScope(module).ToLower().Split(' ').ToList(),
                AuthenticationRequired = serviceAppAuthInfo.authenticationRequired
            };

            DelegatedServiceAppFunctionalityMapper oldFunctionalityMapper = GetOldObject(newFunctionalityMapper);
            if (oldFunctionalityMapper != null)
            {
                // Remove must come before Add, because HashSet.Add ignores an element equal to one
                // already present; with the same tenant, profile and module, the new values would
                // otherwise be dropped.
                delegatedServiceAppFunctionalityMappers.Remove(oldFunctionalityMapper);
                delegatedServiceAppFunctionalityMappers.Add(newFunctionalityMapper);

                // Delete then insert rather than update, because the old record can carry a
                // different key: a profile-scoped module is matched by profile id alone and may
                // have another tenant id.
                DBService.Delete(oldFunctionalityMapper);
                DBService.Insert(newFunctionalityMapper);
            }
            else
            {
                delegatedServiceAppFunctionalityMappers.Add(newFunctionalityMapper);
                DBService.Insert(newFunctionalityMapper);
            }
        }

        /// <summary>
        /// For each tenant flagged as added by the MSP, consent is requested only for the first
        /// module in its MSP-authorized list, and tenants with an empty list are skipped.
        /// </summary>
        public static void AuthorizeAllAuthRequiredModuleByMSPTenant()
        {
            var accounts = ScopeInfoCache<TenantInfo>.GetEnumerator().Where(x => x.isAddedByMsp);
            foreach (var account in accounts)
            {
                var modules = GetMSPAuthorizedModules(account.TenantId);
                if (modules != null && modules.Count() > 0)
                {
                    AuthUsingMSPTenant(account.TenantId, modules.First());
                }
            }
        }

        /// <summary>
        /// Proceeds only when the MSP tenant's delegated service auth info does not itself need
        /// authentication. Every failure is logged and returns false, including an empty auth-info
        /// lookup, which makes First throw into the catch.
        /// </summary>
        public static bool AuthUsingMSPTenant(int tenantId, Module module)
        {
            try
            {
                var serviceAppAuthInfo = LocalCache.ServiceAppAuthInfoCache.GetByTenant(TenantInfo.mspTenantId, ServiceApplicationName.ZalmeVanDelegatedService).First();
                if (serviceAppAuthInfo != null && !serviceAppAuthInfo.authenticationRequired)
                {
                    var tenantGuid = ScopeInfoCache<TenantInfo>.Get(tenantId).TenantGuid.ToString();
                    // The full list of MSP-authorized modules goes into the parameter dictionary,
                    // while consent is requested only for the single module passed in.
                    var authorizedModuleList = DelegatedServiceAppFunctionalityMapper.GetMSPAuthorizedModules(tenantId);

                    var partnerCenterService = PartnerCenterServiceProvider.GetServiceProvider();
                    var mSALAuthenticationResult = partnerCenterService.ConsentPermissionToCustomerTenant(tenantGuid, new List<Module> { module });
                    var paramDictionary = new Dictionary<string, object>()
                        {
                            { "tenant", tenantId},
                            { "modules", authorizedModuleList }
                        };
                    TokenHandler.ProcessZalmeVanDelegatedServiceAuthFlow(paramDictionary, mSALAuthenticationResult, LocalCache.ServiceApplicationInfoCache.Get(TenantInfo.mspTenantId, ServiceApplicationName.ZalmeVanDelegatedService), string.Empty);
                    Log.Info($"T:{tenantId}, Authorized successfull for {module} module");
                    return true;
                }
                else
                {
                    Log.Error($"T:{tenantId}, MSP tenant auth info required authentication so skipped the auth for {module} module");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// GetMSPAuthorizedModules never returns null, so Contains needs no null check. With the
        /// default flag, only mappers marked as needing authentication count.
        /// </summary>
        public static bool IsModuleAuthorizedUsingMSP(int tenantId, Module module)
        {
            var authorizedModuleList = GetMSPAuthorizedModules(tenantId);
            if (authorizedModuleList.Contains(module))
                return true;
            return false;
        }

        /// <summary>
        /// A null result from the mapper query, caused by a missing MSP app or an exception,
        /// becomes an empty list.
        /// </summary>
        public static List<Module> GetMSPAuthorizedModules(int tenantId, bool addOnlyAuthRequired = true)
        {
            var authorizedFunctionalityMappers = GetMSPAuthorizedFunctionalityMappers(tenantId, addOnlyAuthRequired);
            if (authorizedFunctionalityMappers != null)
                return authorizedFunctionalityMappers.Select(x => x.Module).ToList();

            return new List<Module>();
        }

        /// <summary>
        /// Reads from the database, not the in-memory set. It takes the tenant's rows whose client
        /// id is the MSP tenant's delegated service client, optionally only those needing
        /// authentication, and keeps the ones whose module has Tenant among its auth scopes.
        /// Example: with the flag true, a Mail row is dropped because Mail is profile-scoped, while
        /// a TeamsBotSetup row with AuthenticationRequired true is kept. Returns null when the MSP
        /// app is missing or anything throws.
        /// </summary>
        public static List<DelegatedServiceAppFunctionalityMapper> GetMSPAuthorizedFunctionalityMappers(int tenantId, bool addOnlyAuthRequired = true)
        {
            try
            {
                var mspDelegatedService = LocalCache.ServiceApplicationInfoCache.Get(TenantInfo.mspTenantId, ServiceApplicationName.ZalmeVanDelegatedService);
                if (mspDelegatedService == null)
                {
                    Log.Error("MSP tenant delegatedservice app not found");
                    return null;
                }
                AbstractCriterion conditions;
                conditions = Restrictions.Eq("TenantId", tenantId) &
                                Restrictions.Eq("AppClientId", mspDelegatedService.clientId);
                if (addOnlyAuthRequired)
                    conditions &= Restrictions.Eq("AuthenticationRequired", true);

                return DBService.FetchDatabaseItems<DelegatedServiceAppFunctionalityMapper>(conditions).Where(mapper => DelegatedServiceAppRegister.GetAuthScopesOfModule(mapper.Module).Contains(AuthScope.Tenant)).ToList();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Finds the mapper by profile id through the long overload, then asks the auth info cache
        /// using the mapper's tenant and authorizer id; warns and returns null when no mapper
        /// exists.
        /// </summary>
        public static ServiceAppAuthInfo GetServiceAppAuthInfo(long accountId, Module module)
        {
            var functionalityMapper = GetFunctionalityMapper(accountId, module);
            if (functionalityMapper != null)
                return ServiceAppAuthInfoCache.GetServiceAppAuthInfo(accountId, functionalityMapper.TenantId, ServiceApplicationName.ZalmeVanDelegatedService, functionalityMapper.AppAuthorizerId);
            else
                Log.Warn($"Delegated service app functionality mapper data not found, accountId:{accountId}, module:{module}");
            return null;
        }

        /// <summary>
        /// Finds the in-memory record that a new mapper should replace: the same Module plus, for
        /// each auth scope of that module, a matching tenant id (Tenant) or profile id (Profile).
        /// Example: Mail is Profile-scoped, so an existing Mail record with the same profile id
        /// matches whatever its tenant; TeamsBotSetup matches on tenant id alone. Any exception
        /// yields null, which the caller treats as no existing record.
        /// </summary>
        private static DelegatedServiceAppFunctionalityMapper GetOldObject(DelegatedServiceAppFunctionalityMapper delegatedServiceAppFunctionalityMapper)
        {
            try
            {
                var scopeDefinitions = DelegatedServiceAppRegister.GetAuthScopesOfModule(delegatedServiceAppFunctionalityMapper.Module);
                List<Func<DelegatedServiceAppFunctionalityMapper, bool>> filterConditions = new List<Func<DelegatedServiceAppFunctionalityMapper, bool>>();
                filterConditions.Add(x => x.Module == delegatedServiceAppFunctionalityMapper.Module);

                foreach (var scope in scopeDefinitions)
                {
                    switch (scope)
                    {
                        case AuthScope.Tenant:
                            filterConditions.Add(x => x.TenantId == delegatedServiceAppFunctionalityMapper.TenantId);
                            break;

                        case AuthScope.Profile:
                            filterConditions.Add(x => x.AppAuthorizerProfileId == delegatedServiceAppFunctionalityMapper.AppAuthorizerProfileId);
                            break;

                        default:

                            break;
                    }
                }

                // All conditions must hold; scopes other than Tenant and Profile add no condition,
                // so such a module matches on Module alone.
                Func<DelegatedServiceAppFunctionalityMapper, bool> predicate = item => filterConditions.All(condition => condition(item));
                var result = delegatedServiceAppFunctionalityMappers.Where(predicate).FirstOrDefault();

                return result;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Profile scope searches by AppAuthorizerProfileId with the long id; any other scope casts
        /// the id to int and searches by TenantId.
        /// </summary>
        public static DelegatedServiceAppFunctionalityMapper GetFunctionalityMapper(long id, Module module, AuthScope authScope)
        {
            DelegatedServiceAppFunctionalityMapper result = authScope == AuthScope.Profile ? GetFunctionalityMapper(id, module) : GetFunctionalityMapper((int)id, module);
            return result;
        }

        /// <summary>
        /// Returns the first match on tenant and module, or null. Overload choice depends on the
        /// argument's static type: an int comes here, and a long goes to the profile lookup below.
        /// </summary>
        public static DelegatedServiceAppFunctionalityMapper GetFunctionalityMapper(int tenantId, Module module)
        {
            try
            {
                return delegatedServiceAppFunctionalityMappers.Where(x => x.TenantId == tenantId && x.Module == module).FirstOrDefault();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Matches on profile id and module only, ignoring the tenant.
        /// </summary>
        public static DelegatedServiceAppFunctionalityMapper GetFunctionalityMapper(long accountId, Module module)
        {
            try
            {
                return delegatedServiceAppFunctionalityMappers.Where(x => x.AppAuthorizerProfileId == accountId && x.Module == module).FirstOrDefault();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// The int and long overloads choose a tenant or a profile lookup by argument type, so
        /// callers must pass an id of the matching type.
        /// </summary>
        public static bool RemoveFunctionalityMapper(int tenantId, Module module)
        {
            var functionalityMapper = GetFunctionalityMapper(tenantId, module);
            return RemoveFunctionalityMapper(functionalityMapper);
        }

        public static bool RemoveFunctionalityMapper(long accountId, Module module)
        {
            var functionalityMapper = GetFunctionalityMapper(accountId, module);
            return RemoveFunctionalityMapper(functionalityMapper);
        }

        /// <summary>
        /// Removes the mapper from the set, deletes its row, then reinitializes
        /// ServiceApplicationInfoCache. When no mapper was found, it returns false and changes
        /// nothing.
        /// </summary>
        private static bool RemoveFunctionalityMapper(DelegatedServiceAppFunctionalityMapper functionalityMapper)
        {
            if (functionalityMapper != null)
            {
                delegatedServiceAppFunctionalityMappers.Remove(functionalityMapper);

                DBService.Delete(functionalityMapper);

                ServiceApplicationInfoCache.Initialize();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Objects of any other runtime type, a derived one included, never compare equal; only the
        /// three key fields are compared, and the rest are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != typeof(DelegatedServiceAppFunctionalityMapper))
            {
                return false;
            }
            else
            {
                DelegatedServiceAppFunctionalityMapper other = (DelegatedServiceAppFunctionalityMapper)obj;
                if (TenantId == other.TenantId && AppAuthorizerProfileId == other.AppAuthorizerProfileId && Module == other.Module)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Hashes the same three fields that Equals compares, joined with '|'. For example, tenant
        /// 5, profile 12 and Mail hash the string "5|12|Mail", so equal objects land in the same
        /// HashSet bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return (TenantId.ToString() + "|" + AppAuthorizerProfileId.ToString() + "|" + Module.ToString()).GetHashCode();
        }
    }
}
