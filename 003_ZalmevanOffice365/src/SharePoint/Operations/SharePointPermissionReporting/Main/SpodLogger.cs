/*
 * Provides three shared named file loggers, each writing under its own folder below the product
 * log root; SpodLog and SpodCsomLog use the same file name in different folders.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main
{

    public static class SpodLogger
    {
        public static readonly CustomLogger SpodLog = new CustomLogger("SpodLog", $"{ProductFolder.logRoot}\\SpodLog\\SpodUtil.txt");
        public static readonly CustomLogger PuRuleTestLog = new CustomLogger("PuRuleTestLog", $"{ProductFolder.logRoot}\\PuRuleTestLog\\PuRuleTestLog.txt");
        public static readonly CustomLogger SpodCsomLog = new CustomLogger("SpodCsomLog", $"{ProductFolder.logRoot}\\SpodCsomLog\\SpodUtil.txt");
    }

}
