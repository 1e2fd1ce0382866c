/*
 * Holds quick-view settings for an Lhs entry: a report id, a default-view flag, an object-typed
 * attribute list, filters, a SubCategoryConfig and a stat mapping, all plain properties without
 * logic.
 */
namespace Zalmevan.ProductCore.Essentials.Explorer;

public class LhsQuickView
{
    public int                                   lhsId                       { get; set; }
    public int                                   lhsMainReportId             { get; set; }
    public int                                   displayName                 { get; set; }
    public bool                                  allowDefaultView            { get; set; }
    public List<object>                          specificAttributeList       { get; set; }
    public List<Dictionary<string, object>>      lhsMainFilter               { get; set; }
    public SubCategoryConfig                     subCategoryConfig           { get; set; }
    /// <summary>
    /// Each key maps to a list of untyped values.
    /// </summary>
    public Dictionary<string, List<object>>      customStatMapping           { get; set; }
}
