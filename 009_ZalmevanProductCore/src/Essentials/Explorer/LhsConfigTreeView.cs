/*
 * Describes a tree-style Lhs view as a flat set of settable properties: ids and counts, separate
 * parent and child loading sizes, display flags, several filter lists, sort settings, raw string
 * fields, a nested SubCategoryConfig and a stat mapping. No member holds logic, so unset ints read
 * 0, bools false and collections null.
 */
namespace Zalmevan.ProductCore.Essentials.Explorer;

public class LhsConfigTreeView
{
    public int                                   lhsId                            { get; set; }
    public int                                   lhsMainReportId                  { get; set; }
    public int                                   displayName                      { get; set; }
    public int                                   isParent                         { get; set; }
    public int                                   count                            { get; set; }
    public int                                   type                             { get; set; }
    public int                                   path                             { get; set; }
    public int                                   id                               { get; set; }
    /// <summary>
    /// The parent and child sizes are set independently of each other; both read 0 when not
    /// assigned.
    /// </summary>
    public int                                   parentLoadingSize                { get; set; }
    public int                                   childLoadingSize                 { get; set; }
    public Dictionary<string, object>            icon                             { get; set; }
    public bool                                  isCompact                        { get; set; }
    public bool                                  enableQuickAction                { get; set; }
    public bool                                  expandChildrenOnlyOnParentClick  { get; set; }
    public int                                   lhsMode                          { get; set; }
    public List<Dictionary<string, object>>      searchFilter                     { get; set; }
    public List<Dictionary<string, object>>      baseReportFilter                 { get; set; }
    /// <summary>
    /// Maps names to int values; nothing here restricts which keys or values are allowed.
    /// </summary>
    public Dictionary<string, int>               treeDefaultSorting               { get; set; }
    public List<Dictionary<string, object>>      lhsMainFilter                    { get; set; }
    public string                                baseReportPersistentModelName    { get; set; }
    public int                                   baseReportId                     { get; set; }
    /// <summary>
    /// Entries hold int values only, unlike the object-valued filter lists around it.
    /// </summary>
    public List<Dictionary<string, int>>         treeSubFilter                    { get; set; }
    public List<Dictionary<string, object>>      treeViewConditions               { get; set; }
    public SubCategoryConfig                     subCategoryConfig                { get; set; }
    /// <summary>
    /// enumDetails and extraConfig are kept as raw strings; this class does not parse them.
    /// </summary>
    public string                                enumDetails                      { get; set; }
    public string                                extraConfig                      { get; set; }
    public Dictionary<string, List<object>>      customStatMapping                { get; set; }
}
