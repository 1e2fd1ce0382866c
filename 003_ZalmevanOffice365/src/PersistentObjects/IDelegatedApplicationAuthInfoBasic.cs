/*
 * Describes one delegated application's authorization record for a tenant: tenant ids, app client
 * and authorizer ids, user name and email, a profile id, access, refresh and id token strings with
 * a numeric validity, an authenticationRequired flag, an error message and an update time, plus a
 * parameterless Put.
 */
using System;

namespace Zalmevan.Office365.PersistentObjects;

/// <summary>
/// ZalmeVanServiceApplication is 0, so an unset value reads as that application.
/// </summary>
public enum ServiceApplicationName
{
    ZalmeVanServiceApplication,
    ZalmeVanDelegatedService
}

public interface IDelegatedApplicationAuthInfoBasic
{
    Guid tenantId { get; set; }
    int tenantSequenceId { get; set; }
    Guid appClientId { get; set; }
    Guid appAuthorizerId { get; set; }
    Guid appAuthorizerDroidId { get; set; }
    string appName { get; set; }
    string userFirstName { get; set; }
    string userEmail { get; set; }
    long authorizerProfileId { get; set; }
    string accessToken { get; set; }
    string refreshToken { get; set; }
    string idToken { get; set; }
    long tokenValidity { get; set; }
    bool authenticationRequired { get; set; }
    string errorMsg { get; set; }
    DateTime updateTime { get; set; }

    void Put();
}
