/*
 * Records where a stat sits for an explorer and client mapping, by grid row and column and
 * container height and width, along with report ids, a click flag, filters and a QueryRule; no
 * member holds logic.
 */
namespace Zalmevan.ProductCore.Essentials.Explorer;

using Zalmevan.ProductCore.Essentials.QueryBuilder;

public class StatMapping
{
    public int                                   explorerId               { get; set; }
    public int                                   clientMappingId          { get; set; }
    public int                                   gridColumn               { get; set; }
    public int                                   gridRow                  { get; set; }
    public int                                   mainContainerHeight      { get; set; }
    public int                                   mainContainerWidth       { get; set; }
    /// <summary>
    /// A single string rather than a list; this class does no splitting or checking.
    /// </summary>
    public string                                reportIds                { get; set; }
    public bool                                  allowOnClick             { get; set; }
    public List<Dictionary<string, object>>      filter                   { get; set; }
    public QueryRule                             queryRule                { get; set; }
}
