/*
 * Holds Google Analytics codes and secrets in one static Model. The model is filled either from
 * the "GoogleAnalyticsModel" app settings section or from values given by the installer.
 */
using System;
using static Zalmevan.Common.Extensions.AppGlobalContext;

namespace Zalmevan.ProductCore.Essentials.Google {
    public class GoogleAnalyticsModel {
        
        public static GoogleAnalyticsModel Model { get; set; }
        
        public String GoogleAnalyticsApiSecretForUser { get; set; }
        
        public String GoogleAnalyticsApisecretForApp { get; set; }
        
        public String GoogleAnalyticsAccountCodeForUser { get; set; }
        
        public String GoogleAnalyticsAccountCodeForApp { get; set; }
        
        public string TrackerID { get; set; }

        public static void LoadGoogleAnalyticsModel() {
            // Reads settings only while Model is still null, so a model already set by
            // LoadFromInstaller or an earlier call is kept.
            if (Model == null)
                Model = AssignAppSettings<GoogleAnalyticsModel>("GoogleAnalyticsModel");
        }
        
        public static void LoadFromInstaller(string code, string secret) {
            // Replaces the whole model, so the user code, user secret and TrackerID come out null.
            Model = new GoogleAnalyticsModel() {
                GoogleAnalyticsAccountCodeForApp = code, GoogleAnalyticsApisecretForApp = secret
            };
        }
    }
}
