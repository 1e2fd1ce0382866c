/*
 * Card element listing facts. Type starts as FactSet, and a null Facts list is left out of JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.CardElements;
using NPOI.SS.Formula.Functions;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Containers
{
    public class FactSet : Element
    {
        public string Type { get; set; } = "FactSet";

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<Fact> Facts { get; set; }
    }
}
