/*
 * Holds a duration as a period unit and a count of units stored as text.
 */
using Zalmevan.Common.Constants;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class DurationConfig
    {
        public PeriodType unit { get; set;}
        public string noOfUnit { get; set; }
    }

}
