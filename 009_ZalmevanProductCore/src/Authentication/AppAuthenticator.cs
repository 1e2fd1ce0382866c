/*
 * Keeps in-memory records of signed-in accounts and their browser sessions, and wraps ASP.NET Core
 * cookie sign-in and sign-out around them. CreateSession turns account details into JSON inside
 * one userdata claim and signs in with the "Cookies" scheme. GetValueFromCookie and
 * GetDecryptedUserDataFromSession parse that claim again on later requests. Scope and
 * impersonation objects are stored in BrowserTabCache under a GUID reference id that travels in
 * the claim. UpdateLastSeen refreshes activity times, StaleSessionStateIdCleanUp prunes expired
 * entries, and HasAnyActiveSession and DestroySession read and shrink the same static maps while
 * holding Lock.
 */
using Zalmevan.Common;
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.Configurations.Hooks;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;
using Zalmevan.ProductCore.Essentials.Settings;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Utils;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace Zalmevan.ProductCore.Authentication
{
    public class AppAuthenticator
    {
        /// <summary>
        /// Last UTC activity per account id, refreshed by UpdateLastSeen and removed by
        /// DestroySession when the account's last tracked session signs out.
        /// </summary>
        public static Dictionary<long, DateTime> ActiveUsers = new();
        /// <summary>
        /// Per account, maps a session-state id to its last UTC activity. Cleanup removes inner
        /// entries but leaves empty inner maps behind, so readers check Count rather than key
        /// presence.
        /// </summary>
        public static Dictionary<long, Dictionary<string, DateTime>> OnlineUsers = new();

        /// <summary>
        /// Shared monitor taken by UpdateLastSeen, CreateSession, HasAnyActiveSession and
        /// DestroySession around their use of the static maps.
        /// </summary>
        private static object Lock = new();
        /// <summary>
        /// Session id to local-clock time of last activity, across all accounts;
        /// GetApplicationIdleTime and PrintSessionExpiryDetails read it.
        /// </summary>
        private static Dictionary<string, DateTime> lastActiveSession = new();

        /// <summary>
        /// Records activity for the current request's session. ActiveUsers is refreshed every time.
        /// The OnlineUsers entry is written only when the cookie marks an interactive login or the
        /// session is already tracked, so a non-interactive sign-in never adds a tab here.
        /// Exceptions are logged with the account id and not rethrown.
        /// </summary>
        public static void UpdateLastSeen(long accountId)
        {
            lock (Lock)
            {
                try
                {
                    var now = DateTime.UtcNow;
                    ActiveUsers[accountId] = now;
                    if (!OnlineUsers.ContainsKey(accountId))
                        OnlineUsers[accountId] = new Dictionary<string, DateTime>();
                    // The same session id keys both lastActiveSession and the account's inner map
                    // in OnlineUsers.
                    string sessionStateId = SessionFilterUtils.GetSessionIdFromHttpContext();
                    lastActiveSession[sessionStateId] = DateTime.Now;
                    if (OnlineUsers.NotContainsKey(accountId))
                        OnlineUsers[accountId] = new Dictionary<string, DateTime>();

                    if (GetValueFromCookie<bool>("isInteractiveLogin") || (OnlineUsers.ContainsKey(accountId) &&
                                                                           OnlineUsers[accountId].ContainsKey(
                                                                               sessionStateId)))
                        OnlineUsers[accountId][sessionStateId] = now;
                }
                catch (Exception e)
                {
                    Log.Exception(e, $"accountId:{accountId}");
                }
            }
        }

        /// <summary>
        /// Returns whole minutes since the most recent activity of any session. An empty map yields
        /// int.MaxValue, so callers see an unbounded idle time. Example: latest activity at 10:00
        /// and now 10:47:30 gives TotalMinutes 47.5, which the cast truncates to 47.
        /// </summary>
        public static int GetApplicationIdleTime()
        {
            if (lastActiveSession.Count == 0)
            {
                return int.MaxValue;
            }

            DateTime maxLastActive = lastActiveSession.Values.Max();
            return (int)(DateTime.Now - maxLastActive).TotalMinutes;
        }


        /// <summary>
        /// Signs the account in and starts tracking its session. It returns true on success and
        /// false after logging any exception, including a failure to load the account.
        /// </summary>
        public static bool CreateSession(long accountId, ScopeData scopeData = null,
            ImpersonationConfig impersonationConfig = null, bool isInteractiveLogin = true)
        {
            lock (Lock)
            {
                try
                {
                    Log.Info($"Creating Session for {accountId}...");

                    var account = AccountManager.GetTechnicianById(accountId);
                    // A reference id is generated only when scope or impersonation data must be
                    // stored. Otherwise it is empty, which GetScopeData and GetImpersonationConfig
                    // treat as having no tab data.
                    string browserSessionReferenceId =
                        impersonationConfig == null && scopeData == null ? "" : Guid.NewGuid().ToString();
                    // The keys written here are read back by GetValueFromCookie: "id" by
                    // GetLoggedInUserId and DestroySession, "sessionReferenceId" by the tab-cache
                    // getters, and "isInteractiveLogin" by UpdateLastSeen.
                    var data = new Dictionary<string, object>
                    {
                        { "name", account.displayName },
                        { "email", account.loginName },
                        { "sessionReferenceId", browserSessionReferenceId },
                        { "v", InstallationConfig.productVersion },
                        { "isInteractiveLogin", isInteractiveLogin },
                        { "id", account.id },
                    };

                    if (scopeData != null)
                        BrowserTabCache.Put(browserSessionReferenceId, "ScopeData", scopeData);
                    if (impersonationConfig != null)
                        BrowserTabCache.Put(browserSessionReferenceId, "ImpersonationConfig", impersonationConfig);

                    // The whole dictionary becomes one JSON string in a single claim. Readers find
                    // it by this exact claim type, so the type string must match in every method.
                    var claims = new List<Claim>
                    {
                        new("http://schemas.microsoft.com/ws/2008/06/identity/claims/userdata",
                            JsonConvert.SerializeObject(data))
                    };
                    var identity = new ClaimsIdentity(claims, "Cookies");

                    var context = HttpContextAccessorProxy.GetCurrentContext();
                    PortalSetting.TryGetSessionTimeOut(out double sessionTimeOutInSeconds);
                    // IsPersistent asks the cookie handler to issue a cookie that outlives the
                    // browser session rather than a session-only cookie.
                    var authProperties = new AuthenticationProperties
                    {
                        IsPersistent = true,
                    };

                    // Blocks on the async sign-in because this method is synchronous and runs
                    // inside the lock.
                    context
                        .SignInAsync("Cookies", new ClaimsPrincipal(identity), authProperties)
                        .GetAwaiter()
                        .GetResult();

                    string sessionStateID = SessionFilterUtils.GetSessionIdFromHttpContext();
                    if (OnlineUsers.NotContainsKey(accountId))
                        OnlineUsers[accountId] = new Dictionary<string, DateTime>();
                    // Only interactive logins start a tracked tab entry. A non-interactive login
                    // creates just an empty map for the account.
                    if (isInteractiveLogin)
                        OnlineUsers[accountId][sessionStateID] = DateTime.UtcNow;

                    // Prunes expired sessions on every sign-in so the maps do not keep entries for
                    // tabs that have timed out.
                    StaleSessionStateIdCleanUp();

                    return true;
                }
                catch (Exception exc)
                {
                    Log.Exception(exc);
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs the cleanup first so that expired tabs do not count. Like the other writers, this
        /// path reads and prunes OnlineUsers while holding Lock.
        /// </summary>
        public static bool HasAnyActiveSession()
        {
            bool isSessionExists = false;
            lock (Lock)
            {
                StaleSessionStateIdCleanUp();

                var keys = OnlineUsers.Keys.ToArray();
                foreach (var userId in keys)
                {
                    // Count is checked because cleanup can leave an account key with an empty map.
                    if (OnlineUsers[userId].Count > 0)
                    {
                        isSessionExists = true;
                        break;
                    }
                }
            }

            Log.Info($"is session exists {isSessionExists}");
            return isSessionExists;
        }

        /// <summary>
        /// Drops every session whose last UTC activity is older than the forms-authentication
        /// expiry. Example: with a 30-minute expiry at 12:00 UTC, an entry from 11:25 is before
        /// 11:30 and removed, while one from 11:40 stays. Keys and entries are copied to arrays
        /// first so removal does not disturb the enumeration. Callers hold Lock.
        /// </summary>
        private static void StaleSessionStateIdCleanUp()
        {
            var expiryTime = FormsAuthenticationHooks.GetExpirationTime().TotalMinutes;
            try
            {
                var accountIds = OnlineUsers.Keys.ToArray();
                foreach (var accountId in accountIds)
                {
                    var userActivityInBrowserTabs = OnlineUsers[accountId].ToArray();
                    foreach (var userActivityLog in userActivityInBrowserTabs)
                    {
                        if (userActivityLog.Value < DateTime.UtcNow.AddMinutes(-expiryTime))
                            OnlineUsers[accountId].Remove(userActivityLog.Key);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }


        /// <summary>
        /// Looks up the tab's scope data by the reference id from the cookie. It returns null when
        /// the id is missing or empty.
        /// </summary>
        public static ScopeData GetScopeData()
        {
            string sessionReferenceId = GetValueFromCookie<string>("sessionReferenceId");
            if (!sessionReferenceId.IsNullOrEmpty())
            {
                return BrowserTabCache.Get<ScopeData>(sessionReferenceId, "ScopeData");
            }

            return null;
        }

        /// <summary>
        /// Returns the tab's impersonation config as a JSON string via ToJsonString, or null when
        /// the cookie has no reference id.
        /// </summary>
        public static string GetImpersonationConfig()
        {
            string sessionReferenceId = GetValueFromCookie<string>("sessionReferenceId");
            if (!sessionReferenceId.IsNullOrEmpty())
            {
                var impersonationConfig =
                    BrowserTabCache.Get<ImpersonationConfig>(sessionReferenceId, "ImpersonationConfig");
                return impersonationConfig.ToJsonString(false);
            }

            return null;
        }

        /// <summary>
        /// Returns the parsed userdata claim as a Dictionary&lt;string, object&gt; typed as object.
        /// It returns null when there is no HttpContext, no claims or no userdata claim, or when
        /// parsing throws.
        /// </summary>
        public static object GetDecryptedUserDataFromSession()
        {
            try
            {
                var context = HttpContextAccessorProxy.GetCurrentContext();
                if (context == null)
                    return null;
                var claims = context.User.Claims;
                if (claims == null)
                {
                    Log.Error("Not an authenticated session");
                    return null;
                }

                var dataAsClaim =
                    claims?.FirstOrDefault(c =>
                        c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/userdata");
                if (dataAsClaim == null)
                {
                    Log.Error("Not an authenticated session");
                    return null;
                }

                return JsonConvert.DeserializeObject<Dictionary<string, object>>(dataAsClaim.Value);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// Re-issues the auth cookie with the same payload. The current claim is read while the
        /// claim list is built, then the request is signed out and signed in again with a fresh
        /// principal. Lock is not taken, and the tracking maps are not touched.
        /// </summary>
        public static bool CreateSessionFromStoredObject()
        {
            try
            {
                var claims = new List<Claim>
                {
                    new("http://schemas.microsoft.com/ws/2008/06/identity/claims/userdata",
                        JsonConvert.SerializeObject(GetDecryptedUserDataFromSession()))
                };
                var identity = new ClaimsIdentity(claims, "Cookies");

                var context = HttpContextAccessorProxy.GetCurrentContext();
                PortalSetting.TryGetSessionTimeOut(out double sessionTimeOutInSeconds);
                var authProperties = new AuthenticationProperties()
                {
                    IsPersistent = true,
                };

                context.SignOutAsync().GetAwaiter().GetResult();
                context
                    .SignInAsync("Cookies", new ClaimsPrincipal(identity), authProperties)
                    .GetAwaiter()
                    .GetResult();
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Parses the userdata claim on every call and converts the requested entry with
        /// Convert.ChangeType. Newtonsoft reads JSON integers as long, so
        /// GetValueFromCookie&lt;int&gt;("id") converts a long. A value beyond int range throws
        /// OverflowException, which is caught, logged with the key, and turned into 0.
        /// </summary>
        public static T GetValueFromCookie<T>(string key, bool RaiseErrorForKeyNotFound = true)
        {
            object value = null;

            try
            {
                var context = HttpContextAccessorProxy.GetCurrentContext();
                if (context == null)
                    return default(T);
                var claims = context.User.Claims;
                if (claims == null)
                {
                    Log.Error("Not an authenticated session");
                    return default(T);
                }

                var dataAsClaim =
                    claims?.FirstOrDefault(c =>
                        c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/userdata");
                if (dataAsClaim == null)
                {
                    Log.Error("Not an authenticated session");
                    return default(T);
                }

                var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(dataAsClaim.Value);
                if (data != null)
                {
                    // A missing key leaves value null, giving default(T). It is logged as an error
                    // unless RaiseErrorForKeyNotFound is false.
                    if (data.NotContainsKey(key))
                    {
                        if (RaiseErrorForKeyNotFound)
                            Log.Error(key + " not found!");
                    }
                    else
                        value = data[key];
                }
                else
                    Log.Warn("Error while parsing auth cookie");

                // A null value yields default(T), such as false for the interactive-login flag or
                // 0 for an id.
                return value != null ? (T)Convert.ChangeType(value, typeof(T)) : default(T);
            }
            catch (Exception e)
            {
                Log.Exception(e, key);
                return default(T);
            }
        }

        /// <summary>
        /// Signs out the current request. With internalInvalidateSession false, it is treated as a
        /// user sign-out: it is audited, this session is removed from the account's tracked set,
        /// and removing the last one also clears the account from both maps and from the sidebar
        /// cache. With true, the maps are left for cleanup and Tracker receives false for the
        /// user-initiated flag.
        /// </summary>
        public static bool DestroySession(bool internalInvalidateSession = false)
        {
            lock (Lock)
            {
                try
                {
                    var context = HttpContextAccessorProxy.GetCurrentContext();

                    string sessionStateID = SessionFilterUtils.GetSessionIdFromHttpContext();

                    if (!internalInvalidateSession)
                    {
                        // The account id is taken from the claim before any sign-out call in this
                        // method.
                        long loggedInAccountId = GetValueFromCookie<long>("id");
                        AccountAuditTracker.AddAccountAuditTrack(loggedInAccountId, ModulesEnum.ADMIN_SECURITY, SubModulesEnum.SESSION,
                        ActionName.SIGN_OUT);

                        // Nothing is removed when the session is not tracked, for example after a
                        // non-interactive login or after cleanup has already dropped it.
                        if (OnlineUsers.ContainsKey(loggedInAccountId) && OnlineUsers[loggedInAccountId].ContainsKey(sessionStateID))
                        {
                            OnlineUsers[loggedInAccountId].Remove(sessionStateID);
                            // last active tab is logged off
                            if (OnlineUsers[loggedInAccountId].Count == 0)
                            {
                                ActiveUsers.Remove(loggedInAccountId);
                                OnlineUsers.Remove(loggedInAccountId);
                                DelegatedItemCache.ClearSideBarCacheFor(loggedInAccountId);
                            }
                        }
                    }

                    if (context != null)
                    {
                        // The login time is read before the session cookie is blanked and the user
                        // signed out, then passed to Tracker.
                        long userLoggedInTime = SessionFilterUtils.GetUserLoggedInTimeFromHttpContext();
                        // Overwrites the session-key cookie with an empty value for this response.
                        context.Response.Cookies.Append(EnvironmentConstants.GetSessionKey(), string.Empty);

                        context.SignOutAsync().GetAwaiter().GetResult();
                        Tracker.SignOut(!internalInvalidateSession, userLoggedInTime);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads "id" as int. Ids outside int range come back as 0, as described for
        /// GetValueFromCookie.
        /// </summary>
        public static int GetLoggedInUserId() => GetValueFromCookie<int>("id");

        /// <summary>
        /// Check is the valid session exist
        /// </summary>
        /// <returns></returns>
        public static bool IsAuthenticated()
        {
            // True only when a context, a user and an authenticated identity all exist. Any
            // exception, such as a null Identity, is logged and the method returns false.
            try
            {
                var context = HttpContextAccessorProxy.GetCurrentContext();
                return context != null && context.User != null && context.User.Identity.IsAuthenticated;
            }
            catch (Exception e)
            {
                Log.Exception(e, "");
            }

            return false;
        }

        public static void PrintSessionExpiryDetails()
        {
            try
            {
                var now = DateTime.Now;
                var expiryMinutes =
                    FormsAuthenticationHooks.GetExpirationTime()
                        .TotalMinutes;

                var context = HttpContextAccessorProxy.GetCurrentContext();
                if (context != null)
                {
                    string sessionStateID = SessionFilterUtils.GetSessionIdFromHttpContext();
                    if (sessionStateID != null && lastActiveSession.ContainsKey(sessionStateID))
                    {
                        DateTime lastLogin = lastActiveSession[sessionStateID];
                        // The expiry moment is the session's last recorded activity plus the
                        // forms-authentication expiry. For example, 09:10 plus 20 minutes gives
                        // 09:30.
                        DateTime logoutExpiryTime = lastLogin.AddMinutes(expiryMinutes);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }
}
