/*
 * Data record for an app role: display text, value and allowed member types, with a nullable id
 * and enabled flag that stay null when absent.
 */
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Data;

public class AppRole
{
    public IEnumerable<string> allowedMemberTypes { get; set; }
    public string description { get; set; }
    public string displayName { get; set; }
    public Guid? id { get; set; }
    public bool? isEnabled { get; set; }
    public string origin { get; set; }
    public string value { get; set; }
}
