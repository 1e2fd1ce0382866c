using System;

namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Azure
{
    /// <summary>
    /// Informational links of an application registration.
    /// </summary>
    public class Info
    {
        public string LogoUrl { get; set; }
        public string MarketingUrl { get; set; }
        public string PrivacyStatementUrl { get; set; }
        public string SupportUrl { get; set; }
        public string TermsOfServiceUrl { get; set; }
    }

    /// <summary>
    /// A client secret of an application registration; SecretText is only returned when the
    /// secret is created.
    /// </summary>
    public class PasswordCredential
    {
        public string CustomKeyIdentifier { get; set; }
        public string DisplayName { get; set; }
        public DateTime? EndDateTime { get; set; }
        public string Hint { get; set; }
        public string KeyId { get; set; }
        public string SecretText { get; set; }
        public DateTime? StartDateTime { get; set; }
    }
}
