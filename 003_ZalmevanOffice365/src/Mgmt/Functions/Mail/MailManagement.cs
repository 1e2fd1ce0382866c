using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Mgmt.ManagementEnums;
using Zalmevan.Office365.Mgmt.ManagementObjects;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Mailing;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Utils;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Nito.AsyncEx;
using System.Net;
using Zalmevan.ProductCore.Essentials.EmailHandler.DataContract;
using FileInfo = Zalmevan.ProductCore.Utils.FileInfo;
using AttachmentItem = Zalmevan.ProductCore.Essentials.EmailHandler.DataContract.AttachmentItem;
using Message = Zalmevan.Office365.Mgmt.ManagementObjects.Message;
using Recipient = Zalmevan.Office365.Mgmt.ManagementObjects.Recipient;
using SendMessageStatusEnum = Zalmevan.ProductCore.Essentials.EmailHandler.DataContract.SendMessageStatusEnum;

namespace Zalmevan.Office365.Mgmt.Functions.Mail
{
    public class MailManagement : IManagementFunction<ManagementObjects.Message>
    {
        private int tenantId;
        private long userProfileId;
        private string mailId;
        private string messageId;
        private MailType mailType;

        private string messagesEndpoint;
        private string specificMessageEndpoint;
        private string createReplyEndpoint;
        private string createReplyAllEndpoint;
        private string createForwardEndpoint;
        private string uploadSessionEndpoint;
        private string attachmentUploadUrl;
        private string triggerEndpoint;
        private string action;
        private string createDraftEndpoint;
        private object draftRequestBodyObject;
        private bool createDraft;
        public int attachmentMaxSize = 4 * 1024 * 1024; // 4MB size chunk
        private HttpResponseMessage httpResponseMessage;
        private bool useZalmeVanMailApp = false;
        private int recipientsCount = 0;
        private List<string> recipientsList = new List<string>();

        public ManagementObjects.Message objectToUpdate { get; set; }
        public ManagementObjects.Message targetObject { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public Dictionary<string, string> outputParams { get; set; } = new Dictionary<string, string>();
        public MailAttachment currentMailAttachment { get; set; }
        public PostReplyRequestBody postReplyRequestBody { get; set; }
        public Message resultMessage { get; set; }
        public EmailMessageResponse EmailMessageResponse { get; set; }

        #region Constructors

        /// <summary>
        /// Constructor for Profile-specific mail (AuthorizerProfile)
        /// </summary>
        /// <param name="userProfileId"></param>
        /// <param name="messageId"></param>
        public MailManagement(long userProfileId, string messageId = null)
        {
            Initialize((int)InitializeType.UserProfile, (int)userProfileId, messageId);
        }

        /// <summary>
        /// Constructor for any Shared Mailbox (SMB or MASTER_MAILER)
        /// </summary>
        /// <param name="messageId"></param>
        /// <param name="mailType"></param>
        public MailManagement(MailType mailType, string messageId = null)
        {
            Initialize((int)InitializeType.MailType, (int)mailType, messageId);
        }

        private void Initialize(int initializeType, int id, string messageId = null)
        {
            if (initializeType == (int)InitializeType.UserProfile)
            {
                this.userProfileId = id;
                this.tenantId = Mailer.GetAuthInfoObject(userProfileId).tenantSequenceId;
                // Zero marks "no mail type" for profile-based instances.
                this.mailType = 0;
                this.mailId = GetFromEmailId(id);
            }
            else if (initializeType == (int)InitializeType.MailType)
            {
                this.mailType = (MailType)id;
                this.tenantId = Mailer.GetMailApp(mailType).tenantSequenceId;
                // The authorizer profile of the mail app is used later by IsMailConfigured and
                // Execute to get the token.
                this.userProfileId = Mailer.GetMailApp(mailType).authorizerProfileId;
                this.mailId = GetFromEmailId(mailType);
            }
            // Both profile and mail-type instances use the mail app's own token. createDraft
            // depends on the profile's transition setting, so these instances may still use the
            // single-call send path.
            useZalmeVanMailApp = true;
            createDraft = MailAppSettingsHelper.IsMailAppTransition(userProfileId);
            GeneralInitialize(messageId);
        }

        /// <summary>
        /// Constructor for Mailbox
        /// </summary>
        public MailManagement(int tenantId, string mailId)
        {
            Initialize(tenantId, mailId);
            GeneralInitialize();
        }

         /// <summary>
        /// Constructor for Mailbox
        /// </summary>
        /// <param name="messageId">Mail content ID for Draft mail transition</param>
        public MailManagement(int tenantId, string mailId, string messageId)
        {
            Initialize(tenantId, mailId);
            GeneralInitialize(messageId);
        }

        private void Initialize(int tenantId, string mailId)
        {
            this.tenantId = tenantId;
            this.mailId = mailId;
            // Mailbox instances always take the draft, upload and send path.
            createDraft = true;
        }

        private void GeneralInitialize(string messageId = null)
        {
            EmailMessageResponse = new EmailMessageResponse() { Status = default(SendMessageStatusEnum) };
            messagesEndpoint = MicrosoftEndpointUtil.GetMessagesEndpoint(tenantId).FormatWith(mailId);
            objectToUpdate = new Message();
            propertiesToBeUpdated = new Dictionary<string, object>();
            postReplyRequestBody = new PostReplyRequestBody();
            if (messageId.IsNotNullOrNonEmpty())
            {
                this.messageId = messageId;
                // Reply and forward endpoints exist only when a messageId is given. Without one,
                // only new mail has a draft endpoint.
                specificMessageEndpoint = messagesEndpoint + "/" + messageId;
                InitializeDraftMessageEndPoints();
            }
        }

        private void InitializeDraftMessageEndPoints()
        {
            createForwardEndpoint = specificMessageEndpoint + "/createForward";
            createReplyEndpoint = specificMessageEndpoint + "/createReply";
            createReplyAllEndpoint = specificMessageEndpoint + "/createReplyAll";
        }

        public bool IsMailConfigured()
        {
            if (useZalmeVanMailApp)
            {
                return Mailer.GetAuthInfoObject(userProfileId) != null;
            }
            else
            {
                return ServiceApplicationInfoCache.Get(tenantId, ServiceApplicationName.ZalmeVanServiceApplication) != null;
            }
        }

        #endregion

        #region Send-Reply-Forward
        /// <summary>
        /// Trigger Send mail action building mail message with params
        /// </summary>
        /// <param name="toRecipients">To - Recipients email list</param>
        /// <param name="ccRecipients">Cc - Recipients email list, optional</param>
        /// <param name="bccRecipients">Bcc - Recipients email list, optional</param>
        /// <param name="subject">Mail Subject</param>
        /// <param name="body">Mail Body (supports HTML)</param>
        /// <param name="fileAttachments">Binary file attachments, key-value pair of file-name and respective binary content</param>
        /// <param name="inlineAttachments">Key-value pair of inline attachment name and its binary content</param>
        /// <param name="referenceAttachments">Key-value pair of reference attachment name and its corresponding OneDrive link</param>

        public void SendMail(List<string> toRecipients, List<string> ccRecipients, List<string> bccRecipients, string subject, string body, Dictionary<string, byte[]> fileAttachments = null, Dictionary<string, byte[]> inlineAttachments = null, Dictionary<string, string> referenceAttachments = null)
        {
            Dictionary<RecipientType, HashSet<string>> recipientsDictionary = PrepareRecipientsDictionary(toRecipients, ccRecipients, bccRecipients);
            TriggerMail(MailActionType.New, recipientsDictionary, subject, body, fileAttachments, inlineAttachments, referenceAttachments);
        }

        /// <summary>
        /// Reply action building mail message with params in body
        /// </summary>
        /// <param name="toRecipients">To - Recipients email list</param>
        /// <param name="ccRecipients">Cc - Recipients email list, optional</param>
        /// <param name="bccRecipients">Bcc - Recipients email list, optional</param>
        /// <param name="subject">Mail Subject</param>
        /// <param name="body">Mail Body (supports HTML)</param>
        /// <param name="fileAttachments">Binary file attachments, key-value pair of file-name and respective binary content</param>
        /// <param name="inlineAttachments">Key-value pair of inline attachment name and its binary content</param>
        /// <param name="referenceAttachments">Key-value pair of reference attachment name and its corresponding OneDrive link</param>
        public void ReplyMail(List<string> toRecipients, List<string> ccRecipients, List<string> bccRecipients, string subject, string body, Dictionary<string, byte[]> fileAttachments = null, Dictionary<string, byte[]> inlineAttachments = null, Dictionary<string, string> referenceAttachments = null)
        {
            Dictionary<RecipientType, HashSet<string>> recipientsDictionary = PrepareRecipientsDictionary(toRecipients, ccRecipients, bccRecipients);
            TriggerMail(MailActionType.Reply, recipientsDictionary, subject, body, fileAttachments, inlineAttachments, referenceAttachments);
        }

        /// <summary>
        /// Reply-All action building mail message with params in body
        /// </summary>
        /// <param name="subject">Mail Subject</param>
        /// <param name="body">Mail Body (supports HTML)</param>
        /// <param name="fileAttachments">Binary file attachments, key-value pair of file-name and respective binary content</param>
        /// <param name="inlineAttachments">Key-value pair of inline attachment name and its binary content</param>
        /// <param name="referenceAttachments">Key-value pair of reference attachment name and its corresponding OneDrive link</param>
        public void ReplyAllMail(string subject, string body, Dictionary<string, byte[]> fileAttachments = null, Dictionary<string, byte[]> inlineAttachments = null, Dictionary<string, string> referenceAttachments = null, bool isBulkAttachment = false)
        {
            TriggerMail(MailActionType.ReplyAll, null, subject, body, fileAttachments, inlineAttachments, referenceAttachments);
        }

        /// <summary>
        /// Forward action building mail message with params in body
        /// </summary>
        /// <param name="toRecipients">To - Recipients email list</param>
        /// <param name="ccRecipients">Cc - Recipients email list, optional</param>
        /// <param name="bccRecipients">Bcc - Recipients email list, optional</param>
        /// <param name="subject">Mail Subject</param>
        /// <param name="body">Mail Body (supports HTML)</param>
        /// <param name="fileAttachments">Binary file attachments, key-value pair of file-name and respective binary content</param>
        /// <param name="inlineAttachments">Key-value pair of inline attachment name and its binary content</param>
        /// <param name="referenceAttachments">Key-value pair of reference attachment name and its corresponding OneDrive link</param>
        public void ForwardMail(List<string> toRecipients, List<string> ccRecipients, List<string> bccRecipients, string subject, string body, Dictionary<string, byte[]> fileAttachments = null, Dictionary<string, byte[]> inlineAttachments = null, Dictionary<string, string> referenceAttachments = null)
        {
            Dictionary<RecipientType, HashSet<string>> recipientsDictionary = PrepareRecipientsDictionary(toRecipients, ccRecipients, bccRecipients);
            TriggerMail(MailActionType.Forward, recipientsDictionary, subject, body, fileAttachments, inlineAttachments, referenceAttachments);
        }

        /// <summary>
        /// Process the email object and create Draft
        /// </summary>
        /// <param name="mailActionType">Action type</param>
        /// <param name="recipientTypesAndEmails">Recipient type and emails</param>
        /// <param name="subject">Subject</param>
        /// <param name="bodyContent">Body</param>
        /// <param name="fileAttachments">File attachments</param>
        /// <param name="inlineAttachments">Inline attachments</param>
        /// <param name="referenceAttachments">Reference attachments in key-value pair with key as Name and value as Resource URI</param>
        private void CreateDraft(MailActionType mailActionType, Dictionary<RecipientType, HashSet<string>> recipientTypesAndEmails, string subject, string bodyContent, Dictionary<string, byte[]> fileAttachments, Dictionary<string, byte[]> inlineAttachments, Dictionary<string, string> referenceAttachments)
        {
            objectToUpdate.Subject = subject;
            SetAttachments(fileAttachments, inlineAttachments, referenceAttachments);
            SetRecipients(recipientTypesAndEmails);
            // For reply and forward, the body text goes into Comment and the message only carries
            // recipients and attachments. For a new mail, the body is set as HTML on the message.
            if (mailActionType != MailActionType.New)
            {
                postReplyRequestBody.Message = objectToUpdate;
                postReplyRequestBody.Comment = bodyContent;
            }
            else
            {
                objectToUpdate.Body = new ItemBody()
                {
                    ContentType = BodyType.Html,
                    Content = bodyContent
                };
            }
            SetDraftEndpointAndBodyObject(mailActionType);
        }

        /// <summary>
        /// Common method to trigger send mail actions with receipients and payload
        /// </summary>
        private void TriggerMail(MailActionType mailActionType, Dictionary<RecipientType, HashSet<string>> recipientTypesAndEmails, string subject, string bodyContent, Dictionary<string, byte[]> fileAttachments, Dictionary<string, byte[]> inlineAttachments, Dictionary<string, string> referenceAttachments)
        {
            CreateDraft(mailActionType, recipientTypesAndEmails, subject, bodyContent, fileAttachments, inlineAttachments, referenceAttachments);
            // In draft mode the message is created first, its large attachments are uploaded, and
            // then it is sent. In the other mode a single POST to sendMail or to the action
            // endpoint does everything.
            if (createDraft)
            {
                if (Execute()) // To create draft Message object
                {
                    // Every later endpoint is rebuilt on the new draft's id, so send and upload
                    // target the draft and not the original message.
                    messageId = resultMessage.Id;
                    EmailMessageResponse.MessageId = messageId;
                    specificMessageEndpoint = messagesEndpoint + "/" + messageId;
                    triggerEndpoint = specificMessageEndpoint + "/send";
                    uploadSessionEndpoint = specificMessageEndpoint + "/attachments/createUploadSession";

                    // upload session check and handling. A failed upload stops the send, so the
                    // mail never goes out without one of its files.
                    if (!CheckAndExecuteUploadSessionForLargeFile(fileAttachments))
                    {
                        Log.Error($"Error occurred while uploading the mail attachments.");
                        EmailMessageResponse.Status = SendMessageStatusEnum.Fail;
                        EmailMessageResponse.StatusMessage = "Error: Failed to upload the email attachments.";
                        EmailMessageResponse.FailedRecipientsWithStatusMessage = recipientsList.ToDictionary(recipient => recipient, _ => EmailMessageResponse.StatusMessage);
                        action = string.Empty;
                        return;
                    }

                    // The draft already holds the message, so the send POST carries no body. This
                    // must be cleared before TriggerMail runs, because Execute posts
                    // draftRequestBodyObject for both actions.
                    draftRequestBodyObject = null;
                }
                else
                {
                    Log.Error($"Error occurred while creating the mail draft.");
                    // Clearing action makes a later Execute call match no case, so it sends nothing
                    // and returns false.
                    action = string.Empty;
                    return;
                }
            }
            else // For old inbuilt mail
            {
                if (mailActionType == MailActionType.New)
                {
                    triggerEndpoint = MicrosoftEndpointUtil.GetUsersEndpoint(tenantId).FormatWith(mailId) + "/sendMail";
                }
                else
                {
                    // The enum name becomes the path segment, for example ".../Reply". This relies
                    // on the MailActionType names matching the Graph action names. It also needs
                    // specificMessageEndpoint, which is null unless a messageId was given.
                    triggerEndpoint = $"{specificMessageEndpoint}/{mailActionType}";
                }
            }
            // Execute must be called after this to send, and the action set here selects the send
            // POST.
            action = nameof(TriggerMail);
        }

        private void CreateAttachmentUploadSession(KeyValuePair<string, byte[]> attachment)
        {
            action = nameof(CreateAttachmentUploadSession);
            currentMailAttachment = new MailAttachment();

            currentMailAttachment.AttachmentItem = new ManagementObjects.AttachmentItem(AttachmentType.File.ToString().ToLower(), attachment.Key, attachment.Value.Length);
        }

        private bool CheckAndExecuteUploadSessionForLargeFile(Dictionary<string, byte[]> attachments)
        {
            try
            {
                if (attachments != null && attachments.Count > 0)
                {
                    foreach (var attachment in attachments)
                    {
                        // Files over the limit are left out of the draft body by SetAttachments
                        // and are uploaded here instead, after the draft exists. Both checks must
                        // use the same attachmentMaxSize, or a file gets sent twice or not at all.
                        if (attachment.Value.Length > attachmentMaxSize)
                        {
                            CreateAttachmentUploadSession(attachment);
                            // Execute stores the upload URL in attachmentUploadUrl. It returns
                            // false when the session could not be created, and then this file
                            // cannot be uploaded.
                            if (Execute())
                            {

                                int fragmentMaxSize = 4 * 1024 * 1024; // 4MB size chunk
                                int fileSize = attachment.Value.Length;
                                MailAttachmentUploadSession mailAttachmentUploadSession = null;
                                FileInfo mailAttachment = new Zalmevan.ProductCore.Utils.FileInfo(attachment.Key, attachment.Value);
                                int fragmentStartAt = 0;
                                // The first fragment starts at byte 0 and covers at most one
                                // chunk. Only files larger than attachmentMaxSize reach this loop,
                                // so the first branch of this condition is not hit while both
                                // sizes are 4 MB.
                                int fragmentEndAt = fileSize < fragmentMaxSize ? fileSize - 1 : fragmentMaxSize - 1;
                                bool isExecuteLoop = true;
                                while (isExecuteLoop)
                                {
                                    if (mailAttachmentUploadSession != null)
                                    {
                                        // The service reports the ranges it still needs. Only the
                                        // first one is used, and only its start offset, because
                                        // the end is recomputed from the chunk size.
                                        var nextExpectedRange = mailAttachmentUploadSession.NextExpectedRanges.FirstOrDefault();

                                        if (!string.IsNullOrEmpty(nextExpectedRange))
                                        {
                                            // A range reads "start-end" or "start-". Only index 0
                                            // is parsed, so an open-ended range works too.
                                            var nextRange = nextExpectedRange.Split('-');
                                            fragmentStartAt = int.Parse(nextRange[0]);
                                            // The end is clamped to the last byte of the file. For
                                            // example, a 10,000,000 byte file sends 0-4194303,
                                            // then 4194304-8388607, then 8388608-9999999.
                                            fragmentEndAt = fragmentStartAt + fragmentMaxSize - 1;

                                            if (fragmentEndAt >= fileSize)
                                            {
                                                fragmentEndAt = fileSize - 1;
                                            }
                                        }
                                    }

                                    // Content-Range is inclusive at both ends, so the length is
                                    // end - start + 1. For example, 0-4194303 gives 4194304 bytes.
                                    int dataLength = fragmentEndAt - fragmentStartAt + 1;
                                    var contentRange = $"bytes {fragmentStartAt}-{fragmentEndAt}/{fileSize}";
                                    var headers = new Dictionary<string, object>
                                    {
                                        { "Content-Length", dataLength },
                                        { "Content-Range", contentRange }
                                    };
                                    mailAttachment.ByteRange = new KeyValuePair<int, int>(fragmentStartAt, fragmentEndAt);
                                    mailAttachment.ContentHeaders = headers;
                                    // Each PUT sends one byte range of the attachment to the
                                    // upload URL from the session call. The response body drives
                                    // the loop: an empty body ends it, and a non-empty body is
                                    // read for the next expected range.
                                    var response = AsyncContext.Run(() => HttpClientUtil.Put(attachmentUploadUrl, null, mailAttachment).Content.ReadAsStringAsync());
                                    if (response.IsNullOrEmpty())
                                    {
                                        isExecuteLoop = false;
                                    }
                                    else // Only incomplete uploads return the next expected ranges
                                        mailAttachmentUploadSession = response.DeserializeFromJson<MailAttachmentUploadSession>();
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An upload failure is logged and reported as false, so the caller does not send.
                Log.Exception(e);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Create a Dictionary with receipient type as key and email list (distinct) as value
        /// </summary>
        private Dictionary<RecipientType, HashSet<string>> PrepareRecipientsDictionary(List<string> toRecipients, List<string> ccRecipients, List<string> bccRecipients)
        {
            var result = new Dictionary<RecipientType, HashSet<string>>
            {
                [RecipientType.To] = toRecipients != null ? toRecipients.Select(r => r.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase) : null,
                [RecipientType.Cc] = ccRecipients != null ? ccRecipients.Select(r => r.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase) : null,
                [RecipientType.Bcc] = bccRecipients != null ? bccRecipients.Select(r => r.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase) : null
            };
            // Removing the null entries lets SetRecipients iterate without null checks.
            result = result.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value);

            return result;
        }

        /// <summary>
        /// Create a Dictionary with attachment type as key and list as value
        /// </summary>
        private Dictionary<AttachmentType, List<string>> PrepareAttachmentDictionary(List<string> fileAttachmentsPaths, List<string> referenceAttachmentsPaths)
        {
            var result = new Dictionary<AttachmentType, List<string>>
            {
                [AttachmentType.File] = fileAttachmentsPaths,
                [AttachmentType.Reference] = referenceAttachmentsPaths
            };
            result = result.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value);

            return result;
        }

        /// <summary>
        /// Method to Set Endpoint and Data Payload object
        /// </summary>
        /// <param name="mailActionType"></param>
        private void SetDraftEndpointAndBodyObject(MailActionType mailActionType)
        {
            action = nameof(CreateDraft);
            if (mailActionType == MailActionType.New)
            {
                createDraftEndpoint = messagesEndpoint;
                // Draft mode posts the bare message to the messages endpoint. Otherwise the
                // message is wrapped in postReplyRequestBody.
                if (createDraft)
                    draftRequestBodyObject = objectToUpdate;
                else
                {
                    postReplyRequestBody.Message = objectToUpdate;
                    draftRequestBodyObject = postReplyRequestBody;
                }
            }
            else
            {
                // A reply body may have a null Message when no recipients or attachments were set,
                // because CreateDraft always assigns it for non-new actions.
                draftRequestBodyObject = postReplyRequestBody;
                if (mailActionType == MailActionType.Reply)
                    createDraftEndpoint = createReplyEndpoint;
                else if (mailActionType == MailActionType.ReplyAll)
                    createDraftEndpoint = createReplyAllEndpoint;
                else if (mailActionType == MailActionType.Forward)
                    createDraftEndpoint = createForwardEndpoint;
            }
        }

        /// <summary>
        /// Method to Set attachments with prepared attachment data
        /// </summary>
        private void SetAttachments(Dictionary<string, byte[]> attachments, Dictionary<string, byte[]> inlineAttachments, Dictionary<string, string> referenceAttachments)
        {
            objectToUpdate.Attachments = new List<Attachment>();
            List<AttachmentItem> attachmentList = new List<AttachmentItem>();

            if (attachments != null)
            {
                foreach (var file in attachments)
                {
                    // In draft mode larger files are skipped here and uploaded through an upload
                    // session. The single-call send has no draft to upload to, so every file goes
                    // in its body. Inline attachments are never size-checked and always go in the
                    // body.
                    if (!createDraft || file.Value.Length <= attachmentMaxSize) // If file size not exceeds 4MB, won't use the upload session
                    {
                        AttachmentItem attachment = new(file.Key, file.Value, false, "#microsoft.graph.fileAttachment");
                        attachmentList.Add(attachment);
                    }
                }
            }

            if (inlineAttachments != null)
            {
                foreach (var inlineAttachment in inlineAttachments)
                {
                    AttachmentItem attachment = new(inlineAttachment.Key, inlineAttachment.Value, true, "#microsoft.graph.fileAttachment");
                    attachmentList.Add(attachment);
                }
            }

            if (referenceAttachments != null)
            {
                foreach (var refAttachment in referenceAttachments)
                {
                    string odataType = "#microsoft.graph.referenceAttachment";
                    // Reference attachments carry no bytes, only the link passed as the last
                    // argument.
                    AttachmentItem attachment = new(refAttachment.Key, null, false, odataType, refAttachment.Value);
                    attachmentList.Add(attachment);
                }
            }

            foreach (var attachment in attachmentList)
            {
                objectToUpdate.Attachments.Add(AttachmentItem.GetAttachment(attachment));
            }
        }

        /// <summary>
        /// Method to Set Recipients with prepared recipient data
        /// </summary>
        private void SetRecipients(Dictionary<RecipientType, HashSet<string>> recipientTypesAndEmails)
        {
            if (recipientTypesAndEmails != null)
            {
                foreach (var item in recipientTypesAndEmails)
                {
                    List<Recipient> recipientList = new List<Recipient>();
                    foreach (var recipient in item.Value)
                    {
                        recipientList.Add(new Recipient() { EmailAddress = new EmailAddress() { Address = recipient } });
                        // recipientsList and recipientsCount are instance fields that keep
                        // growing. Reusing one instance for a second send carries earlier
                        // recipients into the counts and into the status report.
                        recipientsList.Add(recipient);
                    }
                    if (item.Key == RecipientType.To)
                    {
                        objectToUpdate.ToRecipients = recipientList;
                    }
                    else if (item.Key == RecipientType.Cc)
                    {
                        objectToUpdate.CcRecipients = recipientList;
                    }
                    else if (item.Key == RecipientType.Bcc)
                    {
                        objectToUpdate.BccRecipients = recipientList;
                    }
                    recipientsCount += recipientList.Count;
                }
            }
        }

        private string GetFromEmailId(MailType mailType)
        {
            ServiceAppAuthInfo serviceAccount = Mailer.GetMailApp(mailType);
            return GetFromEmailId(serviceAccount.authorizerProfileId, serviceAccount);
        }

        private string GetFromEmailId(long profileId, ServiceAppAuthInfo serviceAppAuthInfo = null)
        {
            var featureAllowed = global::Zalmevan.ProductCore.Essentials.License.LicenseManagement.CheckIsFeatureAllowed(FeatureNames.Mail, FeatureNames.SharedMailbox);
            SharedMailBoxInfo serviceMailbox = SharedMailBoxInfo.Get(profileId);
            // The shared mailbox is used as the sender only when it is licensed, fully set up and
            // has not failed. Otherwise the account's own address is used, or an empty string when
            // no auth info exists.
            if (featureAllowed && serviceMailbox != null && serviceMailbox.smbxCompletionStatus && !serviceMailbox.isSharedMailboxSetupFailed)
                return serviceMailbox.userSharedMailbox;
            else
            {
                serviceAppAuthInfo = serviceAppAuthInfo ?? Mailer.GetAuthInfoObject(profileId);
                if (serviceAppAuthInfo != null)
                    return serviceAppAuthInfo.userEmail;
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// Method to validate email action response status
        /// </summary>
        private bool ProcessResponse()
        {
            if (httpResponseMessage == null)
            {
                EmailMessageResponse.StatusCode = HttpStatusCode.NoContent;
                EmailMessageResponse.Status = SendMessageStatusEnum.Fail;
                EmailMessageResponse.StatusMessage = "Error: No response received while sending the email.";
                // With no response at all, every recipient is marked failed with the same message.
                EmailMessageResponse.FailedRecipientsWithStatusMessage = recipientsList.ToDictionary(recipient => recipient, _ => EmailMessageResponse.StatusMessage);
                return false;
            }
            var result = httpResponseMessage.IsSuccessStatusCode;
            EmailMessageResponse.StatusCode = httpResponseMessage.StatusCode;
            if (result)
            {
                // A draft creation response is parsed to get the new message id. Only a send sets
                // the status to Passed, so after a successful draft the status stays at its
                // default until the send.
                if (action.Equals(nameof(CreateDraft)))
                {
                    var content = httpResponseMessage.Content.ReadAsStringAsync().Result;
                    resultMessage = content.DeserializeFromJson<Message>();
                    ManagementTaskContext.GetCurrentContext()?.setOutputValues(resultMessage, outputParams);
                }
                else if (action.Equals(nameof(TriggerMail)))
                {
                    EmailMessageResponse.Status = SendMessageStatusEnum.Sent;
                    EmailMessageResponse.StatusMessage = $"Email successfully sent to {recipientsCount} recipient{(recipientsCount == 1 ? "" : "s")}.";
                    // Only a send reaches the recipients, so a draft alone names none of them.
                    EmailMessageResponse.SuccessfullRecipients = recipientsList;
                }
            }
            else
            {
                EmailMessageResponse.Status = SendMessageStatusEnum.Fail;
                EmailMessageResponse.StatusMessage = $"Error: Failed to send the email. Reason: " + httpResponseMessage.ReasonPhrase + ".";
                EmailMessageResponse.FailedRecipientsWithStatusMessage = recipientsList.ToDictionary(recipient => recipient, _ => EmailMessageResponse.StatusMessage);
            }
            return result;
        }

        #endregion

        public ManagementObjects.Message Get()
        {
            try
            {
                // This needs a messageId from the constructor or a completed draft; otherwise the
                // endpoint is null. Errors are logged and null is returned.
                var message = HttpClientUtil.Get<ManagementObjects.Message>(specificMessageEndpoint, tenantId);
                return message;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }
        public bool Execute()
        {

            try
            {
                if (IsMailConfigured())
                {
                    // The request asks for immutable ids, so the draft id stays valid for the
                    // follow-up send and upload calls.
                    var requestHeaders = new Dictionary<string, object>
                    {
                        { "Prefer", "IdType =\"ImmutableId\"" }
                    };
                    // Only mail-app instances add their own bearer token. The others leave
                    // !useZalmeVanMailApp true, so HttpClientUtil handles tenant authentication
                    // instead.
                    if (useZalmeVanMailApp)
                    {
                        ServiceAppAuthInfo serviceAccount = Mailer.GetAuthInfoObject(userProfileId);
                        string accessToken = Mailer.GetMailServiceAccessToken(serviceAccount);
                        requestHeaders.Add("Authorization", "Bearer " + accessToken);
                    }

                    switch (action)
                    {
                        case nameof(CreateDraft):
                            this.httpResponseMessage = HttpClientUtil.Post(createDraftEndpoint, tenantId, draftRequestBodyObject, null, null, !useZalmeVanMailApp, requestHeaders);
                            return ProcessResponse();

                        case nameof(TriggerMail):
                            this.httpResponseMessage = HttpClientUtil.Post(triggerEndpoint, tenantId, draftRequestBodyObject, null, null, !useZalmeVanMailApp, requestHeaders);
                            return ProcessResponse();

                        case nameof(CreateAttachmentUploadSession):
                            // The session reply is read only for its UploadUrl, and that URL is
                            // what the chunk PUTs target.
                            attachmentUploadUrl = HttpClientUtil.Post<MailAttachmentUploadSession>(uploadSessionEndpoint, tenantId, currentMailAttachment, null, null, !useZalmeVanMailApp, requestHeaders).UploadUrl;
                            // The upload session reports success without looking at any response.
                            return true;
                    }
                    // An unknown or cleared action ran nothing and reports failure.
                    return false;
                }
                else
                {
                    Log.Error("Mail not configured yet.");
                    // A missing configuration replaces the whole response object, so any earlier
                    // per-recipient status is lost.
                    EmailMessageResponse = EmailMessageResponse.GetEmailNotConfiguredResponse();
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
    }
}
