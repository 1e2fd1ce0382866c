using Zalmevan.Configurations.Enums;

namespace Zalmevan.ProductCore.Essentials.ReportBoard
{
    /// <summary>
    /// Exposes the method to get featureType.
    /// </summary>
    public interface IFeatureType
    {
        /// <summary>
        /// Gets the featureType.
        /// </summary>
        Zalmevan.Configurations.Enums.FeatureType GetFeatureType();
    }
}
