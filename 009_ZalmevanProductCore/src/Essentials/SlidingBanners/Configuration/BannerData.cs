/*
 * Row shape for the BannerData sheet. SlidesCache reads the slide ids in slides and appends the
 * matching slides to data and their titles to titles. Both lists start empty so the loader can
 * append to them.
 */
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.SlidingBanners.Configuration
{
    public class BannerData
    {
        public string id { get; set; }
        public List<string> slides { get; set; }
        public int design { get; set; }
        public List<string> routeName { get; set; }
        public List<string> titles { get; set; } = new List<string>();
        public List<Slides> data { get; set; } = new List<Slides>();
        public Dictionary<string, List<int>> uniqueIdObject { get; set; }
    }
}
