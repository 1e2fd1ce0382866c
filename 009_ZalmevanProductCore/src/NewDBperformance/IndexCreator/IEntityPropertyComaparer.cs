using System;

namespace Zalmevan.ProductCore.NewDBperformance.IndexCreator
{
    /// <summary>
    /// Resolves a report's property names against the entity an index is created on.
    /// </summary>
    public interface IEntityPropertyComaparer
    {
        /// <summary>
        /// True when the entity holds the property; alternativePropertyName gives the name to use on it.
        /// </summary>
        bool isPropertyExists(string propertyName, out string alternativePropertyName);

        Type getEntityType();
    }
}
