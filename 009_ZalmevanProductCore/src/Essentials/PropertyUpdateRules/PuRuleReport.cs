/*
 * Registers two report definitions in the report config cache, one listing PuRule records and one
 * listing PuRuleTableAttributes records, then fills each report's column list from the attribute
 * cache. AddReport builds and stores both configs under report ids 434343 and 434344. AddAttr
 * looks up the attribute map for each model and hands it to AddAttributes with the matching id.
 * AddAttributes writes each attribute both as a profiled column and into the raw per-report
 * attribute list, numbering priorities from 1 in iteration order.
 */
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class PuRuleReport
    {
        public static void AddReport()
        {
            // persistentModel ties this report to the PuRule type by full name. dynamicSegments
            // repeats reportId as a string, so the two ids must change together.
            var config = new ReportConfig()
                         {
                             reportName = "Purule Table",
                             reportId = 434343,
                             reportDescription = "List of Purulea to add and edit",
                             sortBy = new Dictionary<string, int>() { { "id", 1 } },
                             searchColumns = new List<string>() { "id", "dataSource", "module" },
                             filters = new Dictionary<string, List<Object>>() { { "id", new List<Object>() { 1, 30 } } },
                             persistentModel = typeof(PuRule).FullName,
                             subQuery = null,
                             groupBy = null,
                             aggreagateColumns = null,
                             easyFilterConfigIds = null,
                             routeName = null,
                             packName = "Free",
                             dynamicSegments = new Dictionary<string, Object>() { { "reportId", "434343" } },
                             queryParams = null,
                             facets = null, keywords = null, labels = null,
                             displayPersistentModelName = "PuRules",
                             displayPersistentModelNameSingular = "PuRule",
                             reportLinks = null,
                             quickActions = null,
                             workloadType = 0,
                             scheduleType = null,
                             intelligentFilterColumnName = null
                         };
            //Add to cache.
            ReportConfigCache.Put(config, false);

            // This has the same shape as the first report, but for table attribute records. It is
            // sorted by attributeId, searchable only on that column, and has no preset filters.
            var config_purule_table= new ReportConfig()
                         {
                             reportName = "PuruleAttributes Table",
                             reportId = 434344,
                             reportDescription = "List of PuruleAttributes to add and edit",
                             sortBy = new Dictionary<string, int>() { { "attributeId", 1 } },
                             searchColumns = new List<string>() { "attributeId" },
                             filters = new Dictionary<string, List<Object>>() { },
                             persistentModel = typeof(PuRuleTableAttributes).FullName,
                             subQuery = null,
                             groupBy = null,
                             aggreagateColumns = null,
                             easyFilterConfigIds = null,
                             routeName = null,
                             packName = "Free",
                             dynamicSegments = new Dictionary<string, Object>() { { "reportId", "434344" } },
                             queryParams = null,
                             facets = null, keywords = null, labels = null,
                             displayPersistentModelName = "PuRuleAttributes",
                             displayPersistentModelNameSingular = "PuRuleAttribute",
                             reportLinks = null,
                             quickActions = null,
                             workloadType = 0,
                             scheduleType = null,
                             intelligentFilterColumnName = null
                         };
            //Add to cache.
            ReportConfigCache.Put(config_purule_table, false);
        }

        /// <summary>
        /// Attributes is iterated as key/value pairs whose Key is the attribute id. AddAttr passes
        /// the report ids registered in AddReport.
        /// </summary>
        public static void AddAttributes(dynamic Attributes,int reportId)
        {
            // Priority sets column order: the first attribute gets 1, the next 2, and so on. It
            // also marks the first pass through the loop.
            int priority = 1;
            foreach (dynamic key in Attributes)
            {
                // profileId 0, moduleId 1, width 250 and sortBy 0 are the same for every column.
                // configType 10 matches the outer key used in reportsAttributesRaw below.
                var addReportAttribute = new ProfiledReportAttributes
                {
                    profileId = 0,
                    moduleId=1,
                    attributeId = key.Key,
                    configType = 10,
                    configTypeId = reportId,
                    priority = priority,
                    width=250,
                    sortBy=0
                };
                // This second record carries the attribute id converted to int and the attribute
                // object resolved from AttributesCache for that id.
                var addReportAttributeCURD = new ReportsAttributes
                {
                    attributeId = Convert.ToInt32(key.Key),
                    configTypeId = reportId,
                    sortby = 0,
                    width = 250,
                    clientTransformer = null,
                    priority = priority,
                    attributes = AttributesCache.GetAttributeObj(Convert.ToInt32(key.Key)),

                };
                ProfiledReportAttributesCache.Put(addReportAttribute,true,false);
                // On the first attribute, the report's raw list is replaced with a new empty one,
                // so a rerun for the same report rebuilds the list instead of appending to it.
                // With an empty map, nothing in either cache is touched.
                if (priority == 1)
                    ReportsAttributesCache.reportsAttributesRaw[10][addReportAttributeCURD.configTypeId] = new List<ReportsAttributes>();
                ReportsAttributesCache.reportsAttributesRaw[10][addReportAttributeCURD.configTypeId].Add(addReportAttributeCURD);

                priority++;
            }
        }

        public static void AddAttr()
        {
            // The maps are looked up by the short type names of the two models that AddReport uses
            // as persistentModel.
            var Attributes = AttributesCache.GetAttributesesByIdMap("PuRule");
            var Attributes_table = AttributesCache.GetAttributesesByIdMap("PuRuleTableAttributes");

            // Each map goes to the report built for its model: 434343 for PuRule and 434344 for
            // PuRuleTableAttributes.
            AddAttributes(Attributes, 434343);
            AddAttributes(Attributes_table, 434344);
        }
    }
}
