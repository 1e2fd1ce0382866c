/*
 * Shared ExportEngine logger, writing to ExportEngine\ExportLog.txt under the product log root.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;

namespace Zalmevan.ProductCore.HeadlessChrome.HelperClass;
public class ChromeExportLog
{
	public static readonly CustomLogger HeadlessChromeLog = new("ExportEngine", ProductFolder.logRoot + "\\ExportEngine\\ExportLog.txt");
}
