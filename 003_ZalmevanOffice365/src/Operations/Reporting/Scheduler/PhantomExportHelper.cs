/*
 * Supplies the export-page address that PhantomReportExporter uses. Initialize registers
 * UrlGenerator as its endpoint generator, so it must run before those exports. UrlGenerator puts
 * the report id and name, the current UTC time, the search text, the JSON-serialized custom
 * filters, the filter id, the tab GUID, the sort options and the profile id into a
 * reportExport.html address. It then wraps that address in a signature address on the same
 * application endpoint.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Reporting.Exporter;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Authentication;
using System.Collections.Generic;
using System.Web;
namespace Zalmevan.Office365.Operations.Reporting.Scheduler
{
    public class PhantomExportHelper
    {

        private static string UrlGenerator(ReportConfig info,List<ReportRule> customFilters, string filterId, string tabGUID, string searchStr, string sortOptions, long profileId)
        {
            // The signature is fetched on each call and sent next to the redirect target in the
            // outer address.
            string signature = SignatureVerifier.GetSignature();

            string efDomainName = ProductInfo.GetApplicationEndpoint(true);
            // The free-text values and the whole inner address are URL-encoded, so values that hold
            // '&' or '=' stay within their own parameter.
            string url = @"{0}/reportExport.html?reportId={1}&name={2}&time={3}&searchStr={4}&customFilters={5}&filterId={6}&usId={7}&sortOptions={8}&profileId={9}".FormatWith(efDomainName,
                     info.reportId,
                     HttpUtility.UrlEncode(info.reportName),
                     HttpUtility.UrlEncode(System.DateTime.UtcNow.ToString("F")),
                     HttpUtility.UrlEncode(searchStr),
                     HttpUtility.UrlEncode(customFilters.ToJsonString()),
                     HttpUtility.UrlEncode(filterId),
                     tabGUID, 
                     HttpUtility.UrlEncode(sortOptions),
                     profileId);

            return @"{0}/office365/authorize/verifySignaure?signature={1}&redirectTo={2}".FormatWith(efDomainName, signature, HttpUtility.UrlEncode(url));
        }

        public static void Initialize()
        {
            PhantomReportExporter.RegisterReportApiEndpointGenerator(UrlGenerator);
        }
    }
}
