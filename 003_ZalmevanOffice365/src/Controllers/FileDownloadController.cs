/*
 * Streams a scheduled-report file to a caller that supplies both its numeric id and a matching
 * Guid sign. The action finds ScheduledReportFileInfo rows with an NHibernate criteria query on
 * both values and answers 404 when none match. Otherwise it passes the stored location and file
 * name to HttpUtil.SendDownloadFile. Any exception from the session, the query or the file send is
 * logged and returned as a 500.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace Zalmevan.Office365.Controllers
{
    [RoutePrefix("api/fileDownload")]
    public class FileDownloadController : ApiController
    {
        [AcceptVerbs("GET"), Route("scheduledReports/{fileId}/{sign}")]
        public HttpResponseMessage DownloadScheduledReport(int fileId, Guid sign)
        {
            try
            {
                // The session is disposed when the using block ends, which includes the return
                // inside it.
                using (ISession session = DBService.GetSession())
                {
                    // A row matches only when both the id and the sign match. The property names
                    // are strings, so renaming fileId or sign on the entity breaks this query at
                    // run time rather than at compile time.
                    IList<ScheduledReportFileInfo> fileInfos = session
                        .CreateCriteria<ScheduledReportFileInfo>()
                        .Add(Restrictions.Eq("fileId", fileId))
                        .Add(Restrictions.Eq("sign", sign))
                        .List<ScheduledReportFileInfo> ();
                    if(fileInfos == null || fileInfos.Count ==0)
                    {
                        LogUtil.ErrorWriter(Logger.Util, $"Could not fetch from db fileId:{fileId} sign:{sign}");
                        return Request.CreateResponse(HttpStatusCode.NotFound);
                    }
                    // The query has no ordering, so if several rows match, the first row in list
                    // order is served.
                    ScheduledReportFileInfo fileInfo = fileInfos[0];
                    // The path is location and fileName joined as ScheduledReportFileInfo split them
                    // (Path.GetDirectoryName and Path.GetFileName).
                    return HttpUtil.SendDownloadFile(System.IO.Path.Combine(fileInfo.location, fileInfo.fileName), fileInfo.fileName);
                }
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Logger.Util, ex);
                return Request.CreateResponse(HttpStatusCode.InternalServerError);
            }

        }

    }
}
