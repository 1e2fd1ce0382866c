/*
 * Converts one Exchange mailbox of a tenant into a shared mailbox as a management action. Start
 * takes the tenant and mailbox id from its parameter dictionary and opens an ExchangeClient. It
 * runs Get-Mailbox, logs the first match, and then runs Set-Mailbox with Type set to Shared. A
 * missing mailbox or an uninitialized client gives a failed response with a message. Revert, Pause
 * and Resume do nothing.
 */
using Zalmevan.ProductCore.Essentials.Mgmt.Action;

using System.Linq;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System.Collections.Generic;
using System.ComponentModel;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.Common.Utils;
using System.Management.Automation;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.Mgmt.Actions.Mailbox
{
    public class ConvertToSharedMailbox : IManagementAction
    {
        public ActionExecutionResponse Start(Dictionary<string, object> paramInfo)
        {
            // TenantId must hold a boxed int and MailboxId a string; a missing key or another type
            // throws here instead of giving a failed response.
            int tenantId = (int)paramInfo["TenantId"];
            string mailboxId = (string)paramInfo["MailboxId"];

            // The using block disposes the client on every return path below.
            using (ExchangeClient client = new ExchangeClient(tenantId, ExchangeClientType.Default, false, false))
            {
                if (client.IsInitialized)
                {
                    var requiredParam = new Dictionary<string, object>()
                    {
                        {"Identity",mailboxId}
                    };

                    var mailboxesFromServer = client.Execute("Get-Mailbox", requiredParam);
                    // A null or empty result stops before Set-Mailbox is ever sent.
                    if(mailboxesFromServer == null || !mailboxesFromServer.Any())
                    {
                        Log.Info("$Mailbox Not Found");
                        return new ActionExecutionResponse(false, "Mailbox not found");
                    }

                    PropertyDescriptorCollection props =
                        PropertyDescriptorCollectionCache.Get(typeof(Exchange.PersistentObjects.Mailbox));

                    // Only the first match is parsed; the parsed mailbox and its
                    // RecipientTypeDetails are only logged and do not decide whether the
                    // conversion runs.
                    var mailboxFromServer = PowerShellDataParser.
                        ProcessObject<Exchange.PersistentObjects.Mailbox>(props, mailboxesFromServer[0], true);

                    Log.Info(mailboxFromServer.ToJsonString() ?? "");

                    var modifiedAllowConversation = mailboxFromServer.RecipientTypeDetails;
                    Log.Info(modifiedAllowConversation.ToString());

                    // A new dictionary replaces the lookup parameters, keeping Identity and adding
                    // Type.
                    requiredParam = new Dictionary<string, object>()
                        {
                            {"Identity",mailboxId},
                            {"Type","Shared" }
                    };

                    mailboxesFromServer = client.Execute("Set-Mailbox", requiredParam);
                    Log.Info(mailboxesFromServer.ToJsonString());

                    // The Set-Mailbox output is logged but not inspected, so reaching this line
                    // counts as success.
                    return ActionExecutionResponse.Success;
                }
                else
                {
                    return new ActionExecutionResponse(false, "Unable to contact Microsoft 365 service.");
                }
            }
        }

        public void Revert()
        {
        }

        public void Pause()
        {
        }

        public void Resume()
        {
        }
    }
}
