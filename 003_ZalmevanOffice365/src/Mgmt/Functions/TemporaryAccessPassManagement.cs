/*
 * Queues create and delete requests for a user's Temporary Access Pass and sends them to Microsoft
 * Graph in one later pass. Each action method records its action name, links that name to sequence
 * ids through a shared helper, and stores the DeepCopy result of the request object under that
 * name. The create action also logs old and new values as change info. Execute walks the queued
 * actions, checks management mode for each linked sequence, makes the matching Graph call
 * synchronously, and reports success or error to the current task context.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot;
using Zalmevan.Office365.Mgmt.Utils;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Nito.AsyncEx;
using Zalmevan.Configurations;

namespace Zalmevan.Office365.Mgmt.Functions
{
    public class TemporaryAccessPassManagement : UserManagement
    {
        public int tenantId;
        public string userId;
        private string Id;
        private UserManagement userManagement;
        public GraphServiceClient graphClient;
        public User targetObject { get; set; }
        public TemporaryAccessPassAuthenticationMethod objectToUpdate { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, string> outputParams { get; set; }
        public object json;

        /// <summary>
        /// Keyed by action name, so calling the same action twice keeps only the later queued
        /// request.
        /// </summary>
        private Dictionary<string, object> actionToExecute;
        /// <summary>
        /// Maps each action name to the sequence ids that Execute uses for the management mode
        /// check and for status reporting.
        /// </summary>
        private Dictionary<string, List<string>> actionSequenceIdLink;

        /// <summary>
        /// Compares only tenantId and userId, so two instances for the same user in the same tenant
        /// are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            UserManagement? userManagement = (UserManagement)obj;

            return userManagement?.tenantId == tenantId &&
                userManagement?.userId == userId;
        }

        /// <summary>
        /// A null userId or id leaves the existing field value unchanged. Calling this creates a
        /// new Graph client and empty queues, which discards any queued actions.
        /// </summary>
        private void Initialize(int tenantId, string userId, string? id = null)
        {
            this.tenantId = tenantId;
            if (userId != null) this.userId = userId;
            if (id != null) this.Id = id;
            graphClient = MicrosoftGraphUtil.ConnectDirectory(tenantId);

            objectToUpdate = new TemporaryAccessPassAuthenticationMethod();
            propertiesToBeUpdated = new Dictionary<string, object>();
            actionToExecute = new Dictionary<string, object>();
            actionSequenceIdLink = new Dictionary<string, List<string>>();
        }

        public string action = null;

        public TemporaryAccessPassManagement(UserManagement userManagement)
        {
            this.userManagement = userManagement;
            userId = userManagement.userId;
            tenantId = userManagement.tenantId;
            Initialize(tenantId, userId);
        }

        public TemporaryAccessPassManagement(UserManagement userManagement, string id = null)
        {
            this.userManagement = userManagement;
            userId = userManagement.userId;
            tenantId = userManagement.tenantId;
            Id = id;
            Initialize(tenantId, userId, Id);
        }

        /// <summary>
        /// Get user
        /// </summary>
        /// <returns></returns>
        public User Get()
        {
            return userManagement.Get();
        }

        public TemporaryAccessPassAuthenticationMethod? GetTemporaryPass()
        {
            try
            {
                // AsyncContext.Run blocks the caller until the Graph request completes.
                var result = AsyncContext.Run(() => graphClient.Users[userId].Authentication.TemporaryAccessPassMethods.GetAsync());
                // Returns the first pass listed, or null if there is none. Because of the catch
                // below, any exception also gives null.
                return result.Value.FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void updateAuthOutputProps(TemporaryAccessPassAuthenticationMethod result)
        {
            // This local dictionary hides the outputParams property, which is passed separately as
            // the second argument.
            var outputParams = new Dictionary<string, object>();
            outputParams.Add("O365.UserAuthenticationMethodDetail:Id".ToLower(), result.Id);
            outputParams.Add("O365.UserAuthenticationMethodDetail:TemporaryAccessPass".ToLower(), result.TemporaryAccessPass);

            ManagementTaskContext.GetCurrentContext()?.SetOutputParamValue(outputParams, this.outputParams);
        }

        #region Actions

        public void CreateTemporaryAccessPass(DateTime startDateTime, int lifetimeInMinutes, bool isUsableOnce)
        {
            action = "CreateTemporaryAccessPass";

            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            // A start time no more than one minute from now leaves StartDateTime unset. For
            // example, at 10:00 a start of 10:00:30 is not sent, while a start of 10:05 is. Both
            // branches set the lifetime and the single-use flag.
            if (startDateTime <= DateTime.Now.AddMinutes(1))
            {
                objectToUpdate.LifetimeInMinutes = lifetimeInMinutes;
                objectToUpdate.IsUsableOnce = isUsableOnce;
            }
            else
            {
                objectToUpdate.StartDateTime = startDateTime;
                objectToUpdate.LifetimeInMinutes = lifetimeInMinutes;
                objectToUpdate.IsUsableOnce = isUsableOnce;
            }

            // Queues a snapshot now. objectToUpdate is shared with DeleteTemporaryAccessPass, so
            // values set here stay on it.
            actionToExecute[action] = objectToUpdate.DeepCopy();

            //change info

            TemporaryAccessPassAuthenticationMethod pass = GetTemporaryPass();

            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<string>("O365.UserAuthenticationMethodDetail:startDateTime".ToLower(), pass != null ? pass.StartDateTime : DateTimeOffset.MinValue, startDateTime);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<string>("O365.UserAuthenticationMethodDetail:lifetimeInMinutes".ToLower(), pass != null ? pass.LifetimeInMinutes : 0, lifetimeInMinutes);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<string>("O365.UserAuthenticationMethodDetail:isUsableOnce".ToLower(), pass != null ? pass.IsUsableOnce : false, isUsableOnce);

        }

        public void DeleteTemporaryAccessPass()
        {
            action = "DeleteTemporaryAccessPass";

            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);
            try
            {
                TemporaryAccessPassAuthenticationMethod pass = GetTemporaryPass();
                string? id = pass?.Id;

                // If the user has no pass, objectToUpdate keeps whatever Id it already had.
                if (id != null)
                {
                    objectToUpdate.Id = id;
                }

                actionToExecute[action] = objectToUpdate.DeepCopy();
            }
            catch (Exception)
            {
                actionToExecute[action] = null;
            }
        }


        #endregion

        /// <summary>
        /// Returns true only when every queued action passes the management mode check and runs
        /// without an exception. A failing action does not stop the remaining actions.
        /// </summary>
        public bool Execute()
        {
            var success = true;

            ReferenceUpdate refUpdate = new ReferenceUpdate();

            foreach (var action in actionToExecute.Keys)
            {
                try
                {
                    // Actions that have no sequence link skip this check.
                    if (actionSequenceIdLink.ContainsKey(action) && !Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[action]))
                    {
                        // A blocked action counts as a failure, but it makes no Graph call and
                        // reports no error.
                        success = false;
                        continue;
                    }

                    switch (action)
                    {
                        case "CreateTemporaryAccessPass":
                            {
                                var result = AsyncContext.Run(() => graphClient.Users[userId].Authentication.TemporaryAccessPassMethods.PostAsync((TemporaryAccessPassAuthenticationMethod)actionToExecute[action]));

                                // Publishes the new pass's id and pass code as output parameters
                                // of the task.
                                updateAuthOutputProps(result);
                                break;
                            }

                        case "DeleteTemporaryAccessPass":
                            {
                                AsyncContext.Run(() => graphClient.Users[userId].Authentication.TemporaryAccessPassMethods[((TemporaryAccessPassAuthenticationMethod)actionToExecute[action]).Id].DeleteAsync());
                                break;
                            }
                    }

                    ManagementTaskContext.GetCurrentContext().UpdateSuccess(actionSequenceIdLink[action], null);
                }
                catch (Exception e)
                {
                    success = false;
                    // The exception is recorded against this action's sequence ids with the
                    // "graphapi" source.
                    Zalmevan.Office365.Mgmt.Utils.GeneralHelpers.UpdateExectutionError(e, actionSequenceIdLink[action], "graphapi");
                }
            }

            return success;
        }

    }
}
