namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    /// <summary>
    /// Category for the dynamic model.
    /// </summary>
    public enum DynamicPersistentModelCategory
    {
        /// <summary>
        /// Others.
        /// </summary>
        Others = -15,

        /// <summary>
        /// The current categories use negative numbers.
        /// </summary>
        WorkflowBased = -4,

        WorkflowOutputParamsBased = -3,

        /// <summary>
        /// ExcelBasedView.
        /// </summary>
        ExcelBasedView = -2,

        /// <summary>
        /// Intermediate.
        /// </summary>
        IntermediateView = -1,

        /// <summary>
        /// Configuration based Materialized View.
        /// </summary>
        MergedView = 0,

        /// <summary>
        /// The Old entries have positive numbers that never collide with the negative ones. Keep
        /// every number as it is, because stored values depend on them.
        /// </summary>
        WorkflowBasedOld = 1,

        WorkflowOutputParamsBasedOld = 2,

        OthersOld = 100,
        ColumnsBased = 101,
    }
}
