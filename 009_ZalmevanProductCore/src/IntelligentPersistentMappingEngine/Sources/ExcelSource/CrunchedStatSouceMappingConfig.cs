/*
 * Configuration for the crunched-stat Excel source mapping, extending the Excel source mapping
 * config with matching keys, column conditions, group-by settings, report rules, a callback type
 * with a method name, and a value transformer. Every cache override returns a static dictionary on
 * CrunchedStatSourceMapperProvider instead of per-instance state. So all instances of this config,
 * and the CrunchedStatSourceMapper that reads the same dictionaries, share one set of caches.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using MessagePack;
using Newtonsoft.Json;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource
{
    public class CrunchedStatSouceMappingConfig : ExcelSourceMappingConfig
    {
        public int uniqueId
        {
            get;set;
        }

        /// <summary>
        /// Maps a string key to a list of untyped values, so callers must know what each entry
        /// holds.
        /// </summary>
        public Dictionary<string, List<object>> columnCondition
        {
            get;
            set;
        }
         
        public bool isPrimaryIdentifier
        {
            get;
            set;
        }
        public string toAppendConditions
        {
            get;
            set;
        }

        /// <summary>
        /// Kept alongside methodName, which holds the name of a member of this type as a plain
        /// string.
        /// </summary>
        public Type callBackType
        {
            get;
            set;
        } 
        public string methodName
        {
            get;
            set;
        }
        public string valueTransformer
        {
            get;
            set;
        }

        public string sourceView
        {
            get;
            set;
        }
        /// <summary>
        /// groupById is a single number, while groupByColumnName holds the column names as a list.
        /// </summary>
        public int groupById
        {
            get;
            set;
        }

        public List<string> groupByColumnName
        {
            get; set;
        }
        public List<ReportRule> reportRules
        {
            get;
            set;
        }
        public string MultiValueColumnName
        {
            get;
            set;
        }
        /// <summary>
        /// Nested by string at three levels down to lists of ints; the same static map is returned
        /// by CrunchedStatSourceMapper.getSourceToTargetPairs.
        /// </summary>
        public override Dictionary<string, Dictionary<string, Dictionary<string, List<int>>>> getColumnMapCache()
        {
            return CrunchedStatSourceMapperProvider.sourceToTargerColumnsMap;
        }
        /// <summary>
        /// The same provider dictionary backs CrunchedStatSourceMapper.getFilterCache and its
        /// getFiltersShouldBePresent lookups.
        /// </summary>
        public override Dictionary<string, Dictionary<int, List<ICriterion>>> getFilerSholdBePresentCache()
        {
            return CrunchedStatSourceMapperProvider.filtersShouldBePresent;
        }

        public override Dictionary<string, Dictionary<int, List<ICriterion>>> getFilterShouldAddedCache()
        {
            return CrunchedStatSourceMapperProvider.filtersToBeAdded;
        }

        /// <summary>
        /// Keyed by Type, with a set of Types per entry.
        /// </summary>
        public override Dictionary<Type, HashSet<Type>> getSourceToTagetParisCache()
        {
            return CrunchedStatSourceMapperProvider.sourceToTargetPairs;

        }

        public override Dictionary<string, string> getRowIntEligibleCache()
        {
            return CrunchedStatSourceMapperProvider.rowIntEligibleColumns;
        }
        /// <summary>
        /// CrunchedStatSourceMapper.canUseWithoutProjection reads this dictionary with
        /// "SourceName:TargetName" keys.
        /// </summary>
        public override Dictionary<string, bool> getCanUseWithoutGroupByCache()
        {
            return CrunchedStatSourceMapperProvider.canUseWithoutGroupConditionCache;
        }
    }
}
