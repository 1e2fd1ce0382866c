namespace Zalmevan.ProductCore.Essentials.Dashboard
{
    /// <summary>
    /// Duration units that a dashboard value can be shown in.
    /// </summary>
    public static class OtherSettingsDuration
    {
        public const string Default = "Default";

        public const string Second = "Second";

        public const string Minute = "Minute";

        public const string Hour = "Hour";

        public const  string Day = "Day";

    }
}
