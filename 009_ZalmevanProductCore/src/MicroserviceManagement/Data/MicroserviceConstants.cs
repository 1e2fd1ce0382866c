/*
 * Shared names: the default-roles sheet name and the prefix used for microservice table names.
 */
namespace Zalmevan.ProductCore.MicroserviceManagement.Data
{
    public class MicroserviceConstants
    {
        public static readonly string defaultRolesSheetName = nameof(ConfigurationProfileServiceIdMap);
        public static readonly string tablePrefix = "virtual_microservice_";
    }
}
