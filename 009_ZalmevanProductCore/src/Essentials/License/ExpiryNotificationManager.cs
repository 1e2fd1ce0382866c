/*
 * Collects license-expiry notices for each product and account while license changes are applied,
 * then turns them into intimation mails for super admins and for individual admins. Profile and
 * module code registers macro builders and per-module report rules once. Entries are recorded
 * through the two Add methods into the static superAdmins and admins maps, whose outer key is read
 * as a microservice id. For each changed product, Execute runs PrepareMailNotifyData for every
 * configuration profile that overrides ValidateLicenseMask, then builds one super admin mail and
 * one mail per admin. Each mail feeds the matching entries through the registered macros, attaches
 * a report when a list is long, and queues a one-time ScheduledReportJob. Both maps are shared
 * static state and are emptied in Execute's finally block, so whatever was collected for a run is
 * dropped when it ends.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.EmailHandler.Notify;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using Zalmevan.ProductCore.MicroserviceManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static Zalmevan.ProductCore.Essentials.Notification.Config.Notify;
using static Zalmevan.ProductCore.Essentials.License.LicenseManagement;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Delegation;

namespace Zalmevan.ProductCore.Essentials.License
{
    public class ExpiryNotificationManager
    {
        /// <summary>
        /// Macro builders keyed by notification identifier. The send methods look up recorded
        /// entries by the same identifier, so a builder contributes mail text only when entries
        /// exist under its key. Each call gets the shared macroData, one (name, entries) pair and
        /// the productLimits list.
        /// </summary>
        static Dictionary<string, Action<Dictionary<string, object?>, KeyValuePair<string, List<string>>, List<string>>> macroObjects = new Dictionary<string, Action<Dictionary<string, object?>, KeyValuePair<string, List<string>>, List<string>>>();

        //Super Admin Notification records
        public static Dictionary<int,Dictionary<string, Dictionary<string, List<string>>>>? superAdmins;
        // Admin Notification records
        public static Dictionary<int, Dictionary<long, Dictionary<string, Dictionary<string, List<string>>>>>? admins;

        /// <summary>
        /// Report rules keyed by the inner entry name (item.Key), not by the macro identifier. They
        /// run only when that entry list has more than 15 items. They are looked up with the
        /// indexer, so a missing rule throws and the enclosing send method's catch ends its
        /// processing.
        /// </summary>
        static Dictionary<string,Action<string,ScheduledReportInfo,object?>> setSuperAdminReportRules = new Dictionary<string, Action<string,ScheduledReportInfo,object?>>();
        static Dictionary<string,Action<string,ScheduledReportInfo,object?>> setAdminReportRules=new Dictionary<string, Action<string, ScheduledReportInfo,object?>>();
        /// <summary>
        /// Runs Initialize so both maps exist before any Add call dereferences them.
        /// </summary>
        static ExpiryNotificationManager()
        {
            Log.Info("Initializing...");
            Initialize();
        }
        /// <summary>
        /// Replaces both maps with empty ones. It is called once from the static constructor and
        /// again after every Execute, whatever the outcome.
        /// </summary>
        public static void Initialize()
        {
            superAdmins=new Dictionary<int, Dictionary<string,Dictionary<string,List<string>>>>();
            admins=new Dictionary<int,Dictionary<long,Dictionary<string,Dictionary<string,List<string>>>>>();
        }

        /// <summary>
        /// Onhold Modules Macro templates
        /// </summary>
        /// <param name="identifier">CamelCase String</param>
        /// <param name="template">Action(Dictionary<string, object?> macroData) auto Prepared onhold entity's macro data.</param>
        public static void RegisterNotificationMacro(string identifier, Action<Dictionary<string, object?>, KeyValuePair<string, List<string>>, List<string>> template)
        {
            // Stores the template only when NotContainsKey holds, so a second registration under
            // an existing identifier leaves the first in place, without an error.
            if(macroObjects.NotContainsKey(identifier))macroObjects[identifier] = template;
        }

        /// <summary>
        /// Onhold Modules rules-based report creation into OnHold Notifications 
        /// </summary>
        /// <param name="moduleName">eg: Entra ID User SubmoduleId is (EntraIdUsers)</param>
        /// <param name="reportRule"></param>
        public static void RegisterNotificationSuperAdminReportRule(string moduleName, Action<string, ScheduledReportInfo,object?> reportRule)
        {
            if(setSuperAdminReportRules.NotContainsKey(moduleName))setSuperAdminReportRules[moduleName] = reportRule;
        }
        public static void RegisterNotificationAdminReportRule(string moduleName, Action<string, ScheduledReportInfo,object?> reportRule)
        {
            if (setAdminReportRules.NotContainsKey(moduleName)) setAdminReportRules[moduleName] = reportRule;
        }

        /// <summary>
        /// Collecting SuperAdmin on-hold entries
        /// </summary>
        /// <param name="notificationIdentifier"></param>
        /// <param name="items"></param>
        public static void AddNotificationEntryForSuperAdmin(int scopeType, string notificationIdentifier, Dictionary<string, List<string>> items)
        {
            // scopeType is the outer key, and SendMailForSuperAdmin reads it with the microservice
            // id. Entries therefore reach a mail only when callers pass that id here.
            if (!superAdmins.ContainsKey(scopeType)) superAdmins[scopeType] = new Dictionary<string, Dictionary<string, List<string>>>();
            if (!superAdmins[scopeType].ContainsKey(notificationIdentifier)) superAdmins[scopeType][notificationIdentifier] = new Dictionary<string, List<string>>();
            superAdmins[scopeType][notificationIdentifier].Add(items);
        }

        /// <summary>
        /// Collecting Admin on-hold entries
        /// </summary>
        /// <param name="accountId"></param>
        /// <param name="notificationIdentifier"></param>
        /// <param name="persitentName">(Name which is notified for given id.)</param>
        public static void AddNotificationEntryForAdmin(int scopeType, long accountId, string notificationIdentifier, string persitentName = null,List<string> items=null)
        {
            // A null list becomes empty so the name is still recorded. An empty list alone never
            // sets isSend, because the send methods need at least one non-empty list.
            if (items is null) items=new List<string>();
            if (!admins.ContainsKey(scopeType)) admins[scopeType] = new Dictionary<long, Dictionary<string, Dictionary<string, List<string>>>>();
            if (admins[scopeType].NotContainsKey(accountId)) admins[scopeType][accountId] = new Dictionary<string, Dictionary<string, List<string>>>();
            if (admins[scopeType][accountId].NotContainsKey(notificationIdentifier)) admins[scopeType][accountId][notificationIdentifier] = new Dictionary<string, List<string>>();
            // Repeated calls for the same name append. For example, ["a"] and then ["b","c"] leave
            // three entries under that name.
            if (admins[scopeType][accountId][notificationIdentifier].ContainsKey(persitentName)) admins[scopeType][accountId][notificationIdentifier][persitentName].AddRange(items);
            else admins[scopeType][accountId][notificationIdentifier].Add(persitentName, items);
        }
        public static void Execute(bool isDowngrade,bool isTrial,HashSet<string> licenseModifiedProduct)
        {
			try
			{
				// && binds tighter than ||, so this is (Count > 0 && isDowngrade) || isTrial. With
				// isTrial true and an empty set, the block is entered but the loop below does
				// nothing.
				if (licenseModifiedProduct.Count > 0 && isDowngrade || isTrial)
				{
					Log.Info("Executing Mailer...");
					var prodAccountEmail = MailAppSettings.Get().productAccountEmail;
					// Without a sending address, the run is tracked as NoAction and returns before
					// any product is handled. The finally block still clears the collected
					// entries.
					if (prodAccountEmail.IsNullOrEmpty())
					{
						Log.Info("Expiry Notification was not send as mailApp is not configured");
						Zalmevan.Common.Internal.Injectors.Tracker.Update("ExpiryNotification", $"{isDowngrade}|{isTrial}",(int)RunStatus.NoAction);
						return;
					}
					// Success is tracked before any mail is built. Failures inside the send
					// methods are only logged.
					Zalmevan.Common.Internal.Injectors.Tracker.Update("ExpiryNotification", $"{isDowngrade}|{isTrial}",(int)RunStatus.Success);
					// One instance is shared by every product and by both send methods. They
					// overwrite addedFromPortal, addedBy, the notify fields and
					// reportsDetailsObject on it as they go.
					var scheduledReportInfo = new ScheduledReportInfo {name = $"IntimationMail", exportFormat = (int)Zalmevan.Common.Constants.FileExtension.HTML, mailReportAs = MailReportAs.DownloadableLink, storageType = StorageType.local, ScheduledRunModule = SubModulesEnum.IntimationMails};

					foreach (var licenseModifiedProductName in licenseModifiedProduct)
					{
                        var microServiceId =MicroserviceConfigCache.GetMicroserviceIdByProductNameIdentifier(licenseModifiedProductName);
                        // Product names that resolve to id 0 are skipped without a mail.
                        if (microServiceId !=0)
                        {
                            scheduledReportInfo.addedFromPortal=microServiceId;
                            using (MicroserviceContext.ForProduct(microServiceId))
                            {
                                //executes enabled and suspended profiles
                                using (DelegationContext.App)
                                {
                                    IEnumerable<Type> regProfiles = ClassUtil.GetInheritedClasses(typeof(ConfigurationProfileInfo));
                                    var method = typeof(ConfigurationProfileInfo).GetMethod(nameof(ConfigurationProfileInfo.PrepareMailNotifyData), BindingFlags.Public | BindingFlags.Static);
                                    foreach (var regProfile in regProfiles)
                                    {
                                        var profileMethod = regProfile.GetMethod(nameof(ConfigurationProfileInfo.ValidateLicenseMask))!;
                                        // Calls PrepareMailNotifyData<T>(productName) statically
                                        // for each profile type whose ValidateLicenseMask is an
                                        // override. For an override, GetBaseDefinition points back
                                        // to the base declaration while DeclaringType is the
                                        // subclass. A subclass that merely inherits the method has
                                        // both equal to the base and is skipped. This runs before
                                        // the sends, so anything these calls record is in place
                                        // when the maps are read.
                                        if (profileMethod.GetBaseDefinition().DeclaringType != profileMethod.DeclaringType) method!.MakeGenericMethod(regProfile).Invoke(null, new object[] { licenseModifiedProductName });
                                    }
                                }
                                // Super admin mail is built before the admin mails for the same
                                // product, and both run inside this product's MicroserviceContext.
                                SendMailForSuperAdmin(isDowngrade, isTrial, scheduledReportInfo, licenseModifiedProductName, microServiceId);
                                SendMailForAdmin(isDowngrade, isTrial, scheduledReportInfo, licenseModifiedProductName, microServiceId);
                            }
                        }
					}
				}

			}
			catch (Exception ex)
			{
				// An exception here stops the remaining products; it is only logged.
				Log.Exception(ex);
			}
			finally
			{

                // Clears the collected entries even after a failure, so the next run does not
                // resend them.
                Initialize();
			}
		}

        private static void SendMailForSuperAdmin(bool isDowngrade, bool isTrial, ScheduledReportInfo scheduledReportInfo, string licenseModifiedProduct,int microServiceId)
        {
            try
            {
                bool isSend=false;
                HashSet<RecipientIdentity> mailRecipients = new HashSet<RecipientIdentity>();
                var productLimits = new List<string>();
                var macroData = new Dictionary<string, object?>();
                // Every enabled admin email returned by AccountManager becomes a To recipient of
                // this single mail.
                foreach (var mailId in AccountManager.GetEnabledAdminEmails(true))
                    mailRecipients.Add(new RecipientIdentity(mailId));
                EmailRecipients emailRecipients = new EmailRecipients { ToRecipients = mailRecipients };
                var superAdmin = AccountManager.GetRecentlyLoggedInSuperAdmin()!;
                // The recently logged-in super admin becomes addedBy, which SendMail uses as the
                // owner of the queued task.
                scheduledReportInfo.addedBy = superAdmin.id;
                // Both branches of the outer condition are identical, so the template id depends
                // only on isDowngrade: 2005 for a downgrade, 2001 otherwise.
                SetNotifyBasicInfo(scheduledReportInfo, MailType.Product, emailRecipients, isTrial ? isDowngrade ? 2005 : 2001 : isDowngrade ? 2005 : 2001);

                macroData["mailDueTo"] = isTrial ? "trial" : "license";
                macroData["mailingToAdmin"] = false;
                // Placeholder until MacroPrepareForProductName sets the display name.
                macroData["product"] = "";
                foreach (var macroName in macroObjects)
                {
                    Log.Info($"Processing Template: {macroName}");
                    // The indexer throws when nothing was recorded for this microservice id. The
                    // catch below then logs it, and no super admin mail goes out.
                    if (superAdmins[microServiceId].ContainsKey(macroName.Key))
                    {
                        Log.Info($"Template Content: {superAdmins[microServiceId][macroName.Key].ToJsonString()}");
                        // A mail is sent only when at least one entry list under this identifier
                        // is non-empty.
                        if (superAdmins[microServiceId][macroName.Key].Any(x => x.Value.Count > 0))
                        {
                            isSend = true;
                            foreach (var item in superAdmins[microServiceId][macroName.Key])
                            {
                                if ("PrepareMacroDataForAddOnPacks" == macroName.Key)
                                {
                                    var addOnProduct = CostableEntityLicenser.GetAddOn(item.Key).productName;
                                    // Seeds the add-on product's count and free-limit macros only
                                    // on first sight, so a value an earlier item left for that
                                    // product is not reset.
                                    if (addOnProduct != null && !macroData.ContainsKey($"{addOnProduct}EntitiesCount"))
                                    {
                                        macroData![$"{addOnProduct}EntitiesCount"] = 0;
                                        macroData![$"{addOnProduct}FreeLimits"] = "";
                                    }
                                }
                                // Example: 16 entries invoke the report rule and flag
                                // isCSVAttached, while 15 stay inline only.
                                if (item.Value.Count > 15)
                                {
                                    // The super admin rule is given null data here, unlike the
                                    // admin path, which passes the list.
                                    setSuperAdminReportRules[item.Key](item.Key, scheduledReportInfo,null);
                                    macroData["isCSVAttached"] = true;
                                }
                                // The macro builder runs for every item, whether or not a report
                                // was attached.
                                macroName.Value(macroData, item, productLimits);
                            }
                        }
                    }
                }

                if (isSend)
                {
                    // The product name is used as given; super admins are not filtered by product
                    // access.
                    MacroPrepareForProductName(macroData, productLimits, licenseModifiedProduct);
                    SendMail(macroData, scheduledReportInfo);
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Unable to Send the Intimation Mail.");
            }
        }

        private static void SendMailForAdmin(bool isDowngrade, bool isTrial, ScheduledReportInfo scheduledReportInfo, string licenseModifiedProduct, int microServiceId)
        {
            try
            {
                // Fetched once to fill the superAdmin macro of every admin mail.
                var superAdmin = AccountManager.GetRecentlyLoggedInSuperAdmin()!;
                // The indexer throws when no admin entries exist for this product. The super admin
                // mail has already been sent by then.
                foreach (var admin in admins[microServiceId])
                {
                    // Cleared for each admin so report details queued for the previous admin's
                    // mail do not carry into this one.
                    scheduledReportInfo.reportsDetailsObject = new Dictionary<int, ReportDetails>();
                    var accountInfo = AccountManager.GetTechnicianById(admin.Key);
                    // Unknown accounts are skipped, and so are super admins, who are covered by
                    // SendMailForSuperAdmin.
                    if (accountInfo == null || accountInfo.isSuperAdmin) continue;

                    Log.Info("Preparing mail for admin: " + accountInfo.displayName);
                    bool isSend=false;
                    // Falls back to loginName when the account has no mail address.
                    EmailRecipients emailRecipients = new EmailRecipients { ToRecipients = new HashSet<RecipientIdentity> { new RecipientIdentity( accountInfo.mail.IsNullOrEmpty()?accountInfo.loginName:accountInfo.mail) } };
                    SetNotifyBasicInfo(scheduledReportInfo, MailType.Product, emailRecipients, isTrial ? isDowngrade ? 2005 : 2001 : isDowngrade ? 2005 : 2001);
                    var macroData = new Dictionary<string, object?>();
                    macroData["mailDueTo"] = isTrial ? "trial" : "license";
                    macroData["mailingToAdmin"] = true;
                    macroData["superAdmin"] = superAdmin.displayName + " (" + superAdmin.loginName + ")";
                    macroData["admin"] = accountInfo.displayName!;
                    var productLimits = new List<string>();
                    macroData["product"] = "";
                    foreach (var macroName in macroObjects)
                    {
                        if (admin.Value.ContainsKey(macroName.Key))
                        {
                            if (admin.Value[macroName.Key].Any(x => x.Value.Count > 0))
                            {
                                isSend = true;
                                // Makes this admin the owner of the queued task and report.
                                scheduledReportInfo.addedBy = admin.Key;
                                foreach (var item in admin.Value[macroName.Key])
                                {
                                    if ("PrepareMacroDataForAddOnPacks" == macroName.Key)
                                    {
                                        var addOnProduct = CostableEntityLicenser.GetAddOn(item.Key).productName;
                                        if (addOnProduct != null && !macroData.ContainsKey($"{addOnProduct}EntitiesCount"))
                                        {
                                            macroData![$"{addOnProduct}EntitiesCount"] = 0;
                                            macroData![$"{addOnProduct}FreeLimits"] = "";
                                        }
                                    }
                                    if (item.Value.Count > 15)
                                    {
                                        // Both rule maps are indexed by the entry name, so a name
                                        // missing from either throws and ends this method for all
                                        // remaining admins.
                                        setSuperAdminReportRules[item.Key](item.Key, scheduledReportInfo,item.Value);
                                        setAdminReportRules[item.Key](item.Key, scheduledReportInfo,item.Value);
                                        macroData["isCSVAttached"] = true;
                                    }
                                    macroName.Value(macroData, item, productLimits);
                                }
                            }
                        }
                    }

                    if (isSend)
                    {
                        // Maps the admin's allowedProducts ids to product identifiers and keeps
                        // the one equal to licenseModifiedProduct. An admin without access to that
                        // product gets no mail even when isSend is true.
                        var modifiedProductName = accountInfo.allowedProducts.Select(serviceId => MicroserviceConfigCache.GetMicroserviceById(serviceId)!.productNameIdentifier).Where(productName => licenseModifiedProduct == (string)productName).FirstOrDefault();
                        if (!modifiedProductName.IsNullOrEmpty())
                        {
                            MacroPrepareForProductName(macroData, productLimits, modifiedProductName!);
                            SendMail(macroData, scheduledReportInfo);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Unable to Send the Intimation Mail.");
            }
        }

        public static void MacroPrepareForProductName(Dictionary<string, object?> macroData, List<string> onHoldModule, string onHoldProductName)
        {
            try
            {
                // O365 is shown as Microsoft 365; any other product name is shown unchanged.
                string onHoldProductNameMacroString = onHoldProductName == "O365" ? "Microsoft 365" : onHoldProductName;
                // The count key uses the raw product name, for example O365EntitiesCount, which
                // matches the keys seeded from add-on product names.
                string propertyName = onHoldProductName + "EntitiesCount";
                if (macroData.ContainsKey(propertyName) && (int)macroData[propertyName]! != 0)
                {
                    // Example: a count of 3 for O365 adds "<b>3</b> Microsoft 365 Entities ",
                    // while a count of 1 uses "Entity".
                    onHoldModule.Add($"<b>{macroData[propertyName]}</b> {onHoldProductNameMacroString} {((int)macroData[propertyName]! == 1 ? "Entity" : "Entities")} ");
                }
                macroData["product"] = onHoldProductNameMacroString;
                // onHoldModule is written only when there is at least one line, so a mail with
                // nothing to list leaves the key absent.
                if (onHoldModule.Count > 0) macroData["onHoldModule"] = onHoldModule;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Product name set into macro object issue.");
            }
        }

        public static void SendMail(Dictionary<string, object?> macroData, ScheduledReportInfo scheduledReportInfo)
        {
            try
            {
                // SendBy is filled from the same product account email that Execute checked before
                // sending.
                macroData["SendBy"] = MailAppSettings.Get().productAccountEmail;
                scheduledReportInfo.TemplateDataByNotifyType[NotifyType.Email] = new EmailTemplateRequest { ObjectValues = macroData };
                var accountId = scheduledReportInfo.addedBy;
                // The task is owned by scheduledReportInfo.addedBy, which the send methods set
                // just before calling.
                var task = TaskInfo.CreateTempTask<ScheduledReportJob>((int)TaskCycleType.OneTime).PrepareNew(accountId,scheduledReportInfo.name, 0, true, false);
                using (TaskContext.SetTaskContext(task))
                {
                    // Queued inside the task context so NotifyReport then runs while this task is
                    // the current context.
                    task.Queue(accountId,true);
                    ScheduledReportJob.NotifyReport(scheduledReportInfo, accountId, scheduledReportInfo.ScheduledRunModule);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Unable to Send the Intimation Mail.");
            }
        }
        public static void SetNotifyBasicInfo(ScheduledReportInfo scheduledReportInfo, MailType mailType, EmailRecipients emailRecipients, int templateId)
        {
            var emailNotifyInfo = new EmailNotifyInfo { TemplateId = templateId, IsEnabled = true, MailType = mailType, Recipients = emailRecipients, MailContentType = MailContentType.Advanced };
            Notify? notify = null;
            var expireNofity = ExpireNotifyInfo.Get();
            // Reuses the notify whose id and version were cached by an earlier call; otherwise a
            // new one is created.
            if (expireNofity.IsNotifyFound)
            {
                notify = Notify.Get(expireNofity.NotifyId, expireNofity.NotifyVersion);
            }
            else
            {
                notify = new Notify("License Expire Notification", "A reminder about your license expiration.");
            }
            notify.SendNotifyOn.Add(NotifyType.Email);
            notify.Notifies[NotifyType.Email] = emailNotifyInfo;
            // Email carries the configured info, while Teams gets an empty TeamsNotifyInfo.
            notify.Notifies[NotifyType.Teams] = new TeamsNotifyInfo();
            var configurationProfileController = new ConfigurationProfileController();
            // Submitting through the controller yields the stored notify's id, version and
            // recipient text, which are copied onto the report.
            var notifyBasicInfo = (NotifyBasicInfo)configurationProfileController.Submit(notify.GetType().FullName!, notify);
            if (notifyBasicInfo != null)
            {
                scheduledReportInfo.IsNotifyEnabled = notifyBasicInfo.IsNotifyEnabled;
                scheduledReportInfo.NotifyId = notifyBasicInfo.NotifyId;
                scheduledReportInfo.NotifyVersion = notifyBasicInfo.NotifyVersion;
                scheduledReportInfo.NotifyStatusAndRecipientsInfo = notifyBasicInfo.NotifyStatusAndRecipientsInfo;
                scheduledReportInfo.RecipientsString = notifyBasicInfo.RecipientsString;
                // Caching the result lets later calls reuse this notify instead of creating
                // another.
                ExpireNotifyInfo.Set(notifyBasicInfo);
            }

        }
    }
    /// <summary>
    /// Cached id and version of the notify used for expiry mails; an id of 0 means none has been
    /// stored yet.
    /// </summary>
    public class ExpireNotifyInfo
    {
        public int NotifyId { get; set; }
        public int NotifyVersion { get; set; }
        /// <summary>
        /// Derived from NotifyId, so it is kept out of the serialized form.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsNotifyFound => NotifyId != 0;
        public ExpireNotifyInfo() { }

        public ExpireNotifyInfo(int notifyId, int notifyVersion)
        {
            this.NotifyId = notifyId;
            this.NotifyVersion = notifyVersion;
        }

        public static ExpireNotifyInfo Get()
        {
            // A cache miss yields an instance with NotifyId 0, which reads as not found.
            return CacheManager.Get<ExpireNotifyInfo>(nameof(ExpireNotifyInfo))??new ExpireNotifyInfo();
        }
        public static void  Set(NotifyBasicInfo notifyBasicInfo)
        { 
            // Stores a new instance under the class name, replacing the previous entry.
            CacheManager.Put(nameof(ExpireNotifyInfo), new ExpireNotifyInfo(notifyBasicInfo.NotifyId,notifyBasicInfo.NotifyVersion));
        }
    }
}
