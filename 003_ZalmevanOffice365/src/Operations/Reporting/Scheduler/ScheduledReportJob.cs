/*
 * Runs one scheduled report export and delivers the result. Quartz calls Execute, which takes the
 * record stored under "data", blocks on ExportNow and writes a tracking entry. ExportNow creates a
 * time-stamped folder, has ReportExporter write the reports there and optionally replaces them
 * with one zip via ZipFiles. It then stores a file record per output through SaveFileInfo and,
 * when recipients are set, sends the files by MailReports. ExportNow is public and takes optional
 * filter, tab, search, sort and profile values, which it passes on to the exporter.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Mailing;
using Zalmevan.Office365.Operations.Reporting.Exporter;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using Quartz;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Zalmevan.Office365.Operations.Reporting.Scheduler
{
    public class ScheduledReportJob : IJob
    {
        /// <summary>
        /// True from the start of Execute until its finally block clears it.
        /// </summary>
        public static bool isRunning = false;

        public void Execute(IJobExecutionContext context)
        {
            try
            {
                isRunning = true;
                JobDataMap dataMap = context.JobDetail.JobDataMap;
                if (!dataMap.ContainsKey("data"))
                {
                    LogUtil.ErrorWriter(Logger.Util, "Job data not found");
                    return;
                }

                var scheduledReportInfo = (ScheduledReportInfo)dataMap["data"];
                // Blocks on the async export. ExportNow returns null on failure, which becomes
                // result 0 in the tracking entry below.
                var reportFiles = ExportNow(scheduledReportInfo).Result;

                var action = "Schedule-Run";
                var info = string.Format("{0}-{1}-{2}-{3}-{4}", (PeriodType)scheduledReportInfo.scheduleType, scheduledReportInfo.date, scheduledReportInfo.days, scheduledReportInfo.time, scheduledReportInfo.mailReportAs);
                var result = (reportFiles != null) ? 1 : 0;

                Tracker.Update(action, info, result);
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
            }
            finally
            {
                isRunning = false;
            }
        }

        public static async Task<List<ScheduledReportFileInfo>> ExportNow(ScheduledReportInfo scheduledReportInfo, string filterId = "", string tabGUID = "", string searchStr = "", string sortOptions = null, long profileId = 0)
        {
            try
            {
                LogUtil.InfoWriter(Logger.Util, "Starting Exporting {0}".FormatWith(LogUtil.GetParamInfo(scheduledReportInfo.id)));

                DateTime generationTime = DateTime.Now;
                string MMM_dd_yyyy = generationTime.ToMMM_DD_YYYY();
                string hh_mm_TT = generationTime.ToHH_MM_TT();

                // Each run gets its own folder under exportLocation, named from the safe record
                // name, the id and the generation date and time.
                string fileLocation = @"{0}\{1}-{2}\{3}-{4}".FormatWith(scheduledReportInfo.exportLocation, DirectoryUtil.ToSafeDirectoryName(scheduledReportInfo.name), scheduledReportInfo.id, MMM_dd_yyyy, hh_mm_TT);
                Directory.CreateDirectory(fileLocation); //Create directory's if not exits

                var exportFormat = (FileExtension)scheduledReportInfo.exportFormat;
                // The literal {0} and {1} stay in the path as placeholders, giving
                // <folder>\{0}-<date>-<time>.{1}. ReportExporter.Do receives this template.
                var filePath = @"{0}\{1}-{2}-{3}.{4}".FormatWith(fileLocation, "{0}", MMM_dd_yyyy, hh_mm_TT, "{1}");
                var reportIdCollection = scheduledReportInfo.reportIds.DeserializeFromJson<List<int>>();

                List<ReportRule> customFilters = null;
                // A null or empty filter means no custom filters are passed on.
                if(scheduledReportInfo.filter != null && scheduledReportInfo.filter != "")
                {
                    customFilters = JsonConvert.DeserializeObject<List<ReportRule>>(scheduledReportInfo.filter);
                }
                
                var reportFiles = ReportExporter.Do(reportIdCollection, exportFormat, filePath, customFilters, filterId, tabGUID, searchStr, sortOptions, profileId);

                // Zipping runs before the file records are saved, so with zipOutput the only
                // stored record is the zip.
                reportFiles = ZipFiles(scheduledReportInfo, generationTime, reportFiles);
                var reportFileInfoList = SaveFileInfo(scheduledReportInfo, generationTime, reportFiles);
                // Mail is attempted only when mailTo is set. Its outcome does not change what
                // ExportNow returns.
                if (scheduledReportInfo.mailTo != null)
                    await MailReports(scheduledReportInfo, reportFileInfoList);

                return reportFileInfoList;
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex, scheduledReportInfo.name);
                return null;
            }
        }

        /// <summary>
        /// Inserts one ScheduledReportFileInfo per output path. If an insert fails, the error is
        /// logged and the records saved so far are returned.
        /// </summary>
        private static List<ScheduledReportFileInfo> SaveFileInfo(ScheduledReportInfo scheduledReportInfo, DateTime generationTime, List<string> reportFiles)
        {
            var reportFileInfo = new List<ScheduledReportFileInfo>();
            try
            {
                foreach (var file in reportFiles)
                {
                    var fileRecord = new ScheduledReportFileInfo(file, generationTime, scheduledReportInfo.zipOutput);
                    DBService.Insert(fileRecord);

                    reportFileInfo.Add(fileRecord);
                }
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex, scheduledReportInfo.name);
            }

            return reportFileInfo;
        }

        private static async Task<bool> MailReports(ScheduledReportInfo scheduledReportInfo, List<ScheduledReportFileInfo> reportFiles)
        {
            try
            {
                // With no files, nothing is sent and false is returned.
                if (!reportFiles.Any())
                    return false;

                if ((Constants.ReportAttachmentType)scheduledReportInfo.mailReportAs == Constants.ReportAttachmentType.none)
                {
                    await Mailer.Send(scheduledReportInfo.mailTo, scheduledReportInfo.mailSubject, scheduledReportInfo.mailBody);
                    return true;
                }
                else if ((Constants.ReportAttachmentType)scheduledReportInfo.mailReportAs == Constants.ReportAttachmentType.url)
                {
                    var urls = "";
                    foreach (var file in reportFiles)
                    {
                        // Each file becomes an HTML list item linking to its download URL. The
                        // list is appended after the record's own mail body.
                        urls = "{0}<li><a href=\"{1}\">{2}</a></li>".FormatWith(urls, file.ComputeDownloadUrl(), file.fileName);
                    }
                    var mailBody = "<ul>{0}</ul>".FormatWith(urls);

                    await Mailer.Send(scheduledReportInfo.mailTo, scheduledReportInfo.mailSubject, scheduledReportInfo.mailBody + mailBody);
                    return true;
                }
                else if ((Constants.ReportAttachmentType)scheduledReportInfo.mailReportAs == Constants.ReportAttachmentType.attachment)
                {
                    var attachments = new Dictionary<string, byte[]>();
                    foreach (var attachment in reportFiles)
                    {
                        // Whole files are read into memory. Two files with the same name make Add
                        // throw, and the catch turns that into a false result.
                        attachments.Add(attachment.fileName, File.ReadAllBytes(attachment.filePath));
                    }
                    await Mailer.Send(scheduledReportInfo.mailTo, scheduledReportInfo.mailSubject, scheduledReportInfo.mailBody, attachments);
                    return true;
                }
                else if ((Constants.ReportAttachmentType)scheduledReportInfo.mailReportAs == Constants.ReportAttachmentType.attachmentInZip)
                {
                    //Zip first, then attach
                    string zipFilePath;
                    // Without zipOutput, the folder of the first file is zipped into a sibling
                    // <folder>.zip just for this mail and deleted after sending. With zipOutput,
                    // ZipFiles has already left a single zip as the only file.
                    if (!scheduledReportInfo.zipOutput)
                    {
                        string directoryPath = reportFiles[0].location;
                        zipFilePath = directoryPath + ".zip";
                        ZipFile.CreateFromDirectory(directoryPath, zipFilePath);
                    }
                    else
                        zipFilePath = reportFiles[0].filePath;

                    Dictionary<string, byte[]> attachments = new Dictionary<string, byte[]>();
                    attachments.Add(Path.GetFileName(zipFilePath), System.IO.File.ReadAllBytes(zipFilePath));
                    await Mailer.Send(scheduledReportInfo.mailTo, scheduledReportInfo.mailSubject, scheduledReportInfo.mailBody, attachments);

                    //delete if not asked to archive
                    if (!scheduledReportInfo.zipOutput)
                        System.IO.File.Delete(zipFilePath);
                    return true;
                }
                else
                    return true;

            }
            catch(Exception ex)
            {
                // Mail errors are logged and tracked as "Schedule-Mail" instead of propagating, so
                // the export itself still counts as successful.
                LogUtil.ExceptionWriter(Logger.Util, ex);
                Tracker.Update("Schedule-Mail", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// When zipOutput is set, zips the folder holding the first report into &lt;folder&gt;.zip
        /// beside it, deletes the folder and returns a one-item list with the zip path. Otherwise,
        /// and on an empty list or an error, the paths come back as given.
        /// </summary>
        private static List<string> ZipFiles(ScheduledReportInfo scheduledReportInfo, DateTime generationTime, List<string> reportFiles)
        {
            try
            {
                if (reportFiles.Count == 0) return reportFiles;
                var directoryPath = Path.GetDirectoryName(reportFiles[0]);
                var zipFilePath = directoryPath + ".zip";

                if (scheduledReportInfo.zipOutput)
                {
                    ZipFile.CreateFromDirectory(directoryPath, zipFilePath);
                    Directory.Delete(directoryPath, true);

                    reportFiles = new List<string>();
                    reportFiles.Add(zipFilePath);
                }
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
            }

            return reportFiles;
        }
    }
}
