/*
 * Exposes a GET/POST endpoint at charting/map/geoData that returns a map's geo data, read from the
 * mapName .adj configuration file in the GeoData folder under the application's base directory.
 */
using System;
using System.IO;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Common.Utils;
using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.ProductCore.Essentials.ReportChart
{
    [ApiController]
    [Route("charting/map")]
    public class MapChartController : ControllerBase
    {
        /// <summary>
        /// Returns the geo data of the given map, read from its configuration file.
        /// </summary>
        /// <returns></returns>
        [AcceptVerbs("GET", "POST")]
        [Route("geoData")]
        public dynamic GetGeoDataForMaps(string mapName = "")
        {
            try
            {
                var geoDataFolder = Path.GetFullPath("GeoData", AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var mapFile = Path.GetFullPath(Path.Combine("GeoData", $"{mapName}.adj"), AppContext.BaseDirectory);
                // The resolved file must lie inside the GeoData folder; a mapName that resolves
                // elsewhere, for instance through .. segments, yields null.
                if (!mapFile.StartsWith(geoDataFolder, StringComparison.Ordinal))
                {
                    return null;
                }

                return Plugin.Essentials.ReadConfigFile<dynamic>($"GeoData/{mapName}.adj");
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }
    }
}
