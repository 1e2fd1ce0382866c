/*
 * Manages administrator accounts: enabling or disabling them, creating, deleting and emailing
 * invitations. Every action first requires ProfileManagement.IsSuperAdmin, then reads the acting
 * admin's id from the authentication cookie and works on accounts through AccountManagement or
 * ProfileManagement. Results come back as ApiResponse objects holding a status word and a message,
 * and expected failures are reported in that body rather than as HTTP error codes. Every action
 * also records Tracker app events. Audit entries are keyed by the acting admin's id.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Http;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Configurations.Entities;
using System.Threading.Tasks;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Essentials.License;
using System.Net.Http;
using Zalmevan.Office365.Operations.Management;
using ProfileManagement = Zalmevan.Office365.Operations.Management.ProfileManagement;
using Newtonsoft.Json.Linq;
using Zalmevan.Configurations.Enums;
using Nito.AsyncEx;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;

namespace Zalmevan.Office365.Controllers
{
    [RoutePrefix("office365/profile")]
    public class ProfileController : System.Web.Http.ApiController
    {
        /// <summary>
        /// Checks run in a fixed order, and the first one that applies decides the response:
        /// missing account, expired trial or licensed pack when enabling, the admin limit when
        /// enabling, then a change to one's own account. The status is saved only when none of
        /// these applies. Disabling skips all license checks. This action has no try/catch, so
        /// exceptions reach Web API.
        /// </summary>
        [AcceptVerbs("GET"), Route("account/updateStatus")]
        public ApiResponse updateStatus(long id, bool status)
        {
            // The event is recorded before the permission check, so rejected attempts are counted
            // as well.
            Tracker.UpdateAppEvent("AdminMgmt", "updateAccountStatus");
            LogUtil.InfoWriter(Zalmevan.Common.Utils.Logger.Util, $"Update account  id {id} to  Status {status}");
            ApiResponse response;
            if (!ProfileManagement.IsSuperAdmin())
            {
                // The message is chosen by the requested status, so a rejected enable and a
                // rejected disable read differently.
                response = status ? new ApiResponse("Error", "Only SuperAdmin can enable an account.") : new ApiResponse("Error", "Only SuperAdmin can disbale an account.");
                Tracker.UpdateAppEvent("AdminMgmt-Error", "Enable/Disable - " + response.text);
                return response;
            }

            // The cookie id identifies the acting admin and is compared with the target id further
            // down.
            long adminId = AppAuthenticator.GetValueFromCookie<long>("id");
            var account = AccountManagement.GetTechnicianById(id);
            int currentEnabledCount = AccountManagement.EnabledAccountsCount();
            int allowedAccountCount = ProfileManagement.AllowedAccountCount();
            var licenserDetails = ComputedLicenseDetails.Get();
            if (account == null)
            {
                LogUtil.ErrorWriter(Zalmevan.Common.Utils.Logger.Util, $" There is not matching accounts for the requested id {id} in updateAccountStatus");
                response = new ApiResponse("Error", "Administrator does not exists !");
            }
            else if (status && licenserDetails.isExpired && licenserDetails.activeLicensePack.isTrial)
            {
                response = new ApiResponse("Error", "Purchase admin pack to have more than one administrator.", account);
            }
            else if (status && licenserDetails.isExpired && licenserDetails.activeLicensePack.isLicensed)
            {
                response = new ApiResponse("Error", "Purchase admin pack to have more than one administrator.", account);
            }
            else if (status && (currentEnabledCount + 1) > allowedAccountCount)
            {
                LogUtil.InfoWriter(Zalmevan.Common.Utils.Logger.Util, $" Update account status - License Exceeded enabledAccountCount={currentEnabledCount} and allowedProfieCount {allowedAccountCount}");
                response = new ApiResponse("Error", string.Format("Upgrade admin pack to have more than {0} administrators.", allowedAccountCount));
                Tracker.UpdateAppEvent("AdminMgmt", "Enable - License exceeded");
            }
            else if (adminId == id)
            {
                LogUtil.InfoWriter(Zalmevan.Common.Utils.Logger.Util, $" Login Id from cookie {adminId} and account to be enabled/disabled {id}");
                response = new ApiResponse("Error", " You can't enable/disable your own account");
                Tracker.UpdateAppEvent("AdminMgmt", "Enable/Disable - Own account");
            }
            else
            {
                // The new status is set on the fetched object before saving. If the save fails,
                // the object returned in the error response still carries the requested status.
                account.accountStatus = status;
                if (AccountManagement.UpdateTechnician(account))
                {
                    var datas = new Dictionary<string, object> { { "accounts", account } };
                    string res = status ? "enabled" : "disabled";
                    response = new ApiResponse("Success", string.Format("{0} {1} successfully", account.loginName, res), datas);
                    Tracker.UpdateAppEvent("AdminMgmt", res);
                    ActionName actionName = status ? ActionName.enable : ActionName.disable;
                    // An audit entry is written only when the save succeeds.
                    AccountAuditTracker.AddAccountAuditTrack(adminId, ModulesEnum.AccountProfileManagement, SubModulesEnum.account, actionName, account);

                }
                else
                {
                    response = new ApiResponse("Error", "Error occurred ", account);
                    Tracker.UpdateAppEvent("AdminMgmt", "Enable/disable error");
                }
            }
            return response;
        }

        /// <summary>
        /// Fills the new account's added-by fields from the acting admin and stores it through
        /// ProfileManagement.AddNew. It then starts the admin-pack trial if no trial start date has
        /// been stored yet. Every exception inside the try, including a missing admin record,
        /// becomes an error response.
        /// </summary>
        [AcceptVerbs("POST"), Route("account/create")]
        public object create(Zalmevan.ProductCore.Authentication.Account account)
        {

            ApiResponse response;
            try
            {
                if (!ProfileManagement.IsSuperAdmin())
                {
                    response = new ApiResponse("Error", "Only SuperAdmin can create an account.");
                    Tracker.UpdateAppEvent("AdminMgmt", $"Error -{response.text}");
                    return response;
                }

                long adminId = AppAuthenticator.GetValueFromCookie<long>("id");
                var admin = AccountManagement.GetTechnicianById(adminId);
                // The object id and display name are copied from the acting admin's own added-by
                // fields, while addedByAccountId is set to the admin's own id. If the admin lookup
                // returns null, these lines throw and the catch answers.
                account.addedByObjectId = admin.addedByObjectId;
                account.addedByDisplayName = admin.addedByDisplayName;
                account.addedByAccountId = admin.id;
                // AddNew's response is returned unchanged. The trial start and the audit entry
                // below run whatever that response says.
                response = ProfileManagement.AddNew(account);
                ProductSettings productSettings = ProductSettings.Get();
                // A default DateTime means no trial has started. Setting it once here makes later
                // creations skip this block.
                if (productSettings.trialStartDate == new DateTime())
                {
                    productSettings.trialStartDate = DateTime.UtcNow;
                    ProductSettings.Set(productSettings);
                    // License details are recomputed after the start date is stored, so they
                    // reflect the trial that just began.
                    ComputedLicenseDetails.FetchAndCompute();
                    LogUtil.InfoWriter(Zalmevan.Common.Utils.Logger.Util, $" TRIAL for AdminPack activated start date {productSettings.trialStartDate} ");
                    // The call is started without waiting. Its result and any exception it raises
                    // are never observed, and the catch below does not see them.
                    _ = Task.Run(() => HttpUtil.Get(
                                WebSiteLink.installationLogUrl + "setTrialStartDate",
                                new Dictionary<string, string> { { "id", Tracker.installationId } }));
                }
                Tracker.UpdateAppEvent("Accounts", "Create");
                AccountAuditTracker.AddAccountAuditTrack(adminId, ModulesEnum.AccountProfileManagement, SubModulesEnum.account, ActionName.create, account);
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Zalmevan.Common.Utils.Logger.Util, ex, " Error occurred in account add method. it should be related to activating admin pack");
                response = new ApiResponse("Error", $"Error occurred - {ex.Message}");
                Tracker.UpdateAppEvent("AdminMgmt-Error", $"Create - {ex.Message} ");
            }
            return response;
        }

        /// <summary>
        /// The own-account check runs before the existence check, so deleting one's own id always
        /// returns the own-account message. A missing account is reported as already deleted.
        /// </summary>
        [AcceptVerbs("POST"), Route("account/delete/{id}")]
        public ApiResponse delete(long id)
        {
            ApiResponse response;
            try
            {
                if (!ProfileManagement.IsSuperAdmin())
                {
                    response = new ApiResponse("Error", "Only SuperAdmin can delete an account.");
                    Tracker.UpdateAppEvent("AdminMgmt", $"Error -{response.text}");
                    return response;
                }
                long adminId = AppAuthenticator.GetValueFromCookie<long>("id");
                var account = AccountManagement.GetTechnicianById(id);
                if (adminId == id)
                {
                    LogUtil.InfoWriter(Zalmevan.Common.Utils.Logger.Util, $" Login Id from cookie {adminId} and account to be deleted {id}");
                    response = new ApiResponse("Error", " You can't delete your own account");
                    Tracker.UpdateAppEvent("AdminMgmt", "Delete - Own account");
                }
                else if (account != null)
                {
                    // A false result from Delete is turned into an exception, so the catch below
                    // produces the error response.
                    if (!ProfileManagement.Delete(id)) throw new InvalidOperationException("The account was not deleted.");
                    Tracker.UpdateAppEvent("Accounts", "Delete");
                    response = new ApiResponse("Success", "removed successfully", id);
                    Tracker.UpdateAppEvent("AdminMgmt", "Delete");
                    AccountAuditTracker.AddAccountAuditTrack(adminId, ModulesEnum.AccountProfileManagement, SubModulesEnum.account, ActionName.delete, account);
                }
                else
                {
                    response = new ApiResponse("Error", "already deleted.");
                    Tracker.UpdateAppEvent("AdminMgmt", "Error Delete - already deleted");
                }
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Zalmevan.Common.Utils.Logger.Util, ex);
                response = new ApiResponse("Error", $"Error while removing administrator. {ex.Message}");
                Tracker.UpdateAppEvent("AdminMgmt-Error", $"Delete {ex.Message}");
            }
            // The id is logged on every path except the early return for non-super-admins.
            LogUtil.InfoWriter(Zalmevan.Common.Utils.Logger.Util, " AccountId " + id);
            return response;
        }



        /// <summary>
        /// Emails an HTML invitation to the account with the given id and, when the send succeeds,
        /// stores objectId on the account and marks it as invited. A malformed objectId makes
        /// Guid.Parse throw before any mail is built, and the catch turns that into an error
        /// response.
        /// </summary>
        [AcceptVerbs("GET"), Route("account/sendInvite")]
        public ApiResponse sendInvite(long id, string objectId)
        {
            LogUtil.InfoWriter(Zalmevan.Common.Utils.Logger.Util, $"sendInvite id {id} Guid {objectId}");
            ApiResponse response;
            try
            {
                if (!ProfileManagement.IsSuperAdmin())
                {
                    response = new ApiResponse("Error", "Only SuperAdmin can invite an account.");
                    Tracker.UpdateAppEvent("AdminMgmt", $"Error -{response.text}");
                    return response;
                }
                var account = AccountManagement.GetTechnicianById(id);

                long loginid = AppAuthenticator.GetValueFromCookie<long>("id");
                // loginAccount is dereferenced further down without a null check. A missing login
                // record throws there, and the catch handles it.
                var loginAccount = AccountManagement.GetTechnicianById(loginid);
                if (account == null)
                {
                    LogUtil.ErrorWriter(Zalmevan.Common.Utils.Logger.Util, $" There is not matching accounts for the requested id {id} in sendInvite");
                    response = new ApiResponse("Error", "Administrator does not exists");
                    Tracker.UpdateAppEvent("AdminMgmt-Error", "Invite- Administrator does not exists");
                }
                else
                {
                    // The id is parsed here, before any mail is sent, so an invalid value stops
                    // the invitation early.
                    Guid objectGuid = Guid.Parse(objectId);
                    string email = account.mail;
                    string To = account.displayName;
                    string from = loginAccount.displayName;
                    // When the acting admin has no mail address, the login name is used as the
                    // reply address shown in the mail.
                    string fromemail = loginAccount.mail != null ? loginAccount.mail : loginAccount.loginName;
                    string subject = "Invitation to access ZalmeVan Office 365 reporter tool";
                    string link = ProductInfo.GetApplicationEndpoint();
                    string hostname = Environment.MachineName;
                    string message = $@"You have given administrator access for 'ZalmeVan Office 365 Reporter'. You can login to the product by clicking <a target=""_blank"" href=""{link}""> this link</a> or you can enter the URL <a target=""_blank"" href=""{link}"">{link} </a> in your browser address bar.";

                    // These values fill CSS display properties in the template: block shows a
                    // section and none hides it. Only the invitation message and the network note
                    // are shown, while the license sections stay hidden with empty placeholders.
                    var invitationTemplate = "block";
                    var inviteBody = "";

                    var licenseTemplate = "none";
                    var orderId = "";
                    var remainder = "none";
                    var toLicenser = "none";
                    var toLicenser_fresh = "none";
                    var validity = "";
                    var validityExpired = 0;
                    var validityNote = "";
                    var supportMail = "block";

                    // The interpolated string substitutes every placeholder once, at this point.
                    // The doubled quotes in the verbatim string produce the quote marks in the
                    // HTML attributes.
                    string mailHtmlBodyTemplate = $@"<table align=""center"" border=""0"" cellpadding=""0"" cellspacing=""0"" style=""background-color: rgb(240,240,240);""> <tbody> <tr> <td> <div style=""width: 800.0px;border: 1.0px solid rgb(240,240,240);""> <div style=""background-color: rgb(240,240,240);padding: 33.0px;width: 731.0px;""> <table border=""0"" cellpadding=""0"" cellspacing=""0"" style=""width: 731.0px;border-bottom: 4.0px solid rgb(223,223,223);"" width=""731px""> <tbody> <tr> <td> <div style=""background-color: rgb(255,255,255);padding: 22.0px 31.0px 27.0px;width: 669.0px;""> <div style=""margin: 15.0px 0 2.0px;color: gray;font-size: 16px;""> Hello {To}, </div> <div style=""margin: 15.0px 0 20px;color: gray;font-size: 14px;display:{invitationTemplate}""> {message} </div> <div style=""margin: 15.0px 0 20px;color: gray;font-size: 14px;display:{licenseTemplate}""> {inviteBody} </div> <div style=""margin: 15.0px 0 20px;color: gray;font-size: 14px;display:{remainder}""> {orderId} </div> <div style=""padding-bottom: 10px;font-size: 15px;display:{toLicenser}""> <table align=""center""> <tbody> <tr style=""color: gray;""> <td style=""color: 	rgba(0, 150, 136, 0.89)"">Order ID</td> <td>:</td> <td>&nbsp;<b>{validity}</b></td> </tr> <tr style=""color: gray;margin: 10.0px 0 2.0px""> <td style=""color: rgba(0, 150, 136, 0.89)"">Admin Pack</td> <td>:</td> <td>&nbsp;<b>{validityExpired}</b> Admins</td> </tr> <tr style=""color: gray;margin: 10.0px 0 2.0px""> <td style=""color: rgba(0, 150, 136, 0.89)"">License Validity</td> <td>:</td> <td>&nbsp;<b>1 Year</b> (Expires on {validityNote})</td> </tr> </tbody> </table> </div> <div style=""padding: 12px;border:1px  solid lightgray;border-style: dashed;margin-top: 5px;display:{toLicenser_fresh}""> <div style=""margin: 0.0px 0 0.0px 10px;color:gray;font-style:bold;font-size: 16px;padding-top: 5px""> Steps to activate the license: </div> <ul style=""color: gray;font-size: 12px""> <li style=""margin: 10.0px 0 2.0px;"">Login to ZalmeVan Office 365 Reporter.</li> <li style=""margin: 10.0px 0 2.0px;"">Expand the <b>'Settings'</b> from the left navigation bar and select <b>'License'</b>. </li> <li style=""margin: 10.0px 0 2.0px;"">In the license details page, click the <b> [Have an Order-ID?]</b> link. Now the popup will ask for an order-id.</li> <li style=""margin: 10.0px 0 2.0px;"">Copy and paste the order-id in the text box and press the activate button. </li> <li style=""margin: 10.0px 0 2.0px;"">Now ZalmeVan will validate the order-id and activate the product license</li> </ul> <div style=""margin: 15.0px 0 20px;color: gray;font-size: 14px;display:block""> If you have any doubts or issues in activating the license you can contact our free support by emailing {fromemail}</div> </div> <div style=""padding: 12px;border:1px  solid lightgray;border-style: dashed;margin-top: 5px; display:{supportMail}""> <div style=""margin: 0.0px 0 0.0px 10px;color:gray;font-style:bold;font-size: 16px;padding-top: 5px""> Note: </div> <ul style=""color: gray;font-size: 12px""> <li style=""margin: 10.0px 0 2.0px;"">To access the product you need to be on the same network as in {hostname} machine.</li> <li style=""margin: 10.0px 0 2.0px;"">Make sure that the machine {hostname}'s firewall doesn't block incoming HTTP requests. </li> </ul> </div> <div style=""margin: 5.0px 0 5.0px;padding-top:0px""> <div> <table style=""width: 100.0%;""> <tbody> <tr> <td> <div style=""color: rgb(130,130,130);font-size: 13.0px;padding: 25.0px 0 2.0px;""> Regards, </div> <div style=""color: rgb(130,130,130);font-size: 13.0px;padding-top: 3.0px;""> {from} </div> <div style=""color: rgb(130,130,130);font-size: 13.0px;padding-top: 3.0px;""> {fromemail} </div> </td> </tr> </tbody> </table> </div> </div> </div> </td> </tr> </tbody> </table> </div> </div> </td> </tr> </tbody> </table>";

                    // The invitation goes out from the product mail account; only a Sent status
                    // counts as success.
                    if (MailOperations.SendMail(MailType.Product, new List<string> { email }, subject, mailHtmlBodyTemplate)?.IsSuccessfullExecution == true)
                    {
                        // objectId is stored on the account only after the mail succeeds, so a
                        // failed send leaves the stored account unchanged.
                        account.id = id;
                        account.objectId = objectGuid;
                        // The previous flag is captured before it is set, so the event tells a
                        // first invitation apart from a repeat one.
                        bool isReinvited = account.isInvited;
                        account.isInvited = true;
                        // The return value is not checked, so the success response depends only on
                        // the mail send.
                        AccountManagement.UpdateTechnician(account);
                        var datas = new Dictionary<string, object> { { "accounts", account } };
                        response = new ApiResponse("Success", string.Format("Invitation mail has been sent to {0}.", account.loginName), datas);
                        Tracker.UpdateAppEvent("AdminMgmt", isReinvited ? "Reinvite" : "invite");
                    }
                    else
                    {
                        var datas = new Dictionary<string, object> { { "accounts", account } };
                        response = new ApiResponse("Error", String.Format("Invitation mail has not been sent to {0}.", account.loginName), datas);
                        // isInvited is unchanged on this path, so the event reflects whether an
                        // earlier invitation existed.
                        Tracker.UpdateAppEvent("AdminMgmt-Error", account.isInvited ? "Reinvite" : "invite");
                    }
                    // An audit entry is written whether the mail succeeded or failed.
                    AccountAuditTracker.AddAccountAuditTrack(loginid, ModulesEnum.AccountProfileManagement, SubModulesEnum.account, ActionName.invite, account);


                }
            }
            catch (Exception ex)
            {
                LogUtil.ExceptionWriter(Zalmevan.Common.Utils.Logger.Util, ex);
                response = new ApiResponse("Error", $"Error occurred while inviting Administrators {ex.Message}");
                Tracker.UpdateAppEvent("AdminMgmt-Error", $"Invite {ex.Message} ");
            }
            return response;
        }
    }
}
