/*
 * Loads two Excel sheets into static caches, each keyed by service id and then by row id, and
 * serves banner data from them. Initialize records the service id and loads the Slides sheet
 * before the BannerData sheet, because each banner row looks up its slide ids in the slide cache
 * as it loads. Reads go through a JSON round trip that produces a copy, and product names are
 * substituted in that copy. The cached rows therefore keep their raw text.
 */
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.SlidingBanners.Configuration;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.AppEnvironment;

namespace Zalmevan.ProductCore.Essentials.SlidingBanners
{
    public class SlidesCache
    {
        /// <summary>
        /// Maps service id to slide id to slide. Only LoadSlides fills it, and banner loading reads
        /// from it.
        /// </summary>
        static Dictionary<int, Dictionary<string, Slides>> slidesDataCache = new Dictionary<int, Dictionary<string, Slides>>();

        public static Dictionary<int, Dictionary<string, BannerData>> bannerCache = new Dictionary<int, Dictionary<string, BannerData>>();

        /// <summary>
        /// Set by Initialize and read by both row callbacks, so every row loaded in one Initialize
        /// call is filed under that service. A later Initialize call with another id switches where
        /// new rows go.
        /// </summary>
        public static int serviceId;
        public static void Initialize(string fileLocation, int serviceID)
        {
            serviceId = serviceID;
            ExcelLoader.LoadExcelSheet1<Slides>(fileLocation, "Slides", LoadSlides);
            ExcelLoader.LoadExcelSheet1<BannerData>(fileLocation, "BannerData", LoadBannerData);
        }

        /// <summary>
        /// Called once per sheet row. A repeated slide id within the same service makes Add throw,
        /// and nothing here catches that exception.
        /// </summary>
        public static bool LoadSlides(Slides slides) 
        {   
            if(!slidesDataCache.ContainsKey(serviceId))
            {
                slidesDataCache[serviceId] = new Dictionary<string, Slides>();
            }
             slidesDataCache[serviceId].Add(slides.id,slides);
            return true;
        }

        public static bool LoadBannerData(BannerData details)
        {
            try
            {

                // If a listed slide id is missing from the slide cache, the lookup throws
                // KeyNotFoundException. The banner is then logged, returns false and is left out
                // of bannerCache. For example, with slides ["a","b"] where only "a" is loaded, "a"
                // is appended to data before the lookup of "b" throws.
                if(details.slides != null)
                {
                    foreach(var id in details.slides)
                    {
                        details.data.Add(slidesDataCache[serviceId][id]);
                        // Only non-null titles are added, so titles can hold fewer entries than
                        // data.
                        if(slidesDataCache[serviceId][id].title != null)
                        {
                            details.titles.Add(slidesDataCache[serviceId][id].title);
                        }
                    }
                }

                if (!bannerCache.ContainsKey(serviceId))
                {
                    bannerCache[serviceId] = new Dictionary<string, BannerData>();
                }

                // A repeated banner id makes Add throw. The catch below logs it and returns false.
                bannerCache[serviceId].Add(details.id, details);

                return true;
            }
            catch(Exception e) 
            {
                Log.Exception(e);
                return false;
            };
        }

        public static object GetModifyBannerData(int serviceID)
        {
            try
            {
                // The JSON round trip makes a copy, so the replacements below leave the cached
                // slides alone. Those slides are shared by every banner that lists them. An
                // unknown service id throws here, and the method then returns null.
                var cloneDictonary = bannerCache[serviceID].ToJsonString().DeserializeFromJson<Dictionary<string, BannerData>>();

                foreach (var bannerItem in cloneDictonary)
                {
                    foreach (var item in bannerItem.Value.data)
                    {
                        item.title = ProductConfig.ReplaceProductName(item.title);
                        item.subTitle = ProductConfig.ReplaceProductName(item.subTitle);
                        item.description = ProductConfig.ReplaceProductName(item.description );
                    }
                }
                return cloneDictonary;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            };
            return null;
        }
    }
}
