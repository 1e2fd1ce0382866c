using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public static class DirectoryObjectTableNameExtension
    {
        /// <summary>
        /// The directory object table (or view) name of a class, as DirectoryObject.GetTableName
        /// gives it.
        /// </summary>
        public static string GetTableName(this Type type) => DirectoryObject.GetTableName(type);
    }
}
