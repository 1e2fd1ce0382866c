/*
 * Row shapes read from the quick-card workbook: QuickCardConfig holds one card slot per sheet row,
 * and QvCardMeta is a Meta-sheet row that adds the view modes.
 */
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;

namespace Zalmevan.ProductCore.Essentials.QuickCard.Configuration;

public class QuickCardConfig
{
    public int position { get; set; }
    public int priority { get; set; }
    public bool isOptional { get; set; }
    
    public bool isLabelSupport { get; set; }
    public bool isIconSupport { get; set; }
    
    public bool onlyIconSupport { get; set; }


    /// <summary>
    /// These lists start empty so prepare can test and append to them; prepare adds default denials
    /// when allowedType is empty.
    /// </summary>
    public List<string> allowedType { get; set; } = new List<string>();
    public List<string> deniedType { get; set; } = new List<string>();
}

public class QvCardMeta: AttributesMeta
{
    public List<QvModes> Modes { get; set; }
}
