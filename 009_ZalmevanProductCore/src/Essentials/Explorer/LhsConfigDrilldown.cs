/*
 * Carries drill-down settings for an Lhs entry as settable properties only, tying report ids and
 * counts to filter lists, a nested SubCategoryConfig and a stat mapping; nothing validates or
 * fills in values, so references start null.
 */
namespace Zalmevan.ProductCore.Essentials.Explorer;

public class LhsConfigDrillDown
{
    public int                                   lhsId                            { get; set; }
    public int                                   lhsMainReportId                  { get; set; }
    public int                                   displayName                      { get; set; }
    public int                                   value                            { get; set; }
    public int                                   count                            { get; set; }
    public int                                   id                               { get; set; }
    /// <summary>
    /// Each filter entry is an untyped map, so values come back as object and must be cast by
    /// whoever reads them.
    /// </summary>
    public List<Dictionary<string, object>>      lhsMainFilter                    { get; set; }
    public string                                baseReportPersistentModelName    { get; set; }
    public List<Dictionary<string, object>>      baseReportFilter                 { get; set; }
    public List<Dictionary<string, int>>         treeSubFilter                    { get; set; }
    public SubCategoryConfig                     subCategoryConfig                { get; set; }
    public Dictionary<string, List<object>>      customStatMapping                { get; set; }
}
