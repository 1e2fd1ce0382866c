/*
 * Moves a departing user's ownerships and access to a new owner, one resource type per enabled bit
 * in a ReplaceOwnUser mask. ReplaceOwnership looks up what the old owner holds, passes an add call
 * and, for most types, a removal call per item to a shared FunctionManager, and writes an HTML
 * summary of the items. Every call appends to four parallel lists (summary, notify flag, found
 * flag, new owner), which Execute walks by index. Execute runs FunctionManager.FinalExecute and,
 * only when that reports success, mails each summary whose owner was found to have something and
 * whose caller asked for notification.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Mgmt.Functions.Exchange;
using Zalmevan.Office365.Mgmt.Functions.SharePoint;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.EmailHandler.Enums;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zalmevan.Office365.Mgmt.Functions
{
    public class UserOwnership: IManagementFunction<Microsoft.Graph.Models.User>
    {
        public int tenantId;
        public string Action;
        private UserManagement oldOwner;
        private UserManagement newOwner;
        /// <summary>
        /// NewOwners, EmailBody, NotifyByMail and HasOwnership always have equal length, because
        /// only the end of ReplaceOwnership adds to them, one entry each.
        /// </summary>
        private List<UserManagement> NewOwners;

        private FunctionManager functionManager;
        private List<StringBuilder> EmailBody;
        private List<bool> NotifyByMail;
        private List<bool> HasOwnership;
        /// <summary>
        /// Rebuilt on every ReplaceOwnership call and placed under "tenantmgmt_0" in each source
        /// dictionary so every queued function knows the tenant.
        /// </summary>
        private Dictionary<string, object> tenantData;
        public Microsoft.Graph.Models.User objectToUpdate { get; set; }
        public Microsoft.Graph.Models.User targetObject { get; set; }
        public Dictionary<string, object> propertiesToBeUpdated { get; set; }
        public bool isObjectToBeAdded { get; set; }

        public UserOwnership(UserManagement OldOwner)
        {
            tenantId = OldOwner.tenantId;
            oldOwner = OldOwner;
            functionManager = new FunctionManager();
            // These lists grow together, one entry per ReplaceOwnership call, and Execute
            // pairs them by index.
            EmailBody = new List<StringBuilder>();
            NotifyByMail = new List<bool>();
            HasOwnership = new List<bool>();
            NewOwners = new List<UserManagement>();
        }

        private void triggerFunctionMangerExecute(ManagementFunctionInfo functionInfo, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate)
        {
            // Only the function name is passed on; the rest of functionInfo is not used here.
            functionManager.Execute(functionInfo.functionName, sourceData, toUpdate);
        }

        public void ReplaceOwnership(long replaceSource, string newOwner, bool notifyByMail)
        {
            // The sequence ids are captured up front for the execution message written at the end
            // of this call.
            int sequenceId = (int)ManagementTaskContext.GetCurrentContext()?.sequenceId;
            int subSequenceId = (int)ManagementTaskContext.GetCurrentContext()?.subSequenceId;         
            StringBuilder UpdateEmailBody = new StringBuilder();
            bool HasOwnershipValue = false;
            // The new owner is rebuilt on every call and stored with that call's summary, so
            // Execute mails each summary to the owner given in its own call.
            this.newOwner = new UserManagement(tenantId, newOwner);

            tenantData = new Dictionary<string, object>()
            {
                { "o365.tenant:id", tenantId }
            };

            // When both GroupOwned and OwnedTeams are requested, the OwnedTeams bit is cleared and
            // teams are not processed separately; only the GroupOwned branch runs.
            if((replaceSource & ((long)ReplaceOwnUser.GroupOwned | (long)ReplaceOwnUser.OwnedTeams)) == ((long)ReplaceOwnUser.GroupOwned | (long)ReplaceOwnUser.OwnedTeams))
            {
                replaceSource &= ~((long)ReplaceOwnUser.OwnedTeams);
            }
            // Each enabled bit position is compared with each flag as 1<<pos, so position 3
            // matches a flag whose value is 8; a mask of zero does nothing and ends up reporting
            // no ownership.
            foreach (int pos in replaceSource.GetEnabledPosition())
            {
                // Each direct report gets the new owner as manager through
                // UserManagement.AssignManager; the old owner is not removed separately.
                if ((1<<pos) == ((long)ReplaceOwnUser.DirectReports))
                {
                    List<Microsoft.Graph.Models.User> DirectReports = oldOwner.GetDirectReports();
                    if (DirectReports?.Count > 0)
                    {
                        HasOwnershipValue = true;
                        UpdateEmailBody.Append("<h3>Manager Role:</h3>");
                        UpdateEmailBody.Append("<p> You have been added as manager to the following Users: </p>");
                        ManagementFunctionInfo functionInfo = ManagementFunctionInfo.Get("UserManagement.AssignManager");
                        foreach (Microsoft.Graph.Models.User user in DirectReports)
                        {
                            Dictionary<string, object> source = new Dictionary<string, object>();
                            source.Add("tenantmgmt_0", tenantData);

                            source.Add("o365.user:id", user.Id);
                            triggerFunctionMangerExecute(functionInfo, source, new Dictionary<string, object>()
                            {
                                { "o365.user:manager", newOwner }
                            });

                            UpdateEmailBody.AppendFormat($"<ul> <li> {user.UserPrincipalName}({user.Id}) </li> </ul>");
                        }
                    }
                    // Skips the remaining flag checks, which could not match this position anyway.
                    continue;
                }
                if ((1<<pos) == ((long)ReplaceOwnUser.GroupOwned))
                {
                    List<Microsoft.Graph.Models.Group> GroupOwned = oldOwner.GetGroupOwned();
                    // A null result becomes an empty list so the groups from getGroupFromDL can
                    // still be appended.
                    if(GroupOwned == null)
                    {
                        GroupOwned = new List<Microsoft.Graph.Models.Group>();
                    }
                    GroupOwned.AddRange(oldOwner.getGroupFromDL());
                    if (GroupOwned?.Count > 0)
                    {
                        HasOwnershipValue = true;
                        UpdateEmailBody.Append("<h3>Group Owned:</h3>");
                        UpdateEmailBody.Append("<p> You have been added as Owner to the following Groups: </p>");
                        foreach (Microsoft.Graph.Models.Group group in GroupOwned)
                        {
                            Dictionary<string, object> sourceData = new Dictionary<string, object>();
                            sourceData.Add("tenantmgmt_0", tenantData);

                            sourceData.Add("o365.group:id", group.Id);
                            // Per group the new owner is added first, then the old owner removed,
                            // both against the same sourceData.
                            ManagementFunctionInfo functionInfo = ManagementFunctionInfo.Get("O365GroupManagement.AddOwner");
                            triggerFunctionMangerExecute(functionInfo, sourceData, new Dictionary<string, object>()
                            {
                                { "o365.group:ownerslist", new List<string>(){ newOwner } }
                            });

                            UpdateEmailBody.AppendFormat($"<ul> <li> {group.DisplayName}({group.Id}) </li> </ul>");
                            //remove Old Owner
                            functionInfo = ManagementFunctionInfo.Get("O365GroupManagement.RemoveOwner");
                            triggerFunctionMangerExecute(functionInfo, sourceData, new Dictionary<string, object>()
                            {
                                { "o365.group:ownerslist", new List<string>(){ oldOwner.userId } }
                            });
                        }
                    }
                }
                if ((1<<pos) == ((long)ReplaceOwnUser.OwnedTeams))
                {
                    // Teams get the same add-then-remove pair as groups, keyed by "o365.teams:id";
                    // the summary lists only the team id.
                    List<Microsoft.Graph.Models.Team> teamsOwned = oldOwner.GetOwnedTeam();
                    if (teamsOwned?.Count > 0)
                    {
                        HasOwnershipValue = true;
                        UpdateEmailBody.Append("<h3>Teams Owned:</h3>");
                        UpdateEmailBody.Append("<p> You have been added as Owner to the following Teams: </p>");
                        foreach (Microsoft.Graph.Models.Team team in teamsOwned)
                        {
                            Dictionary<string, object> source = new Dictionary<string, object>();
                            source.Add("tenantmgmt_0", tenantData);

                            source.Add("o365.teams:id", team.Id);
                            ManagementFunctionInfo functionInfo = ManagementFunctionInfo.Get("TeamManagement.AddOwner");
                            triggerFunctionMangerExecute(functionInfo, source, new Dictionary<string, object>()
                            {
                                { "o365.teams:ownerslist", new List<string>(){ newOwner } }
                            });

                            UpdateEmailBody.AppendFormat("<ul> <li> " + team.Id + " </li> </ul>");
                            //remove Old Owner
                            functionInfo = ManagementFunctionInfo.Get("TeamManagement.RemoveOwner");
                            triggerFunctionMangerExecute(functionInfo, source, new Dictionary<string, object>()
                            {
                                { "o365.teams:ownerslist", new List<string>(){ oldOwner.userId } }
                            });
                        }
                    }
                }           
                if ((1<<pos) == ((long)ReplaceOwnUser.UserManagedSite))
                {
                    string OldOwnerUpn;
                    try
                    {
                        Guid userId = Guid.Parse(oldOwner.userId);
                        OldOwnerUpn = oldOwner.Get().UserPrincipalName;
                    }
                    catch
                    {
                        OldOwnerUpn = oldOwner.userId;
                    }
                    var SpSites = SiteLevelSharePointManagement.getSiteUserOwned(OldOwnerUpn, tenantId);
                    if (SpSites?.Count > 0)
                    {
                        HasOwnershipValue = true;
                        UpdateEmailBody.Append("<h3>SharePoint Sites Owned :</h3>");
                        UpdateEmailBody.Append("<p> You have been added as owner to the following Sites: </p>");
                        foreach (var sp in SpSites)
                        {
                            // Each site row is an object array with the title at index 0 and the
                            // web URL at index 1.
                            object[] data = (object[])sp;
                            Dictionary<string, object> source = new Dictionary<string, object>();
                            source.Add("tenantmgmt_0", tenantData);

                            source.Add("o365.sposite:group.weburl", data[1]?.ToString());
                            Dictionary<string, object> update = new Dictionary<string, object>();
                            source.Add("o365.sposite:group.title", data[0]?.ToString());
                            update.Add("o365.sposite:group.members", new List<string>(){ newOwner });
                            ManagementFunctionInfo functionInfo = ManagementFunctionInfo.Get("SiteLevelGroupManagement.AddUserToSiteGroup");
                            triggerFunctionMangerExecute(functionInfo, source, update);

                            UpdateEmailBody.AppendFormat("<ul> <li> " + data[1]?.ToString() + " </li> </ul>");

                            //RemoveOldOwner
                            update["o365.sposite:group.members"] = new List<string>(){ OldOwnerUpn };
                            functionInfo = ManagementFunctionInfo.Get("SiteLevelGroupManagement.RemoveUserFromSiteGroup");
                            triggerFunctionMangerExecute(functionInfo, source, update);
                        }
                    }
                }
                if ((1<<pos) == ((long)ReplaceOwnUser.UserMailboxAccess))
                {
                    // Mailbox access runs in the reverse order: the old owner's full access is
                    // removed first, then granted to the new owner.
                    var data = ManageMailboxDelegation.GetFullAccessMailboxesForUser(oldOwner.userId, tenantId);
                    if(data?.Count > 0)
                    {
                        HasOwnershipValue = true;
                        UpdateEmailBody.Append("<h3>Full Access Permission :</h3>");
                        UpdateEmailBody.Append("<p> You have been given full access permission to the following Mailbox: </p>");
                        foreach (var mailbox in data)
                        {
                            Dictionary<string, object> source = new Dictionary<string, object>();
                            source.Add("tenantmgmt_0", tenantData);

                            source.Add("o365.mailbox:primarysmtpaddress", mailbox);
                            source.Add("o365.mailbox:recipienttypedetails", 0);
                            Dictionary<string, object> targetSource = new Dictionary<string, object>();
                            // The mailbox source is nested one level deeper, under
                            // "mailboxmanagement_0", around the tenant and mailbox keys.
                            targetSource.Add("mailboxmanagement_0", source);
                            ManagementFunctionInfo functionInfo = ManagementFunctionInfo.Get("ManageMailboxDelegation.RemoveFullAccess");
                            triggerFunctionMangerExecute(functionInfo, targetSource, new Dictionary<string, object>()
                            {
                                { "o365.mailbox:userlist", new List<string>(){ oldOwner.userId } }
                            });

                            UpdateEmailBody.AppendFormat("<ul> <li> " + mailbox.ToString() + " </li> </ul>");
                            functionInfo = ManagementFunctionInfo.Get("ManageMailboxDelegation.AddFullAccess");
                            triggerFunctionMangerExecute(functionInfo, targetSource, new Dictionary<string, object>()
                            {
                                { "o365.mailbox:userlist", new List<string>(){ newOwner } }
                            });
                        }
                    }
                }
                if ((1<<pos) == ((long)ReplaceOwnUser.DistributionGroup))
                {
                    List<Zalmevan.Office365.Exchange.PersistentObjects.Recipient> recipients = oldOwner.GetGroupFromDDl();
                    if (recipients?.Count > 0)
                    {
                        HasOwnershipValue = true;
                        UpdateEmailBody.Append("<h3>DDL Group Owned:</h3>");
                        UpdateEmailBody.Append("<p> You have been added as Owner to the following Groups: </p>");
                        foreach (Zalmevan.Office365.Exchange.PersistentObjects.Recipient recipient in recipients)
                        {
                            Dictionary<string, object> source = new Dictionary<string, object>();
                            source.Add("tenantmgmt_0", tenantData);

                            source.Add("o365.dynamicdistributiongroup:guid", recipient.Guid);
                            // One ReplaceOwnerToDDL call per dynamic distribution group sets
                            // ManagedBy to the new owner, using the lowercased key; there is no
                            // separate removal.
                            ManagementFunctionInfo functionInfo = ManagementFunctionInfo.Get("DynamicDistributionGroupManagement.ReplaceOwnerToDDL");
                            triggerFunctionMangerExecute(functionInfo, source, new Dictionary<string, object>()
                            {
                               { "O365.DynamicDistributionGroup:ManagedBy".ToLower(), newOwner}
                            });

                            UpdateEmailBody.AppendFormat("<ul> <li> " + recipient.ToString() + " </li> </ul>");
                        }
                    }
                }
            }
            // The lists are appended even when nothing was found, which keeps the indexes aligned;
            // HasOwnership then stops Execute from mailing that entry.
            EmailBody.Add(UpdateEmailBody);
            NotifyByMail.Add(notifyByMail);
            HasOwnership.Add(HasOwnershipValue);
            NewOwners.Add(this.newOwner);

            // With nothing found, only an error message is written and Action is not set, so
            // Execute runs FinalExecute only if an earlier call on this object found something.
            if (!HasOwnershipValue)
                ManagementTaskContext.GetCurrentContext()?.UpdateErrorMessage($"The User '{oldOwner.userId}' have no ownership rights on the specified resources.");
            else
            {
                Action = "ReplaceOwnership";
                ManagementTaskContext.GetCurrentContext()?.UpdateExecutionMessageForExecutedAction(sequenceId, subSequenceId, $"Attempted to replace the ownership rights of User '{oldOwner.userId}' with New Owner '{newOwner}' for the specified resource. Please see below for more details.");
            }
        }

        public Microsoft.Graph.Models.User Get()
        {
            // Always null; this function has no object of its own to read.
            return null;
        }

        public bool Execute()
        {
            try
            {
                // An unset Action falls to the default branch and returns true without running
                // FinalExecute or sending any mail.
                switch (Action)
                {
                    case "ReplaceOwnership":
                        // The result of FinalExecute is returned and gates all mails; a false
                        // result sends none.
                        bool status = functionManager.FinalExecute(false);
                        // The signature uses the display name of the technician in the current
                        // delegation context, in upper case.
                        long techId = DelegationContext.GetCurrentContext().userId;
                        Account tech = AccountManager.GetTechnicianById(techId);
                        for (int i = 0; i < NotifyByMail.Count; i++)
                        {
                            // Index i pairs the found flag, notify flag, new owner and summary
                            // from the i-th ReplaceOwnership call.
                            if (status && HasOwnership[i] && NotifyByMail[i])
                            {
                                Microsoft.Graph.Models.User user = NewOwners[i].Get();
                                string body = "<html><body><p>Hello " + user.DisplayName + ",</p>" +
                                    "  <p>We are pleased to inform you that you have been assigned new roles within our organization:</p>";
                                // The signature is appended to the stored summary itself, which is
                                // then wrapped in a paragraph after the greeting.
                                EmailBody[i].Append($"<p> Best regards, </p> {tech.displayName.ToUpper()}");                                
                                body += "<p> " + EmailBody[i].ToString() + " </p>";

                                // Mail goes only to the new owner's UPN, taken from a fresh Get of
                                // that user.
                                MailOperations.SendMail(MailType.SDP, new List<string>() { user.UserPrincipalName }, null, null, "Your New Roles in Our Organization", body.ToString(), null, null);
                            }
                        }
                        return status;
                    default:
                        break;
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception, including a failed lookup or mail send, returns false without a
                // message.
                return false;
            }
        }
    }
}
