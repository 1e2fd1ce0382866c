/*
 * Holds the parameters of one Active Directory operation: the tenant, the domain, the credentials,
 * the application name, the domain controller, the user name mode and the module type.
 */
using Zalmevan.ActiveDirectory.Controllers;
using System.ComponentModel.DataAnnotations;

namespace Zalmevan.ActiveDirectory.Constants
{
    public class AdExecutionParams
    {
        public int TenantID { get; set; }
        public string DomainName { get; set; }
        public string UserName { get; set; }
        public string password { get; set; }
        public string appName { get; set; }
        public string dcName { get; set; }
        public int userNameMode { get; set; }
        public ADModuleType moduleMode { get; set; }
    }
}
