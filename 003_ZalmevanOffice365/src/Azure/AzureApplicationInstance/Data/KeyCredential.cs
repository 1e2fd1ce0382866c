/*
 * Data record for a key credential: raw key and identifier bytes, a nullable id and validity
 * window, display name, type and usage.
 */
using System;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Data;

public class KeyCredential
{
    public byte[] customKeyIdentifier { get; set; }
    public string displayName { get; set; }
    public DateTimeOffset? endDateTime { get; set; }
    public byte[] key { get; set; }
    public Guid? keyId { get; set; }
    public DateTimeOffset? startDateTime { get; set; }
    public string type { get; set; }
    public string usage { get; set; }
}
