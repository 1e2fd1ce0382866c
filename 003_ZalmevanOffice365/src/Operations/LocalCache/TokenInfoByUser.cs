/*
 * Identifies a cached token by account, tenant, authorizer, scope and service application, and
 * holds the token data in TokenInfo. Equals and GetHashCode use only the five identifying values,
 * so instances can act as dictionary or set keys whatever their TokenInfo holds.
 */
using Zalmevan.Office365.PersistentObjects;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.LocalCache
{
    public class TokenInfoByUser
    {
        public long AccountId { get; set; }
        public int TenantId { get; set; }
        public Guid AppAuthorizerId { get; set; }
        public string Scope { get; set; }
        public ServiceApplicationName ServiceApplicationName { get; set; }
        public Dictionary<string, object> TokenInfo { get; set; }

        public TokenInfoByUser()
        {
        }
        public TokenInfoByUser(long accountId, int tenantId, ServiceApplicationName serviceApplicationName, Guid appAuthorizerId, string scope)
        {
            AccountId = accountId;
            TenantId = tenantId;
            ServiceApplicationName = serviceApplicationName;
            AppAuthorizerId = appAuthorizerId;
            Scope = scope;
        }
        public override bool Equals(object obj)
        {
            // The exact type check means a subclass instance is never equal to a TokenInfoByUser.
            if (obj == null || obj.GetType() != typeof(TokenInfoByUser))
                return false;
            var other = (TokenInfoByUser)obj;
            return AccountId == other.AccountId
                && TenantId == other.TenantId
                && AppAuthorizerId == other.AppAuthorizerId
                && Scope == other.Scope
                && ServiceApplicationName == other.ServiceApplicationName;
        }
        public override int GetHashCode()
        {
            // XOR of the same five fields Equals compares, with a null Scope counted as 0, so
            // equal instances always hash alike.
            return AccountId.GetHashCode() ^ TenantId.GetHashCode() ^ AppAuthorizerId.GetHashCode() ^ (Scope?.GetHashCode() ?? 0) ^ ServiceApplicationName.GetHashCode();
        }
    }
}
