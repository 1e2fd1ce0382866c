namespace Zalmevan.ProductCore.DataBase.Pgsql.Performance
{
    /// <summary>
    /// Describes the different types of resources usages.
    /// </summary>
    public enum ResourceUsageMode
    {
        /// <summary>
        /// Average is the first member, so it is the default value 0.
        /// </summary>
        Average,
        /// <summary>
        /// A mode can be selected based on expectation of high traffic.
        /// </summary>
        Aggressive,
        /// <summary>
        /// Minimalistic. Reserve lesser resources.
        /// </summary>
        Dev,
        Max,
        Moderate,
    }
}
