/*
 * Hands out daily serial numbers for quote and invoice document types and produces an invoice PDF
 * from an order. The counters and the date they were generated are kept in CacheManager under two
 * keys. The static constructor restores them only when the cached date is today, and
 * GetSerialNumber resets every counter to 14 on a new day before incrementing. PrepareInvoice
 * takes the next "Invoice" number, stores the invoice fields through DataPreserver, and has
 * ChromeExporter render the pricing page for that stored id to a PDF, returning the file path.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.DataPreserver;
using Zalmevan.ProductCore.HeadlessChrome;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.License
{
    public class InvoiceOperation
    {
        /// <summary>
        /// One counter per document type; the type passed to GetSerialNumber must be one of these
        /// keys.
        /// </summary>
        public static Dictionary<string, long> serialNumber { get; set; }
        public static DateTime serialNumberGeneraterData { get; set; }
        private static string InvoiceSequene;
        private static string InvoiceDateKey;

        /// <summary>
        /// Restores counters after a restart only when the cached date falls on today; dates are
        /// compared as yyyyMMdd, so the time of day is ignored.
        /// </summary>
        static InvoiceOperation()
        {
            InvoiceSequene = "InvoiceSerialNumber-Sequence-6000";
            InvoiceDateKey = "InvoiceSerialNumber-Date-6000";
            Dictionary<string, long> InvoiceserialNumber = CacheManager.Get<Dictionary<string, long>>(InvoiceSequene);
            DateTime InvoiceserialNumbergenerateDate = CacheManager.Get<DateTime>(InvoiceDateKey);
            Log.Info($"InvoiceOperationController : {InvoiceserialNumbergenerateDate} --- {InvoiceserialNumber?.ToJsonString()}");
            if (InvoiceserialNumber != null && InvoiceserialNumber.Count > 0 && InvoiceserialNumbergenerateDate.ToString("yyyyMMdd") == DateTime.Now.ToString("yyyyMMdd"))
            {
                serialNumber = InvoiceserialNumber;
                serialNumberGeneraterData = InvoiceserialNumbergenerateDate;
            }
        }

        /// <summary>
        /// On the first call of a day, all counters reset to 14, so "Invoice" becomes 15 and 15 is
        /// returned; the next call returns 16. A type that is not a key throws
        /// KeyNotFoundException.
        /// </summary>
        public static long GetSerialNumber(string type)
        {
            if (serialNumber == null || serialNumberGeneraterData.ToString("yyyyMMdd") != DateTime.Now.ToString("yyyyMMdd"))
            {
                serialNumber = new Dictionary<string, long>{
                    {"Quote",14},
                    {"Invoice",14},
                    {"PO Invoice",14},
                    {"Proforma Invoice",14}
                };
                serialNumberGeneraterData = DateTime.Now;
                // The date is cached only on reset, while the counters are cached after every
                // increment.
                CacheManager.Put(InvoiceDateKey, serialNumberGeneraterData);
            }
            serialNumber[type]++;
            CacheManager.Put(InvoiceSequene, serialNumber);
            return serialNumber[type];
        }

        public static string PrepareInvoice(OrderDetails orderDetails, bool isUpgrade = false)
        {

            bool proPackEnabled = orderDetails.IsPackEnabled("auditPackPro");
            string[] packs = { "reportPack", "auditPack", "adminPack", "tenantPack" };
            // An enabled auditPackPro switches all four pack names to their pro variants, and
            // these names feed the enabled flags and counts below.
            if (proPackEnabled)
            {
                packs = new String[] { "reportPackPro", "auditPackPro", "adminPackPro", "tenantPro" };
            }

            Dictionary<string, object> tmp = new()
            {
                {"serialNumber" , GetSerialNumber("Invoice") },
                {"createdDate",orderDetails.paymentDate},
                {"name", orderDetails.firstName+" "+orderDetails.lastName},
                {"email", orderDetails.payerEmail},
                {"address4",orderDetails.GetAddress()},
                {"type","Invoice"},
                {"sellerCompanyName", "ZalmeVan"},
                {"paymentTerms", "Immediate"},
                {"licenseNotes", "WebSite"},
                {"tenantType", "Others"},
                {"enableRoundUp", true},
                {"couponCode","" },
                {"currency", orderDetails.mcCurrency},
                { "noOfYear", orderDetails.noOfYear },
                { "reportpackEnabled", orderDetails.IsPackEnabled(packs[0]) },
                { "auditpackEnabled", orderDetails.IsPackEnabled(packs[1]) },
                { "adminpackEnabled", orderDetails.IsPackEnabled(packs[2]) },
                { "tenantpackEnabled", orderDetails.IsPackEnabled(packs[3]) },
                { "proPackEnabled", proPackEnabled },
                {"reportPackCount", orderDetails.GetPackCount(packs[0]) },
                {"auditPackCount", orderDetails.GetPackCount(packs[1]) },
                {"adminPackCount", orderDetails.GetPackCount(packs[2]) },
                {"tenantPackCount", orderDetails.GetPackCount(packs[3]) },
                {"upgradeQuote", isUpgrade},
            };



            // The stored record's id becomes the urlId query of the pricing page that the exporter
            // renders. The file is named from the serial, for example Invoice15.pdf.
            string id = DataPreserver.DataPreserver.Put(tmp, "Invoice", nameof(InvoiceOperation)).ToString();
            ExportArguments exportArguments = new ExportArguments("/pricing/#/?urlId=" + id, $"Invoice{tmp["serialNumber"]}.pdf", (int)Zalmevan.Common.Constants.FileExtension.PDF, "");
            ChromeExporter.DownloadWebPage(exportArguments, 0);
            // Joins the export folder and the file name with a backslash.
            return exportArguments.exportLocation + "\\" + exportArguments.fileName;
        }
    }
}
