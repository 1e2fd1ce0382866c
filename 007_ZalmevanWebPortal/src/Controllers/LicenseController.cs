/*
 * Exposes licensing and purchase operations, most of which pass their arguments on to the remote
 * license host built from WebSiteLink.licenseHost and hand back its reply. Scalar values go into a
 * string dictionary given to HttpUtil.Post or HttpUtil.Get, and structured selections travel as
 * postData. A null reply is treated throughout as the host being unreachable and becomes an error
 * ApiResponse. The other endpoints work on local state: ComputedLicenseDetails,
 * GlobalLicenseDetails, the product, edition and feature pack holders, and CacheManager entries.
 * Purchasing links two calls through the shared "Order-Status" cache entry: AddPurchaseOrder
 * records the new order through purchaseOrderStatus, and a later licenseRefresh reads that entry
 * to classify the order as an upgrade, a renewal or a fresh license.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.AddonInfoCards;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.ProductAutoUpdate;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.Tracking;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

using System.Net.Http.Headers;
using Zalmevan.ProductCore.Filters.Encode;

namespace Zalmevan.WebPortal.Controllers
{
    /// <summary>
    /// The controller keeps no instance fields, so everything that actions share lives in static
    /// helpers and CacheManager entries. Any request can therefore see state left behind by an
    /// earlier one, such as the pending order entry.
    /// </summary>
    [Route("api/license")]
    [ApiController]
    [SkipResponseTransform]
    public class LicenseController : ControllerBase
    {


        /// <summary>
        /// Prices a v3 license selection. The component map is posted as the body, while coupon,
        /// term, category, conversion rate and tax percentage go as named string values.
        /// conversionRate is rendered by double.ToString, which follows the current culture.
        /// tenantDomain is always sent as an empty string. Any non-null reply, whatever it says, is
        /// wrapped unparsed as a Success. Only a null reply produces the error response, which
        /// carries installationId as its data.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("getTotalAmount")]
        public Object GetTotalAmount(string installationId, Dictionary<string, Object> licenseComponents, string couponCode = "", int noOfYear = 1, string categoryName = "", double conversionRate = 1, int taxPercentage=0)
        {
            Log.Info($" LicenseComponents {licenseComponents.ToJsonString()}");
            var tenantDomain = "";
            var response = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/update/v3/getTotalAmount", new Dictionary<string, string>
            {
                {"installationId",installationId },
                {"couponCode", couponCode},
                {"tenantDomain",tenantDomain },
                {"noOfYear",noOfYear.ToString()},
                {"categoryName", categoryName },
                {"conversionRate", conversionRate.ToString()},
                {"taxPercentage", taxPercentage.ToString()}

                
            },postData : licenseComponents);
            Log.Enabled($" TotalAmount From Website {response}");
            if (response != null)
            {
                return new ApiResponse("Success", "Amount calculation done", response);
            }
            return new ApiResponse("Error", "Could not calculate total amount, due to no network connection in installed machine", installationId);
        
        }
        /// <summary>
        /// v4 pricing sends installationId as its only named value and licensePacks as the body.
        /// The host's reply is passed through unparsed inside a Success response, and a null reply
        /// becomes an error that echoes installationId.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("v4/getTotalAmount")]
        public Object GetTotalAmountV4(string installationId, Dictionary<string, Object> licensePacks,int licensedUsers = 150,int noOfYear = 1, int tokens = 0, string couponCode = "")
        {
            Log.Info($" LicenseComponents {licensePacks.ToJsonString()}");
            var response = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/update/v4/getTotalAmount", new Dictionary<string, string>
            {
                {"installationId",installationId },
              
                
            }, postData: licensePacks);
            if (response != null)
            {
                return new ApiResponse("Success", "Amount calculation done", response);
            }
            return new ApiResponse("Error", "Could not calculate total amount, due to no network connection ", installationId);

        }
        /// <summary>
        /// Upgrade pricing for v4 follows the same pattern as GetTotalAmountV4. The client's
        /// selection map is the body and installationId is the only named value. Any reply counts
        /// as success, and null means the host could not be reached.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("v4/getUpgradeAmount")]
        public Object GetUpgradeAmountV4(string installationId, Dictionary<string, Object> licenseSelection)
        {
            var response = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/update/v4/getUpgradeAmount", new Dictionary<string, string>
            {
                {"installationId",installationId },


            }, postData: licenseSelection);
            if (response != null)
            {
                return new ApiResponse("Success", "Amount calculation done", response);
            }
            return new ApiResponse("Error", "Could not calculate total amount, due to no network connection ", installationId);

        }
        /// <summary>
        /// Token pricing carries no body. The three counts and installationId are each sent as
        /// decimal strings; for example, tokensRequired 500 becomes "500". The reply is wrapped
        /// unparsed, so the client must read the amount from the raw host text.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("getTokenAmount")]
        public Object GetTokenAmount(string installationId, int tokensRequired, int tokensPurchased, int noOfYear)
        {
            var response = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/update/v4/getTokenAmount", new Dictionary<string, string>
            {
                {"installationId",installationId },
                {"tokensRequired",tokensRequired.ToString() },
                {"tokensPurchased",tokensPurchased.ToString() },
                {"noOfYear",noOfYear.ToString() }


            });
            if (response != null)
            {
                return new ApiResponse("Success", "Token Amount calculation done", response);
            }
            return new ApiResponse("Error", "Could not calculate total amount for tokens, due to no network connection ", installationId);

        }
        /// <summary>
        /// Asks the host which add-ons go with a pack, posting the list of available add-on names
        /// as the body. The log line runs after the call, so it is written whether or not the host
        /// answered. The error response carries packName rather than an installation id.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("getAddonSelection")]
        public Object GetAddonSelection(string productName, string packName,List<string> addOnsAvailable)
        {
           
            var response = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/update/v4/getAddonSelection", new Dictionary<string, string>
            {
                {"productName",productName },
                {"packName",packName }


            }, postData: addOnsAvailable);
            Log.Info(packName +" Addon selection for "+productName);
            if (response != null)
            {
                return new ApiResponse("Success", "Amount calculation done", response);
            }
            return new ApiResponse("Error", "Could not calculate total amount, due to no network connection ", packName);

        }
        /// <summary>
        /// Works out the token count for one add-on. The booleans are sent as "True" or "False"
        /// because bool.ToString capitalizes them. The add-on map goes in the body. The log line
        /// runs before the null check, so a failed call is logged with an empty reply.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("getAddOnTokens")]
        public Object GetAddOnTokens(int units, string addOnName, Dictionary<string, Object> addOns,bool isBreakup = false, bool avoidFreeDeduction = false)
        {
            var response = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/update/v4/getAddOnTokens", new Dictionary<string, string>
            {
                {"units",units.ToString()},
                {"addOnName",addOnName },
                {"isBreakup",isBreakup.ToString() },
                {"avoidFreeDeduction", avoidFreeDeduction.ToString() }


            }, postData: addOns);
            Log.Info(addOnName +" Tokens count for "+response);
            if (response != null)
            {
                return new ApiResponse("Success", "Amount calculation done", response);
            }
            return new ApiResponse("Error", "Could not calculate total amount, due to no network connection ",addOnName );

        }
        /// <summary>
        /// Prices add-on tokens for an edition, sending installationId, the upgrade flag, the
        /// edition number, the term and the free-deduction flag as strings, with the add-on map as
        /// the body. This error response is built without a data argument, unlike the sibling
        /// pricing calls.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("getAddOnTokensCost")]
        public Object GetAddOnTokensCost(string installationId, Dictionary<string, Object> addOns, int edition, bool isUpgrade=false, int noOfYear=1, bool avoidFreeDeduction = false)
        {
            var response = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/update/getAddOnTokensCost", new Dictionary<string, string>
            {
                {"installationId",installationId.ToString() },
                {"isUpgrade",isUpgrade.ToString() },
                {"edition",edition.ToString() },
                {"noOfYear",noOfYear.ToString() },
                {"avoidFreeDeduction", avoidFreeDeduction.ToString() }


            }, postData: addOns);
            
            if (response != null)
            {
                return new ApiResponse("Success", "Addon Token cost calculation done", response);
            }
            return new ApiResponse("Error", "Could not calculate total amount, due to no network connection ");

        }
        /// <summary>
        /// Plain GET relay. The host's reply is returned exactly as received, so a null reply
        /// reaches the client as null rather than as an error ApiResponse.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("getSerialNo")]
        public Object GetSerialNumber(string type)
        {
            var response = HttpUtil.Get(WebSiteLink.licenseHost + "api/license/update/v1/getSerialNo", new Dictionary<string, string>
            {

                {"type", type }
            });
            Log.Info("getserialNumber" +response);
            return response;
        }

        /// <summary>
        /// Relays quote details together with their source tag and returns the host's reply
        /// unwrapped. As with GetSerialNumber, a failed call gives the client null.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("getQuoteUrl")]
        public Object getQuoteUrl(string source, Dictionary<string, Object> quoteInfo)
        {
            var response = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/update/v1/getQuoteUrl", new Dictionary<string, string>
            {
                {"source",source }
            }, postData: quoteInfo);

            Log.Info("getQouteUrl" + response);
            return response;
        }

        /// <summary>
        /// Posts the given object as the whole body with no named values. Both paths return the
        /// host reply unchanged, so null or empty text reaches the caller as it is.
        /// </summary>
        [AcceptVerbs("POST")]
        [Route("quoteInfo")]
        public object QuoteInfo(object downloadQuote)
        {
            var response = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/website/v3/quoteInfo", postData: downloadQuote);
            if (StringExtensions.IsNullOrEmpty(response))
            {
                return response;
            }

            return response;
        }

        /// <summary>
        /// Requests the discount for a purchase type, sending the selection as the body after
        /// logging it. Success and error texts speak of upgrade amounts, and the error response
        /// echoes the type string.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("getTypeDiscount")]
        public Object getTypeDiscount(string type, Dictionary<string, Object> licensePurchaseSelection)
        {
            Log.Info("PurchaseSelection:" + licensePurchaseSelection.ToJsonString());

            var response = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/website/getTypeDiscount", new Dictionary<string, string>
            {
                {"type",type }
            }, postData: licensePurchaseSelection);
            if (response != null)
            {
                return new ApiResponse("Success", "Upgrade Amount calculation done", response);
            }
            return new ApiResponse("Error", "Could not calculate upgrade amount, due to no network connection in installed machine", type);
        }

        /// <summary>
        /// Upgrade pricing needs the current license end date, read from
        /// ComputedLicenseDetails.Get() before the call and sent in the "o" round-trip format. That
        /// format keeps the full date, time and offset in ISO 8601 form regardless of culture, so
        /// the host can work out the remaining term.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("getUpgradeAmount")]
        public Object GetUpgradeAmount(string installationId, Dictionary<string, Object> licenseComponents, string couponCode = "", string categoryName = "")
        {
            // The components are serialized for the log before the call, so a null
            // licenseComponents fails here before any request is made.
            Log.Info("Licenscomponents: " + licenseComponents.ToJsonString());
            var Expiry = ComputedLicenseDetails.Get().licenseEndDate;
            var response = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/update/v3/getUpgradeAmount", new Dictionary<string, string>
            {
                {"installationId",installationId },
                {"couponCode", couponCode},
                { "categoryName", categoryName },
                {"licenseEndDate",Expiry.ToString("o") }

            }, postData: licenseComponents);
            Log.Info(" TotalAmount for Upgrade From Website "+response);
            if (response != null)
            {
                return new ApiResponse("Success", "Upgrade Amount calculation done", response);
            }
            return new ApiResponse("Error", "Could not calculate upgrade amount, due to no network connection in installed machine", installationId);

        }

        /// <summary>
        /// Creates a purchase order on the host and registers it locally as pending. The request
        /// JObject is forwarded as the body unchanged. Its parts are read only to build tracking
        /// messages. On a reply, the returned purchaseOrderId is stored through
        /// purchaseOrderStatus, so that licenseRefresh can later look the order up and decide how
        /// the license changed.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("addPurchaseOrder")]
        public Object AddPurchaseOrder(string installationId, [FromBody] JObject postData, string couponCode = "", int noOfYear = 1, string categoryName = "", string returnURL = "")
        {
            // alreadyPurchasedLicenseComponents and usedLicenseComponents are optional keys and
            // fall back to null when absent. requestedLicenseComponents is read with the indexer
            // alone.
            var alreadyPurchasedLicenseComponents = postData.ContainsKey("alreadyPurchasedLicenseComponents") ? postData["alreadyPurchasedLicenseComponents"] : null;
            var requestedLicenseComponents = postData["requestedLicenseComponents"];
            Log.Info($"InstallationId {installationId} postData {postData.ToJsonString()} couponCode {couponCode} noOfYear {noOfYear} categoryName {categoryName} returnUrl {returnURL}");
            var usedLicenseComponents = postData.ContainsKey("usedLicenseComponents") ? postData["usedLicenseComponents"] : null;
            // Here licenseEndDate is formatted with the default DateTime.ToString, which depends
            // on the current culture. GetUpgradeAmount uses the round-trip "o" format instead.
            var Expiry = ComputedLicenseDetails.Get().licenseEndDate;
            string tenanttype = "";
            ApiResponse purchaseOrderResult;
            // tenantType is always sent empty. The reply text is both the success signal
            // (non-null) and the JSON from which the order id is extracted.
            var purchaseOrderId = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/update/v4/addPurchaseOrder", new Dictionary<string, string>
            {
                {"installationId",installationId },
                {"couponCode", couponCode},
                {"tenantType",tenanttype },
                {"noOfYear",noOfYear.ToString()},
                {"categoryName", categoryName },
                {"returnURL", returnURL },
                {"licenseEndDate",Expiry.ToString() }
                

            },postData:postData);
            Log.Info(" AddPurchaseOrder result " + purchaseOrderId.ToJsonString());
            if (purchaseOrderId != null)
            {
                // The reply is expected to look like {"data": {"purchaseOrderId": ...}}. The inner
                // "data" value is serialized back to JSON and deserialized again so it can be read
                // as a dictionary. A reply without those keys throws KeyNotFoundException, which
                // this method does not catch.
                var addpurchaseDetail = purchaseOrderId.DeserializeFromJson<Dictionary<string, Object>>()["data"];
                var poId = addpurchaseDetail.ToJsonString().DeserializeFromJson<Dictionary<string, Object>>()["purchaseOrderId"];
                // Recording the order id must happen before the reply is returned, because
                // licenseRefresh has no other way to learn which order to check. Calling
                // purchaseOrderStatus with its default isrefreshed false overwrites any earlier
                // pending order.
                purchaseOrderStatus(poId.ToString());
                purchaseOrderResult = purchaseOrderId.DeserializeFromJson<ApiResponse>();
                Tracker.UpdateUserEvent("LicenseMgmt", $"AddPurchaseOrder amount {purchaseOrderId.ToJsonString()} for the installationId {installationId.ToString()} and licenseComponents: requested {requestedLicenseComponents.ToJsonString()} and available: {usedLicenseComponents?.ToJsonString()}");
            }
            else
            {
                // With no reply there is no order id to record, so any earlier pending order in
                // the cache is left untouched.
                purchaseOrderResult = new ApiResponse("Error", "Could not calculate total amount, due to no network connection in installed machine", purchaseOrderId);
                Tracker.UpdateUserEvent("LicenseMgmt", "LicenseActivationPopup-Error ZalmeVanWebsite is down upon calculating amount - installationId " + installationId.ToString() + $" and licenseComponents requested {requestedLicenseComponents.ToJsonString()} and available: {usedLicenseComponents?.ToJsonString()}");

            }
            return purchaseOrderResult;
        }
        /// <summary>
        /// Sends a quote request with the contact details as named values and the typed purchase
        /// selection as the body. The host answers with text, and only the exact string "true"
        /// counts as success. Any other text becomes an error that carries that text. Each of the
        /// three outcomes is tracked with the selection and the term, read from
        /// licensePurchaseSelection.noOfYear.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("getQuote")]
        public Object GetQuote(string installationId, LicensePurchaseSelection licensePurchaseSelection, string name = "", string email = "", string companyName = "", string tenantDomain = "", string addOnSelection = "")
        {
            ApiResponse response;
            var getQuoteResult = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/update/v3/getQuote", new Dictionary<string, string>
            {
                {"installationId",installationId },
                {"name",name }, {"email",email }, {"companyName",companyName },
                {"tenantDomain",tenantDomain }, { "addOnSelection", addOnSelection }


            },postData:licensePurchaseSelection);
            Log.Enabled(" GetQuote response result " +getQuoteResult);
            if (getQuoteResult != null)
            {

                // The comparison is ordinal and case-sensitive, so "True" or "true" wrapped in
                // JSON quotes is treated as a failure.
                if (getQuoteResult.Equals("true"))
                {

                    response = new ApiResponse("Success", "Get quote request sent", getQuoteResult);
                    Tracker.UpdateUserEvent("LicenseMgmt-GetQuote", $"GetQuote sent for installationId {installationId} and licenseComponents {licensePurchaseSelection.ToJsonString()} and companyName {companyName} NoOfYear {licensePurchaseSelection.noOfYear}");
                }
                else {

                    response = new ApiResponse("Error", "Could not send quote", getQuoteResult);
                    Tracker.UpdateUserEvent("LicenseMgmt-GetQuote-Err", $"installationId {installationId.ToString()} and licenseComponents  {licensePurchaseSelection.ToJsonString()} and companyName {companyName} NoOfYear {licensePurchaseSelection.noOfYear}");

                }
            }
            else {

                response = new ApiResponse("Error", "Could not send quote, due to no network connection in installed machine", installationId);
                Tracker.UpdateUserEvent("LicenseMgmt-GetQuote-Err", $"ZalmeVanWebsite is down upon sending quote for installationId {installationId.ToString()} and licenseComponents  {licensePurchaseSelection.ToJsonString()} and companyName {companyName} NoOfYear {licensePurchaseSelection.noOfYear}");

            }

            return response;
        }
        /// <summary>
        /// Unlike the pricing relays, the reply here is deserialized into an ApiResponse, so the
        /// status and data the client sees are the host's own. A reply that is not valid
        /// ApiResponse JSON throws from this method.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("getCouponCodePercentage")]
        public Object GetCouponCodePercentage(string installationId, string couponCode)
        {
            Log.Info("InstallationId " + installationId + " CouponCode " + couponCode);
            ApiResponse response;
            var code = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/update/v2/getCouponCodePercentage", new Dictionary<string, string>
            {
                {"installationId",installationId }, {"couponCode",couponCode }

            });
            Log.Enabled(" CouponCode " + couponCode + " percentage from Website " + code);

            if (code != null)
            {
                response = code.DeserializeFromJson<ApiResponse>();
                Tracker.UpdateUserEvent("LicenseMgmt-ApplyCoupon", $"CouponCode:{couponCode}  Percentage:{code} - {installationId.ToString()} ");
            }
            else
            {
                response = new ApiResponse("Error", "Could not calculate total amount, due to no network connection in installed machine", installationId);
                Tracker.UpdateUserEvent("LicenseMgmt-ApplyCoupon-Err", "ZalmeVan Website is down upon calculating amount - installationId " + installationId.ToString() + " and Error - " + code);

            }

            return response;
        }

        /// <summary>
        /// First-generation activation. The host's reply is deserialized without a target type and
        /// compared with "OK". On a match, the local license state is rebuilt. Anything else is
        /// turned into an error whose text is the host's message.
        /// </summary>
        [AcceptVerbs("POST")]
        [Route("activateLicense")]
        public object ActivateLicense(string id, string installationId)
        {
            ApiResponse response;
            var result = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/website/activateLicense", new Dictionary<string, string>
            {
                {"id",id }, {"installationId",installationId }

            });
            Log.Enabled(" details from website activate license " +result);
            if (result != null)
            {
                object responseMessage = JsonConvert.DeserializeObject(result);
                if (responseMessage.Equals("OK"))
                {
                    // Recompute comes before the activation trigger, so handlers attached to
                    // TriggerOnActivateLicense run after FetchAndCompute(false) has refreshed
                    // ComputedLicenseDetails.
                    ComputedLicenseDetails.FetchAndCompute(false);
                    ComputedLicenseDetails.TriggerOnActivateLicense();
                    response = new ApiResponse("Success", "License Activated Successfully", id);
                    Tracker.UpdateUserEvent("LicenseMgmt-Activation", "Success Order-Id " + id.ToString());

                }
                else
                {

                    response = new ApiResponse("Error", responseMessage.ToString(), id);
                    Tracker.UpdateUserEvent("LicenseMgmt-Activation-Err", "Order-Id " + id.ToString() + " Error - " + responseMessage.ToString());

                }
            }
            else
            {
                response = new ApiResponse("Error", "Could not activate license, due to no network connection in installed machine", id);
                Tracker.UpdateUserEvent("LicenseMgmt-Activation-Err", "ZalmeVan website is down on activating License - Order-Id " + id.ToString() + " Error - " + result);
            }
            return response;
        }


        /// <summary>
        /// Validates an order before activation. The current license components from
        /// ComputedLicenseDetails.GetLicenseComponents are posted as the body, with the order, the
        /// installation and the renewal flag as named values. The host's ApiResponse is returned
        /// whether it reports success or failure, and its statusCode only chooses which tracking
        /// message is written. Nothing local is changed here.
        /// </summary>
        [AcceptVerbs("POST")]
        [Route("v2/validateLicense")]
        public object ValidateLicense(string orderId, string installationId, bool isRenewal)
        {
            ApiResponse response;
            var licensedUsers = ComputedLicenseDetails.GetLicenseComponents();
            Log.Enabled($"  Validate license for orderid {orderId} and installationId: {installationId} and licensedUsers {licensedUsers.ToJsonString()}");
            var result = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/website/v4/validateLicense", new Dictionary<string, string>
            {
                {"orderId",orderId }, {"installationId",installationId }, { "isRenewal", isRenewal.ToString() }

            },postData: licensedUsers);
            Log.Enabled(" Details from website validate license " + result);
            if (result != null)
            {


                var validationResponse = JsonConvert.DeserializeObject<ApiResponse>(result);
                if (validationResponse.statusCode == ApiResponse.SUCCESS_CODE)
                {
                    Tracker.UpdateUserEvent("LicenseMgmt", $"LicenseActivationValidation-Success Order-Id " + orderId.ToString() + " and details " + result.ToJsonString());

                }
                else
                {
                    Tracker.UpdateUserEvent("LicenseMgmt", $"LicenseActivationValidation-Error Order-Id " + orderId.ToString() + " Error - " + validationResponse.ToJsonString());
                }
                response = validationResponse;


            }
            else
            {

                // The offline case uses ERROR_CODE with the message placed in a data dictionary
                // under "message", matching the shape a client reads from a host-side validation
                // error.
                response = new ApiResponse(ApiResponse.ERROR_CODE, "LicenseActivationValidation", new Dictionary<string, Object> { { "message", "Could not validate license, due to no network connection in installed machine" } });
                Tracker.UpdateUserEvent("LicenseMgmt", "LicenseActivationValidation Error ZalmeVanWebsite is down on validating License - Order-Id " + orderId.ToString() + " Error - " + result.ToJsonString());
            }
            return response;
        }


        /// <summary>
        /// Second-generation activation, on its own route as an overload of ActivateLicense.
        /// preValidated tells the host whether v2/validateLicense was already called. The host's
        /// ApiResponse is always returned, and only a real success reloads license details locally.
        /// </summary>
        [AcceptVerbs("POST")]
        [Route("v2/activateLicense")]
        public object ActivateLicense( string id, string installationId, bool isRenewal, bool preValidated=true)
        {
            Log.Enabled($"  activate license preValidated {preValidated}");
            ApiResponse response;
            var result = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/website/v3/activateLicense", new Dictionary<string, string>
            {
                {"id",id }, {"installationId",installationId }, { "isRenewal", isRenewal.ToString() },{ "preValidated", preValidated.ToString() }

            });
            Log.Enabled(" details from website activate license " +result);
            if (result != null)
            {


                var activationResponse = JsonConvert.DeserializeObject<ApiResponse>(result);
                // A success-coded reply whose text is "LicenseReassignedWarning" is not treated as
                // activation. The license is not reloaded and only a warning event is tracked, so
                // the client can show the warning and decide what to do next.
                if (activationResponse.statusCode == ApiResponse.SUCCESS_CODE && activationResponse.text != "LicenseReassignedWarning")
                {
                    // LoadLicenseDetails(true) refreshes GlobalLicenseDetails so the new order
                    // takes effect without a restart.
                    GlobalLicenseDetails.LoadLicenseDetails(true);
                    Tracker.UpdateUserEvent("LicenseMgmt", "LicenseActivationPopup-Success Order-Id " + id.ToString());
                    

                }
                else
                {
                    if (activationResponse.text != "LicenseReassignedWarning")
                    {
                        Tracker.UpdateUserEvent("LicenseMgmt", "LicenseActivationPopup-Error Order-Id " + id.ToString() + " Error - " + activationResponse.ToString());
                    }
                    else {

                        Tracker.UpdateUserEvent("LicenseMgmt", "LicenseActivationPopup-ReassignedWarning Order-Id " + id.ToString() + " Error - " + activationResponse.ToString());

                    }
                }
                response = activationResponse;


            }
            else
            {

                response = new ApiResponse(ApiResponse.ERROR_CODE, "LicenseActivate", new Dictionary<string, Object> { { "message", "Could not activate license, due to no network connection in installed machine" } });
                Tracker.UpdateUserEvent("LicenseMgmt", "LicenseActivationPopup-Error ZalmeVanWebsite is down on activating License - Order-Id " + id.ToString() + " Error - " + result);
            }
            return response;
        }
        /// <summary>
        /// Keeps the single "Order-Status" cache entry that ties AddPurchaseOrder to
        /// licenseRefresh. Called with isrefreshed false, it overwrites the entry with the order id
        /// and licenseRefreshRequired true, even when the id is empty. Called with isrefreshed
        /// true, it deletes the entry if one exists. Failures in CacheManager are logged and
        /// reported as code 0 "Failed".
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("purchaseOrderStatus")]
        public ApiResponse purchaseOrderStatus(string purchaseOrder = "", bool isrefreshed = false)
        {
            ApiResponse response = new ApiResponse();
            try
            {
                if (!isrefreshed)
                {
                    // The anonymous object is read back in licenseRefresh only by serializing it
                    // and reading the keys "purchaseOrder" and "licenseRefreshRequired", so those
                    // property names must stay as they are.
                    CacheManager.Put("Order-Status", new { purchaseOrder = purchaseOrder, licenseRefreshRequired = true }, false);
                }
                else
                {
                    if (CacheManager.Get("Order-Status") == null)
                    {
                        response = new ApiResponse(0, "Not-Found");
                    }
                    else
                    {
                        CacheManager.Delete("Order-Status", false);
                    }
                }

                response = new ApiResponse(1, "Success");
            }
            catch (Exception e)
            {
                Log.Exception(e, "unknownError Occured");
                response = new ApiResponse(0, "Failed");
            }
            return response;
        }

        /// <summary>
        /// Decides what a pending purchase changed. With no "Order-Status" entry it answers "No
        /// need to refresh". Otherwise it fetches the order from the host and, when the order id is
        /// not empty, compares the locally computed license packs with the host's current license.
        /// From that it returns type UPGRADE (with isUpgrade), RENEWAL or FRESH. Any exception,
        /// including a malformed reply, becomes code 0 "failedToFecth" with hasRefreshd false.
        /// </summary>
        [AcceptVerbs("GET", "OPTIONS")]
        [Route("licenseRefresh")]
        public ApiResponse licenseRefresh()
        {
            ApiResponse response = new ApiResponse();

            // isUpgradePack starts true and is cleared as soon as any local pack is also found in
            // the host's license. If no pack matches at all, the order counts as an upgrade.
            bool isUpgrade = false;
            bool isUpgradePack = true;
            bool licenseRefreshRequired = false;
            try
            {
                if (CacheManager.Get("Order-Status") != null)
                {
                    // The cached value is serialized and parsed back as a dictionary. The direct
                    // cast to bool works because the JSON boolean comes back as a CLR bool.
                    licenseRefreshRequired = (bool)(CacheManager.Get("Order-Status")).ToJsonString().DeserializeFromJson<Dictionary<string, Object>>()["licenseRefreshRequired"];
                }
                else
                {
                    return new ApiResponse(0, "No need to refresh", new { hasRefreshd = false });
                }

                if (licenseRefreshRequired)
                {
                    // The pending order id is read from the cache entry again and sent to the
                    // host. The reply is parsed as a dictionary whose "orderId" and "category"
                    // keys drive the branches below.
                    var results = HttpUtil.Get(WebSiteLink.licenseHost + "api/license/website/getPurchaseOrder", new Dictionary<string, string>
                    {
                        { "purchaseOrderId", (CacheManager.Get("Order-Status")).ToJsonString().DeserializeFromJson<Dictionary<string, Object>>()["purchaseOrder"].ToString() }
                    });

                    var PurchaseOrderResponse = JsonConvert.DeserializeObject<Dictionary<string, Object>>(results);
                    var PP = ProductSettings.Get();

                    // The local view of the license comes from the cached
                    // "Computed-License-Details" entry. Each component value is expected to be an
                    // object carrying a "purchasedQuantity" field.
                    var licenseDetails = (CacheManager.Get("Computed-License-Details")).ToJsonString().DeserializeFromJson<Dictionary<string, Object>>()["licenseComponents"];
                    var licenseComponents = licenseDetails.ToJsonString().DeserializeFromJson<Dictionary<string, object>>();

                    // The host's license info for this installation is fetched. The literal text
                    // "null" means the host holds no license for it, which is what separates FRESH
                    // from RENEWAL further down.
                    var licensedetails = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/website/v2/info", new Dictionary<string, string>
                    {
                        {"installationId",PP.installationId}
                    });
                    Log.Info("log details " + licensedetails.ToJsonString());
                    // Guid.Parse throws on text that is not a GUID, which ends in the catch block.
                    // An all-zero GUID skips every branch, so the default ApiResponse created at
                    // the start is returned.
                    if (Guid.Parse(PurchaseOrderResponse["orderId"].ToString()) != Guid.Empty)
                    {
                        // The category check separates orders for an existing license with a
                        // category, which are compared pack by pack, from renewals and first
                        // purchases.
                        if (licensedetails != "null" && PurchaseOrderResponse["category"] != null)
                        {
                            // The host sends licenseComponents as a JSON string nested inside the
                            // info JSON. It is parsed twice: first into a string map, then into
                            // pack name to licensed quantity.
                            var licensedLicenseComponents = licensedetails.DeserializeFromJson<Dictionary<string, string>>()["licenseComponents"];
                            var licensedComponentsDictionary = licensedLicenseComponents.DeserializeFromJson<Dictionary<string, int>>();
                            foreach (var licenseFromPO in licenseComponents)
                            {
                                // Only keys containing "Pack" (case-sensitive) are compared. Other
                                // license components are skipped, but they can still be logged
                                // below.
                                if (licenseFromPO.Key.Contains("Pack"))
                                {
                                    foreach (var purchasedPack in licensedComponentsDictionary)
                                    {
                                        if (licenseFromPO.Key == purchasedPack.Key)
                                        {
                                            isUpgradePack = false;
                                            Log.Info($"from comparing details {licenseFromPO.Key} {licenseFromPO.Value} -- {purchasedPack.Key} {purchasedPack.Value}");
                                            // Example: the local "BasicPack" has purchasedQuantity
                                            // 100 and the host lists "BasicPack" as 150. Then 100
                                            // != 150 sets isUpgrade true, and the outer loop stops
                                            // at the check that follows. If both are 150,
                                            // isUpgrade is false and the scan goes on to the next
                                            // pack.
                                            isUpgrade = int.Parse(licenseFromPO.Value.ToJsonString().DeserializeFromJson<Dictionary<string, object>>()["purchasedQuantity"].ToJsonString()) != purchasedPack.Value;
                                            break;
                                        }
                                    }
                                }
                                if (isUpgrade) { break; }
                                Log.Info($" from the license refresh {licenseFromPO.Key} -- {licenseFromPO.Value} ");
                            }

                            // Combining the flags means an upgrade is reported either when a known
                            // pack changed quantity or when none of the local packs exists on the
                            // host.
                            isUpgrade = isUpgradePack || isUpgrade;
                            response = new ApiResponse(1, "successfully fetched", new { isUpgrade = isUpgrade, type = "UPGRADE" });
                        }
                        else
                        {
                            // These responses also return the order id so the client can activate
                            // it. isUpgrade is always true here, because a renewal or a first
                            // purchase always changes the license.
                            if (licensedetails != "null")
                            {
                                response = new ApiResponse(1, "successfullyFetched", new { isUpgrade = true, type = "RENEWAL", orderId = PurchaseOrderResponse["orderId"].ToString() });
                            }
                            else
                            {
                                response = new ApiResponse(1, "successfullyFetched", new { isUpgrade = true, type = "FRESH", orderId = PurchaseOrderResponse["orderId"].ToString() });
                            }
                        }
                    }
                }
                else
                {
                    // The entry exists but no refresh is needed, so it is removed through
                    // purchaseOrderStatus. Later calls then take the early "No need to refresh"
                    // return.
                    purchaseOrderStatus("", true);
                    response = new ApiResponse(0, "No need to refresh", new { hasRefreshd = false });
                }
            }
            catch (Exception Ex)
            {
                response = new ApiResponse(0, "failedToFecth", new { hasRefreshd = false });
                Log.Exception(Ex, "unknown Error");
            }
            return response;
        }
        /// <summary>
        /// Refresh the licensing & product settings info without restart
        /// </summary>
        /// <returns>Status report</returns>
        [AcceptVerbs("GET")]
        [Route("recomputeLicense")]
        public Object RecomputeLicense()
        {
            ApiResponse response;
            try
            {
                // Product settings are updated before the license is fetched and recomputed, so
                // FetchAndCompute(true) runs after the settings refresh. The success log reads
                // ComputedLicenseDetails.Get() to record the recomputed result.
                TokenHandler.UpdateProductSettings();
                ComputedLicenseDetails.FetchAndCompute(true);
                Log.Info("Product settings and licence details recomputed successfully - " + ComputedLicenseDetails.Get().ToJsonString());
                response = new ApiResponse("Success", "Product settings and licence details recomputed successfully.");
            }
            catch (Exception e)
            {
                Log.Error("Error occurred while recomputing product settings or license details");
                Log.Exception(e);
                response = new ApiResponse("Error", "Error occurred while recomputing product settings or license details");
            }

            return response;
        }

        /// <summary>
        /// Starts a trial for a capability pack of the current product. The capability is checked
        /// before and after ComputedLicenseDetails.StartCapabilityTrial. An already active
        /// capability is rejected without starting anything, and a start that leaves the capability
        /// inactive is reported as a failure rather than a success. Exceptions are logged and
        /// return a generic error.
        /// </summary>
        [AcceptVerbs("POST")]
        [Route("startCapabilityTrial")]
        public ApiResponse StartCapabilityTrial(string packName)
        {
            try
            {
                var productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                if (LicenseManagement.IsCapabilityActivated(packName, productId)) return ApiResponse.Error($"'{packName}' capability trial is already active.");
                ComputedLicenseDetails.StartCapabilityTrial(productId, packName);
                if (!LicenseManagement.IsCapabilityActivated(packName, productId)) return ApiResponse.Error($"Unable to start the '{packName}' capability trial. Please try again.");
                return ApiResponse.Success("Capability trial started successfully.");
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Failed to start the '{packName}' capability trial.");
                return ApiResponse.Error("Failed to start the capability trial.");
            }
        }

        /// <summary>
        /// Recompute the licensed product items without restart
        /// </summary>
        /// <returns>Status report</returns>
        [AcceptVerbs("GET")]
        [Route("recomputeLicenseItems")]
        public Object RecomputeLicensedProductItems(int serviceId, bool clearCache = false, bool reloadLhs = false)
        {
            ApiResponse response;
            try
            {
                // Clearing the cached "Global-Product-Items" and reinitializing product and model
                // items must come first. Otherwise the pack mapping and license update below would
                // run on the old item lists.
                if (clearCache)
                {
                    CacheManager.Delete("Global-Product-Items", true);
                    GlobalProductItems.Initialize(true);
                    GlobalModelItems.Initialize(true);
                }
                // Items are mapped to packs before the product items are filtered by the active
                // license, because the filtering for serviceId relies on that mapping.
                LicenseManagement.StoreAvailableItemsByPack();
                GlobalProductItems.UpdateAllProductItemsByActiveLicense(serviceId);
                if (reloadLhs)
                {
                    // The report board is recomputed only on request and only after the item lists
                    // have been updated for the same serviceId.
                    ReportBoard.RecomputeLicenseFor(serviceId);
                }
                response = new ApiResponse("Success", "Product Licensed Items recomputed successfully!");
            }
            catch (Exception e)
            {
                Log.Error("Error occurred while recomputing Product Licensed Items");
                Log.Exception(e);
                response = new ApiResponse("Error", "Error occurred while recomputing Product Licensed Items");
            }

            return response;
        }

        [AcceptVerbs("GET")]
        [Route("getProductTrialConfig")]
        public Object GetProductTrialConfig()
        {
            // Returns the trialConfig currently held in ProductSettings without reloading it.
            return ProductSettings.Get().trialConfig;
        }

        /// <summary>
        /// Refreshes the license for one application and returns its per-product computed details.
        /// Refresh runs before GetByProduct, so the data returned reflects the new check.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("verifyProductExpiry")]
        public Object VerifyProductExpiry(string appName)
        {
            ApiResponse response;
            try
            {
                // Both product name constants are accepted for the same application. The Office365
                // name is translated to the O365 form used by ComputedLicenseDetails, and every
                // other name passes through unchanged.
                appName = appName == ProductNameConstants.ProductNameOffice365 ? ProductNameConstants.ProductNameO365 : appName;
                ComputedLicenseDetails.Refresh(false, appName);
                response = new ApiResponse("Success", "VerifyProductExpiry done ", ComputedLicenseDetails.GetByProduct(appName));
            }
            catch (Exception e)
            {
                Log.Exception(e);
                response = new ApiResponse("Error", "Error on VerifyProductExpiry");
            }

            return response;
        }

        /// <summary>
        /// Fetches data preserved on the host for a URL id. A reply is parsed into the host's own
        /// ApiResponse. No reply is reported as SUCCESS_CODE with null data, so callers cannot tell
        /// a missing id from an unreachable host. A reply that fails to parse goes to the catch
        /// block and returns ERROR_CODE.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("GetPreservedDataForUrlId")]
        public Object GetPreservedDataForUrlId(string id)
        {
            try
            {
                var results = HttpUtil.Get(WebSiteLink.licenseHost + "api/DataPreserver/v1/get", new Dictionary<string, string>
                {
                    { "id", id }
                });
                Log.Enabled(" details from website activate license " + results.ToJsonString());

                if (results != null)
                {
                    return results.DeserializeFromJson<ApiResponse>();

                }
                else
                {
                    return new ApiResponse(ApiResponse.SUCCESS_CODE, "Success but this urlId is not returned value", null);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return new ApiResponse(ApiResponse.ERROR_CODE, "Error occurred", null);

            }

        }

        /// <summary>
        /// Accepts GET or POST. It returns the host's payment settings parsed as an ApiResponse, an
        /// error response when no reply arrives, and a different error response when parsing or the
        /// call throws.
        /// </summary>
        [AcceptVerbs("GET", "POST")]
        [Route("getPaypalSettings")]
        public Object GetPaypalSettings()
        {
            try
            {
                var response = HttpUtil.Get(WebSiteLink.licenseHost + "api/license/update/v2/getPaypalSettings",null);
                if(response != null)
                {
                    return response.DeserializeFromJson<ApiResponse>();
                }
                else
                {
                    return new ApiResponse(ApiResponse.ERROR_CODE, "Website not is not reachable to get paypal settings", null);

                }

            }
            catch(Exception ex)
            {
                Log.Exception(ex);
                return new ApiResponse(ApiResponse.ERROR_CODE, "Error occurred in retrieving paypal settings", null);
            }
        }




        /// <summary>
        /// Asks the host to change the licensee name on an order. installationId is taken from
        /// ProductSettings, not from the request. Any reply, including one that reports failure, is
        /// returned as parsed and triggers FetchAndCompute(true), so the local license is rebuilt
        /// even when the host refused the change.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("changeLicensedTo")]
        public ApiResponse ChangeLicensedTo(string orderId, string requestedName)
        {
            ApiResponse response;
            var PP = ProductSettings.Get();
            var getResult = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/website/changeLicensedTo", new Dictionary<string, string>
            {
                {"orderId",orderId },
                {"requestedName",requestedName },
                {"installationId", PP.installationId }

            });
            Log.Enabled(" Licensed To change status " + getResult);

            if (getResult != null)
            {
                var results = JsonConvert.DeserializeObject<ApiResponse>(getResult);
                response = results;
                ComputedLicenseDetails.FetchAndCompute(true);
            }
            else
            {
                response = new ApiResponse(ApiResponse.ERROR_CODE, "Failed to change licensee name. Please contact support@vendor.example for assistance.");

            }
            return response;
        }



        /// <summary>
        /// Exceptions are logged and swallowed, so the caller receives null both when the call
        /// fails and when the host returns nothing.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("getSellerCompanyName")]
        public Object GetSellerCompanyName()
        {
            Object result = null;
            try
            {
                result = HttpUtil.Get(WebSiteLink.licenseHost + "api/license/website/getSellerCompanyName");

            }
            catch (Exception e)
            {

                Log.Exception(e, "error occured while processing");
            }
            return result;



        }

        /// <summary>
        /// A null reply makes JsonConvert.DeserializeObject throw ArgumentNullException. That
        /// exception is caught along with every other failure, and the method returns null.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("getBankDetails")]
        public Object GetBankDetails()
        {

            try
            {

                var response = HttpUtil.Get(WebSiteLink.licenseHost + "api/license/website/getBankDetails");
                return JsonConvert.DeserializeObject<Dictionary<String, Object>>(response);

            }
            catch (Exception e)
            {

                Log.Exception(e, "error to get the bankDetails");
                return null;
            }

        }

        /// <summary>
        /// When the reply is null or empty, or anything throws, the same fallback is returned:
        /// quote download disabled, a threshold of 0 and no payment gateway. The client therefore
        /// always gets the three keys it expects.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("getQuoteDownloadOption")]

        public Dictionary<string, Object> GetQuoteDownloadOption()
        {
            try
            {
                var response = HttpUtil.Get(WebSiteLink.licenseHost + "api/license/website/getQuoteDownloadOption");

                if (response.IsNullOrEmpty())
                {
                    return new Dictionary<string, Object> {
                    { "quoteDownloadOptionEnabled" , false },
                    { "thresholdAmount", 0 },
                    { "stripePaymentGateWayEnabled", false }
                };
                }


                return JsonConvert.DeserializeObject<Dictionary<string, Object>>(response);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "unknown error occured while processing");
                return new Dictionary<string, Object> {
                    { "quoteDownloadOptionEnabled" , false },
                    { "thresholdAmount",0},
                    {"stripePaymentGateWayEnabled", false }
                };
            }


        }

        /// <summary>
        /// Returns the checkout URL text exactly as the host sends it. Logging happens before the
        /// return, and exceptions produce null.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("GetCheckoutUrl")]

        public String GetCheckoutUrl(string purchaseOrderId, string gateWay, string landingPage = "")
        {
            try
            {

                var response = HttpUtil.Get(WebSiteLink.licenseHost + "api/license/website/GetCheckoutUrl", new Dictionary<string, string>
                {
                    {"purchaseOrderId", purchaseOrderId },
                    {"gateWay",gateWay },
                    { "landingPage", landingPage }
                });
                Log.Info("check out url from website --- " + response);

                return response;

            }
            catch (Exception e)
            {
                Log.Exception(e, "exception occured while processing");
                return null;

            }

        }

        /// <summary>
        /// Returns a JSON string rather than an object. "details" holds the host's v2/info reply
        /// parsed as LicenseDetails. "freeUpgradeInfo" is added from the cache only when requested.
        /// On failure, whatever was added before the exception is serialized, possibly nothing.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("getLicenseDetails")]

        public String GetLicenseDetails(bool getUpgradeUnits = false)
        {
            var licenseResult = new Dictionary<string, object>();
            try
            {
                var PP = ProductSettings.Get();

                var licensedetails = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/website/v2/info", new Dictionary<string, string>
                 {
                    {"installationId",PP.installationId}

                 });

                var licenseData = licensedetails.DeserializeFromJson<LicenseDetails>();
                licenseResult.Add("details", licenseData);
                if (getUpgradeUnits)
                {
                    licenseResult.Add("freeUpgradeInfo", CacheManager.Get(FreeUpgradeInfo.freeUpgradeInfoCacheKey));
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);

            }

            return licenseResult.ToJsonString();
        }

        /// <summary>
        /// Sends the free-upgrade conversion to the host. The response is built from the reply
        /// first. Then, only when the reply is exactly "true", local free-upgrade state is marked
        /// as done.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("convertAndFreeUpgrade")]
        public Object LicenseConvertAndFreeUpgrade(string installationId, string purchaseUnits, string mailTo)
        {
            ApiResponse response;
            var result = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/update/v3/convertAndUpgrade", new Dictionary<string, string>
            {
               
                {"installationId",installationId},
                {"purchaseUnits",purchaseUnits},
                { "mailTo",mailTo}

            });
            Log.Info("License details " + result.ToJsonString());
            if (result != null)
            {
                response = new ApiResponse("Success", "Purchase Units updated in LicenseDetails", result);
            }
            else
            {
                response = new ApiResponse("Error", "Could not update license details, due to no network connection ", result);
            }
            if (result == "true")
            {
                // FreeUpgradeInfo is marked as upgraded and stored again before the license
                // details reload. Setting needRecompute makes ComputedLicenseDetails rebuild later
                // instead of recomputing here.
                FreeUpgradeInfo info = FreeUpgradeInfo.Get();
                info.isUpgraded = true;
                FreeUpgradeInfo.Set(info, true);
                GlobalLicenseDetails.LoadLicenseDetails(false);
                ComputedLicenseDetails.needRecompute = true;
                Log.Info("Free Mgmt upgrade done and cache updated!");
            }
            return response;
        }

        [AcceptVerbs("POST", "OPTIONS")]
        [Route("getEditions")]
        public Object GetLicenseEditions(int productId)
        {
            // The edition list is returned as the raw host reply. A null reply reaches the client
            // as null.
            var response = HttpUtil.Post(WebSiteLink.licenseHost + "api/license/website/v3/getEditions", new Dictionary<string, string> { 
            { "productId", productId.ToString()} }
            );
            return response;


        }

        [AcceptVerbs("GET")]
        [Route("getProductItem")]
        public String GetProductItem(string key)
        {
            // Not-found is signalled by an empty string instead of null, so the client can check
            // the text length alone.
            var licensedItem = LicenseManagement.GetReportItem(key);

            return (licensedItem != null) ? licensedItem.ToJsonString() : string.Empty;

        }

        /// <summary>
        /// Looks up several report items of one type. Duplicate keys in the body collapse into a
        /// single entry, and a key that has no item maps to null. An empty list returns null
        /// instead of an empty JSON object.
        /// </summary>
        [AcceptVerbs("GET", "POST")]
        [Route("getProductItemLists")]
        public Object GetProductItemLists(int type, [FromBody] List<int> data)
        {
            Dictionary<int, ProductItem> dataList = new Dictionary<int, ProductItem>();
            foreach (var key in data)
            {
                dataList[key] = LicenseManagement.GetReportItem(type, key);
            }
            if (dataList.Count > 0)
            {
                return dataList.ToJsonString();
            }
            return null;
        }

        /// <summary>
        /// data is read dynamically for its to and id members. A missing member, or any exception
        /// from the call, is logged and returns false instead of the host's reply text.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("sendMailFromSupport")]
        public Object SendMailFromSupport(dynamic data)
        {
            try
            {
                var licenseHost = WebSiteLink.licenseHost + "api/license/website/sendMailFromSupport";

                string result;
                Dictionary<string, string> licensePostData = new Dictionary<string, string>();
                licensePostData.Add("mailTo", data.to.ToString());
                licensePostData.Add("id", data.id.ToString());
                result = HttpUtil.Post(licenseHost, licensePostData, null);
                return result;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        [AcceptVerbs("GET")]
        [Route("getProductFeatures")]
        public Object GetGlobalFeaturesInApp()
        {
            // GetValueOrDefault returns null when the active app has no entry in
            // GlobalFeaturesByProduct.
            var globalFeaturesInApp = GlobalFeaturePacks.GlobalFeaturesByProduct.GetValueOrDefault(GlobalProductItems.GetActiveAppId());
            return globalFeaturesInApp;
        }
        /// <summary>
        /// Starts free trials for the chosen packs of the O365 product. data must contain
        /// "packsSelected", mapping pack names to counts, and "trialInfo". Each is round-tripped
        /// through JSON into its typed form. An already activated trialInfo is rejected with code
        /// 2. Null data, an empty pack selection or any exception fall through to the final error
        /// response.
        /// </summary>
        [AcceptVerbs("POST", "OPTIONS")]
        [Route("activateFreeTrial")]
        public Object ActivateFreeTrial(Dictionary<string, Object> data)
        {
            Log.Info("Started");
            try
            {
                if (data != null)
                {
                    var packsSelected = data["packsSelected"].ToJsonString().DeserializeFromJson<Dictionary<string, int>>();
                    var trialInfo = data["trialInfo"].ToJsonString().DeserializeFromJson<FreeTrialActivationInfo>();
                    bool isTrialStarted = false;
                    if (trialInfo.isActivated)
                    {
                        return new ApiResponse(2, "Free Trial is Already activated for this installation!", null);
                    }
                    foreach (var pack in packsSelected)
                    {
                        // A pack name that is not in the O365 license components throws
                        // KeyNotFoundException. Packs before it in the loop will already have
                        // started their trials when that happens.
                        LicenseComponent lc = ComputedLicenseDetails.Get().LCsByProduct[ProductNameConstants.ProductNameO365][pack.Key];
                        lc.StartTrialV2(true, pack.Value, trialInfo.trialDays);
                        isTrialStarted = true;
                    }
                    if (isTrialStarted)
                    {
                        // The activation flag is cached only after at least one pack has started.
                        // The stored trialInfo is what later requests send back, and they are
                        // rejected once it is marked activated.
                        trialInfo.isActivated = true;
                        CacheManager.Put("v6000-Free-Trail-Activation-Info", trialInfo, true);
                        Log.Info("updated cache, return resp!");
                        return new ApiResponse(ApiResponse.SUCCESS_CODE, "Trial Started Successfully");

                    }

                }
                else Log.Info("extension data is null here!");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return new ApiResponse(ApiResponse.ERROR_CODE, "Failure in {0} trial start");
        }

        [AcceptVerbs("GET")]
        [Route("getAllProductFeatures")]
        public Object GetGlobalFeatures(bool getAllFeatures = false)
        {
            // Returns either every feature from the configuration or the per-product feature map.
            // These are the cached holders as they are, not copies filtered for the active app.
            if (getAllFeatures)
                return GlobalFeaturePacks.AllFeaturesFromConfig;
            else
                return GlobalFeaturePacks.GlobalFeaturesByProduct;
        }

        [AcceptVerbs("GET")]
        [Route("getAddonInfoCards")]
        public Object GetAddonInfoCards()
        {
            // Serves the cached add-on info cards from AddonInfoCardsConfig without reloading
            // them.
            var addonInfoCards = AddonInfoCardsConfig.AddOnInfoCardsCache;
            return addonInfoCards;
        }

        [AcceptVerbs("GET")]
        [Route("reloadEditionPacks")]
        public Object ReloadEditionPacks(bool reloadFeaturePacks = false, bool FromCloudDB = false)
        {
            ApiResponse response;
            try
            {
                // Edition packs are reloaded before feature packs, which are initialized only when
                // requested. If the feature reload throws, the edition packs stay reloaded, but
                // the response reports an error.
                GlobalEditionPacks.ClearAndReloadPacks(FromCloudDB);
                response = new ApiResponse("Success", "License Edition Packs recomputed successfully!");
                if (reloadFeaturePacks)
                {
                    GlobalFeaturePacks.Initialize(true);
                    response.text = "License Edition Packs & Features recomputed successfully!";
                }
            }
            catch (Exception e)
            {
                Log.Error("Error occurred while recomputing License Edition Packs");
                Log.Exception(e);
                response = new ApiResponse("Error", "Error occurred while recomputing License Edition Packs");
            }

            return response;
        }

        [AcceptVerbs("GET")]
        [Route("refreshLicenseVersion")]
        public bool RefreshLicenseVersion()
        {
            // Always returns true. Any exception from the refresh propagates to the framework
            // instead of being turned into false.
            Zalmevan.ProductCore.Essentials.ProductAutoUpdate.LatestLicenseVersionHandler.RefreshLicensingInfo();
            return true;
        }
        [AcceptVerbs("GET")]
        [Route("refreshAutoTrialInfo")]
        public bool RefreshAutoTrialInfo(string packName)
        {
            try
            {
                // The pack is looked up under the app name of the current or default installation
                // product. A missing app or pack throws, which is logged and returns false.
                var productId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
                var appName = GlobalProductItems.GetAppName(productId);
                LicenseComponent lc = ComputedLicenseDetails.Get().LCsByProduct[appName][packName];
                lc.clearAutoTrialActivationInfo();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            return true;
        }
        [AcceptVerbs("GET")]
        [Route("getAddonPricingSlab")]
        public Object GetAddonPricingSlab()
        {
            // Pricing slabs are parsed as a map from slab name to TokenPricingComponent. A null
            // reply returns null, and a reply that fails to parse throws from this method.
            var response = HttpUtil.Get(WebSiteLink.licenseHost + "api/license/website/getAddonPricingSlab");
            return response != null ? response.DeserializeFromJson<Dictionary<string, TokenPricingComponent>>() : null;
        }



    }
}
