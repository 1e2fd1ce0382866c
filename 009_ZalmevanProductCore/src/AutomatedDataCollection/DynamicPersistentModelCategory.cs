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
        AUDIT_TABLE = 102,
        CHILD_TABLE = 103,
        CHILD_TABLE_HISTORIC = 104,
        DATABASE = 105,
        DATABASE_INHERIT_DATABASE = 106,
        Default = 107,
        DirectoryGroupMember = 108,
        Member = 109,
        REPORT = 110,
        REPORT_INHERIT_DATABASE = 111,
        UserCreated = 112,
    }
}
