/*
 * Loads language and country names from two sheets of one spreadsheet in the essentials
 * configuration directory into static tables keyed by two-letter code, and answers name lookups
 * from them. The static constructor runs Initialize before first use. Initialize recreates both
 * dictionaries and has the loader pass each row to prepareLanguageDetails or
 * prepareCountryDetails, which need those dictionaries to exist already. The lookups normalise
 * case before searching, with country codes upper-cased and language codes lower-cased, so the
 * sheets must store codes in that case to be found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.ExcelToTable;

namespace Zalmevan.ProductCore.Essentials
{
    public class LanguageAndCountryData
    {
        private static Dictionary<string, string> alpha_2_CountryInfo;
        private static Dictionary<string, string> alpha_2_LanguageInfo;
        static LanguageAndCountryData()
        {
            Initialize();
        }
        /// <summary>
        /// Can be called again to reload, since both tables are replaced first. Any exception is
        /// logged rather than rethrown, so the tables then hold only the rows added before it.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                string filePath = Plugin.Essentials.configDirectory + "/LanguageAndCountryData.xls";
                Log.Info("LanguageAndCountryData is Initializing...");
                alpha_2_CountryInfo = new Dictionary<string, string>();
                alpha_2_LanguageInfo = new Dictionary<string, string>();

                ExcelLoader.LoadExcelSheet1<LanguageInfo>(filePath, "LanguageInfo", prepareLanguageDetails);
                Log.Info("LanguageDetails is Initialized sucessfully");

                ExcelLoader.LoadExcelSheet1<CountryInfo>(filePath, "CountryInfo", prepareCountryDetails);
                Log.Info("LanguageDetails & CountryDetails is Initialized sucessfully");
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error while loading LanguageAndCountryData.xls", true);
            }
        }
        /// <summary>
        /// Row callback where the first row for a code wins and later duplicates are skipped
        /// silently. A null code makes ContainsKey throw; that row is logged as JSON and the method
        /// returns false instead of true.
        /// </summary>
        public static bool prepareCountryDetails(CountryInfo obj)
        {
            try
            {
                if (alpha_2_CountryInfo.ContainsKey(obj.alpha_2_Code) == false)
                {
                    alpha_2_CountryInfo.Add(obj.alpha_2_Code, obj.name);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, obj.ToJsonString(), true);
            }
            return false;
        }
        /// <summary>
        /// Same first-wins and null-code behaviour as prepareCountryDetails, filling the language
        /// table.
        /// </summary>
        public static bool prepareLanguageDetails(LanguageInfo obj)
        {
            try
            {
                if (alpha_2_LanguageInfo.ContainsKey(obj.alpha_2_Code) == false)
                {
                    alpha_2_LanguageInfo.Add(obj.alpha_2_Code, obj.name);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, obj.ToJsonString(), true);
            }
            return false;
        }
        /// <summary>
        /// Example: "gb" is looked up as "GB". An unknown code logs a warning and returns null; a
        /// null code throws from ToUpper before any lookup.
        /// </summary>
        public static string getCountryNameFromAlpha_2_Code(string code)
        {
            code = code.ToUpper();
            if (alpha_2_CountryInfo.ContainsKey(code))
            {
                return alpha_2_CountryInfo[code];
            }
            else
            {
                Log.Warn("The country code :" + code + " is not found in CountryInfo from LanguageAndCountryData.xls");
                return null;
            }
        }
        /// <summary>
        /// Example: "EN" is looked up as "en"; misses log a warning and return null, and a null
        /// code throws from ToLower.
        /// </summary>
        public static string getLanguageNameFromAlpha_2_Code(string code)
        {
            code = code.ToLower();
            if (alpha_2_LanguageInfo.ContainsKey(code))
            {
                return alpha_2_LanguageInfo[code];
            }
            else
            {
                Log.Warn("The language code :" + code + " is not found in LanguageInfo from LanguageAndCountryData.xls");
                return null;
            }
        }
    }
    public class CountryInfo
    {
        public string ISO_StandardName { get; set; }
        public string name { get; set; }
        public string alpha_2_Code { get; set; }
        public string alpha_3_Code { get; set; }
        public int numericCode { get; set; }
    }
    public class LanguageInfo
    {
        public string name { get; set; }
        public string alpha_2_Code { get; set; }
        public string ISO_StandardName { get; set; }
    }
}
