/*
 * Fills a static cache of picker display settings keyed by pickerId from three sheets of one Excel
 * config file. The PickerDisplayInfo sheet must load first because the PickerAdvSettings and
 * PickerEnvVariables rows are attached to entries it created.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Newtonsoft.Json;
namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    public class ObjectPickerConfig
    {
        /// <summary>
        /// Shared static state that Load fills and that stays after it returns, including entries
        /// cached before a failure.
        /// </summary>
        public static Dictionary<string, PickerDisplayInfo> pickerCache = new Dictionary<string, PickerDisplayInfo>();
        public static void Load(string configFile)
        {
            try
            {
                ExcelLoader.LoadExcelSheet1<PickerDisplayInfo>(configFile, "PickerDisplayInfo"
                , null, (PickerDisplayInfo displayInfo, Dictionary<string, object> extraProps) =>
                {
                    // A repeated pickerId replaces the earlier entry, so the last row for a picker
                    // wins.
                    pickerCache[ displayInfo.pickerId ] = displayInfo;
                    return true;
                }
                , null, null, null );
                ExcelLoader.LoadExcelSheet1<PickerDisplayInfo.PickerAdvSettings>(configFile, "PickerAdvSettings",
                advSettings =>
                {
                    // Settings rows whose pickerId has no display entry are logged and dropped,
                    // and returning true lets loading continue.
                    if(pickerCache.ContainsKey(advSettings.pickerId)) pickerCache[advSettings.pickerId].pickerAdvSettings = advSettings;
                    else Log.Error(advSettings.pickerId + " is not found in PickerDisplayInfo");

                    return true;
                }
                , null, null, null, null );
                ExcelLoader.LoadExcelSheet1<PickerDisplayInfo.PickerEnvVariables>(configFile, "PickerEnvVariables",
                envVariables =>
                {
                    if(pickerCache.ContainsKey(envVariables.pickerId)) pickerCache[envVariables.pickerId].pickerEnvVariables = envVariables;
                    else Log.Error(envVariables.pickerId + " is not found in PickerDisplayInfo");
                    
                    return true;
                }
                , null, null, null, null );

                
            }
            catch (System.Exception e)
            {
                // An exception from any sheet is only logged, so the sheets after it are not read
                // and already cached pickers keep whatever they had.
                Log.Exception(e);
            }

        }
    }
}
