/*
 * Builds static lookup tables of countries and states from the first sheet of an Excel workbook,
 * then uses them to turn free-text state and country names into uppercase codes. Load must run
 * before the lookups, because GetStateCode and GetCountryCode only read the shared static
 * dictionaries that Prepare fills from each StateCodes object it receives. Most failed lookups
 * return the input unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ExcelToTable;

namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    public class LocationHelper
    {
        // The key here should be in the lower case
        public static readonly Dictionary<string, string> CountryNameByCode = new Dictionary<string, string>();
        /// <summary>
        /// Holds both the lowercased country names and every alias taken from CountryRegex, all
        /// mapping to the country id.
        /// </summary>
        public static readonly Dictionary<string, string> CountryCodeByName = new Dictionary<string, string>();

        /// <summary>
        /// Keyed by lowercased country id; each inner dictionary maps a lowercased state name to
        /// its lowercased state code.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, string>> StateCodeByName = new Dictionary<string, Dictionary<string, string>>();
        
        public static void Load(string fileLocation)
        {
            Log.Info("LocationHelper is Initializing...");
            // The instance exists only to call Initialize; all results land in the static
            // dictionaries.
            var helper = new LocationHelper();
            helper.Initialize(fileLocation);
        }

        /// <summary>
        /// Initializes the Location helper for specific enduser events
        /// </summary>
        private void Initialize(string fileLocation)
        {
            var excelUtil = new ExcelUtil(fileLocation);
            var workBook = excelUtil.getExcelWorkBook();

            // Only the first sheet is read, and its name is handed to ExcelLoader together with
            // Prepare.
            var sheet = workBook.GetSheetAt(0);

            ExcelLoader.LoadExcelSheet1<StateCodes>(fileLocation, sheet.SheetName, Prepare);
        }

        /// <summary>
        /// Prepares the hashtable for states codes, by using the Excel statecodes.xls
        /// It stores the "StateCodeByName" dictionary in the format of "stateName-> stateCode"
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static bool Prepare(StateCodes obj)
        {
            try
            {
                // A null object is skipped but still reported as success.
                if (obj != null)
                {
                    // Lowercasing here makes every stored key and value lowercase, which the
                    // lookups rely on. A null field throws at this point, and the object is then
                    // logged and reported as false.
                    obj.countryId = obj.countryId.ToLower();
                    obj.countryName = obj.countryName.ToLower();
                    obj.stateCode = obj.stateCode.ToLower();
                    obj.stateName = obj.stateName.ToLower();
                    obj.CountryRegex = String.IsNullOrEmpty(obj.CountryRegex) ? null : obj.CountryRegex.ToLower();

                    // The first object seen for a country id registers the country itself, so its
                    // countryName and CountryRegex are the ones kept. Later objects for the same
                    // country only add states.
                    if (!StateCodeByName.ContainsKey(obj.countryId))
                    {
                        CountryNameByCode.Add(obj.countryId, obj.countryName);
                        // Add throws if another country id already registered this name; the catch
                        // below then makes Prepare return false.
                        CountryCodeByName.Add(obj.countryName, obj.countryId);

                        if(!String.IsNullOrEmpty(obj.CountryRegex))
                        {
                            // Aliases are split on '|' with the spaces around it dropped, so "usa
                            // | united states" gives "usa" and "united states". They are stored as
                            // literal keys, not matched as patterns.
                            var countryRegexes = Regex.Split(obj.CountryRegex, @"\s*\|\s*");
                            foreach(var regex in countryRegexes)
                            {
                                // An alias already held by any country stays with its first owner.
                                if (!CountryCodeByName.ContainsKey(regex))
                                {
                                    CountryCodeByName.Add(regex, obj.countryId);
                                }
                            }
                        }

                        StateCodeByName.Add(obj.countryId, new Dictionary<string, string> { { obj.stateName, obj.stateCode } });
                    }
                    else if (!StateCodeByName[obj.countryId].ContainsKey(obj.stateName))
                    {
                        // A repeated state name within a country keeps its first code.
                        StateCodeByName[obj.countryId].Add(obj.stateName, obj.stateCode);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }
        
        /// <summary>
        /// This method tries to get the state code by mapping the stateName to the state codes available as input 
        /// if no state could be mapped, returns the original stateName, which might be a valid value on its own or an invalid value
        /// </summary>
        /// <param name="stateName"></param>
        /// <returns></returns>
        public static string GetStateCode(string stateName, string countryCode = null)
        {
            try
            {
                Dictionary<string, string> states = new Dictionary<string, string>();
                var stateStr = stateName.ToLower();
                // With a known country code, only that country's states are searched, and a miss
                // returns null rather than the original stateName.
                if(!countryCode.IsNullOrEmpty() && StateCodeByName.TryGetValue(countryCode.ToLower(), out states))
                {
                    return GetMatchingStateCodeFromStateDictionary(states, stateStr)?.ToUpper();
                }
                // Without a usable country code, countries are tried in dictionary order and the
                // first one with a match wins.
                foreach (var country in StateCodeByName)
                {
                    string state = GetMatchingStateCodeFromStateDictionary(country.Value, stateStr);
                    if (state != null)
                        return state.ToUpper();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            // Reached on a miss across all countries, or after an exception such as a null
            // stateName is logged.
            return stateName;
        }

        public static string GetCountryCode(string country)
        {
            try
            {
                // Inputs of two characters or fewer skip the lookup and come back unchanged.
                if (!String.IsNullOrEmpty(country) && country.Length > 2)
                {
                    var countryStr = country.ToLower();
                    // Matching is exact on the lowercased input against both names and aliases;
                    // the stored id is returned uppercased.
                    if (CountryCodeByName.ContainsKey(countryStr))
                        return CountryCodeByName[countryStr].ToUpper();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return country;
        }

        public static string GetMatchingStateCodeFromStateDictionary(Dictionary<string, string> states, string stateStr)
        {
            try
            {
                // First, perform a search breaking the state name to get its actual relevant part from compound names
                foreach (var state in states)
                {
                    var stateDbVal = state.Value;
                    // A state matches by its name, by its full code, or by the part of the code
                    // after the last '-'. For example, with "texas" -> "us-tx", input "tx" matches
                    // and "us-tx" is returned, which GetStateCode uppercases to "US-TX". stateStr
                    // must already be lowercase, as the stored values are.
                    if (state.Key == stateStr || stateDbVal == stateStr || stateDbVal.Split('-').Last() == stateStr)
                        return state.Value;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            // Null means no state matched, or states itself was null and the exception was logged.
            return null;
        }
    }
}
