namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Operations.CamlQuery
{
    /// <summary>
    /// Query criteria object.
    /// </summary>
    public interface ICamlQueryCriterion
    {
        /// <summary>
        /// Applies criteria filter. Should be executed by the class which queries.
        /// </summary>
        /// <param name="builder"></param>
        void ApplyCriteria(CamlQueryBuilder builder);
    }
}
