using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine
{
    /// <summary>
    /// Gives the source mappers that can answer a query on a source type; registered per type in Confugirations.
    /// </summary>
    public interface SourceMapperProvider
    {
        List<AbstractSourceMapper> getSourceMappers(Type sourceType);
    }
}
