namespace Zalmevan.ProductCore.DataBase.Retention
{
    /// <summary>
    /// Provides the number of days depending on the selection.
    /// </summary>
    public enum RetentionDays
    {
        /// <summary>
        /// Values are day counts: a month is 31, a year is 366, and TenYears is 3653 (3650 plus 3).
        /// </summary>
        OneWeek = 7,

        TwoWeeks = 14,

        OneMonth = 31,

        TwoMonths = 62,

        ThreeMonths = 93,

        SixMonths = 186,

        OneYear = 366,

        TwoYears = 731,

        ThreeYears = 1096,

        FourYears = 1461,

        FiveYears = 1827,

        SixYears = 2192,

        SevenYears = 2557,

        EightYears = 2922,

        NineYears = 3288,

        TenYears = 3653
    }
}
