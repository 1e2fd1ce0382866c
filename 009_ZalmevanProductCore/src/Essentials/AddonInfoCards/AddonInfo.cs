using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.AddonInfoCards
{
    /// <summary>Represents a class AddonInfoCards</summary>       
    public class AddOnInfoCard
    {
        /// <summary>gets and sets cardId</summary>
        public int cardId { get; set; } 
        
        /// <summary>gets and sets entityId</summary>
        public string entityId { get; set; }
         
        /// <summary>gets and sets cardCategory</summary>
        public string cardCategory { get; set; }
          
        /// <summary>gets and sets cardTitle</summary>
        public string cardTitle { get; set; }
        
        /// <summary>gets and sets cardSubTitle</summary>
        public string cardSubTitle { get; set; }
       
        /// <summary>gets and sets cardDescription</summary>
        public string cardDescription { get; set; }
        
        /// <summary>gets and sets iconClassName</summary>
        public string iconClassName { get; set; }
       
        /// <summary>gets and sets callToActionText</summary>
        public string callToActionText { get; set; }
        
        /// <summary>gets and sets callToActionDestination</summary>
        public string callToActionDestination { get; set; }

        /// <summary>Gets or sets the appliesToEdition.</summary>
        public int appliesToEdition { get; set; }

        /// <summary>Gets or sets the type of the addOn.</summary>
        public int type { get; set; }

        /// <summary>Gets or sets the url type of the addOn.</summary>
        public int urlType { get; set; }

        /// <summary>Gets or sets the productId.</summary>
        public int productId { get; set; }

        /// <summary> gets and sets  showusage</summary>
        public int showUsage { get; set; }

        /// <summary> gets and sets  showInfo</summary>
        public int showInfo { get; set; }

        /// <summary>Gets or sets the PackType of the addOn.</summary>
        public int packType { get; set; }

        /// <summary>gets and sets availablein</summary>
        public string availableIn { get; set; }

        /// <summary>Gets or sets the features of the addOn.</summary>
        public List<AddOnFeatureInfo> featuresList { get; set; } = new List<AddOnFeatureInfo>();

        /// <summary>Gets or sets the Settings of the addOn.</summary>
        public List<AddonAvailbleSettingsInfo> addonAvailbleSettingsInfos { get; set; } = new List<AddonAvailbleSettingsInfo>();

        /// <summary>Gets or sets the FAQ of the addOn.</summary>
        public List<AddOnFAQ> faqList { get; set; } = new List<AddOnFAQ>();

        /// <summary>Gets or sets the list of pricings of the addOn.</summary>
        public AddOnPricingInfo pricingInfo { get; set; } = new AddOnPricingInfo();

        /// <summary>
        /// Unlike the other collections this list has no initializer, so it is null until assigned
        /// and callers must check before iterating.
        /// </summary>
        public List<AddonTestimonials> testimonials { get; set; }
    }
}

//! AddOnFeatureInfo.cs
namespace Zalmevan.ProductCore.Essentials.AddonInfoCards
{
    /// <summary>Represents a class AddOnFeatureInfo</summary>
    public class AddOnFeatureInfo
    {
        /// <summary>gets and sets cardid</summary>
        public int cardId { get; set; }

        /// <summary>gets and sets featureId</summary>
        public int featureId { get; set; }

        /// <summary>gets and sets featureName</summary>
        public string featureName { get; set; }

        /// <summary>gets and sets featureAvailableIn</summary>
        public string featureAvailableIn { get; set; }
    }
}

//! AddonAvailbleSettingsInfo.cs
namespace Zalmevan.ProductCore.Essentials.AddonInfoCards
{
    /// <summary>AddonAvailbleSettingsInfo class</summary>
    public class AddonAvailbleSettingsInfo
    {
        /// <summary>gets and sets cardId</summary>
        public int cardId { get; set; }

        /// <summary>gets and sets settingsid</summary>
        public int settingsId { get; set; }

        /// <summary>gets and sets settingsName</summary>
        public string settingsName { get; set; }

        /// <summary>gets and sets tokenCount</summary>
        public int tokenCount { get; set; }
    }
}

//! AddOnFAQ.cs
namespace Zalmevan.ProductCore.Essentials.AddonInfoCards
{
    /// <summary>Represents a class AddOnFAQ</summary>
    public class AddOnFAQ
    {
        /// <summary>gets and sets cardid</summary>
        public int cardId { get; set; }

        /// <summary>gets and sets faqId</summary>
        public int faqId { get; set; }

        /// <summary>gets and sets question</summary>
        public string question { get; set; }

        /// <summary>gets and sets answer</summary>
        public string answer { get; set; }
    }
}

//! AddOnPricingInfo.cs
namespace Zalmevan.ProductCore.Essentials.AddonInfoCards
{
    /// <summary>Represents a class AddOnPricingInfo</summary>
    public class AddOnPricingInfo
    {
        /// <summary>Gets or sets the cardId.</summary>
        public int cardId { get; set; }

        /// <summary>Gets or sets the title.</summary>
        public string title { get; set; }

        /// <summary>Gets or sets the description.</summary>
        public string description { get; set; }

        /// <summary>Gets or sets the tokens of the addOn.</summary>
        public int tokens { get; set; }

        /// <summary>Gets or sets the unitLabel.</summary>
        public string unitLabel { get; set; }

        /// <summary>Gets or sets the isHidden.</summary>
        public bool isHidden { get; set; }
    }
}

//! AddonTestimonials.cs
namespace Zalmevan.ProductCore.Essentials.AddonInfoCards
{
    /// <summary>Represents a class AddonTestimonials</summary>  
    public class AddonTestimonials
    {
        /// <summary>Gets and sets the profileId</summary>  
        public string profileId { get; set; }
        /// <summary>Gets and sets the profileName</summary>  
        public string profileName { get; set; }

        /// <summary>Gets and sets the profileRole</summary>  
        public string profileRole { get; set; }

        /// <summary>Gets and sets the profileImage</summary>  
        public string profileImage { get; set; }
        /// <summary>Gets and sets the comments</summary>  
        public string comments { get; set; }

        /// <summary>Gets and sets the usageArea</summary>  
        public string usageArea { get; set; }
    }
}
