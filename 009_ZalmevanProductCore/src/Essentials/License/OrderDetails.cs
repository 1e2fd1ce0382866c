/*
 * Represents a purchase order record and derives license data from it. Most members are plain
 * properties. GetLicenseDetails copies identity and purchase fields into a new LicenseDetails and
 * unpacks the JSON purchase selection. IsPackEnabled and GetPackCount read the JSON
 * licenseComponents map, and GetAddress formats city, state and zip. createdDate is always
 * computed from the paymentDate text rather than stored.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

using System.Data.SqlTypes;


namespace Zalmevan.ProductCore.Essentials.License
{
    public class OrderDetails
    {
        public virtual Guid orderId { get; set; }
        public virtual string status { get; set; }
        public virtual string firstName { get; set; }
        public virtual string lastName { get; set; }
        public virtual string payerEmail { get; set; }
        public virtual string installationId { get; set; }

        public virtual int noOfYear { get; set; }
        public virtual int noOfMonths { get; set; }

        public virtual string purchaseUnits { get; set; }
        public virtual string licensePurchaseSelection { get; set; }
        public virtual bool isDIenabled { get; set; }
        public virtual string paymentDate { get; set; }
        public virtual string business { get; set; }
        /// <summary>
        /// The getter recomputes from paymentDate on every read and the setter discards what is
        /// assigned, so this value cannot be set directly.
        /// </summary>
        public virtual DateTime createdDate { get { return GetCreatedDate(this.paymentDate); } set { } }
        private DateTime? _entryDate { get; set; }
        public virtual DateTime? entryDate
        {
            get { return _entryDate; }
            // Both null and default(DateTime) are stored as SqlDateTime.MinValue, the earliest
            // value a SQL Server datetime column accepts.
            set { _entryDate = value == null || value == default(DateTime) ? SqlDateTime.MinValue.Value : value; }
        }
        public virtual decimal paymentFee { get; set; }
        public virtual decimal mcFee { get; set; }
        public virtual decimal paymentGross { get; set; }
        public virtual decimal discount { get; set; }
        public virtual string itemName { get; set; }
        public virtual string itemNumber { get; set; }
        public virtual string licenseComponents { get; set; }
        public virtual string availableLicenseComponents { get; set; }
        public virtual string addressZip { get; set; }
        public virtual string addressCountryCode { get; set; }
        public virtual string addressName { get; set; }
        public virtual string addressCity { get; set; }
        public virtual string addressStreet { get; set; }
        public virtual string addressState { get; set; }
        public virtual string paymentStatus { get; set; }
        public virtual string paymentType { get; set; }
        public virtual int btnId { get; set; }
        public virtual string txnType { get; set; }
        public virtual string receiverId { get; set; }
        public virtual string mcCurrency { get; set; }
        public virtual string txnId { get; set; }
        public virtual string testIpn { get; set; }
        public virtual string ipnTrackId { get; set; }
        public virtual string renewalTye { get; set; }
        public virtual string txToken { get; set; }
        public virtual string category { get; set; }
        public virtual int version { get; set; } = 0;
        public virtual string licenseValidityStatus { get; set; }
        public virtual string statusDescription { get; set; }
        public virtual string viewName { get; set; }
        public virtual string gateWay { get; set; }


        public OrderDetails()
        {
        }

        /// <summary>
        /// Fields not copied here keep the defaults of a new LicenseDetails.
        /// </summary>
        public virtual LicenseDetails GetLicenseDetails()
        {
            LicenseDetails licenseDetails = new LicenseDetails();

            licenseDetails.orderId = this.orderId;
            Log.Info($" licenseDetails orderId {licenseDetails.orderId}");
            licenseDetails.firstName = this.firstName;
            licenseDetails.lastName = this.lastName;
            licenseDetails.payerEmail = this.payerEmail;
            licenseDetails.paymentDate = this.paymentDate;
            licenseDetails.installationId = this.installationId;
            licenseDetails.licenseComponents = this.licenseComponents;
            licenseDetails.purchaseUnits = this.purchaseUnits;
            // licensePurchaseSelection holds JSON; when it is null or empty, licensedProductPacks
            // and tokensPurchased are left unset.
            if (!this.licensePurchaseSelection.IsNullOrEmpty())
            {
                var purchaseSelection = this.licensePurchaseSelection.DeserializeFromJson<LicensePurchaseSelection>();

                // A selection without packs is given an empty dictionary, so licensedProductPacks
                // is serialized from an empty map rather than from null.
                if (purchaseSelection.licensedProductPacks == null)
                {
                    purchaseSelection.licensedProductPacks = new Dictionary<string, PurchaseUnits>();
                }
                licenseDetails.licensedProductPacks = purchaseSelection.licensedProductPacks.ToJsonString();
                licenseDetails.tokensPurchased = purchaseSelection.tokens;
            }
            licenseDetails.isDIenabled = this.isDIenabled;

            licenseDetails.version = this.version;
            Log.Info($" licenseDetails.endDate {licenseDetails.endDate} licenseDetails.startDate={licenseDetails.startDate}");
            return licenseDetails;
        }

        /// <summary>
        /// City C, state S and zip Z give C&lt;br&gt;S Z; without a state the result is
        /// C&lt;br&gt;Z, and with only a city it still ends in &lt;br&gt;.
        /// </summary>
        public virtual string GetAddress()
        {
            string address = "";

            if (addressCity != null)
            {
                address = address + addressCity + "<br>";
            }
            if (addressState != null)
            {
                address += addressState;
            }
            if (addressZip != null)
            {
                address += (addressState != null ? " " : "");
                address += addressZip;
            }
            return address;
        }

        /// <summary>
        /// licenseComponents is a JSON object of pack name to count; only the key's presence
        /// matters, so a count of 0 still counts as enabled, and proPack is looked up under
        /// auditPackPro.
        /// </summary>
        public virtual bool IsPackEnabled(string packName)
        {
            Dictionary<string, int> licenseComponentsDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, int>>(licenseComponents);

            if (packName == "proPack")
            {
                return licenseComponentsDict.ContainsKey("auditPackPro");
            }
            else
            {
                return licenseComponentsDict.ContainsKey(packName);
            }
        }

        /// <summary>
        /// Unlike IsPackEnabled, proPack gets no special key mapping here; an absent pack gives 0.
        /// </summary>
        public virtual int GetPackCount(string packName)
        {
            Dictionary<string, int> licenseComponentsDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, int>>(licenseComponents);


            if (licenseComponentsDict.ContainsKey(packName))
            {
                return licenseComponentsDict[packName];
            }
            return 0;
        }

        /// <summary>
        /// Expects text ending in a space and a three-letter zone name; the last four characters
        /// are cut off before parsing.
        /// </summary>
        public virtual DateTime GetCreatedDate(string paymentDate)
        {
            try
            {

                if (!String.IsNullOrEmpty(paymentDate))
                {
                    DateTime date = DateTime.Parse(paymentDate.Substring(0, paymentDate.Length - 4));
                    // PDT and PST values are moved forward by 7 and 8 hours, taking Pacific time
                    // to UTC; a parsed 10:00 with PDT becomes 17:00, while any other suffix leaves
                    // the parsed time as is.
                    if (paymentDate.Substring(paymentDate.Length - 3) == "PDT")
                    {
                        TimeSpan time = TimeSpan.Parse("07:00:00");
                        date = date + time;
                    }
                    if (paymentDate.Substring(paymentDate.Length - 3) == "PST")
                    {
                        TimeSpan time = TimeSpan.Parse("08:00:00");
                        date = date + time;
                    }
                    return date;
                }

            }
            catch (Exception ex)
            {
                // Text that is too short or that DateTime.Parse rejects is logged here and falls
                // through to the minimum value.
                Log.Exception(ex);
            }

            // Null, empty and failing input all give SqlDateTime.MinValue, the same sentinel
            // entryDate stores.
            return SqlDateTime.MinValue.Value;
        }
    }
}
