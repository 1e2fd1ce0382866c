/*
 * Builds one PowerShell string expression that lists the advanced audit policy settings read from
 * the DomainController sheet of advancedAuditPolicies.xls. The static advancedAuditPolicies starts
 * with a single-quoted CSV header followed by a NewLine joiner. Load runs Prepare on each loaded
 * row, which appends that row as another quoted line, and then trims the final joiner.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Authentication;
using Microsoft.ApplicationInsights;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Configurations
{
    public class AdvancedAuditPolicy
    { 
        public static string advancedAuditPolicies = "'Machine Name,Policy Target,Subcategory,Subcategory GUID,"
          + "Inclusion Setting,Exclusion Setting,Setting Value' + [Environment]::NewLine + ";
        static string fileLocation = Plugin.ActiveDirectory.configDirectory +"\\advancedAuditPolicies.xls";
        public string MachineName { set; get; }
        public string PolicyTarget { set; get; }
        public string Subcategory { set; get; }
        public string SubcategoryGUID { set; get; }
        public string InclusionSetting { set; get; }
        public string ExclusionSetting { set; get; }
        public int SettingValue { set; get; }
        /// <summary>
        /// Doubles single quotes, which is how PowerShell escapes them inside single-quoted
        /// strings, and turns null into an empty field.
        /// </summary>
        private static string EscapeQuotes(string value)
        {
            return (value ?? "").Replace("'", "''");
        }
        /// <summary>
        /// Appends this row's seven fields as one quoted, comma-separated line plus the joiner. If
        /// building the line throws, it logs the exception and returns false, leaving the static
        /// string unchanged.
        /// </summary>
        private bool Prepare()
        {
            try
            {
                string currentEntry = "";
                currentEntry += $"'{EscapeQuotes(MachineName)},{EscapeQuotes(PolicyTarget)},{EscapeQuotes(Subcategory)},{EscapeQuotes(SubcategoryGUID)},{EscapeQuotes(InclusionSetting)},{EscapeQuotes(ExclusionSetting)},{SettingValue}' + [Environment]::NewLine + ";
                advancedAuditPolicies += currentEntry;
                return true;
            }
            catch (Exception ex)
            {               
                Log.Exception(ex);
                return false;
            }
            
        }
        public static void Load()
        {
            try
            {
                ExcelLoader.LoadExcelSheet1<AdvancedAuditPolicy>(fileLocation, "DomainController",
                    advancedAuditPolicy => advancedAuditPolicy.Prepare()
               );
                // Removes the last joiner so the expression ends on a closing quote. For one row
                // the result is 'header' + [Environment]::NewLine + 'row'. With no rows, this
                // strips the header's own joiner.
                advancedAuditPolicies = advancedAuditPolicies.Remove(advancedAuditPolicies.Length - " + [Environment]::NewLine + ".Length);
                Log.Info($"Advanced audit policies: {advancedAuditPolicies.ToJsonString()}");
            }
            catch(Exception ex)
            {                
                // A failed load is logged and keeps whatever was appended so far, with the
                // trailing joiner still in place.
                Log.Exception(ex);
            }
        }
    }
}
