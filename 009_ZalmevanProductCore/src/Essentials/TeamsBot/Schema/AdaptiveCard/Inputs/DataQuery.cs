/*
 * Describes a dataset request with a Count of items and a number to Skip.
 */
namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.AdaptiveCard.Inputs
{
    public class DataQuery
    {
        public string Dataset { get; set; }
        public int Count { get; set; }
        public int Skip { get; set; }
    }
}
