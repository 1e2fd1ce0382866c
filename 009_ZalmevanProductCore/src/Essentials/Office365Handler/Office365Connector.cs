/*
 * Lets shared code reach Office 365 tenant, token and Teams bot services without depending on a
 * concrete implementation. A subclass implements the abstract members and is installed through
 * RegisterO365Connector into one static slot. Each public static method then checks that slot and
 * forwards the call to the instance. If nothing is registered, the check logs an error and the
 * static method returns a neutral fallback instead of throwing. Depending on the return type, that
 * fallback is null, an empty string, Guid.Empty, zero, false, a default pair or an empty list.
 * Registration must therefore happen before any of these calls can return real data.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;

namespace Zalmevan.ProductCore.Essentials.Office365Handler;

public abstract class Office365Connector
{
    protected Office365Connector()
    {
    }

    /// <summary>
    /// A single process-wide instance; a later registration replaces the earlier one.
    /// </summary>
    private static Office365Connector o365Connector = null;
    public abstract string GetServiceAppAuthToken(int tenantId);
    public abstract string GetFirstAppAuthToken(int tenantId);
    public abstract string GetDelegatedServiceAppAuthToken(int id, int module, int authScope);
    public abstract List<int> GetTenantIds(bool ignoreDeleteScheduled = true);
    public abstract Guid GetTenantGuidBySeqId(int tenantId);
    public abstract int GetTenantIdByGuid(Guid tenantGuid);
    public abstract KeyValuePair<int, object> GetObjectIdOfUserByUpn(string userPricipalName);
    public abstract List<string> GetDomains(int tenantId, bool onlyVerified);
    public abstract string GetTeamsBotAccessToken(bool forceNewToken);
    public abstract void UpdateTeamsAppInfo();
    public abstract bool GetBotConfiguredStatus();
    public abstract string GetTenantname(int tenantId);
    public abstract string GetServicePlanFriendlyname(String skuId);

    public abstract List<RecipientIdentity> GetAllRecipientsIdentityByRecipientsInfo(
        List<TeamsRecipientsInfo> teamsRecipientsInfos);

    public abstract void RemoveEmailAccountFunctionalityMapper(long accountId);

    /// <summary>
    /// Stores the given instance as it is; passing null makes every later call fail the
    /// registration check.
    /// </summary>
    public static void RegisterO365Connector(Office365Connector o365Connector)
    {
        Office365Connector.o365Connector = o365Connector;
    }

    /// <summary>
    /// Guard shared by every static forwarding method below, not only the token ones. It logs on
    /// each failed call, so a missing registration produces one error per call.
    /// </summary>
    private static bool IsO365ServiceAppAuthTokenRegistered()
    {
        if (o365Connector == null)
        {
            Log.Error(
                "ERROR: o365Connector is not registered. Call Office365Connector.RegisterO365Connector(Office365Connector o365Connector) method.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Picks the token source by appType; module and authScope matter only for DelegatedServiceApp.
    /// If appType matches none of the three branches, or no connector is registered, token stays
    /// null. The header value then becomes just "Bearer ", because concatenating null adds nothing.
    /// Example: GetAuthHeader(AppType.ServiceApp, 5) yields one entry, Authorization = "Bearer "
    /// followed by the token from GetServiceAppAuthToken(5).
    /// </summary>
    public static Dictionary<string, object> GetAuthHeader(AppType appType, int id, int module = 0, int authScope = 0)
    {
        String token = null;
        if (appType == AppType.ServiceApp)
            token = GetServiceAppAccessToken(id);
        else if (appType == AppType.FirstApp)
            token = GetFirstAppAccessToken(id);
        else if (appType == AppType.DelegatedServiceApp)
            token = GetDelegatedServiceAppAccessToken(id, module, authScope);

        return new Dictionary<string, object>
        {
            { "Authorization", "Bearer " + token }
        };
    }

    public static String GetServiceAppAccessToken(int tenantId)
    {
        if (IsO365ServiceAppAuthTokenRegistered())
            return o365Connector.GetServiceAppAuthToken(tenantId);

        return null;
    }

    public static String GetFirstAppAccessToken(int tenantId)
    {
        if (IsO365ServiceAppAuthTokenRegistered())
            return o365Connector.GetFirstAppAuthToken(tenantId);

        return null;
    }

    public static String GetDelegatedServiceAppAccessToken(int id, int module, int authScope)
    {
        if (IsO365ServiceAppAuthTokenRegistered())
            return o365Connector.GetDelegatedServiceAppAuthToken(id, module, authScope);

        return null;
    }

    /// <summary>
    /// Calls GetTenantIds with no argument, so the declared default of true for
    /// ignoreDeleteScheduled applies.
    /// </summary>
    public static List<int> GetAllTenantIds()
    {
        if (IsO365ServiceAppAuthTokenRegistered())
            return o365Connector.GetTenantIds();

        return null;
    }

    /// <summary>
    /// Guid.Empty here and 0 in GetTenantSeqId are the fallbacks when nothing is registered, so
    /// callers cannot tell them apart from a lookup that itself returns those values.
    /// </summary>
    public static Guid GetTenantGuid(int tenantId)
    {
        if (IsO365ServiceAppAuthTokenRegistered())
            return o365Connector.GetTenantGuidBySeqId(tenantId);

        return Guid.Empty;
    }

    public static int GetTenantSeqId(Guid tenantGuid)
    {
        if (IsO365ServiceAppAuthTokenRegistered())
            return o365Connector.GetTenantIdByGuid(tenantGuid);

        return 0;
    }

    /// <summary>
    /// The fallback is a default KeyValuePair, with key 0 and a null value.
    /// </summary>
    public static KeyValuePair<int, object> GetUserObjectIdUsingUpn(string userPrincipalName)
    {
        if (IsO365ServiceAppAuthTokenRegistered())
            return o365Connector.GetObjectIdOfUserByUpn(userPrincipalName);

        return new KeyValuePair<int, object>();
    }

    /// <summary>
    /// onlyVerified defaults to true and is passed through unchanged.
    /// </summary>
    public static List<String> GetTenantDomains(int tenantId, bool onlyVerified = true)
    {
        if (IsO365ServiceAppAuthTokenRegistered())
            return o365Connector.GetDomains(tenantId, onlyVerified);

        return null;
    }

    public static string GetProductBotToken(bool forceNewToken)
    {
        if (IsO365ServiceAppAuthTokenRegistered())
            return o365Connector.GetTeamsBotAccessToken(forceNewToken);

        return null;
    }

    /// <summary>
    /// The void forwarders here and in RemoveMailAccount do nothing but log when no connector is
    /// registered.
    /// </summary>
    public static void UpdateTeamsAppInfoBasedOnProductConfig()
    {
        if (IsO365ServiceAppAuthTokenRegistered())
            o365Connector.UpdateTeamsAppInfo();
    }

    public static bool GetTeamsBotConfiguredStatus()
    {
        if (IsO365ServiceAppAuthTokenRegistered())
            return o365Connector.GetBotConfiguredStatus();

        return false;
    }

    public static string GetTenantName(int tenantId)
    {
        if (IsO365ServiceAppAuthTokenRegistered())
            return o365Connector.GetTenantname(tenantId);

        return "";
    }

    /// <summary>
    /// Returns an empty list rather than null when nothing is registered, unlike GetAllTenantIds
    /// and GetTenantDomains.
    /// </summary>
    public static List<RecipientIdentity> GetAllRecipientsIdentityByTeamsRecipientsInfo(
        List<TeamsRecipientsInfo> teamsRecipientsInfos)
    {
        if (IsO365ServiceAppAuthTokenRegistered())
            return o365Connector.GetAllRecipientsIdentityByRecipientsInfo(teamsRecipientsInfos);

        return new List<RecipientIdentity>();
    }

    public static void RemoveMailAccount(long accountId)
    {
        if (IsO365ServiceAppAuthTokenRegistered())
            o365Connector.RemoveEmailAccountFunctionalityMapper(accountId);
    }

    public static String GetServicePlanFriendlyName(String skuId)
    {
        if (IsO365ServiceAppAuthTokenRegistered())
            return o365Connector.GetServicePlanFriendlyname(skuId);

        return "";
    }
}
