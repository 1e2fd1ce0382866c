/*
 * Issues one-time signatures and later redeems them to open a session for a profile. GetSignature
 * records the profile, delegation scope, impersonation and issue time under a new signature in
 * four static dictionaries guarded by one lock. VerifySignature takes all four entries out, so
 * each signature works at most once, and opens a session only if it is within the validity window.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;

namespace Zalmevan.ProductCore.Authentication;

public class SignatureVerifier
{
    private static readonly Dictionary<string, long> signatures = new();
    private static readonly Dictionary<string, ScopeData> scopeInfo = new();
    private static readonly Dictionary<string, ImpersonationConfig> impersonationConfigs = new();
    private static readonly Dictionary<string, DateTime> issueTimes = new();
    // A signature opens a session only when it is used within this time of being issued.
    private static readonly TimeSpan validity = TimeSpan.FromMinutes(5);
    private static readonly object _lock = new();

    public static string GetSignature(long profileId)
    {
        lock (_lock)
        {
            var signature = RandomUtil.GuidAsString() + RandomUtil.GuidAsString();
            signatures.Add(signature, profileId);

            DelegationContext context = DelegationContext.GetCurrentContext();
            scopeInfo.Add(signature, context.scopeData);
            // Null marks that no impersonation was active when the signature was issued.
            impersonationConfigs.Add(signature, context.impersonation.isSet ? context.impersonation : null);
            issueTimes.Add(signature, DateTime.UtcNow);
            return signature;
        }
    }

    public static bool VerifySignature(string signature, string userName = "anonymous")
    {
        try
        {
            lock (_lock)
            {
                if (signatures.ContainsKey(signature))
                {
                    var profileId = signatures[signature];
                    var scopeInfoData = scopeInfo[signature];
                    var impersonationConfig = impersonationConfigs[signature];
                    var issueTime = issueTimes[signature];
                    // All entries are removed before the age check, so an expired signature is
                    // also discarded and cannot be retried.
                    signatures.Remove(signature);
                    scopeInfo.Remove(signature);
                    impersonationConfigs.Remove(signature);
                    issueTimes.Remove(signature);
                    // For example, a signature issued six minutes ago is rejected.
                    if (DateTime.UtcNow - issueTime > validity) return false;
                    AppAuthenticator.CreateSession(profileId, scopeInfoData, impersonationConfig, false);
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            // A null signature makes ContainsKey throw, so it ends up here and the method returns
            // false.
            Log.Exception(ex, "");
        }

        return false;
    }
}
