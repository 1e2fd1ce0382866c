/*
 * Holds the view name that DirectoryObject.GetTableName derives from AADDeviceOwnerView.
 * CreateView does no work and returns true in every case.
 */
using Zalmevan.Configurations;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.Common;
using static Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AADDeviceOwnerViewMap {
        public static string viewName = DirectoryObject.GetTableName(typeof(AADDeviceOwnerView));
        public static bool CreateView()
        {
            return true;
        }
    }
}
