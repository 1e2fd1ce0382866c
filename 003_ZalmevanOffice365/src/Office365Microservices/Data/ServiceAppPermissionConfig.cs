using System;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.MicroserviceManagement.Data;

namespace Zalmevan.Office365.Office365Microservices.Data;

public class ServiceAppPermissionConfig : IMicroserviceId
{
    public int ServiceId { get; set; }
    public ServiceApplicationName serviceAppEnum { get; set; }

    public string ResourceAppId { get; set; }
    public Guid ResourceAccessId { get; set; }
    public string Type { get; set; }
    /// <summary>
    /// True puts this entry in the add list; false puts it in the removal list.
    /// </summary>
    public bool ToAdd { get; set; }
    //if this permission only applicable for certain Office365Module type
    //we only apply for related module tenants
    public Office365ModuleType office365ModuleType { get; set; }
    public virtual string ResourceAppName { get; set; }
    public virtual string ResourceAccessName { get; set; }
}
