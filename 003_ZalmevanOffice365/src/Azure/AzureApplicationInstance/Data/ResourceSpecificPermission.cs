/*
 * Data record for a resource-specific permission: value, display name, description, and a nullable
 * id and enabled flag.
 */
using System;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Data;

public class ResourceSpecificPermission
{
    public string description { get; set; }
    public string displayName { get; set; }
    public Guid? id { get; set; }
    public bool? isEnabled { get; set; }
    public string value { get; set; }
}
