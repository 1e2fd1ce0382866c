namespace Zalmevan.ProductCore.AutomatedDataCollection.DataCollection
{
    /// <summary>
    /// Edtl Data stage.
    /// </summary>
    public enum EtlDataStages
    {

        /// <summary>
        /// Draft.
        /// </summary>
        Draft = 1,

        /// <summary>
        /// Scheduled.
        /// </summary>
        Scheduled = 2,

        /// <summary>
        /// Executed.
        /// </summary>
        Executed = 3
    }
}
