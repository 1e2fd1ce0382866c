/*
 * Keeps a process-wide registry of licensing settings keyed by product name. Products register
 * their settings, and lookups fetch them by name or, when no name is given, by the active app
 * name.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.License;

public class ProductLicenseSettings {
    public bool isLicensingApplicable { get; set; }
    public bool isSendUsageWarningMail { get; set; }

    public ProductLicenseSettings( bool isLicensingApplicable, bool isSendUsageWarningMail) {
        this.isLicensingApplicable = isLicensingApplicable;
        this.isSendUsageWarningMail = isSendUsageWarningMail;
    }

    public static bool isRevokeLicense = false;
    
    public static Dictionary<string, ProductLicenseSettings?> LicenseSettingsByProduct = new();
    
    /// <summary>
    /// The first registration for a name wins, and later calls with the same name are ignored.
    /// </summary>
    public static void RegisterProductLicenseSettings(string productName, ProductLicenseSettings productLicenseConfiguration) {
        try {
            if (!LicenseSettingsByProduct.ContainsKey(productName)) {
                LicenseSettingsByProduct.Add(productName, productLicenseConfiguration);
            }
        } catch (Exception ex) {
            Log.Exception(ex);
        }
    }
    
    /// <summary>
    /// An empty name is replaced by GlobalProductItems.GetActiveAppName(). An unknown name, or an
    /// exception, returns null.
    /// </summary>
    public static ProductLicenseSettings? GetProductLicenseSettings(string productName = "") {
        try {
            if (productName == "") {
                productName = GlobalProductItems.GetActiveAppName();
            }

            if (LicenseSettingsByProduct.ContainsKey(productName)) {
                return LicenseSettingsByProduct[productName];
            }
        }
        catch (Exception ex) {
            Log.Exception(ex);
        }
        return null;
    }
}
