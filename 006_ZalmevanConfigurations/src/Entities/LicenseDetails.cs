/*
 * Models a license order and converts it between its stored and per-product forms. LicenseDetails
 * keeps licenseComponents and purchaseUnits as strings, while ProductLicenseDetails carries the
 * same dates and flags with purchaseUnits as an object; UpdateWithProductLCDetails serializes that
 * object and UpdateFromLicenseDetails parses it back. PurchaseUnits.GetFromExistingLCs turns
 * per-pack counts into an edition key, usage factors and packs, then asks a remote endpoint for
 * the add-on token count. EditionName maps LicenseEdition values to pack keys and labels, and
 * LicensePurchaseSelection parses a per-product pack selection string.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using Zalmevan.Common.Extensions;
using Newtonsoft.Json;

namespace Zalmevan.Configurations.Entities
{
    public class LicenseDetails
    {
        public virtual Guid orderId { get; set; }
        public virtual bool isActivated { get; set; }
        public virtual string firstName { get; set; }
        public virtual string lastName { get; set; }
        public virtual string payerEmail { get; set; }
        public virtual string installationId { get; set; }
        public virtual string paymentDate { get; set; }
        public virtual DateTime startDate { get; set; }
        public virtual DateTime endDate { get; set; }
        /// <summary>
        /// String form of LicenseComponents counts; GetFromExistingLCs parses it, and among the
        /// update methods only UpdateAllPropsExceptOrderId copies it.
        /// </summary>
        public virtual string licenseComponents { get; set; }
        public virtual string licensedProductPacks { get; set; }
        public virtual int tokensPurchased { get; set; }
        public virtual bool isDIenabled { get; set; }
        public virtual string licensePackComponents { get; set; }
        public virtual string productLicenseValidity { get; set; }
        public virtual string licensedTo { get; set; }
        /// <summary>
        /// String form of a PurchaseUnits object, written by UpdateWithProductLCDetails and parsed
        /// back by ProductLicenseDetails.UpdateFromLicenseDetails.
        /// </summary>
        public virtual string purchaseUnits { get; set; }
        public virtual bool isRevoked { get; set; }
        /// <summary>
        /// Starts at 0 for new records; GetLicenseVersion reports anything below 2 as 2.
        /// </summary>
        public virtual int version { get; set; } = 0;
        /// <summary>
        /// Sets both dates to the smallest value SqlDateTime can hold instead of DateTime.MinValue,
        /// which lies below SqlDateTime's range and would not convert to it.
        /// </summary>
        public LicenseDetails()
        {
            startDate = SqlDateTime.MinValue.Value;
            endDate = SqlDateTime.MinValue.Value;
        }

        /// <summary>
        /// Overload for component-based orders; it differs from the next constructor only in the
        /// eleventh argument, a purchaseUnits string here versus an int token count there, which is
        /// how the compiler picks between them. licensedProductPacks and tokensPurchased keep their
        /// defaults.
        /// </summary>
        public LicenseDetails(Guid orderId,
            bool isActivated,
            string firstName,
            string lastName,
            string payerEmail,
            string installationId,
            string paymentDate,
            DateTime startDate,
            DateTime endDate,
            string licenseComponents,
            string purchaseUnits,
            bool isRevoked)
        {
            this.orderId = orderId;
            this.isActivated = isActivated;
            this.firstName = firstName;
            this.lastName = lastName;
            this.payerEmail = payerEmail;
            this.installationId = installationId;
            this.paymentDate = paymentDate;
            this.startDate = startDate;
            this.endDate = endDate;
            this.licenseComponents = licenseComponents;
            this.purchaseUnits = purchaseUnits;
            this.isRevoked = isRevoked;
        }

        /// <summary>
        /// Overload for product-pack orders; licenseComponents and purchaseUnits stay null and
        /// version stays 0.
        /// </summary>
        public LicenseDetails(Guid orderId,
            bool isActivated,
            string firstName,
            string lastName,
            string payerEmail,
            string installationId,
            string paymentDate,
            DateTime startDate,
            DateTime endDate,
            string licensedProductPacks,
            int tokensPurchased,
            bool isRevoked)
        {
            this.orderId = orderId;
            this.isActivated = isActivated;
            this.firstName = firstName;
            this.lastName = lastName;
            this.payerEmail = payerEmail;
            this.installationId = installationId;
            this.paymentDate = paymentDate;
            this.startDate = startDate;
            this.endDate = endDate;
            this.licensedProductPacks = licensedProductPacks;
            this.tokensPurchased = tokensPurchased;
            this.isRevoked = isRevoked;
        }

        /// <summary>
        /// Copies every field but orderId from the incoming record, and also leaves
        /// licensePackComponents, productLicenseValidity and licensedTo untouched.
        /// </summary>
        public virtual void UpdateAllPropsExceptOrderId(LicenseDetails newLicenseDetails)
        {
            this.isActivated = newLicenseDetails.isActivated;
            this.firstName = newLicenseDetails.firstName;
            this.lastName = newLicenseDetails.lastName;
            this.payerEmail = newLicenseDetails.payerEmail;
            this.installationId = newLicenseDetails.installationId;
            this.paymentDate = newLicenseDetails.paymentDate;
            this.startDate = newLicenseDetails.startDate;
            this.endDate = newLicenseDetails.endDate;
            this.licenseComponents = newLicenseDetails.licenseComponents;
            this.purchaseUnits = newLicenseDetails.purchaseUnits;
            this.licensedProductPacks = newLicenseDetails.licensedProductPacks;
            this.tokensPurchased = newLicenseDetails.tokensPurchased;
            this.isRevoked = newLicenseDetails.isRevoked;
            // isDIenabled only ever moves from false to true: current true with incoming false
            // stays true, and current false with incoming true becomes true.
            this.isDIenabled = !this.isDIenabled ? newLicenseDetails.isDIenabled : this.isDIenabled;
            this.version = newLicenseDetails.version;
        }
        /// <summary>
        /// Takes only the product-level state from lcDetails; names, email, installationId,
        /// components, packs and tokens keep their values.
        /// </summary>
        public virtual void UpdateWithProductLCDetails(ProductLicenseDetails lcDetails) 
        {
            this.isActivated = lcDetails.isActivated;
            this.paymentDate = lcDetails.paymentDate;
            this.startDate = lcDetails.startDate;
            this.endDate = lcDetails.endDate;
            // Serializes the object so LicenseDetails keeps purchaseUnits as a string, the form
            // UpdateFromLicenseDetails parses back.
            this.purchaseUnits = lcDetails.purchaseUnits.ToJsonString();
            this.isRevoked = lcDetails.isRevoked;
        }
        /// <summary>
        /// Treats stored versions below 2, including the default 0, as version 2; e.g. 0 or 1 gives
        /// 2 and 3 gives 3.
        /// </summary>
        public virtual int GetLicenseVersion() 
        {
            var version = this.version;
            if (version < 2) return 2;
            return version;
        }
        public static LicenseDetails UpdateLocallyMentionedLicenseDetails(LicenseDetails receivedLicenseDetails)
        {
            return receivedLicenseDetails;
        }
    }
    /// <summary>
    /// Per-product view of a license where purchaseUnits is a PurchaseUnits object; no member here
    /// sets isExpired.
    /// </summary>
    public class ProductLicenseDetails 
    {
        public virtual bool isActivated { get; set; }
        public virtual bool isExpired { get; set; }
        public virtual string paymentDate { get; set; }
        public virtual DateTime startDate { get; set; }
        public virtual DateTime endDate { get; set; }
        public virtual PurchaseUnits purchaseUnits { get; set; }
        public virtual bool isRevoked { get; set; }
        public ProductLicenseDetails() { }
        /// <summary>
        /// Copies the five shared fields only; purchaseUnits stays null here, whereas
        /// UpdateFromLicenseDetails parses it from the string.
        /// </summary>
        public ProductLicenseDetails(LicenseDetails licenseDetails)
        {
            this.isActivated = licenseDetails.isActivated;
            this.paymentDate = licenseDetails.paymentDate;
            this.startDate = licenseDetails.startDate;
            this.endDate = licenseDetails.endDate;
            this.isRevoked = licenseDetails.isRevoked;
        }

        /// <summary>
        /// Assigns purchaseUnits by reference, so both objects then share one PurchaseUnits
        /// instance; isExpired is not copied.
        /// </summary>
        public virtual void UpdateAllPropsExceptOrderId(ProductLicenseDetails newLicenseDetails)
        {
            this.isActivated = newLicenseDetails.isActivated;
            this.paymentDate = newLicenseDetails.paymentDate;
            this.startDate = newLicenseDetails.startDate;
            this.endDate = newLicenseDetails.endDate;
            this.purchaseUnits = newLicenseDetails.purchaseUnits;
            this.isRevoked = newLicenseDetails.isRevoked;
        }
        public virtual void UpdateFromLicenseDetails(LicenseDetails licenseDetails)
        {
            this.isActivated = licenseDetails.isActivated;
            this.paymentDate = licenseDetails.paymentDate;
            this.startDate = licenseDetails.startDate;
            this.endDate = licenseDetails.endDate;
            this.purchaseUnits = licenseDetails.purchaseUnits.DeserializeFromJson<PurchaseUnits>(true);
            this.isRevoked = licenseDetails.isRevoked;
        }
    }
    public class EditionName
    {
        public static string Free = "freePack";
        public static string Standard = "standardPack";
        public static string Pro = "proPack";
        public static string ProPlus = "proPlusPack";
        public static string FreeLabel = "Free";
        public static string StandardLabel = "Standard";
        public static string ProLabel = "Pro";
        public static string ProPlusLabel = "Pro Plus";
        /// <summary>
        /// Maps only Free, Standard, Pro and ProPlus to their pack keys; any other edition, such as
        /// Trial or Custom, yields an empty string.
        /// </summary>
        public static string GetEditionName(LicenseEdition licenseEdition)
        {
            var editionName = "";
            if (licenseEdition == LicenseEdition.Free)
                editionName = EditionName.Free;
            else if (licenseEdition == LicenseEdition.Standard)
                editionName = EditionName.Standard;
            else if (licenseEdition == LicenseEdition.Pro)
                editionName = EditionName.Pro;
            else if (licenseEdition == LicenseEdition.ProPlus)
                editionName = EditionName.ProPlus;
            return editionName;
        }
    }
    /// <summary>
    /// One add-on entry: a unit count and an edition held as an int, as GetFromExistingLCs stores
    /// it from a cast LicenseEdition.
    /// </summary>
    public class addOn 
    {
        public int units { get; set; }
        public int edition { get; set; }
        public addOn(int units, int edition)
        {
            this.units = units;
            this.edition = edition;
        }
    }
    /// <summary>
    /// Purchase summary for one product: edition key, years, usage factors such as users,
    /// capability packs and tokens.
    /// </summary>
    public class PurchaseUnits 
    {
        public string productName { get; set; }
        public string packName { get; set; }
        public int noOfYear { get; set; }
        public Dictionary<string, int> usageFactors { get; set; }
        /// <summary>
        /// Keys are capability names such as discover or manage and values are editions;
        /// getPurchasedPacks turns the keys into labels.
        /// </summary>
        public Dictionary<string, object> packs { get; set; } = null;
        public int tokensPurchased { get; set; }
        /// <summary>
        /// addOns, capability and users are left out when Newtonsoft.Json serializes this class.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, addOn> addOns { get; set; } = null;
        [JsonIgnore]
        public int capability { get; set; }
        [JsonIgnore]
        public int users { get; set; }
        public PurchaseUnits() { }
        public PurchaseUnits(string productName,
            string packName,
            int noOfYear,
            Dictionary<string, int> usageFactors,
            Dictionary<string, object> packs,
            int tokensPurchased)
        {
            this.productName = productName;
            this.packName = packName;
            this.noOfYear = noOfYear;
            this.usageFactors = usageFactors;
            this.packs = packs;
            this.tokensPurchased = tokensPurchased;
        }
        /// <summary>
        /// Builds a PurchaseUnits for a fixed product name from the counts in
        /// licenseDetails.licenseComponents. The parse runs before the try block, so its failure
        /// reaches the caller; anything failing inside the block is logged and the values built so
        /// far are still returned.
        /// </summary>
        public static PurchaseUnits GetFromExistingLCs(LicenseDetails licenseDetails, bool isForFreeUpgrade = false) 
        {
            var lcs = licenseDetails.licenseComponents.DeserializeFromJson<LicenseComponents>(true);
            var packName = EditionName.Free;
            int noOfYear = 0;
            int units = 0;
            var usageFactors = new Dictionary<string, int>();
            var addOns = new Dictionary<string, addOn>();
            var tokens = 0;
            var packs = new Dictionary<string, object>();
            try 
            { 
                var startDate = licenseDetails.startDate;
                var endDate = licenseDetails.endDate;
                // Counts calendar years only, so a start late in one year and an end early in the
                // next gives 1, and equal years give 0.
                noOfYear = endDate.Year - startDate.Year;
                bool isLicensedUsersPackPurchased = lcs.IsLicensedUsersPackPurchased();
                var isReportOrAuditPackPro = lcs.reportPackPro > 0 || lcs.auditPackPro > 0;
                // Without a users pack the result stays freePack with empty usageFactors and
                // packs. Any Pro report or audit count selects the Pro edition with a discover
                // pack at Pro, otherwise Standard; isForFreeUpgrade adds a manage pack at Pro only
                // in the Pro branch.
                if (isLicensedUsersPackPurchased)
                {
                    if(!isReportOrAuditPackPro)
                    { 
                        packName = EditionName.Standard;
                        usageFactors.Add("users", lcs.GetLicensedUsersCount());
                        packs.Add("discover", LicenseEdition.Standard);
                    }
                    else
                    {
                        packName = EditionName.Pro;
                        usageFactors.Add("users", lcs.GetLicensedUsersCount());
                        packs.Add("discover", LicenseEdition.Pro);
                        if (isForFreeUpgrade) 
                        { 
                            packs.Add("manage", LicenseEdition.Pro);
                        }
                    }
                }
                // Admin and tenant add-ons use Pro when a Pro users pack exists and Standard
                // otherwise, even for a freePack result; their counts fall back to 1.
                var orgEdition = isReportOrAuditPackPro ? (int)LicenseEdition.Pro : (int)LicenseEdition.Standard;
                addOns.Add("Zalmevan.ProductCore.Authentication.Account", new addOn(lcs.GetAdminPackCount(), orgEdition));
                addOns.Add("Zalmevan.Office365.Operations.Setup.Tenant.TenantInfo", new addOn(lcs.GetTenantPackCount(), orgEdition));
                // addOns goes only into this request body; the response text is parsed as the
                // token count. If the call or int.Parse throws, units stays 0 while the packName,
                // usageFactors and packs already set are kept, e.g. a Pro edition with 0 tokens.
                var tokenResp = Zalmevan.Common.Utils.HttpUtil.Post(WebSiteLink.licenseHost + "api/license/update/v4/getAddOnTokens", new Dictionary<string, string>{ ["units"]= "0", ["addOnName"]= "" }, null, addOns);
                units = int.Parse(tokenResp);
            }
            catch(Exception ex)
            {
                Common.Utils.Log.Exception(ex);
            }
            // The result's addOns property stays null because this constructor has no addOns
            // parameter.
            var purchaseUnits = new PurchaseUnits("O365", packName, noOfYear, usageFactors, packs, units);
            return purchaseUnits;
        }
        public int GetAdminCount()
        {
            return 0;
        }
        public int GetTenantCount()
        {
            return 0;
        }
        /// <summary>
        /// Returns 0 for a factor that is not present, e.g. asking for admins when only users is
        /// set.
        /// </summary>
        public int GetUsageFactorValue(string factor)
        {
            if (usageFactors.ContainsKey(factor))
            {
                return usageFactors[factor];
            }
            return 0;
        }
        public int GetUsersCount()
        {
            return GetUsageFactorValue("users");
        }
        /// <summary>
        /// Returns a purchased/used pair only when usage exceeds the purchased amount; e.g. users
        /// 100 and used 120 gives purchasedQuantity 100 and usedQuantity 120, while used 100 gives
        /// null. Null is also returned after logging any exception.
        /// </summary>
        public Dictionary<string, object> GetInsufficientLicenseUsge(int usedQuantity, string factorName)
        {
            try
            {
                if (GetUsageFactorValue(factorName) < usedQuantity)
                {
                    return new Dictionary<string, object>
                    {
                        ["purchasedQuantity"] = GetUsageFactorValue(factorName),
                        ["usedQuantity"] = usedQuantity
                    };
                }
            }
            catch (Exception ex)
            {
                Common.Utils.Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Maps known pack keys to labels in the dictionary's enumeration order and drops unknown
        /// keys; e.g. discover and manage give "Insights | Management", and no known keys give an
        /// empty string.
        /// </summary>
        public string getPurchasedPacks() 
        {
            var packs = new List<string>();
            foreach (var pack in this.packs)
            {
                if (pack.Key == "discover") packs.Add("Insights");
                else if (pack.Key == "manage") packs.Add("Management");
                else if (pack.Key == "report") packs.Add("Reports");
                else if (pack.Key == "audit") packs.Add("Audit");
                
            }
            return string.Join( " | ", packs.ToArray());
        }
        /// <summary>
        /// Maps the EditionName keys back to their labels; an unrecognized or null packName gives
        /// an empty string.
        /// </summary>
        public string GetEditionDisplayName()
        {
            if(this.packName == EditionName.Free) return EditionName.FreeLabel;
            else if (this.packName == EditionName.Standard) return EditionName.StandardLabel;
            else if (this.packName == EditionName.Pro) return EditionName.ProLabel;
            else if (this.packName == EditionName.ProPlus) return EditionName.ProPlusLabel;
            return "";
        }
    }

    /// <summary>
    /// A purchase choice of years (default 1), tokens (default 0) and one PurchaseUnits per product
    /// key; the three-argument constructor replaces the empty dictionary with the parsed
    /// licensedProductPacks string.
    /// </summary>
    public class LicensePurchaseSelection
    {
        public int noOfYear { get; set; } = 1;
        public int tokens { get; set; } = 0;
        public Dictionary<string, PurchaseUnits> licensedProductPacks { get; set; } = new Dictionary<string, PurchaseUnits>();

        public LicensePurchaseSelection() { }
        public LicensePurchaseSelection(int noOfYear, int tokens, string licensedProductPacks)
        {
            this.noOfYear = noOfYear;
            this.tokens = tokens;
            this.licensedProductPacks = licensedProductPacks.DeserializeFromJson<Dictionary<string, PurchaseUnits>>(true);
        }
    }
}
