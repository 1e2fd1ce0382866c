/*
 * Maps template identifiers to display names read once from a configuration file. The static
 * constructor fills the shared Items dictionary before first use, and Get normalizes an id and
 * falls back to "Others".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.SharePoint.Configuration
{
    public class WebTemplates
    {
        public static Dictionary<string, string> Items = null;

        static WebTemplates()
        {
            Initialize();
        }

        private static void Initialize()
        {
            try
            {
                Log.Info("Loading WebTemplates...");
                Items = Plugin.Office365.ReadConfigFile<Dictionary<string, string>>("spoWebTemplate.adj", true);
            }
            catch (Exception ex) { Log.Exception(ex); }
        }

        public static string Get(string templateId)
        {
            try
            {
                // An id without '#' gets "#0" appended, so "STS" is looked up as "STS#0".
                if (!templateId.Contains('#')) templateId += "#0";

                if (Items.ContainsKey(templateId))
                    return Items[templateId];
            }
            catch (Exception ex) { Log.Exception(ex, templateId); }
            // Reached for unknown ids and also when templateId or Items is null, since the
            // resulting exception is caught and logged.
            return "Others";
        }
    }
}
