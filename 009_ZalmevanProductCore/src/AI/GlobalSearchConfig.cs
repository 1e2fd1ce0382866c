/*
 * Reads global search settings for a service and turns module and submodule numbers into names.
 * Load first reads EnumConfig.json from the workbook's folder into a per-service name table. It
 * then adds one entry per spreadsheet row to that service's list. Reports separately register
 * their own entry in a cache keyed by report id, which Get reads back. All three dictionaries are
 * static and shared by every caller.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System;
using System.Collections.Generic;
using System.IO;

namespace Zalmevan.ProductCore.AI
{
    public class GlobalSearchConfig
    {
        /// <summary>
        /// Maps a report id to its settings; a later registration for the same report replaces the
        /// earlier entry.
        /// </summary>
        public static Dictionary<int, GlobalSearchConfig> cache = new Dictionary<int, GlobalSearchConfig>();

        public static Dictionary<int, List<GlobalSearchConfig>> config = new Dictionary<int, List<GlobalSearchConfig>>();

        public int serviceId;

        private int _moduleId;

        private int _subModuleId;

        public string module { get; set; }

        public string subModule { get; set; }

        public int moduleId
        {
            get => _moduleId;
            set
            {
                _moduleId = value;
                // A name is looked up only when serviceId is nonzero, so serviceId must be
                // assigned before this property. The constructor keeps that order.
                if (serviceId != 0) module = GetEnumName("Module", value);
            }
        }

        public int subModuleId
        {
            get => _subModuleId;
            set
            {
                _subModuleId = value;
                if (serviceId != 0) subModule = GetEnumName("SubModule", value);
            }
        }

        public List<string> Suggestions { get; set; }

        /// <summary>
        /// Keyed by service id, then by enum name such as "Module" or "SubModule", then by number,
        /// giving the display name.
        /// </summary>
        public static Dictionary<int, Dictionary<string, Dictionary<int, string>>> EnumValuesByServiceId = new();

        public GlobalSearchConfig()
        {
        }

        public GlobalSearchConfig(int serviceId, int moduleId, int subModuleId, List<string> suggestions)
        {
            this.serviceId = serviceId;
            this.moduleId = moduleId;
            this.subModuleId = subModuleId;
            Suggestions = suggestions;
        }

        public static void Load(int serviceId, string filePath)
        {
            try
            {
                // The list is kept across calls, so loading the same service twice appends every
                // row again.
                if (!config.ContainsKey(serviceId))
                    config[serviceId] = new List<GlobalSearchConfig>();
                LoadEnumMappingsFromFile(serviceId, Path.Combine(Path.GetDirectoryName(filePath), "EnumConfig.json"));
                ExcelLoader.LoadExcelSheet1<GlobalSearchConfig>(filePath, "SearchConfig", item =>
                {
                    // Each row is rebuilt with serviceId so the constructor resolves the module
                    // and submodule names. An unknown number throws, and the catch below only logs
                    // it. Rows added before the failure stay in the list.
                    config[serviceId].Add(new GlobalSearchConfig(
                        serviceId,
                        item.moduleId,
                        item.subModuleId,
                        item.Suggestions
                        ));
                    return true;
                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static void LoadEnumMappingsFromFile(int serviceId, string filePath)
        {
            var enumValues = ConfigHelper.Load<Dictionary<string, Dictionary<int, string>>>(filePath);
            EnumValuesByServiceId[serviceId] = enumValues;
        }

        private string GetEnumName(string enumName, int index)
        {
            // The dictionary indexer throws KeyNotFoundException if no mapping was loaded for this
            // service.
            var enumValues = EnumValuesByServiceId[serviceId];
            if (enumValues.ContainsKey(enumName))
            {
                var values = enumValues[enumName];
                if (values.ContainsKey(index))
                {
                    return values[index];
                }
            }
            throw new ArgumentException($"Enum {enumName} with index {index} not found for serviceId {serviceId}.");
        }

        public static void AddSearchConfigForReport(ReportConfig config)
        {
            try
            {
                var serviceId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
                // Expects text like "(3,7)": trimming the parentheses and splitting on the comma
                // gives module 3 and submodule 7. A non-number, fewer than two parts or an unknown
                // name throws and is only logged, so the cache keeps any earlier entry.
                var indexes = config.globalSearchConfig.Trim(new Char[] { '(', ')' }).Split(',');
                cache[config.reportId] = new GlobalSearchConfig(serviceId, int.Parse(indexes[0]), int.Parse(indexes[1]), config.sampleQueries);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static GlobalSearchConfig Get(int reportId)
        {
            // Null means no report has registered settings under this id.
            if (cache.ContainsKey(reportId)) return cache[reportId];
            return null;
        }
    }
}
