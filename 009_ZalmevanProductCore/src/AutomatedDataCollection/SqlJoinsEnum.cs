namespace Zalmevan.ProductCore.AutomatedDataCollection
{

    /// <summary>
    /// All the join methods for the table or view.
    /// </summary>
    public enum SqlJoinsEnum
    {
        /// <summary>
        /// innerJoin.
        /// </summary>
        innerJoin,

        /// <summary>
        /// leftOuterJoin.
        /// </summary>
        leftOuterJoin,

        /// <summary>
        /// rightOuterJoin.
        /// </summary>
        rightOuterJoin,

        /// <summary>
        /// fullOuterJoin.
        /// </summary>
        fullOuterJoin
    }
}
