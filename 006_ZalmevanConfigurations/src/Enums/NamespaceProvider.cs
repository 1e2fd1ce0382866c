namespace Zalmevan.Configurations.Enums
{
    public class NamespaceProvider
    {
        /// <summary>
        /// For example, a module enum value named Reports gives "Zalmevan.Reports".
        /// </summary>
        public static string GetModuleNamespace(ModulesEnum modulesEnum)
        {
            return $"Zalmevan.{modulesEnum}";
        }
    }
}
