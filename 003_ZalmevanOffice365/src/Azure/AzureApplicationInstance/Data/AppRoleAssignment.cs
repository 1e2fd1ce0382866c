/*
 * Data record linking a principal to an app role on a resource, with ids, display names, principal
 * type and creation time.
 */
using System;

namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Data;

public class AppRoleAssignment
{
    public Guid? appRoleId { get; set; }
    public DateTimeOffset? CreatedDateTime { get; set; }
    public string principalDisplayName { get; set; }
    public Guid? principalId { get; set; }
    public string principalType { get; set; }
    public string resourceDisplayName { get; set; }
    public Guid? resourceId { get; set; }
}
