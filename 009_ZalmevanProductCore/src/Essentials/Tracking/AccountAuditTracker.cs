/*
 * Records who did what as AccountAudit rows saved through a DBService session. The main
 * AddAccountAuditTrack overload finds the acting account, or falls back to a "System" placeholder.
 * It fills the audit fields and stores an optional detail object as serialized text, and the
 * report and board helpers build such a detail and pass it through that overload.
 * AddAccountAuditTrackWithoutAccount takes the actor from a dictionary instead, and
 * AddManagementTaskAudit writes task runs inside an explicit transaction. Errors inside these
 * three writers are logged and swallowed, so callers get null or nothing rather than an exception.
 */
using ZalmeVan.Essentials.Core;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Authentication;
using static Zalmevan.ProductCore.Authentication.AccountManager;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Utils;
using Newtonsoft.Json;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Essentials.Tracking
{
    /// <summary>
    /// Holds only static methods and no fields, so calls share no state beyond the database session
    /// each one obtains.
    /// </summary>
    public class AccountAuditTracker
    {

        /// <summary>
        /// Returns the saved AccountAudit, or null when the account can't be resolved or any step
        /// throws; containterId and DelegatedProduct are copied onto the record unchanged.
        /// </summary>
        public static AccountAudit AddAccountAuditTrack(long accountId, ModulesEnum module, SubModulesEnum subModule, ActionName actionName, string targetName, object targetId, object detail = null, string extraInfo_str = null, Guid containterId = default(Guid), string DelegatedProduct = null) //module, subModule, action
        {
            try
            {
                // The actor is looked up by id on every call, and a null result leads to the
                // fallback below.
                Account Account = AccountManager.GetTechnicianById(accountId);
                if (Account == null)
                {
                    // An unknown id is accepted as the system actor when the current delegation
                    // context is system scope or when the id is 0, so a caller passing 0 outside
                    // system scope still gets a record.
                    if (DelegationContext.GetCurrentContext().isSystemScope || accountId == 0)
                    {
                        // Placeholder actor with id 0 and "System" as both names, so the audit row
                        // still carries a who-did value.
                        Account = new Account()
                        {
                            id = 0,
                            objectId = new Guid(),
                            loginName = "System",
                            displayName = "System"
                        };
                    }
                    else
                    {
                        // Any other unknown id is logged with all call parameters, and nothing is
                        // saved.
                        Log.Error("Account not found: " + Log.GetParamInfo(accountId, module, subModule, actionName, targetName, targetId, detail?.ToJsonString()));
                        return null;
                    }
                }
                AccountAudit accountOperation = new AccountAudit();

                // Stamped with the current UTC time, unlike AddManagementTaskAudit, which stores
                // the caller's time.
                accountOperation.whatTime = DateTime.UtcNow;
                accountOperation.actionName = AccountManager.GetAuditActionName(module, subModule, actionName);
                accountOperation.moduleId = (int)module;
                accountOperation.subModuleId = (int)subModule;
                accountOperation.actionId = (int)actionName;
                accountOperation.whoDidDisplayName = Account.displayName;
                accountOperation.whoDidLoginName = Account.loginName;
                accountOperation.whoDidObjectId = Account.objectId;
                accountOperation.whoDidAccountId = Account.id;
                accountOperation.targetName = targetName;
                // The target id is kept as text plus its runtime type name, so the int 42 passed
                // by the report helper becomes "42" with type "Int32"; a null targetId leaves both
                // null.
                accountOperation.targetId = targetId?.ToString();
                accountOperation.targetIdType = targetId?.GetType().Name;
                accountOperation.extraInfo_str = extraInfo_str;
                accountOperation.containerId = containterId;
                accountOperation.delegatedProduct = DelegatedProduct;
                // Only when a detail is given: a two-entry dictionary holds the detail serialized
                // by Json.NET under "object" and its full type name under "type", and ToJsonString
                // turns it into the description, so the detail ends up as a JSON string nested
                // inside the outer text.
                if (detail != null)
                {
                    Dictionary<string, string> description = new Dictionary<string, string>();
                    description.Add("object", JsonConvert.SerializeObject(detail));
                    description.Add("type", detail.GetType().FullName);
                    accountOperation.description = description.ToJsonString();
                }
                var session = DBService.GetSession();
                session.Save(accountOperation);
                return accountOperation;
            } catch (Exception ex) {
                // On any exception the call parameters go to the info log before the exception
                // itself, and null is then returned below.
                Log.Info(Log.GetParamInfo(accountId, module, subModule, actionName, targetName, targetId, detail?.ToJsonString()));
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Short form for callers with no target: target name, target id and extra info are passed
        /// as null, and the record that is created is not returned.
        /// </summary>
        public static void AddAccountAuditTrack(long accountId, ModulesEnum module, SubModulesEnum subModule, ActionName actionName, object detail = null) //module, subModule, action
        {   
          AddAccountAuditTrack(accountId, module, subModule, actionName, null, null, detail,null,new Guid());
        }

        /// <summary>
        /// Writes a record without looking up an Account: accountDetails must hold "displayName",
        /// "loginName" and an "objectId" Guid string. A missing key or an unparsable Guid throws
        /// inside the try and is only logged, and whoDidAccountId, targetName and description are
        /// not set here.
        /// </summary>
        public static void AddAccountAuditTrackWithoutAccount(ModulesEnum module, SubModulesEnum subModule, ActionName actionName, Dictionary<string, string> accountDetails, string extraInfo_str = null) {
            try
            {
                AccountAudit accountOperation = new AccountAudit();

                accountOperation.whatTime = DateTime.UtcNow;
                accountOperation.moduleId = (int)module;
                accountOperation.subModuleId = (int)subModule;
                accountOperation.actionId = (int)actionName;
                accountOperation.actionName = AccountManager.GetAuditActionName(module, subModule, actionName);
                accountOperation.whoDidDisplayName = accountDetails["displayName"];
                accountOperation.whoDidLoginName = accountDetails["loginName"];
                accountOperation.whoDidObjectId = Guid.Parse(accountDetails["objectId"]);
                accountOperation.extraInfo_str = extraInfo_str;
                var session = DBService.GetSession();
                session.Save(accountOperation);
            }
            catch (Exception ex)
            {
                Log.Info(Log.GetParamInfo(module, subModule, actionName, accountDetails.ToJsonString()));
                Log.Exception(ex);
            }
        }
        /// <summary>
        /// Wraps the cached report configuration's name and description, together with url and
        /// source, into a ReportAccessConfig. It audits that with the report name as target,
        /// reportId as target id and extraInfo as extraInfo_str.
        /// </summary>
        public static void AddReportOperationAuditTrack(long loginId, ModulesEnum module, SubModulesEnum subModule, ActionName actionName, int reportId, string url = "", string extraInfo = "", string source = "")
        {
            ReportConfig configuration = ReportConfigCache.Get(reportId,0);
            ReportAccessConfig reportAccessConfig = new ReportAccessConfig();
            reportAccessConfig.reportId = reportId;
            reportAccessConfig.reportName= configuration.reportName;
            reportAccessConfig.reportDescription = configuration.reportDescription;
            reportAccessConfig.url = url;
            reportAccessConfig.source = source;
            AddAccountAuditTrack(loginId, module, subModule, actionName, reportAccessConfig.reportName, reportId, reportAccessConfig, extraInfo);
        }

        public static void AddReportBoardOperationAuditTrack(long loginId, ModulesEnum module, SubModulesEnum subModule, ActionName actionName, int boardId, string url)
        {
            // The board details become the audit detail, and the looked-up board name is reused as
            // the target name.
            Dictionary<string, object> boardConfig = new Dictionary<string, object>()
            {
                { "boardId", boardId },
                { "boardName", ReportBoardHelper.GetBoardName(boardId)},
                { "boardDescription",ReportBoardHelper.GetBoardDescription(boardId)},
                { "url",url},
            };
            AddAccountAuditTrack(loginId, module, subModule, actionName, boardConfig["boardName"].ToString(), boardId, boardConfig);
        }

        /// <summary>
        /// Audits one run of a management task: productId goes into moduleId, count into
        /// extraInfo_int and mgmtActionId as text into targetId. taskDescription is stored directly
        /// as the description rather than in the wrapped form AddAccountAuditTrack uses.
        /// </summary>
        public static AccountAudit AddManagementTaskAudit(long accountId, int productId, SubModulesEnum subModule, ActionName actionName, DateTime triggeredTime, int count, int mgmtActionId, string taskName, string taskDescription = null, string extraInfo = null)
        {
            try
            {
                Account Account = AccountManager.GetTechnicianById(accountId);
                if (Account == null)
                {
                    // Unlike AddAccountAuditTrack, an id of 0 alone does not qualify; only system
                    // scope gives the "System" placeholder.
                    if (DelegationContext.GetCurrentContext().isSystemScope)
                    {
                        Account = new Account()
                        {
                            id = 0,
                            objectId = new Guid(),
                            loginName = "System",
                            displayName = "System"
                        };
                    }
                    else
                    {
                        Log.Error("Account not found: " + Log.GetParamInfo(accountId, productId, subModule, actionName, triggeredTime, count, taskDescription));
                        return null;
                    }
                }

                AccountAudit accountOperation = new AccountAudit();
                accountOperation.moduleId = productId;
                accountOperation.subModuleId = (int)subModule;
                // The caller's triggeredTime is stored as given, not replaced with the current
                // time.
                accountOperation.whatTime = triggeredTime;
                accountOperation.actionId = (int)actionName;

                // The action name is fixed per sub-module: both report scheduling kinds give
                // "Report Execution", and workflow automation gives "Workflow " plus the enum
                // member name, so an action named Run gives "Workflow Run". Any other sub-module
                // gets no action name from this method.
                if (subModule == SubModulesEnum.REPORT_SCHEDULING || subModule == SubModulesEnum.REPORT_SCHEDULING_BACKUP)
                {
                    accountOperation.actionName = "Report Execution";
                }
                else if (subModule == SubModulesEnum.WORKFLOW_AUTOMATION)
                {
                    accountOperation.actionName = $"Workflow {actionName}";
                }
                else if (subModule == SubModulesEnum.REVERT_EXECUTION)
                {
                    accountOperation.actionName = "Revert Execution";
                }

                accountOperation.whoDidDisplayName = Account.displayName;
                accountOperation.whoDidLoginName = Account.loginName;
                accountOperation.whoDidObjectId = Account.objectId;
                accountOperation.whoDidAccountId = Account.id;
                accountOperation.extraInfo_str = extraInfo;
                accountOperation.description = taskDescription;
                accountOperation.targetId=mgmtActionId.ToString();
                accountOperation.targetName = taskName;
                accountOperation.extraInfo_int = count;

                // Save and commit run in one transaction; if either throws, the exception is
                // logged, the transaction is rolled back and null is returned. Failures before
                // this point, such as opening the session or the transaction, reach the outer
                // catch.
                using (var session = DBService.GetSession())
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        try
                        {
                            session.Save(accountOperation);
                            transaction.Commit();
                            return accountOperation;
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                            transaction.Rollback();
                            return null;
                        }
                    }
                }
            }
            catch (Exception ex) {
                Log.Info(Log.GetParamInfo(accountId, productId, subModule, actionName, triggeredTime, count, taskDescription));
                Log.Exception(ex);
            }
            return null;
        }

        

    }
}
