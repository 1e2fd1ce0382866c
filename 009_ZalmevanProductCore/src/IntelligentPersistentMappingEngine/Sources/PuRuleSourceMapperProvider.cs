/*
 * Builds one PU rule source mapper for each cached rule whose source data model identifier
 * contains the source type's full name.
 */
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources
{
    public class PuRuleSourceMapperProvider:SourceMapperProvider
    {
        public List<AbstractSourceMapper> getSourceMappers(Type sourceType)
        {
            var puRulesMapper = new List<AbstractSourceMapper>();

            try
            {
                // The two halves differ only in the Trend test, so Trend and non-Trend rules both
                // qualify on the name match alone.
                var eligiblePuRules = PuRulesCache.puRules.Where(x => (x.Value.sourceDataModelIdentifier.Contains(sourceType.FullName) && !x.Value.dataRecordingTypes.Contains(PURecordingTypes.Trend)) ||
            (x.Value.sourceDataModelIdentifier.Contains(sourceType.FullName) && x.Value.dataRecordingTypes.Contains(PURecordingTypes.Trend))).Select(x => x.Value).ToList();

                foreach (var puRule in eligiblePuRules)
                {
                    puRulesMapper.Add(new PuRuleSourceMapper(sourceType, puRule));
                }
            } catch (Exception) { }
            // A failure during selection or construction returns the mappers built so far,
            // possibly none.
            return puRulesMapper;
        }
    }
}
