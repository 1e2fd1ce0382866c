namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    /// <summary>
    /// None is the zero value; PeriodicAverage is a daily or monthly average.
    /// </summary>
    public enum AggregationOperation
    {
        None = 0,
        Sum = 1,
        Min = 2,
        Max = 3,
        ValueChange = 4,
        Same = 5,
        SumRowIdentifier = 6,
        MinRowIdentifier = 7,
        MaxRowIdentifier = 8,
        UniqueDayWise = 9,
        FirstValue = 10,
        BitwiseOR = 11,
        PeriodicAverage=12 //Daily,monthly Avg
    }
}
