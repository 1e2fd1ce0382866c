/*
 * Holds the static texts for sign-in, access, database and general error pages as HTML fragments.
 * Fields left with {0} or {1} placeholders are formatted by their callers. The ones built with
 * FormatWith already carry the support link or e-mail and the tagline once the type initializes.
 */
using System;
using System.Web;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations;

namespace Zalmevan.Office365.Configurations
{
    public class LanguageContent
    {
        /// <summary>
        /// Must stay above the fields that use it: static initializers run in textual order, so a
        /// later declaration would still be null when they are built.
        /// </summary>
        private static String droids_tagline = "<br> Droids always love to help Admins :)";

        /// <summary>
        /// The caller fills the description's {0} with the signed-in account, and the troubleshoot
        /// text's {0} and {1} with the owner and the sign-out link; the other-administrators text
        /// takes only the sign-out link.
        /// </summary>
        public static String
            user_not_allowed_to_login__description = "You (<b>{0}</b>) do not have permission to access the application.",
            user_not_allowed_to_login__troubleshoot =
                "You may contact the application owner ({0}) for access or <a href=\"{1}\">sign-out</a> and sign-in with another account that has access.",
            user_not_allowed_to_login__troubleshoot_other_administrators =
                "You may <a href=\"{0}\"> sign-out </a> and sign-in with another account that has access. ",
            user_not_allowed_to_login__troubleshoot_other_administrators_note =
                "Note: When you sign-out, other Microsoft 365 services will also be signed-out. To use other accounts without signing out, you may consider using an in-private/incognito window.";

        /// <summary>
        /// Both troubleshoot texts are complete after initialization, with the support URL in {0}
        /// and the tagline in {1}.
        /// </summary>
        public static String
            error_genneral_signin_title = "Unable to Sign in",
            error_disabled_signin_title = "Your account is disabled in ZalmeVan",
            error_getting_authCode_desc =
                "We couldn't sign you in as Microsoft 365 provider failed to send a valid token. Please check your network connection and try again.",
            error_general_signin_troubleshoot =
                "Please <a href=\"{0}\">contact our support</a> to troubleshoot this issue.{1}"
                    .FormatWith(WebSiteLink.supportUrl, droids_tagline),
            
            error_general_signin_troubleshoot_withRetry =
                "Please login again. If the issue persists, please <a href=\"{0}\">contact our support</a> to troubleshoot.{1}"
                    .FormatWith(WebSiteLink.supportUrl, droids_tagline),
            error_general_signin_desc = "Sorry we encountered an unexpected error.";

        public static String unexpected_error =
            "Unexpected error occurred. Please contact {0} for troubleshoot."
                .FormatWith(WebSiteLink.supportEmail);

        /// <summary>
        /// The backup note's {0} is left for the caller to fill.
        /// </summary>
        public static String
            error_database_title = "Database Connectivity Error",
            error_database_desc = "Sorry we encountered an unexpected error while connecting to the database.",
            error_database_backup_available_note =
                "Note: A backup is available. You can proceed to restore the data to its state as of {0}";

        /// <summary>
        /// The disabled-account text keeps {0} for the caller, while the restart hint is formatted
        /// at initialization.
        /// </summary>
        public static String
            error_disabled_account_in_product =
                "Contact your product admin {0} to enable your account in ZalmeVan.",
            error_hint_enable_account = "Enable account through ZalmeVan settings->administrators",
            error_hint_restart =
                "Please try restarting your system. If it doesn't help then please <a href=\"{0}\">contact our support</a>. {1}"
                    .FormatWith(WebSiteLink.supportUrl, droids_tagline);

        public static String
            unauthorized_access = "Unauthorized Access",
            error = "Error";
    }
}
