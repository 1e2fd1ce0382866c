namespace Zalmevan.ProductCore.Essentials.Dashboard
{
    /// <summary>
    /// Unit names for shortening large numbers on the dashboard.
    /// </summary>
    public static class OtherSettingsCommonUnitType
    {
        /// <summary>
        /// Compile-time false, so code branching on it never runs the individual values
        /// transformation.
        /// </summary>
        public const bool doPerformIndividualValuesTransformation = false;

        public const string None = "None";

        public const string Default = "Default";

        public const string DefaultConversion = "DefaultConversion";

        public const string K = "K";

        public const string M = "M";

        public const string B = "B";


    }
}
