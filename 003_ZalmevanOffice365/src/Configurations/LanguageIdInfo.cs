/*
 * Maps language ids to names read from SpoLanguageIds.adj.
 */
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.Office365.Configurations
{
    public class LanguageIdInfo
    {
        public static Dictionary<int, string> Items;

        /// <summary>
        /// Loads the map once, on the first use of the class.
        /// </summary>
        static LanguageIdInfo()
        {
            Initialize();
        }

        static void Initialize()
        {
            Log.Info("Loading LanguageIdInfo...");
            Items = Plugin.Office365.ReadConfigFile<Dictionary<int, string>>("SpoLanguageIds.adj", true);
        }

        /// <summary>
        /// Unknown ids come back as text; for example, 7 becomes "7(Unknown)".
        /// </summary>
        public static object Get(int languageId)
        {
            if (Items.ContainsKey(languageId))
                return Items[languageId];
            else
            {
                return languageId + "(Unknown)";
            }
        }
    }
}
