/*
 * Holds one row of state-code data, which LocationHelper.Prepare lowercases and indexes into its
 * lookup tables.
 */
namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    public class StateCodes
    {
        public string countryId { get; set; }
        public string countryName { get; set; }
        public string stateCode { get; set; }
        public string stateName { get; set; }
        public string CountryRegex { get; set; }
    }
}
