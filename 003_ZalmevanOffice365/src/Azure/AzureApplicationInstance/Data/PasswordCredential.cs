/*
 * Data record for a password credential: secret text and hint, a nullable id and validity window,
 * display name and identifier bytes.
 */
using System;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Data;

public class PasswordCredential
{
    public byte[] customKeyIdentifier { get; set; }
    public string displayName { get; set; }
    public DateTimeOffset? endDateTime { get; set; }
    public string hint { get; set; }
    public Guid? keyId { get; set; }
    public string secretText { get; set; }
    public DateTimeOffset? startDateTime { get; set; }
}
