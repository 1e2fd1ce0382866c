/*
 * Applies a schema change to the SharePoint permission reporting tables. It drops three reporting
 * views, then changes seven DriveItem path and URL columns to type text, and logs whether all the
 * column changes succeeded.
 */
using System;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.PersistentObjects;
using NHibernate;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using static Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SpodLogger;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Patch
{
    public class SpodPatch
    {
        public static void Apply()
        {
            try
            {
                // View names are converted from camel case by StringUtil. IF EXISTS lets the drop
                // succeed when a view is absent, and CASCADE also removes objects that depend on
                // it. The views are dropped before the column types change, since a view that
                // reads a column can block altering its type.
                DBService.GetSession(false).CreateSQLQuery("DROP View if exists " + StringUtil.CamelCaseToUnderscroreCase("SpodFilePermissionsView") + " CASCADE;").ExecuteUpdate();
                DBService.GetSession(false).CreateSQLQuery("DROP View if exists " + StringUtil.CamelCaseToUnderscroreCase("SpodFilePermissionUserView") + " CASCADE;").ExecuteUpdate();
                DBService.GetSession(false).CreateSQLQuery("DROP View if exists " + StringUtil.CamelCaseToUnderscroreCase("SpodFolderStatView") + " CASCADE;").ExecuteUpdate();
            }
            catch (Exception e)
            {
                // A failed drop is only logged, and the column changes below still run.
                Log.Exception(e, isNotifyErrorToAppsTech: true);
            }
            bool isSuccess;
            isSuccess = "OK" == DbPatchHelper.UpdateColumnType(typeof(DriveItem), "webUrl", "text", true);
            // &= on bool always evaluates its right side, so every column change is attempted even
            // after one fails; success needs all seven calls to return "OK".
            isSuccess &= "OK" == DbPatchHelper.UpdateColumnType(typeof(DriveItem), "filePath", "text", true);
            isSuccess &= "OK" == DbPatchHelper.UpdateColumnType(typeof(DriveItem), "fileReferencePath", "text", true);
            isSuccess &= "OK" == DbPatchHelper.UpdateColumnType(typeof(DriveItem), "parentPath", "text", false);
            isSuccess &= "OK" == DbPatchHelper.UpdateColumnType(typeof(DriveItem), "parentReferencePath", "text", true);
            isSuccess &= "OK" == DbPatchHelper.UpdateColumnType(typeof(DriveItem), "hexFilePath", "text", true);
            isSuccess &= "OK" == DbPatchHelper.UpdateColumnType(typeof(DriveItem), "hexParentPath", "text", true);
            if (isSuccess) SpodLog.Info($"{nameof(SpodPatch)}: Success");
            else SpodLog.Info($"{nameof(SpodPatch)}: Failed");
        }
    }
}
