using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Types;
using System.Collections.Generic;
using Action = Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions.Action;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.AdaptiveCard.Containers
{
    /// <summary>
    /// "Columns divide a region into so-called vertical lanes; 
    /// mind-boggling animal facts; 
    /// there are two columns, each containing one piece of text; 
    /// the left might take up 2/3 of the area, while the right 1/3)"; 
    /// (has many elements; columnset has many columns)
    /// </summary>
    public class Column : Element
    {
        /// <summary>
        /// Child elements, stacked inside this column.
        /// </summary>
        public List<Element> Items { get; set; }

        public BackgroundImage BackgroundImage { get; set; }
        /// <summary>
        /// Extends the column's background out to the edges of its parent container.
        /// </summary>
        public bool Bleed { get; set; }       
        public FallbackOption Fallback { get; set; }
        /// <summary>
        /// A CSS-style length string, such as "80px".
        /// </summary>
        public string MinHeight { get; set; } // min-height
        public bool? Rtl { get; set; }
        public bool Separator { get; set; }
        public Spacing Spacing { get; set; }
        public Action SelectAction { get; set; }
        public ContainerStyle? Style { get; set; }
        public VerticalContentAlignment? VerticalContentAlignment { get; set; }
        public Width Width { get; set; }
        /// <summary>
        /// Serialized as the element's type discriminator, so it must stay "Column".
        /// </summary>
        public string Type { get; set; } = "Column";   
    }
}
