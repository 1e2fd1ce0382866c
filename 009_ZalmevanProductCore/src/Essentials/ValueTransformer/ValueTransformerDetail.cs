/*
 * Plain property bags with no behavior of their own, each holding the settings of one kind of
 * value transformer; other code reads and writes them only through their public properties.
 */
using Zalmevan.Common.Extensions;
namespace Zalmevan.ProductCore.Essentials.ValueTransformer
{
    /// <summary>
    /// Every property here is a string, so any structure inside values such as conditions is left
    /// to the code that reads them.
    /// </summary>
    public class transformerDetail
    {
        public string transformer { get; set; }
        public string conditions { get; set; }
        public string attributeTags { get; set; }
        public string singular { get; set; }
        public string plural { get; set; }
        public string zeroText { get; set; }
        public string symbol { get; set; }

    }
    public class loadCountTransformers
    {
        public string id { get; set; }
        public string singular { get; set; }
        public string plural { get; set; }
        public string zeroText { get; set; }
    }
    public class booleanTransformers
    {
        public string booleanAttribute { get; set; }
        public string trueValue { get; set; }
        public string falseValue { get; set; }
        public string nullValue { get; set; }
    }
    public class stringCountTransformers
    {
        public string key { get; set; }
        public string singular { get; set; }
        public string plural { get; set; }
        public string zeroText { get; set; }
        /// <summary>
        /// The only non-string property among these classes.
        /// </summary>
        public bool isNeedSingular { get; set; }
    }
}
