namespace Zalmevan.ProductCore.Essentials.Dashboard
{
    /// <summary>
    /// Keys used in the dictionary of individual value info.
    /// </summary>
    public static class IndividualValuesInfoKeys
    {
        public const string Value = "value";

        public const string ValueUnit = "valueUnit";

        public const string Humanized = "humanized";

        public const string commonConversionUnit = "commonConversionUnit";
    }
}
