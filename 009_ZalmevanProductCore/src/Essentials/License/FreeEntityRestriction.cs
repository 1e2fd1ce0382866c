/*
 * Limits how many entities matching a set of report rules may be used on the free plan or during a
 * trial.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.License;

public class FreeEntityRestriction
{
    public string Name { get; set; } = "";
    public List<ReportRule> Rules { get; set; } = new List<ReportRule>();
    public int Free { get; set; }
    public int Trial { get; set; }
    /// <summary>
    /// Not serialized, so after deserialization it is 0 until set.
    /// </summary>
    [JsonIgnore] public int Utilized { get; set; }
    public string RestrictedMessage { get; set; } = "";
    public int TotalRestrictedCount(bool includeTrial) => includeTrial ? Free + Trial : Free;

    /// <summary>
    /// Entities outside the rules are always allowed; matching ones are allowed while Utilized is
    /// below the cap. Example: Free 5, Trial 10, Utilized 7 gives true with the trial counted (7
    /// &lt; 15) and false without it. A rule evaluation error makes Satisfies false, so the entity
    /// is allowed.
    /// </summary>
    internal bool CanAvail(object entity, bool includeTrial) => !Satisfies(entity) || Utilized < TotalRestrictedCount(includeTrial);

    internal bool Satisfies(object entity)
    {
        try
        {
            return ReportRule.Satisfies(Rules, entity);
        } 
        catch(Exception ex) { Log.Exception(ex); }
        return false;
    }

    internal string GetRestrictedMessage(bool hasActiveTrial) => RestrictedMessage.IsNullOrEmpty() ? $"{Name} {(hasActiveTrial ? "trial" : "free")} limit reached" : RestrictedMessage;
}
