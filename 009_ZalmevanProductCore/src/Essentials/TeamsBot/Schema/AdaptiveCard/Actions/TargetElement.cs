/*
 * One entry in a toggle action's target list. ElementId is left out while null, and IsVisible is
 * written only when set, as true or false.
 */
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Actions
{
    public class TargetElement : Action
    {

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ElementId { get; set; }

        [JsonProperty(ItemConverterType = typeof(BooleanStringConverter), DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsVisible { get; set; }
    }
}
