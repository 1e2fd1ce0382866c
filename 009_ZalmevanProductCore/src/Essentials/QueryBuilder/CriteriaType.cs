namespace Zalmevan.ProductCore.Essentials.QueryBuilder
{
    public enum CriteriaType
    {
        /// <summary>
        /// Simple is zero, with AND at 1 and OR at 2, by position.
        /// </summary>
        Simple,AND,OR,
        SIMPLE = Simple
    }
}
