using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Inputs
{
    /// <summary>
    /// Shared input properties; most value-type fields default to false or 0 and may be serialized that
    /// way if not set.
    /// </summary>
    public class Input
    {
        public string ErrorMessage { get; set; }
        public bool IsRequired { get; set; }
        public string Label { get; set; }
        public InputLabelPosition LabelPosition { get; set; }
        public string LabelWidth { get; set; }
        public InputStyle InputStyle { get; set; }
        public FallbackElement Fallback { get; set; }
        public BlockElementHeight Height { get; set; }
        public bool Separator { get; set; }
        public Spacing Spacing { get; set; }
        /// <summary>
        /// Defaults to true, so the input is shown unless set to false.
        /// </summary>
        public bool IsVisible { get; set; } = true;
        public Dictionary<string, Version> Requires { get; set; }
    }
}
