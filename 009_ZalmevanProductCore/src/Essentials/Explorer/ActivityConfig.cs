/*
 * Holds settings for one explorer activity as plain settable properties with no logic, pairing ids
 * and display fields with filter maps and a QueryRule; unset members stay null, 0 or false, so
 * readers must allow for that.
 */
namespace Zalmevan.ProductCore.Essentials.Explorer;

using Zalmevan.ProductCore.Essentials.QueryBuilder;

public class ActivityConfig
{
    public int                                   explorerId                    { get; set; }
    public int                                   reportId                      { get; set; }
    public bool                                  allowDefaultView              { get; set; }
    public string                                specificAttributes            { get; set; }
    /// <summary>
    /// Kept apart from the specificAttributes string; nothing here keeps the string and this list
    /// in step.
    /// </summary>
    public List<int>                             specificAttributesList        { get; set; }
    public List<Dictionary<string, object>>      filters                       { get; set; }
    public QueryRule                             queryRule                     { get; set; }
    public bool                                  showAsStat                    { get; set; }
    public string                                displayName                   { get; set; }
    public string                                icon                          { get; set; }
}
