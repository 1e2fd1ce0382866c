/*
 * Builds multi-stage approval requests from a stored stage configuration, emails each approver an
 * HTML card, and persists everything in one commit. The public GenerateApprovalRequest creates an
 * ApprovalStatus, registers every stage with its response threshold and start state, then fans out
 * per-approver requests for either all stages (parallel) or only the first (sequential).
 * GenerateApprovalRequestForStage runs the same fan-out for one later stage. Both reset the
 * private approvalRequests and approvalLinks buffers first, fill them through the private
 * GenerateApprovalRequest, and only then call Commit. The mapping class stores the stage list as a
 * single JSON column.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Approval.Const;
using Zalmevan.ProductCore.Essentials.Notification;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.Approval.Logs;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.MailTemplates;
using Zalmevan.ProductCore.Authentication;
using System.Text.RegularExpressions;
using Zalmevan.ProductCore.Configurations;
using Zalmevan.ProductCore.AppEnvironment;
using System.Runtime.CompilerServices;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;

namespace Zalmevan.ProductCore.Essentials.Approval.Config
{
    public class ApprovalConfig
    {

        #region APPROVALCONFIG PROPERTIES

        /// <summary>
        /// Every new instance gets a fresh Guid from the constructor, so a config loaded by Get
        /// keeps its stored id.
        /// </summary>
        public virtual Guid approvalConfigId { get; set; }
        public virtual int noOfStages { get; set; }
    
        // stages need to be executed sequentially (level - first level1, then level 2.... [false] ) or at once (any body can approve any stage - effect also features index property in stage config [true])
        public virtual bool isParallelStage { get; set; }
    
        /// <summary>
        /// Sequential mode treats list order as stage order: only the element at index 0 starts
        /// active.
        /// </summary>
        public virtual List<ApprovalStageConfig> stageConfig { get; set; }

        // Priority of the request
        public virtual ApprovalPriority priority { get; set; }

        public virtual int deadline { get; set; }
        public virtual int deadlineUnit { get; set; } //2 - days, 1 - hours , 0 - minutes

        // Category of the request, to which the request belongs to
        public virtual string requestCategory { get; set; }
        
        // Approval options
        public virtual Dictionary<int, string> approvalOptions { get; set; }
        /// <summary>
        /// Default body text for approver mails; a stage's own notificationMessage takes precedence
        /// when it is not null.
        /// </summary>
        public virtual string notificationMessage { get; set; }
        /// <summary>
        /// Per-call buffers filled while requests are generated and bulk-inserted by Commit; they
        /// are recreated before each generation run.
        /// </summary>
        private List<ApprovalLinks> approvalLinks { get; set; }
        private List<ApprovalRequestsInfo> approvalRequests { get; set; }
        #endregion

        public ApprovalConfig() {
            
            this.noOfStages = 0;
            this.stageConfig = new List<ApprovalStageConfig>();
            this.approvalConfigId = Guid.NewGuid();
            // ApprovalRequestsInfo.UpdateResponse accepts only responses whose key is in this
            // dictionary, so by default only 0 and 1 change a request.
            approvalOptions = new Dictionary<int, string> { { 0, "Reject" }, { 1, "Approve" } };
        }
        public static ApprovalConfig Get(Guid approvalReqId)
        {
            // The argument is matched against approvalConfigId, not against any request id.
            return DBService.FetchDatabaseFirstItem<ApprovalConfig>(Restrictions.Eq("approvalConfigId", approvalReqId), null);
        }

        public virtual void AddStage(ApprovalStageConfig stageConfig)
        {
            this.stageConfig.Add(stageConfig);
        }
        
        /// <summary>
        /// Returns the saved ApprovalStatus, or null after logging when any step throws. Examples:
        /// a non-numeric approvalUnitId fails in Convert.ToInt32, and a sequential config with no
        /// stages fails in First().
        /// </summary>
        public virtual ApprovalStatus GenerateApprovalRequest(ApproverInfo requesterInfo, string requestTitle, string callbackHook, string callbackData, string notificationData, string notificationTemplate, int workflowId, string approvalUnitId, Dictionary<string, string> nodeValue = null , string workflowName = null)
        {
           
            try
            {
                // Generate request id and blank placeholder instance
                ApprovalStatus approvalStatus = new ApprovalStatus(this);
                approvalStatus.callbackHook = callbackHook;
                approvalStatus.callbackData = callbackData;
                approvalStatus.notificationMessage = notificationMessage;
                approvalStatus.notificationData = notificationData;
                approvalStatus.notificationTemplate = notificationTemplate;
                approvalStatus.workflowId = workflowId;
                approvalStatus.approvalUnitId = Convert.ToInt32(approvalUnitId);
                approvalStatus.UpdateRequesterInfo(requesterInfo, requestTitle);
                approvalStatus.workflowName = workflowName;
                // The ambient task context supplies the execution and sub-task ids, so this must
                // run inside a management task.
                ManagementTaskContext managementTaskContext = ManagementTaskContext.GetCurrentContext();
                approvalStatus.executionId = managementTaskContext.taskDetailId;
                approvalStatus.subTaskId = managementTaskContext.subTaskId;
                approvalStatus.outputParams = nodeValue;

                foreach (ApprovalStageConfig stageConfig in this.stageConfig)
                {
                    // Threshold of responses needed for the stage. Example: with 3 approvers and
                    // everyoneToRespond the value becomes 3, and a nonzero atleast of 2 then
                    // overrides it to 2. With neither set it stays 1.
                    int atLeast = 1;
                    if (stageConfig.everyoneToRespond)
                        atLeast = stageConfig.approvers.Count;
                    if (stageConfig.atleast != 0)
                        atLeast = stageConfig.atleast;
                    // Assign current of the approval status, so that any stage from anywhere can be executred  
                    int status = isParallelStage ? 1: (this.stageConfig.IndexOf(stageConfig) == 0) ? 1 : 0; // Index for stage start from 1
                    approvalStatus.AddStage(stageConfig.approvalStageId, atLeast, stageConfig.approvers.Count, status);
                }

                // Runs after all stages are added, so the progress covers the full stage set.
                approvalStatus.ComputeProgress();

                // Buffers must be empty before generation, because Commit inserts whatever they
                // hold.
                this.approvalLinks = new List<ApprovalLinks>();
                this.approvalRequests = new List<ApprovalRequestsInfo>();
                
                //for parallel approval generate approval workflow ( approval mails )for all stages.
                if (isParallelStage)
                {
                    foreach (ApprovalStageConfig approvalConfig in this.stageConfig)
                    {
                        GenerateApprovalRequest(approvalStatus, approvalConfig);
                    }    
                }
                //for sequential approval first stage approval will be initiated.
                else
                {
                    //Generate approval requests for the 1st stage.
                    GenerateApprovalRequest(approvalStatus, this.stageConfig.First());
                }
                // Inserts happen only after every mail has been attempted, so a failure before
                // this point saves nothing for the request.
                Commit(approvalStatus);
                return approvalStatus;
            }
            catch(Exception ex)
            {
                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage("Unexpected error occurred while sending approval requests!");
                Log.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Used to start a later stage of an existing request. It sends and commits only that
        /// stage's approver requests.
        /// </summary>
        public virtual void GenerateApprovalRequestForStage(ApprovalStatus approvalStatus, ApprovalStageConfig approvalStageConfig)
        {
            this.approvalLinks = new List<ApprovalLinks>();
            this.approvalRequests = new List<ApprovalRequestsInfo>();
            GenerateApprovalRequest(approvalStatus, approvalStageConfig);
            Commit(approvalStatus);
        }

        /// <summary>
        /// Request and link rows are inserted before the status row is inserted or updated.
        /// </summary>
        private void Commit(ApprovalStatus approvalStatus)
        {
            DBService.BulkInsert(approvalRequests);
            DBService.BulkInsert(approvalLinks);
            DBService.TryInsertOrUpdate(approvalStatus);
        }

        /// <summary>
        /// Creates one request, one link and one mail per approver. The stage's log dictionary is
        /// replaced first, so earlier log entries for this stage id are discarded.
        /// </summary>
        private void GenerateApprovalRequest(ApprovalStatus approvalStatus, ApprovalStageConfig approvalStageConfig)
        {

            approvalStatus.log[approvalStageConfig.approvalStageId] = new Dictionary<Guid, ApprovalLog>();
            //Generate individual requests for every approver
            foreach (ApproverInfo requestApprover in approvalStageConfig.approvers)
            {
                var request = new ApprovalRequestsInfo(approvalStatus.approvalReqId, approvalStageConfig, requestApprover,approvalStatus.serviceId);
                // The stored request title gets the stage name appended, for example "Leave
                // request" plus stage "Manager" gives "Leave request Manager". The mail subject
                // below uses the bare title.
                request.UpdateRequesterInfo(approvalStatus, approvalStatus.requestTitle + " " + approvalStageConfig.stageName);
                request.UpdateApprovalConfig(this);
                request.UpdateNotificationInfo(approvalStageConfig.notificationMessage ?? this.notificationMessage, approvalStatus.notificationData, approvalStatus.notificationTemplate);
                this.approvalRequests.Add(request);
                // The link shares the request's approvalResponseId, which ties the clickable link
                // to exactly one approver request.
                var singleLink = new ApprovalLinks(approvalStatus.approvalReqId, approvalStageConfig.approvalStageId, request.approvalResponseId, request.userId);
                this.approvalLinks.Add(singleLink);

                // Generate mail subject
                string mailSubject = approvalStatus.requestTitle ?? $"Request from {approvalStatus.requesterName}";

                // Send mail to the approver
                var response = MailOperations.SendMail(Essentials.EmailHandler.Enums.MailType.Product, requestApprover.approverEmail.ToList(','), mailSubject, GetApprovalCard(request, singleLink));

                // Update log
                approvalStatus.log[approvalStageConfig.approvalStageId].Add(request.approvalResponseId, new ApprovalLog(requestApprover, response.IsSuccessfullExecution));
            }

            //Set Auto Completion
            if(approvalStageConfig.deadlineUnit != -1 && approvalStageConfig.responseAfterDeadline != ResponseType.NOAUTORESPONSE)
            {
                var approvalTimerConfig = new ApprovalTimerConfig(approvalStatus.approvalReqId, approvalStageConfig);
                string serializedTaskInput = JsonConvert.SerializeObject(approvalTimerConfig);

                // Serializing and deserializing turns the timer config into the name/value
                // dictionary that the scheduler takes as task parameters.
                Dictionary<string, object> approvalParams = JsonConvert.DeserializeObject<Dictionary<string, object>>(serializedTaskInput);
                // The scheduled task runs ApprovalManagement.ExecuteByTimer at the config's
                // dueTime.
                long taskId = JobScheduler.SetSchedule(ApprovalManagement.ExecuteByTimer, approvalParams, approvalTimerConfig.dueTime, null, null);
            }
        }

        /// <summary>
        /// Returns the technician's thumbnail as an image data URI, or an empty string when none is
        /// set. A value without a recognised data-URI prefix is treated as raw PNG base64. For
        /// example, "abc" becomes "data:image/png;base64,abc".
        /// </summary>
        public static string GetLoggedInUserImage(long loginId)
        {
            Account loggedInUser = AccountManager.GetTechnicianById(loginId);
            string imageData = loggedInUser.thumbnail;
            if (String.IsNullOrEmpty(imageData))
            {
                return "";
            }
            string pattern = @"^data:image\/(png|jpeg|jpg|gif|bmp|svg\+xml);base64,";
            Regex regex = new Regex(pattern);
            if (!regex.IsMatch(imageData))
            {
                imageData = "data:image/png;base64,"+ imageData;
            }
            return imageData;
        }

        /// <summary>
        /// Despite its name, mailTemplateFilePath holds the template text returned by
        /// MailTemplateLoader, and each Replace rewrites that text in place of a placeholder.
        /// </summary>
        private static string GetApprovalCard(ApprovalRequestsInfo approvalRequestsInfo,ApprovalLinks approvalLinks)
        {
            string mailTemplateFilePath = MailTemplateLoader.Get("ApprovalCard");

            // Maps the request priority to a label, a background colour and a text colour. A
            // priority outside 0–3 leaves all three empty.
            var priorityMapping = new Dictionary<int, (string, string, string)>
            {
                { 0, ("normal", "#DBD6F9", "#384bba") },
                { 1, ("low", "#e0fbd9", "#218811") },
                { 2, ("high", "#feebd9", "#a15708") },
                { 3, ("urgent", "#ffe7e6", "#a54e49") }
            };

            string priority = "";
            string priorityLabelBgColor = "";
            string priorityLabelTextColor = "";
            string imageSrc = "";
            string imageHolder = "";

            string loggedInUserImage = GetLoggedInUserImage(approvalRequestsInfo.requesterId);
            // Matches the whole img element with class requester-image, whether the class is in
            // single or double quotes.
            string imgTagPattern = @"<img\s+[^>]*class=['""]requester-image['""][^>]*?>";
            
            if (priorityMapping.ContainsKey(approvalRequestsInfo.priority))
            {
                (priority, priorityLabelBgColor, priorityLabelTextColor) = priorityMapping[approvalRequestsInfo.priority];
            }

            if (!String.IsNullOrEmpty(loggedInUserImage))
            {
                imageSrc = loggedInUserImage;
            }
            else
            {
                // Without a requester image the img tag is removed from the card, so no empty
                // image source is rendered.
                mailTemplateFilePath = Regex.Replace(mailTemplateFilePath,imgTagPattern,"",RegexOptions.Singleline);
            }

            // Initials shown as the image label. For example, "Sam" gives "Sa"; a one-character or
            // empty name leaves the label empty.
            if (!String.IsNullOrEmpty(approvalRequestsInfo.requesterName) && approvalRequestsInfo.requesterName.Length > 1)
            {
                // Take the first two characters of the name
                imageHolder = $"{approvalRequestsInfo.requesterName[0].ToString()}{approvalRequestsInfo.requesterName[1].ToString()}";
            }

            // Replace the values in the mail template string
            mailTemplateFilePath = mailTemplateFilePath.Replace("{approverName}", WebUtility.HtmlEncode(approvalRequestsInfo.approverName));
            mailTemplateFilePath = mailTemplateFilePath.Replace("{requestTitle}", WebUtility.HtmlEncode(approvalRequestsInfo.requestTitle));
            mailTemplateFilePath = mailTemplateFilePath.Replace("{notificationMessage}", approvalRequestsInfo.notificationMessage);
            mailTemplateFilePath = mailTemplateFilePath.Replace("{requesterName}", WebUtility.HtmlEncode(approvalRequestsInfo.requesterName));
            mailTemplateFilePath = mailTemplateFilePath.Replace("{requesterImage}", imageSrc);
            mailTemplateFilePath = mailTemplateFilePath.Replace("{requesterImageLabel}", WebUtility.HtmlEncode(imageHolder));
            mailTemplateFilePath = mailTemplateFilePath.Replace("{requesterMail}", WebUtility.HtmlEncode(approvalRequestsInfo.requesterEmail));
            // Times are stored in UTC and shown in server local time on a 12-hour clock, for
            // example "05/03/2024 02:30 PM".
            mailTemplateFilePath = mailTemplateFilePath.Replace("{requestedTime}", approvalRequestsInfo.creationTime.ToLocalTime().ToString("dd/MM/yyyy hh:mm tt"));
            // A request created with a deadlineUnit of -1 never gets dueTime set, so it keeps the
            // default value and the card shows "Never".
            if (approvalRequestsInfo.dueTime == default(DateTime))
                mailTemplateFilePath = mailTemplateFilePath.Replace("{deadlineTime}", "Never");
            else
                mailTemplateFilePath = mailTemplateFilePath.Replace("{deadlineTime}", approvalRequestsInfo.dueTime.ToLocalTime().ToString("dd/MM/yyyy hh:mm tt"));
            mailTemplateFilePath = mailTemplateFilePath.Replace("{priority}", priority);
            // These two tokens have no braces, so every occurrence of that text in the template is
            // replaced with the colour value.
            mailTemplateFilePath = mailTemplateFilePath.Replace("priority-label-bg", priorityLabelBgColor);
            mailTemplateFilePath = mailTemplateFilePath.Replace("priority-label-text", priorityLabelTextColor);
            // Approve and reject buttons are links that carry this link row's id and the chosen
            // status code.
            mailTemplateFilePath = mailTemplateFilePath.Replace("{approveApi}", approvalLinks.GetLink(ApprovalStatusCode.Approved));
            mailTemplateFilePath = mailTemplateFilePath.Replace("{rejectApi}", approvalLinks.GetLink(ApprovalStatusCode.Rejected));
            mailTemplateFilePath = mailTemplateFilePath.Replace("{viewDetailsLink}", approvalLinks.GetPendingApprovalPageLink(approvalRequestsInfo.approvalReqId));
            return mailTemplateFilePath;
        }
    }

    /// <summary>
    /// Maps the config columns. The stage list is stored as one JSON column through JsonType, not
    /// as a child table.
    /// </summary>
    public class ApprovalConfigMap : ClassMapping<ApprovalConfig>
    {
        public ApprovalConfigMap()
        {
            Id(x => x.approvalConfigId);
            Property(x => x.noOfStages);
            Property(x => x.isParallelStage);
            Property(x => x.stageConfig, map =>
            {
                map.Type<JsonType<List<ApprovalStageConfig>>>();
                map.Column(col => col.SqlType("json"));
            });
            Property(x => x.priority);
            Property(x => x.deadline);
            Property(x => x.requestCategory);
            Property(x => x.notificationMessage, mapping => { 
                // A length above 4000 characters is set for the message column, so long
                // notification texts fit.
                mapping.Length(4001);
            });
        }
    }
}
