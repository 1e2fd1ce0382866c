/*
 * Describes one generated report file kept for download and is mapped by NHibernate. The
 * constructor splits the path into a name and a directory and assigns a random sign GUID.
 * ComputeDownloadUrl combines fileId and sign into a download link.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.IO;

namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler;

public class ScheduledReportFileInfo
{
    public virtual int fileId { get; set; }

    public virtual Guid sign { get; set; }
    public virtual string filePath { get; set; }

    public virtual string fileName { get; set; }
    public virtual string location { get; set; }

    public virtual DateTime generationTime { get; set; }

    public virtual bool isZip { get; set; }

    public ScheduledReportFileInfo()
    {

    }

    /// <summary>
    /// The map persists fileName and location but not filePath, so NHibernate does not fill
    /// filePath on loaded rows.
    /// </summary>
    public ScheduledReportFileInfo(string filePath, DateTime generationTime, bool isZip)
    {


        this.filePath = filePath;
        this.fileName = Path.GetFileName(filePath);
        this.location = Path.GetDirectoryName(filePath);
        this.sign = RandomUtil.Guid();

        this.generationTime = generationTime;
        this.isZip = isZip;
    }


    /// <summary>
    /// Uses appEndpoint when it is non-empty, otherwise the configured endpoint. The base must end
    /// with a slash: "x/" with fileId 7 gives x/api/fileDownload/scheduledReports/7/ followed by
    /// the sign.
    /// </summary>
    public virtual string ComputeDownloadUrl(string? appEndpoint = null)
    {
            return $"{(appEndpoint.IsNullOrEmpty() ? ProductInfo.GetConfiguredEndpoint() : appEndpoint)}api/fileDownload/scheduledReports/{fileId}/{sign}";
    }

}

public class ScheduledReportFileInfoMap : ClassMapping<ScheduledReportFileInfo>
{
    public ScheduledReportFileInfoMap()
    {
        // fileId comes from an identity column, so a URL computed before the row is inserted
        // carries 0.
        Id(x => x.fileId, map =>
        {
            map.Generator(Generators.Identity);
        });

        Property(x => x.sign);

        Property(x => x.fileName);

        Property(x => x.location);

        Property(x => x.generationTime);
        Property(x => x.isZip);
    }
}
