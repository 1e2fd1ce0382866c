/*
 * Groups settings keyed by lhsId that name a main persistent model, with a report id, filters, an
 * attribute list, a SubCategoryConfig and a stat mapping, all plain get/set properties.
 */
namespace Zalmevan.ProductCore.Essentials.Explorer;

public class LhsConfigPsObject
{
    public int                                   lhsId                       { get; set; }
    public string                                mainPersistentModelName     { get; set; }
    public int                                   displayName                 { get; set; }
    public int                                   count                       { get; set; }
    public int                                   lhsMainReportId             { get; set; }
    public List<Dictionary<string, object>>      lhsMainFilter               { get; set; }
    /// <summary>
    /// Elements are typed object, so the list can hold mixed kinds and readers must check each one.
    /// </summary>
    public List<object>                          specificAttributeList       { get; set; }
    public SubCategoryConfig                     subCategoryConfig           { get; set; }
    public Dictionary<string, List<object>>      customStatMapping           { get; set; }
}
