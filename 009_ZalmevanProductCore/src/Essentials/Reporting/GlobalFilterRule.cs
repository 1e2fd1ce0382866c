/*
 * Converts global filter rules into report rules for one report: the report's configuration is
 * read from ReportConfigCache, and each rule's id is resolved against that report's class type to
 * an attribute id, which is then paired with the rule's condition and pipe-separated value.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.Reporting;

public class GlobalFilterRule
{
    public string id { get; set; }
    
    public int condition { get; set; } 
    
    /// <summary>
    ///The values will be separated by pipes for multiple values.
    /// </summary>
    public string value { get; set; }

    public static List<ReportRule> GetReportRules(List<GlobalFilterRule> globalFilterRules, int reportId)
    {
        var reportRules = new List<ReportRule>();
        var reportConfig = ReportConfigCache.Get(reportId, 0);
        foreach (var globalFilterRule in globalFilterRules)
        {
            // Output keeps the input order, and an empty input list gives an empty result.
            var attribute = GlobalAttributeReference.Get(reportConfig.classType, globalFilterRule.id);
            reportRules.Add(
                ReportRule.CreateReportRule(attribute.attributeId, globalFilterRule.condition, globalFilterRule.value));
        }
        return reportRules;
    }

}
