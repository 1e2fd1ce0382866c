/*
 * One row of the Slides sheet, looked up by id. When banners are read, title, subTitle and
 * description are rewritten with the product name, but only on a copy.
 */
namespace Zalmevan.ProductCore.Essentials.SlidingBanners.Configuration
{
    public class Slides
    {
        public string id{ get; set; }
        public string imageClass { get; set; }
        public string title { get; set; }
        public string subTitle { get; set; }
        public string description { get; set; }
        public string buttonName { get; set; }
        public string tourId { get; set; }
    }
}
