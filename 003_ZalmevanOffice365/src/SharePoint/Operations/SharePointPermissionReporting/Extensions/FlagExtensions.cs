using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions
{
    /// <summary>
    /// getflag in the extension form FilePermissionCollection calls it: the flags of enum T named
    /// by the text or texts, as SpodUtil.getflag reads them.
    /// </summary>
    public static class FlagExtensions
    {
        public static int getflag<T>(this string data) => SpodUtil.getflag<T>(data);

        public static int getflag<T>(this string[] data) => SpodUtil.getflag<T>(data);
    }
}
