/*
 * Holds the inputs of one export (source URL, file name, export location and a numeric export
 * type) and builds the absolute source address by prefixing the application endpoint.
 */
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.HeadlessChrome
{
    public class ExportArguments
    {

        public string fileName { get; set; }
        public string sourceUrl { get; set; }
        public string exportLocation { get; set; }
        public int exportType { get; set; }

        public ExportArguments(string source, string filename, int exportFormat, string exportPath)
        {
            fileName = filename;
            sourceUrl = source;
            exportLocation = exportPath;
            exportType = exportFormat;

        }

        /// <summary>
        /// Joins by plain concatenation with no slash added or removed, so any separator must
        /// already be on one side.
        /// </summary>
        public string ComputeSourceUrlWithAppEndPoint()
        {
            return ProductInfo.GetApplicationEndpoint(true) + sourceUrl;
        }
    }
}
