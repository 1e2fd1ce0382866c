/*
 * Registers two named value transformers that turn a SharePoint Online SharingCapabilities value
 * into display text. One gives the setting's descriptive name and the other gives a plain-language
 * sharing audience. PreInitializer must run before either name is resolved through
 * ValueTransformer.
 */
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Helper
{
    public class SharePointOnlineValueTransformer
    {
        private static IEnumerable<AuditMaskType> auditFlags = Enum.GetValues(typeof(AuditMaskType)).Cast<AuditMaskType>();

        public static void PreInitializer()
        {
            ValueTransformer.RegisterTransformer("Spo_SharingCapability_Transformer", Spo_SharingCapability_Transformer, true);
            ValueTransformer.RegisterTransformer("Spo_SharingCapability_FriendlyTransformer", Spo_SharingCapability_FriendlyTransformer, true);
        }

        /// <summary>
        /// The value is unboxed directly. Null throws NullReferenceException, and a box of any type
        /// other than SharingCapabilities or its underlying integer throws InvalidCastException.
        /// The obj argument is ignored.
        /// </summary>
        public static string Spo_SharingCapability_Transformer(object value, object obj = null)
        {
            Microsoft.Online.SharePoint.TenantManagement.SharingCapabilities sharingCapability = (Microsoft.Online.SharePoint.TenantManagement.SharingCapabilities)value;

            // Only four members are compared. Any other value, including other enum members, falls
            // through to "No Configuration".
            if (sharingCapability == Microsoft.Online.SharePoint.TenantManagement.SharingCapabilities.Disabled)
                return "Disabled";
            else if (sharingCapability == Microsoft.Online.SharePoint.TenantManagement.SharingCapabilities.ExternalUserSharingOnly)
                return "External User Sharing";
            else if (sharingCapability == Microsoft.Online.SharePoint.TenantManagement.SharingCapabilities.ExternalUserAndGuestSharing)
                return "External User Sharing, Guest Sharing";
            else if (sharingCapability == Microsoft.Online.SharePoint.TenantManagement.SharingCapabilities.ExistingExternalUserSharingOnly)
                return "Existing External User Sharing";
            else
                return "No Configuration";

        }

        /// <summary>
        /// Uses the same cast and fallback as above but wording about who can receive shares. For
        /// example, ExternalUserAndGuestSharing maps to "Open to Share With the Public".
        /// </summary>
        public static string Spo_SharingCapability_FriendlyTransformer(object value, object obj = null)
        {
            Microsoft.Online.SharePoint.TenantManagement.SharingCapabilities sharingCapability = (Microsoft.Online.SharePoint.TenantManagement.SharingCapabilities)value;

            if (sharingCapability == Microsoft.Online.SharePoint.TenantManagement.SharingCapabilities.Disabled)
                return "Only People in your organization";
            else if (sharingCapability == Microsoft.Online.SharePoint.TenantManagement.SharingCapabilities.ExternalUserSharingOnly)
                return "Shareable with Verified Anonymous Users";
            else if (sharingCapability == Microsoft.Online.SharePoint.TenantManagement.SharingCapabilities.ExternalUserAndGuestSharing)
                return "Open to Share With the Public";
            else if (sharingCapability == Microsoft.Online.SharePoint.TenantManagement.SharingCapabilities.ExistingExternalUserSharingOnly)
                return "Shareable with Trusted Guests";
            else
                return "No Configuration";

        }

    }
}
