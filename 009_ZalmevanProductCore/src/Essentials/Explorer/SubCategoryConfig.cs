/*
 * Configures a sub-category and is nested in each of the four Lhs config classes, carrying type
 * ids, key and value ints, attribute and picker names, a sub-filter list and a QueryRule.
 */
namespace Zalmevan.ProductCore.Essentials.Explorer;

using Zalmevan.ProductCore.Essentials.QueryBuilder;

public class SubCategoryConfig
{
    public int                                   lhsId                       { get; set; }
    /// <summary>
    /// configType and configTypeId are two separate ints; nothing links them or checks one against
    /// the other.
    /// </summary>
    public int                                   configType                  { get; set; }
    public int                                   chartConfig                 { get; set; }
    public int                                   key                         { get; set; }
    public int                                   value                       { get; set; }
    public string                                specificAttributes          { get; set; }
    public string                                pickerPersistantName        { get; set; }
    public int                                   configTypeId                { get; set; }
    public List<object>                          subFilter                   { get; set; }
    public QueryRule                             queryRule                   { get; set; }
}
