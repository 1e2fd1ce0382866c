/*
 * Data record for a permission scope: value and type, consent titles and descriptions for admins
 * and for users, plus a nullable id and enabled flag.
 */
using System;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Data;

public class PermissionScope
{
    public string adminConsentDescription { get; set; }
    public string adminConsentDisplayName { get; set; }
    public Guid? id { get; set; }
    public bool? isEnabled { get; set; }
    public string origin { get; set; }
    public string type { get; set; }
    public string userConsentDescription { get; set; }
    public string userConsentDisplayName { get; set; }
    public string value { get; set; }
}
