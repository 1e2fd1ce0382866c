namespace Zalmevan.ProductCore.Essentials.Delegation.Persistence
{
    /// <summary>
    /// Values start at 1, so zero is not a valid filter type.
    /// </summary>
    public enum FilterType
    {
        UserGenerated = 1,
        SystemGenerated = 2,
        /// <summary>
        /// Includer and excluder filters hold actions only; any other property they carry is
        /// ignored.
        /// </summary>
        ActionIncluder = 3, //Includer filters MUST contain only actions, no other property is considered in this filter category
        ActionExcluder = 4, //Excluder filters MUST contain only actions, no other property is considered in this filter category
        HandpickedObjects = 5,
        TrackedAutomatically = 6,
        AndOr = 7,
        
    }
}
