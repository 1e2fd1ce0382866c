/*
 * Builds one Microsoft Graph guest invitation for a tenant and sends it. InviteGuest fills the
 * shared objectToUpdate invitation, records each supplied value as change info on the current
 * management task context, and links the action name to its sequence ids. Execute then checks
 * management mode for those ids, posts the invitation synchronously, writes the invited user's id
 * as an output value and marks the sequence successful. InviteGuest must run before Execute,
 * because Execute reads action and objectToUpdate, which only InviteGuest fills.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Azure.Msol.Data;
using Zalmevan.Office365.Mgmt.Utils;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Mgmt.Functions
{
    /// <summary>
    /// Management module for managing invitation in Microsoft 365
    /// </summary>
    public class InvitationManagement : IManagementFunction<Invitation>
    {
        public int tenantId;
        public GraphServiceClient graphClient;
        public Invitation objectToUpdate { get; set; }
        public Invitation targetObject { get; set; }
        public bool isObjectToBeAdded { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public Dictionary<string, string> outputParams { get; set; }
        /// <summary>
        /// Maps an action name to its linked sequence ids; FormActionSequenceIdLink fills it, and
        /// Execute reads it for the management-mode check, success and error reporting.
        /// </summary>
        private Dictionary<string, List<string>> actionSequenceIdLink { get; set; }
        /// <summary>
        /// Name of the queued action and Execute's key into actionSequenceIdLink; it stays null
        /// until InviteGuest runs.
        /// </summary>
        public string action = null;

        public InvitationManagement(int tenantId)
        {
            Initialize(tenantId);
        }
        public InvitationManagement(TenantMgmt tenantinfo)
        {
            Initialize(tenantinfo.tenantId);
        }

        /// <summary>
        /// Both constructors end here: it opens a Graph client for the tenant and starts a fresh,
        /// empty invitation, so calling it again drops anything queued before.
        /// </summary>
        public void Initialize(int tenantId)
        {
            this.tenantId = tenantId;
            graphClient = MicrosoftGraphUtil.ConnectDirectory(tenantId);
            objectToUpdate = new Invitation();
            propertiesToBeUpdated = new Dictionary<string, object>();
            actionSequenceIdLink = new Dictionary<string, List<string>>();
        }

        public Invitation Get()
        {
            return null;
        }

        /// <summary>
        /// Writes the created user's id as an output value under outputParams; nothing is written
        /// when there is no current task context.
        /// </summary>
        public void updateAuthOutputProps(Invitation result)
        {
            ManagementTaskContext.GetCurrentContext()?.setOutputValue(result.InvitedUser.Id, outputParams);
        }

        public void InviteGuest(string invitedUserEmailAddress, string? inviteRedirectUrl, bool sendInvitationMessage, int userType,string? messageLanguage = null, string? customizedMessageBody = null, string? CcRecipients = null)
        {
            action = "InviteGuest";
            Zalmevan.ProductCore.Essentials.Mgmt.Utils.GeneralHelpers.FormActionSequenceIdLink(action, actionSequenceIdLink);

            // Each change is logged with a null old value, since the invitation is new, under a
            // lower-cased property key.
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Invitation:InvitedUserEmailAddress".ToLower(), null, invitedUserEmailAddress);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Invitation:SendInvitationMessage".ToLower(), null, sendInvitationMessage);
            ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Invitation:InvitedUserType".ToLower(), null, userType);

            objectToUpdate.InvitedUserEmailAddress = invitedUserEmailAddress;
            // Enum.GetName returns null when userType matches no AzureSignInUserType member, so
            // the invitation then carries no user type.
            objectToUpdate.InvitedUserType = Enum.GetName(typeof(AzureSignInUserType), userType);
            // A null or empty redirect falls back to a fixed address carrying the tenant's scope
            // GUID from the cache, and the value actually used is the one logged.
            if (inviteRedirectUrl.IsNullOrEmpty())
            {
                objectToUpdate.InviteRedirectUrl = "https://myapplications.microsoft.com/?tenantid=" + ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantId);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Invitation:InviteRedirectUrl".ToLower(), null, objectToUpdate.InviteRedirectUrl);
            }
            else
            {
                objectToUpdate.InviteRedirectUrl = inviteRedirectUrl;
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Invitation:InviteRedirectUrl".ToLower(), null, inviteRedirectUrl);
            }

            // Message settings are attached only when an email is to be sent; otherwise
            // SendInvitationMessage and InvitedUserMessageInfo stay unset.
            if (sendInvitationMessage)
            {
                objectToUpdate.SendInvitationMessage = sendInvitationMessage;
                // There is at most one copy recipient, added only when CcRecipients is given, and
                // a single address string is expected rather than a list.
                var recipients = new List<Recipient>();
                if (!string.IsNullOrEmpty(CcRecipients))
                 recipients.Add(new Recipient
                {
                    EmailAddress = new EmailAddress
                    {
                        Address = CcRecipients
                    }
                });
                var invitedUserMessageInfo = new InvitedUserMessageInfo();
                invitedUserMessageInfo.MessageLanguage = messageLanguage;
                invitedUserMessageInfo.CustomizedMessageBody = customizedMessageBody;
                // The list is assigned even when empty, so a message without a copy recipient
                // carries an empty CcRecipients collection.
                invitedUserMessageInfo.CcRecipients = recipients;
                objectToUpdate.InvitedUserMessageInfo = invitedUserMessageInfo;
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Invitation:InvitedUserMessageInfo.MessageLanguage".ToLower(), null, messageLanguage);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Invitation:InvitedUserMessageInfo.CustomizedMessageBody".ToLower(), null, customizedMessageBody);
                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo("O365.Invitation:InvitedUserMessageInfo.CcRecipients".ToLower(), null, CcRecipients);
            }
        }

        public bool Execute()
        {
            try
            {
                // When management mode is off for the action's sequence ids, nothing is posted and
                // false is returned.
                if (!GeneralHelpers.IsManagementModeEnabled(tenantId, actionSequenceIdLink[action]))
                {
                    return false;
                }

                // AsyncContext.Run blocks until the Graph POST finishes, keeping Execute
                // synchronous so a request failure surfaces in the catch below.
                var invitation = AsyncContext.Run(() => graphClient.Invitations.PostAsync(objectToUpdate));

                updateAuthOutputProps(invitation);

                ManagementTaskContext.GetCurrentContext().UpdateSuccess(actionSequenceIdLink[action]);

                return true;
            }
            catch (Exception ex)
            {
                // Failures are recorded against the same sequence ids under the graphapi category,
                // and the method reports false instead of throwing.
                GeneralHelpers.UpdateExectutionError(ex, actionSequenceIdLink[action], "graphapi");

                return false;
            }
        }
    }
}
