/*
 * Pairs an export file format with optional export settings; the constructor requires the format
 * and leaves settings null when none is passed.
 */
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.HeadlessChrome;

namespace Zalmevan.ProductCore.Essentials.Reporting
{
    public class ExportConfiguration
    {
        public FileExtension exportFormat { get; set; }
        public ExportSettings settings { get; set; } = null;


        public ExportConfiguration(FileExtension exportFormat, ExportSettings settings = null)
        {
            this.exportFormat = exportFormat;
            this.settings = settings;
        }

    }
}
