/*
 * Sends one Teams notification to recipient groups that are organized by tenant, and gathers a
 * per-recipient result into a single BotMessengerResponse. SendTeamsMessage stops early when the
 * notify is disabled or the bot connector cannot connect. Otherwise it moves tenant-0 custom
 * recipients into known tenants. It then gets the attachment file lists, either by uploading now
 * or by taking those already prepared. Configured tenants get a message activity built and sent,
 * with one retry on an expired-token error code. Recipients in other tenants get a status that
 * explains why nothing was sent. The upload helpers and the send loop share one key scheme,
 * GetSpoFileInfoListDictKey, and a missing key means that upload failed.
 */
using Activity = Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Activity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Mgmt.Functions;
using Zalmevan.Office365.Mgmt.Functions.SharePoint;
using Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.SharePointCloudStorage;
using Zalmevan.Office365.Operations.TeamsBot.Config;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.Office365.SharePoint.Util;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Execution;
using Zalmevan.ProductCore.Essentials.Notification.Schema;
using Zalmevan.ProductCore.Essentials.Office365Handler;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation;
using Zalmevan.ProductCore.Essentials.TeamsBot.Config;
using Zalmevan.ProductCore.Essentials.TeamsBot.MessageTemplates;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.SharePoint;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using BotConnectorClient = Zalmevan.ProductCore.Essentials.TeamsBot.Builder.BotConnectorClient;

namespace Zalmevan.Office365.Operations.TeamsBot.Messenger
{
    /// <summary>
    /// Sends Teams bot messages, and uploads any attachment files to the storage chosen by the
    /// notify's StorageType.
    /// </summary>
    public class TeamsBotMessenger : BotMessengerHandler
    {
        /// <summary>
        /// On an early exit the response carries only a status message. Otherwise it carries one
        /// DetailedBotResponse for each recipient that is reported on, whether or not the send
        /// succeeded.
        /// </summary>
        public override BotMessengerResponse SendTeamsMessage(TeamsNotifyInfo teamsNotifyInfo)
        {
            var botMessengerResponse = new BotMessengerResponse();
            // A disabled notify returns before any recipient is logged or contacted.
            if (!teamsNotifyInfo.IsEnabled)
            {
                var errorMessage = "Teams notify disabled";
                botMessengerResponse.SetStatusMessage(errorMessage);

                Log.Error(errorMessage);
                return botMessengerResponse;
            }

            // One connector client is created per call and shared by every send in the loops
            // below.
            var botConnectorClient = new BotConnectorClient(BotConfiguration.BotDefaultConnectorClientUri, BotType.Teams, true);

            if (!botConnectorClient.IsConnected)
            {
                var errorMessage = "Teams Bot connector client failed to connect";
                botMessengerResponse.SetStatusMessage(errorMessage);

                Log.Error(errorMessage);
                return botMessengerResponse;
            }

            // This runs before the uploads, so a custom recipient's files are uploaded and shared
            // under its tenant, and before the loop because it adds new groups to the
            // RecipientsInfo set, and changing a HashSet while it is being enumerated throws. A
            // custom recipient whose e-mail domain matches a known tenant ends up in two places. It
            // stays in its tenant-0 group and is also added to that tenant's group.
            UpdateCustomRecipientsInfo(teamsNotifyInfo.Recipients.RecipientsInfo);

            // When PrepareAttachmentsOnExecution is false, the caller's SPOFileInfos dictionary
            // must already use the keys that GetSpoFileInfoListDictKey produces. The lookup below
            // finds nothing otherwise.
            var spoFileInfoListDict = teamsNotifyInfo.PrepareAttachmentsOnExecution
                ? UploadFilesToStorageContainerBasedOnStorageType(teamsNotifyInfo)
                : teamsNotifyInfo.Attachments.SPOFileInfos;

            foreach (var recipientsInfo in teamsNotifyInfo.Recipients.RecipientsInfo)
            {
                int tenantId = recipientsInfo.TenantId;
                var botTenantConfigStatus = BotTenantConfigStatus.Get(tenantId);

                // A tenant can be sent to only when its status exists, is Completed and needs no
                // re-setup. Any other state routes the whole group to the failure branch without
                // sending.
                if (botTenantConfigStatus != null &&
                    botTenantConfigStatus.BotConfiguredStatus == BotConfiguredStatus.Completed &&
                    !botTenantConfigStatus.IsReSetupRequired)
                {
                    foreach (var teamsRecipient in recipientsInfo.Recipients)
                    {
                        // Each recipient gets its own execution log, started here and ended with
                        // its DetailedBotResponse.
                        var recipientSendLog = new NotifyExecutionLog(NotifyType.TeamsMessage, teamsNotifyInfo.NotifyId,
                            teamsRecipient.ToJsonString(), new List<string> { teamsRecipient.DisplayName });

                        recipientSendLog.Start();
                        recipientSendLog.Update("Sending message to " + teamsRecipient.DisplayName);

                        var isAllReady = true;
                        var errorMessageOnReady = string.Empty;
                        var spoFileInfoList = new List<SPOFileInfo>();
                        // IsRecipientFound comes from the input, or from
                        // UpdateCustomRecipientsInfo for custom recipients. An unfound recipient
                        // is reported but not sent to.
                        if (!teamsRecipient.IsRecipientFound)
                        {
                            isAllReady = false;
                            errorMessageOnReady = "Recipient not found";
                        }
                        else if (teamsNotifyInfo.HasAttachments)
                        {
                            // The key depends on the storage type. It is a constant for the
                            // product-level site, so all recipients share one list. It is
                            // "tenantId | initial domain" for a tenant site, and the recipient's
                            // e-mail for OneDrive. A missing key means the upload for that scope
                            // produced no files.
                            if (spoFileInfoListDict.ContainsKey(GetSpoFileInfoListDictKey(teamsNotifyInfo.StorageType, tenantId,
                                    teamsRecipient.Email)))
                                spoFileInfoList = spoFileInfoListDict[GetSpoFileInfoListDictKey(teamsNotifyInfo.StorageType, tenantId, teamsRecipient.Email)];
                            else
                            {
                                isAllReady = false;
                                errorMessageOnReady = "SharePoint file upload failed";
                            }
                        }

                        var detailedBotResponse = new DetailedBotResponse(tenantId, teamsRecipient.ObjectId, recipientsInfo.RecipientType, teamsRecipient.DisplayName);
                        if (isAllReady)
                        {
                            // The activity is rebuilt for each recipient because the file list can
                            // differ, as with per-recipient OneDrive uploads.
                            var activity = PrepareMessageActivity(teamsNotifyInfo, spoFileInfoList);
                            var recipientDetail = new RecipientDetail(tenantId, teamsRecipient.ObjectId, teamsRecipient.DisplayName,
                                recipientsInfo.RecipientType);

                            // DirectMessage starts a new conversation with the recipient. Any
                            // other MessageType replies in the thread given by the recipient's
                            // MessageId.
                            detailedBotResponse.BotResponse = SendMessageWithRetry(() =>
                                teamsNotifyInfo.MessageType == (int)TeamsMessageType.DirectMessage
                                    ? botConnectorClient.ActivityHandler.SendMessage(recipientDetail, activity)
                                    : botConnectorClient.ActivityHandler.SendReplyMessage(teamsRecipient.MessageId, recipientDetail, activity),
                                "Bot Expired Token Code");
                            botMessengerResponse.AddBotResponse(detailedBotResponse);
                        }
                        else
                        {
                            detailedBotResponse.BotResponse.StatusMessage = errorMessageOnReady;
                            botMessengerResponse.AddBotResponse(detailedBotResponse);
                        }

                        recipientSendLog.End(detailedBotResponse);
                    }
                }
                else
                {
                    // Tenant-0 recipients that were copied into a known tenant's group are skipped
                    // here, so they are reported once, from that tenant's group.
                    var recipientsList = recipientsInfo.TenantId != 0
                        ? recipientsInfo.Recipients
                        : recipientsInfo.Recipients.Where(r => !r.CustomRecipientWithTenant);

                    foreach (var recipient in recipientsList)
                    {
                        var recipientSendLog = new NotifyExecutionLog(NotifyType.TeamsMessage, teamsNotifyInfo.NotifyId, recipient.ToJsonString(), new List<string> { recipient.DisplayName });
                        recipientSendLog.Start();

                        var detailedBotResponse = new DetailedBotResponse(tenantId, recipient.ObjectId, recipientsInfo.RecipientType, recipient.DisplayName);

                        // A non-zero tenant is named by its friendly name. For tenant 0 the domain
                        // is taken from the recipient's e-mail, for example "contoso.com tenant is
                        // not configured on ZalmeVan".
                        detailedBotResponse.BotResponse.StatusMessage = tenantId != 0 ? "Teams bot not configured on " + ScopeInfoCache<TenantInfo>.GetFriendlyName(tenantId) + " tenant" : ParseUtil.GetDomainNameFromEmail(recipient.Email) + " tenant is not configured on ZalmeVan";
                        botMessengerResponse.AddBotResponse(detailedBotResponse);

                        recipientSendLog.End(detailedBotResponse);
                    }
                }
            }

            return botMessengerResponse;
        }

        /// <summary>
        /// Calls the delegate once. If the response has an Error whose Code equals errorCondition,
        /// it calls the delegate one more time and returns that second result whatever it holds.
        /// Other errors and a null response are returned as they are.
        /// </summary>
        private BotResponse SendMessageWithRetry(Func<BotResponse> sendMessage, string errorCondition)
        {
            var botResponse = sendMessage();

            if (botResponse is { Error: { } } && botResponse.Error.Code == errorCondition)
                botResponse = sendMessage();

            return botResponse;
        }

        /// <summary>
        /// Maps an upload scope to its dictionary key. The optional parameters let the
        /// product-level caller omit the tenant and the recipient. Storage types other than the
        /// three handled here yield null.
        /// </summary>
        private static string GetSpoFileInfoListDictKey(TeamsBotStorageType teamsBotStorageType,
            int tenantId = 0, string teamsRecipient = null)
        {
            if(teamsBotStorageType == TeamsBotStorageType.Off365CloudStoragePlatform)
                return "ProductLevelSite";
            if (teamsBotStorageType == TeamsBotStorageType.SpecificAzureTenantSite)
                return $"{tenantId} | {TenantInfo.GetInitialDomain(tenantId)}";
            if (teamsBotStorageType == TeamsBotStorageType.TeamsRecipientOneDrive)
                return teamsRecipient;

            return null;
        }

        /// <summary>
        /// Returns an empty dictionary when there are no attachments. Otherwise it runs one upload
        /// per scope. There is a single upload for the product-level site, one upload per distinct
        /// tenant for tenant sites, and one upload per user e-mail for OneDrive. Each non-empty
        /// result is stored under its scope key.
        /// </summary>
        private static Dictionary<string, List<SPOFileInfo>> UploadFilesToStorageContainerBasedOnStorageType(TeamsNotifyInfo teamsNotifyInfo)
        {
            if (!teamsNotifyInfo.HasAttachments)
                return new Dictionary<string, List<SPOFileInfo>>();

            var spoFileInfoListDict = new Dictionary<string, List<SPOFileInfo>>();
            var spoFileInfoList = new List<SPOFileInfo>();
            if (teamsNotifyInfo.StorageType == TeamsBotStorageType.Off365CloudStoragePlatform)
            {
                // All recipient groups are resolved together, so the one uploaded copy is shared
                // with every recipient identity.
                var teamsRecipients = Office365Connector.GetAllRecipientsIdentityByTeamsRecipientsInfo(teamsNotifyInfo.Recipients.RecipientsInfo.ToList());
                // The product-level storage id is passed in the tenantId position of
                // UploadFilesToSPOSiteStorage.
                spoFileInfoList = UploadFilesToSPOSiteStorage(SpoStorageHelper.GetProductLevelSiteCloudStorageId(), teamsRecipients,
                    teamsNotifyInfo.Content.Name, teamsNotifyInfo.Content.LocalFilesContainer);

                AddToSpoFileInfoListDict(spoFileInfoListDict, spoFileInfoList, TeamsBotStorageType.Off365CloudStoragePlatform);
            }
            else if (teamsNotifyInfo.StorageType == TeamsBotStorageType.SpecificAzureTenantSite)
            {
                // Tenant ids are de-duplicated, so a tenant split across several recipient types
                // still gets one upload, shared with all of its groups' recipients.
                var allTenantIds = teamsNotifyInfo.Recipients.RecipientsInfo.Select(info => info.TenantId).Distinct().ToList();
                foreach (int tenantId in allTenantIds)
                {
                    var teamsRecipients = Office365Connector.GetAllRecipientsIdentityByTeamsRecipientsInfo(
                        teamsNotifyInfo.Recipients.RecipientsInfo.Where(info => info.TenantId == tenantId).ToList());

                    spoFileInfoList = UploadFilesToSPOSiteStorage(tenantId, teamsRecipients,
                        teamsNotifyInfo.Content.Name, teamsNotifyInfo.Content.LocalFilesContainer);

                    AddToSpoFileInfoListDict(spoFileInfoListDict, spoFileInfoList, TeamsBotStorageType.SpecificAzureTenantSite, tenantId);
                }
            }
            else if (teamsNotifyInfo.StorageType == TeamsBotStorageType.TeamsRecipientOneDrive)
            {
                var allTenantIds = teamsNotifyInfo.Recipients.RecipientsInfo.Select(info => info.TenantId).Distinct().ToList();
                foreach (int tenantId in allTenantIds)
                {
                    // Only SpecificUser groups get OneDrive uploads. Recipients of other types
                    // find no key at send time and get "SharePoint file upload failed".
                    var allTeamsEmailRecipients = teamsNotifyInfo.Recipients.RecipientsInfo
                        .Where(info => info.TenantId == tenantId && info.RecipientType == TeamsRecipientType.SpecificUser)
                        .SelectMany(info => info.Recipients).Select(recipient => recipient.Email).ToList();

                    // Each user gets a separate copy, uploaded into that user's own OneDrive.
                    foreach (string teamsRecipient in allTeamsEmailRecipients)
                    {
                        spoFileInfoList = UploadFilesToOneDriveStorage(tenantId, teamsRecipient,
                            teamsNotifyInfo.Content.Name, teamsNotifyInfo.Content.LocalFilesContainer);

                        AddToSpoFileInfoListDict(spoFileInfoListDict, spoFileInfoList, TeamsBotStorageType.TeamsRecipientOneDrive,
                            tenantId, teamsRecipient);
                    }
                }
            }

            return spoFileInfoListDict;
        }

        /// <summary>
        /// An empty list is treated as a failed upload: it is logged and no key is added, which the
        /// send loop reports for each affected recipient.
        /// </summary>
        private static void AddToSpoFileInfoListDict(Dictionary<string, List<SPOFileInfo>> spoFileInfoListDict,
            List<SPOFileInfo> spoFileInfoList, TeamsBotStorageType teamsBotStorageType, int tenantId = 0, string teamsRecipient = null)
        {
            if (spoFileInfoList.Count > 0)
            {
                spoFileInfoListDict.Add(
                    GetSpoFileInfoListDictKey(teamsBotStorageType, tenantId, teamsRecipient),
                    spoFileInfoList);
            }
            else
                Log.Error($"SharePoint file upload failed, teamsBotStorageType:{teamsBotStorageType}, tenantId:{tenantId}, teamsRecipient:{teamsRecipient}");
        }

        /// <summary>
        /// Uploads the local folder's files through SpoUploader, with a default sharing link for
        /// the given recipient identities. On failure it returns an empty list, which callers treat
        /// as an upload failure.
        /// </summary>
        private static List<SPOFileInfo> UploadFilesToSPOSiteStorage(int tenantId,
            List<RecipientIdentity> teamsRecipients, string name, string localFilesContainer)
        {
            var sharingLinkInfo = SharingLinkInfo.Default(teamsRecipients);

            var spoUploader = new SpoUploader(
                new SpoStorageConfig(tenantId, ModulesEnum.TeamsBotReport, SubModulesEnum.TeamsBotReports,
                    sharingLinkInfo),
                name, localFilesContainer, false, new InternalTaskExecutionLogInfo(false, false));

            var spoUploaderResponse = spoUploader.Upload();

            if (spoUploaderResponse.IsSuccess)
                return spoUploaderResponse.GetSPOFileInfoList(tenantId,
                    (int fileTenantId, string fileWebLocation) => new SiteItemManagement(fileTenantId, fileWebLocation).Get().Id);

            return new List<SPOFileInfo>();
        }

        /// <summary>
        /// Creates a folder named from the content name plus the current UTC date and time under
        /// "ZalmeVan Agent Data Store/" in the user's OneDrive. It then uploads every file from the
        /// local folder into it and returns one SPOFileInfo per file.
        /// </summary>
        private static List<SPOFileInfo> UploadFilesToOneDriveStorage(int tenantId, string userUPN, string name, string localFilesContainer)
        {
            var spoFileInfoList = new List<SPOFileInfo>();

            #region Folder Creation in OneDrive

            var nowDateTime = DateTime.UtcNow;
            string itemName = $"{name} {nowDateTime.ToMMM_DD_YYYY()} {nowDateTime.ToHH_MM_SS_TT()}";
            var spoClientContext = new SPOClientContext(tenantId);

            // The OneDrive site URL is built from the tenant's SharePoint host name and the UPN
            // converted by UpnToUnderScoreSeparated.
            string oneDriveUrl = SpoManagementHelper.OneDriveSiteFormat.FormatWith(spoClientContext.HostName, userUPN.UpnToUnderScoreSeparated()) +
                               @"ZalmeVan Agent Data Store/";
            var siteItemManagement = new SiteItemManagement(tenantId, oneDriveUrl);
            siteItemManagement.CreateFolder(itemName);
            // The folder creation is executed on its own first, so the folder exists before files
            // are uploaded into it.
            siteItemManagement.Execute();

            #endregion

            oneDriveUrl += itemName;
            // A new SiteItemManagement targets the created folder, so uploads land inside it and
            // not in the parent.
            siteItemManagement = new SiteItemManagement(tenantId, oneDriveUrl);

            // Directory.GetFiles lists only top-level files. An empty folder yields an empty list,
            // which the caller logs as a failed upload.
            var localFileLists = Directory.GetFiles(localFilesContainer);
            foreach (var localFilePath in localFileLists)
            {
                siteItemManagement.UploadFilesByLocalPath(localFilePath);
                siteItemManagement.Execute();
                // WebLocation is rebuilt as the folder URL plus the file name. The same URL is
                // also used as the SharingLink.
                siteItemManagement.UploadStatusInfo.WebLocation = oneDriveUrl + "/" + siteItemManagement.UploadStatusInfo.Name;

                var spoFileInfo = new SPOFileInfo
                {
                    Id = siteItemManagement.UploadStatusInfo.Id,
                    Name = siteItemManagement.UploadStatusInfo.Name,
                    WebLocation = siteItemManagement.UploadStatusInfo.WebLocation,
                    SharingLink = siteItemManagement.UploadStatusInfo.WebLocation
                };

                spoFileInfoList.Add(spoFileInfo);
            }

            return spoFileInfoList;
        }

        /// <summary>
        /// Tries to place each tenant-0 recipient into a tenant known by its e-mail domain. The
        /// recipient object is mutated in place and added to that tenant's group for the same
        /// recipient type, and a new group is created when none exists.
        /// </summary>
        private static void UpdateCustomRecipientsInfo(HashSet<TeamsRecipientsInfo> recipientsInfo)
        {
            // The snapshot lets the loop add groups to the HashSet without enumerating the set it
            // changes.
            var recipientsInfoWithTenantIdZero = recipientsInfo.Where(c => c.TenantId == 0).ToList();

            foreach (var teamsRecipientsInfo in recipientsInfoWithTenantIdZero)
            {
                foreach (var teamsRecipient in teamsRecipientsInfo.Recipients.ToList())
                {
                    var tenantInfo = TenantInfo.GetUsingDomain(ParseUtil.GetDomainNameFromEmail(teamsRecipient.Email));

                    // A domain with no known tenant leaves the recipient in tenant 0 with the flag
                    // unset. It later gets the "tenant is not configured on ZalmeVan" status.
                    if (tenantInfo is null)
                        continue;

                    // The flag makes the unconfigured-tenant branch skip this recipient in its
                    // tenant-0 group, since it is now reported from the tenant group.
                    teamsRecipient.CustomRecipientWithTenant = true;

                    // The user is looked up in the matched tenant. When the user exists, the
                    // ObjectId used for sending comes from that lookup.
                    var userManagement = new UserManagement(new TenantMgmt(tenantInfo.TenantId), teamsRecipient.Email);
                    if (userManagement.IsUserAvailable())
                    {
                        teamsRecipient.ObjectId = userManagement.Get().Id;
                        teamsRecipient.IsRecipientFound = true;
                    }
                    else
                    {
                        teamsRecipient.IsRecipientFound = false;
                        Log.Error($"Custom recipient not found, T:{tenantInfo.TenantId}, UserEmail:{teamsRecipient.Email}");
                    }

                    // The recipient's TenantId is set whether or not the user was found. An
                    // unfound recipient is still moved, and is reported there as not found.
                    teamsRecipient.TenantId = tenantInfo.TenantId;

                    // An existing group is reused only when both the tenant and the recipient type
                    // match.
                    var tenantRecipientsInfo = recipientsInfo.FirstOrDefault(r =>
                        r.TenantId == tenantInfo.TenantId && r.RecipientType == teamsRecipientsInfo.RecipientType);

                    if (tenantRecipientsInfo is null)
                    {
                        tenantRecipientsInfo = new TeamsRecipientsInfo
                        {
                            TenantId = tenantInfo.TenantId,
                            RecipientType = teamsRecipientsInfo.RecipientType
                        };

                        recipientsInfo.Add(tenantRecipientsInfo);
                    }

                    // The same recipient instance is added, not a copy, so it is shared by the
                    // tenant-0 group and the tenant group.
                    tenantRecipientsInfo.Recipients.Add(teamsRecipient);
                }
            }
        }

        /// <summary>
        /// Builds the message activity. The Default template gives HTML text plus one file
        /// attachment per uploaded file. Any other template gives a single adaptive card attachment
        /// and no Text.
        /// </summary>
        private static Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Activity PrepareMessageActivity(TeamsNotifyInfo teamsNotifyInfo,
            List<SPOFileInfo> spoFileInfoList)
        {
            var attachmentGenerator = new AttachmentGenerator(teamsNotifyInfo, spoFileInfoList);
            var msg = new Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Activity();
            var botAttachments = new List<Attachment>();

            if (teamsNotifyInfo.MessageTemplate == TeamsBotMessageTemplate.Default)
            {
                // With an empty subject, Text starts null, and the += below still works because C#
                // string concatenation treats null as empty.
                if (!teamsNotifyInfo.Content.Subject.IsNullOrEmpty())
                {
                    msg.Text = "<h2><span style=\"font-size:x-large;\">" + teamsNotifyInfo.Content.Subject +
                               "</span></h2>";
                }

                if (!teamsNotifyInfo.Content.Messages.IsNullOrEmpty())
                {
                    // Each message is preceded by a blank heading as a spacer. For example,
                    // subject "S" with messages "A" and "B" gives the subject heading followed by
                    // two spacer-and-message pairs.
                    foreach (var message in teamsNotifyInfo.Content.Messages)
                        msg.Text += "<h2>&nbsp;</h2>" +
                            "<h1><span style=\"font-size:inherit;\">" + message + "</span>&nbsp;</h1>";
                }

                botAttachments.AddRange(attachmentGenerator.GetFileAttachments());
            }
            else
            {
                botAttachments.Add(attachmentGenerator.GetAdaptiveCardAttachment());
            }

            // The array can be empty when the Default template has no files to attach.
            msg.Attachments = botAttachments.ToArray();
            return msg;
        }
    }
}
