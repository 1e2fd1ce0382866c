/*
 * Card element that lays columns side by side. Type starts as ColumnSet, and unset optional
 * settings are left out of JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements;
using Column = Zalmevan.ProductCore.Essentials.TeamsBot.AdaptiveCard.Containers.Column;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Containers
{
    public class ColumnSet : Element
    {
        public string Type { get; set; } = "ColumnSet";

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public List<Column> Columns { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Actions.Action SelectAction { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ContainerStyle? Style { get; set; }

        /// <summary>
        /// False is the bool default that Ignore drops, so only Bleed = true is written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Bleed { get; set; }

        /// <summary>
        /// A free-form string written as given, and left out when null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string MinHeight { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public HorizontalAlignment? HorizontalAlignment { get; set; }
    }
}
