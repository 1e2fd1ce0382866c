/*
 * Writes one audit row for an action on a configuration profile. The short overload turns a
 * ConfigurationProfileInfo and optional draft names into a description and hands off to the long
 * overload. That overload fills in the acting account and product from the current delegation and
 * microservice contexts when they are passed as 0. It then fills a ConfigurationProfileAudit and
 * saves it in its own transaction. It returns the saved record, or null when the account is
 * missing or a step throws, after logging.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;


namespace Zalmevan.ProductCore.Essentials.Tracking
{
    public class ConfigurationProfileAuditTracker
    {
        /// <summary>
        /// The description is built here. When IsNullOrEmpty holds for draftNames it reads
        /// "{action} - {profile name}", e.g. action X on profile P gives "X - P". Otherwise the
        /// draft names joined by ", " replace it entirely, e.g. [A, B] gives "A, B".
        /// </summary>
        public static void AddConfigurationProfileAuditTrack(ConfigurationProfileInfo sourceObject, ActionName actionName, List<string> draftNames = null)
        {
            string taskDescription;
            if (draftNames.IsNullOrEmpty()) taskDescription = $"{actionName} - {sourceObject.name}";
            else taskDescription = String.Join(", ", draftNames);

            // profileType is cast to the enum, and profileId becomes the audit target id. No
            // actionName is passed, so the default label applies, and the record returned is
            // dropped.
            AddConfigurationProfileAuditTrack(
                (ConfigurationProfileType)sourceObject.profileType,
                actionName,
                sourceObject.name,
                sourceObject.profileId,
                taskDescription);
        }


        public static ConfigurationProfileAudit AddConfigurationProfileAuditTrack(
            ConfigurationProfileType configurationProfileType,
            ActionName actionType,
            string taskName,
            int mgmtActionId,
            string taskDescription = null,
            int count = 0,
            long accountId = 0, int productId = 0,
            string extraInfo = null,
            string actionName = null)
        {
            try
            {
                // 0 is the sentinel for the caller's delegation user, and any nonzero id is looked
                // up as given.
                if (accountId == 0) { accountId = DelegationContext.GetCurrentContext().userId; }

                Account account = AccountManager.GetTechnicianById(accountId);
                if (account == null)
                {
                    // Only system-scope calls may go on without a matching account, and they are
                    // credited to a placeholder System account with id 0 and an empty object id.
                    // Other calls log the inputs and return null without saving.
                    if (DelegationContext.GetCurrentContext().isSystemScope)
                    {
                        account = new Account() { id = 0, objectId = Guid.Empty, loginName = "System", displayName = "System" };
                    }
                    else
                    {
                        Log.Error("Account not found: " + Log.GetParamInfo(accountId, productId, configurationProfileType, actionType, count, taskDescription));
                        return null;
                    }
                }


                // This runs after the account check, so a failed lookup returns before the
                // microservice context is read.
                if (productId == 0) { productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId(); }


                ConfigurationProfileAudit configurationProfileAuditObj = new ConfigurationProfileAudit();


                configurationProfileAuditObj.moduleId = productId;
                configurationProfileAuditObj.profileType = (int)configurationProfileType;
                configurationProfileAuditObj.whatTime = DateTime.UtcNow;
                configurationProfileAuditObj.actionId = (int)actionType;
                // Without an explicit label, the profile type and action names are joined by a
                // space, e.g. type T with action A gives "T A".
                configurationProfileAuditObj.actionName = actionName ?? $"{configurationProfileType} {actionType}";

                configurationProfileAuditObj.whoDidDisplayName = account.displayName;
                configurationProfileAuditObj.whoDidLoginName = account.loginName;
                configurationProfileAuditObj.whoDidObjectId = account.objectId;
                configurationProfileAuditObj.whoDidAccountId = account.id;

                configurationProfileAuditObj.extraInfo_str = extraInfo;
                configurationProfileAuditObj.description = taskDescription;
                configurationProfileAuditObj.targetId = mgmtActionId;
                configurationProfileAuditObj.targetIdType = (int)configurationProfileType;
                configurationProfileAuditObj.targetName = taskName;
                // The count goes into extraInfo_int beside the free text in extraInfo_str.
                configurationProfileAuditObj.extraInfo_int = count;


                // Save and commit share one try. If either throws, the exception is logged, the
                // transaction is rolled back and null is returned, so callers get the object only
                // after a commit.
                using (var session = DBService.GetSession())
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        try
                        {
                            session.Save(configurationProfileAuditObj);
                            transaction.Commit();
                            return configurationProfileAuditObj;
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e);
                            transaction.Rollback();
                            return null;
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // This outer catch covers the lookups and context reads before the save. It logs
                // the inputs first so the exception has context.
                Log.Info(Log.GetParamInfo(accountId, productId, configurationProfileType, actionType, count, taskDescription));
                Log.Exception(e);
                return null;
            }

        }
    }
}
