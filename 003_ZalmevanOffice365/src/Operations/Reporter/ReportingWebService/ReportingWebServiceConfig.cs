/*
 * Loads report retrieval settings from a workbook in the Office365 plugin's config directory into
 * two static lookups: Cache by retrieval id and ReportsByCategory by category name. Initialize
 * reads one sheet per category in a fixed order and passes every row to Prepare. Prepare applies
 * any validity-days override from AppConfig and files the row. It reads the static
 * _currentLoadingCategory that Initialize sets, so each row lands under the sheet being loaded.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService
{
    public class ReportingWebServiceConfig
    {
        public int retrivalId { get; set; }
        public string persistenceClass { get; set; }
        public static Dictionary<int, ReportingWebServiceConfig> Cache;
        public string filter { get; set; }
        public string filteringMethod { get; set; }
        public List<PeriodType> summary { get; set; }
        public ReportDataUpdateType updateType { get; set; }
        public string summaryMethod { get; set; }
        public static bool IsInitalize = false;
        public int validityDays { get; set; }
        public int maxDelayHrs { get; set; }
        public bool toPage { get; set; }
        public bool InstantSyncAllowed { get; set; }
        public string powerShellCmdLet { get; set; }
        public List<string> Parameters { get; set; }
        public static Dictionary<string, List<int>> ReportsByCategory;
        /// <summary>
        /// Set by Initialize before each sheet load and read by Prepare, which has no other way to
        /// know a row's sheet.
        /// </summary>
        static string _currentLoadingCategory = "";

        public static void Initialize()
        {
            try
            {
                if (IsInitalize) return;

                var filePath = Plugin.Office365.configDirectory + "/reportingWebServiceConfig.xls";

                Log.Info($"ReportingWebServiceConfig is Initializing...");

                // Both lookups are replaced here, so a retry after a failed load starts empty
                // rather than keeping rows from the failed pass.
                ReportsByCategory = new Dictionary<string, List<int>>();
                Cache = new Dictionary<int, ReportingWebServiceConfig>();

                List<string> categoryList = new List<string>()
                {
                    RwsCategory.Exchange.ToString(),
                    RwsCategory.Lync.ToString(),
                    RwsCategory.SPO.ToString(),
                    RwsCategory.EmailATP.ToString()
                };

                foreach (var category in categoryList)
                {
                    _currentLoadingCategory = category;

                    Log.Info($"Initializing '{category}' category...");
                    ReportsByCategory[category] = new List<int>();
                    // Each category is its own sheet in one workbook; the ActualValidityDays column is
                    // skipped without an error.
                    ExcelLoader.LoadExcelSheet1<ReportingWebServiceConfig>(filePath, category, Prepare, skipColumns: new List<string> { "ActualValidityDays" });
                }
                // Reached only if every sheet loads; an exception leaves the flag false, so the
                // next call reloads everything.
                IsInitalize = true;

                Log.Info($"ReportingWebServiceConfig is Initialized");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        private static bool Prepare(ReportingWebServiceConfig config)
        {
            try
            {
                // The first row with a given retrivalId wins across all sheets. If id 7 appears in
                // Exchange and then in SPO, Cache keeps the Exchange row and only the Exchange
                // list gets 7.
                if (config != null && Cache.NotContainsKey(config.retrivalId))
                {
                    // The key is persistenceClass plus _validityDays, for example a class Foo
                    // gives Foo_validityDays; when that key exists, its int value replaces the
                    // value from the sheet.
                    config.validityDays = AppConfig.HasConfig(config.persistenceClass + "_validityDays") ? AppConfig.ReadConfig<int>(config.persistenceClass + "_validityDays") : config.validityDays;
                    Cache.Add(config.retrivalId, config);
                    if(!ReportsByCategory[_currentLoadingCategory].Contains(config.retrivalId))
                        ReportsByCategory[_currentLoadingCategory].Add(config.retrivalId);
                }

                // Null and duplicate rows still return true; false comes only from an exception.
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
    }
}
