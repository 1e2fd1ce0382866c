namespace Zalmevan.ProductCore.Essentials.Explorer;

/// <summary>
/// A row of the explorer sheet "LhsMapping": one side-panel tab of an explorer.
/// </summary>
public class LhsMapping
{
    public int                                   explorerId                  { get; set; }
    public int                                   lhsId                       { get; set; }
    public string                                displayName                 { get; set; }
    public object                                description                 { get; set; }
    public string                                icon                        { get; set; }
    public bool                                  maintainLastView            { get; set; }
}
