/*
 * Virtual properties for a verified publisher: its id, its display name and a nullable date added.
 */
using System;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Data;

public class VerifiedPublisher
{
    public virtual DateTimeOffset? addedDateTime { get; set; }
    public virtual string displayName { get; set; }
    public virtual string verifiedPublisherId { get; set; }
}
