/*
 * Holds a flattened description of one feature, filled in part from a FeaturePack.
 */
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.License;

public class FeatureDetail
{
    public int FeatureId { get; set; }
    public string Name { get; set; }
    public int PackBitmaskId { get; set; }
    public string LicensePackName { get; set; }
    public List<FeatureDetail> SubFeatures { get; set; }
    public List<int> SubFeatureIds { get; set; }


    /// <summary>
    /// Copies the id, the granting pack's availableInMask and the display name; Name, SubFeatures
    /// and SubFeatureIds stay unset.
    /// </summary>
    public void PrepareFromFeaturePack(FeaturePack featurePack)
    {
        this.FeatureId = featurePack.featureId;
        this.PackBitmaskId = featurePack.availableInMask;
        this.LicensePackName = featurePack.packDisplayName;
    }
}
