/*
 * Records one generated scheduled-report file and builds the link used to download it. The path
 * constructor splits the full path into a file name and a folder, draws a fresh sign value and
 * stamps the generation time. Once NHibernate saves the object and the identity column sets
 * fileId, ComputeDownloadUrl joins the application endpoint, fileId and sign into a URL.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using System;
using System.IO;

namespace Zalmevan.Office365.PersistentObjects
{
    public class ScheduledReportFileInfo
    {
        public virtual int fileId
        { get; set; }

        public virtual Guid sign
        { get; set; }

        public virtual string filePath
        { get; set; }

        public virtual string fileName
        { get; set; }

        public virtual string location
        { get; set; }

        public virtual DateTime generationTime
        { get; set; }

        public virtual bool isZip
        { get; set; }

        public ScheduledReportFileInfo() { }

        public ScheduledReportFileInfo(string filePath, DateTime generationTime, bool isZip)
        {
            this.filePath = filePath;
            // For "C:\reports\a.zip" this gives fileName "a.zip" and location "C:\reports". A bare
            // file name gives an empty location.
            this.fileName = Path.GetFileName(filePath);
            this.location = Path.GetDirectoryName(filePath);
            this.sign = RandomUtil.Guid();
            this.generationTime = generationTime;
            this.isZip = isZip;
        }

        public virtual string ComputeDownloadUrl()
        {
            // fileId stays 0 until the row is inserted, so call this only on a saved object. For
            // fileId 7 the URL ends in "/scheduledReports/7/" followed by the sign.
            return "{0}/api/fileDownload/scheduledReports/{1}/{2}".FormatWith(ProductInfo.GetApplicationEndpoint(true), this.fileId, this.sign);
        }
    }
}
