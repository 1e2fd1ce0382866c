
namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AADDeviceUserViewMap
    {
        /// <summary>
        /// Derived the same way as the table names, so the view name follows the same naming scheme
        /// as the tables.
        /// </summary>
        public static string viewName = DirectoryObject.GetTableName(typeof(AADDeviceUserView));

        public static bool CreateView()
        {
            return true;
        }
    }
}
