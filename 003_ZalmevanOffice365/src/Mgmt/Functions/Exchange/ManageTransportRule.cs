/*
 * Collects Exchange transport-rule cmdlets and their parameters for one tenant, then runs them
 * together. A constructor calls Initialize, which opens an ExchangeClient and seeds parameters
 * shared by every cmdlet. The create, modify, enable, disable and remove methods each record a
 * cmdlet name in cmdletprop and link it to sequence ids through GeneralHelpers. The create and
 * modify paths also copy conditions and actions onto objectToUpdate. Execute then runs every
 * recorded cmdlet with the shared parameters merged in, reports each outcome, and disposes the
 * client, so all recording calls must come before it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Zalmevan.Office365.Exchange;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System.Runtime.Versioning;
using System.Collections.ObjectModel;
using System.Management.Automation;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.Office365.Operations.Outlook;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;

namespace Zalmevan.Office365.Mgmt.Functions.Exchange
{
    public class ManageTransportRule : IManagementFunction<ManagementObjects.TransportRule>
    {
        public ManagementObjects.TransportRule objectToUpdate { get; set; }

        public ManagementObjects.TransportRule targetObject { get; set; }

        /// <summary>
        /// Created in Initialize and disposed only at the end of Execute.
        /// </summary>
        public ExchangeClient exchClient;

        public int tenantId;

        /// <summary>
        /// Set only by the constructors that take an identity; Get sends it as Identity.
        /// </summary>
        public string transportRuleIdentity;

        public Dictionary<string, object> propertiesToBeUpdated { get; set; }

        public bool isObjectToBeAdded { get; set; }

        /// <summary>
        /// Parameters merged into every cmdlet at Execute time: always ErrorAction, plus Identity
        /// when an identity was given.
        /// </summary>
        public Dictionary<string, object> requiredParam { get; set; }

        /// <summary>
        /// Keyed by cmdlet name; each value holds that cmdlet's own parameters, filled through
        /// GeneralHelpers.AddRequiredParams.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> cmdletprop { get; set; }
        /// <summary>
        /// Holds the name of the most recently recorded cmdlet.
        /// </summary>
        public string cmdlet = null;

        /// <summary>
        /// Maps each cmdlet name to its sequence ids; Execute uses them for the management-mode
        /// check and for reporting success or errors.
        /// </summary>
        private Dictionary<string, List<string>> cmdletSequenceIdLink;

        /// <summary>
        /// To be used when creating transport rule
        /// </summary>
        /// <param name="tenantId"></param>
        public ManageTransportRule(int tenantId)
        {
            Initialize(tenantId);
        }

        /// <summary>
        /// For modifying/removing/enabling/disabling transport rules
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="transportRuleIdentity"></param>
        public ManageTransportRule(int tenantId, string transportRuleIdentity)
        {
            Initialize(tenantId, transportRuleIdentity);
        }

        public ManageTransportRule(TenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId);
        }
        public ManageTransportRule(TenantMgmt tenantInfo, string transportRuleIdentity)
        {
            Initialize(tenantInfo.tenantId, transportRuleIdentity);
        }

        public void Initialize(int tenantId, string transportRuleIdentity = null)
        {
            this.tenantId = tenantId;
            exchClient = new ExchangeClient(tenantId, ExchangeClientType.Default, false, false);
            objectToUpdate = new ManagementObjects.TransportRule();

            propertiesToBeUpdated = new Dictionary<string, object>();
            requiredParam = new Dictionary<string, object>();

            // Identity is added only when given, so the creation path sends no Identity.
            if (transportRuleIdentity != null) { this.transportRuleIdentity = transportRuleIdentity; requiredParam.Add("Identity", transportRuleIdentity); }

            // In PowerShell, Stop turns non-terminating cmdlet errors into terminating ones, so a
            // failing cmdlet raises an error.
            requiredParam.Add("ErrorAction", "Stop");

            cmdletSequenceIdLink = new Dictionary<string, List<string>>();
            cmdletprop = new Dictionary<string, Dictionary<string, object>>();
        }

        public void CreateTransportRule(Dictionary<string, object> conditions, Dictionary<string, object> actions, string name)
        {
            isObjectToBeAdded = true;
            cmdlet = "New-TransportRule";
            TransportRule(cmdlet, conditions, actions, name);
        }

        public void ModifyTransportRule(Dictionary<string, object> conditions, Dictionary<string, object> actions, string name = null)
        {
            cmdlet = "Set-TransportRule";
            TransportRule(cmdlet, conditions, actions, name);
        }

        /// <summary>
        /// Conditions and actions are handled the same way: each key is mapped to a TransportRule
        /// property name, the value is set on objectToUpdate, and the same value is recorded as a
        /// cmdlet parameter under that name. Every key must map to an existing property, because
        /// props[prop] is null otherwise and SetValue throws.
        /// </summary>
        private void TransportRule(string cmdlet, Dictionary<string, object> conditions, Dictionary<string, object> actions, string name = null)
        {
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            PropertyDescriptorCollection props = PropertyDescriptorCollectionCache.Get(typeof(ManagementObjects.TransportRule));

            // ModifyTransportRule passes a null name by default, so Set-TransportRule then gets no
            // Name parameter.
            if (name != null) GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, "Name", name);

            foreach (KeyValuePair<string, object> condition in conditions)
            {
                var prop = ManagementObjectManager.GetPropertyName<ManagementObjects.TransportRule>(condition.Key);
                props[prop].SetValue(objectToUpdate, condition.Value);
                GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, prop, condition.Value);
            }

            foreach (KeyValuePair<string, object> action in actions)
            {
                var prop = ManagementObjectManager.GetPropertyName<ManagementObjects.TransportRule>(action.Key);
                props[prop].SetValue(objectToUpdate, action.Value);
                GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, prop, action.Value);
            }
        }

        public void DisableTransportRule()
        {
            cmdlet = "Disable-TransportRule";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            // Passes a null name and value; Identity and ErrorAction are added from requiredParam
            // at Execute time.
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, null, null);
        }

        public void EnableTransportRule()
        {
            cmdlet = "Enable-TransportRule";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, null, null);
        }

        public void RemoveTransportRule()
        {
            cmdlet = "Remove-TransportRule";
            GeneralHelpers.FormActionSequenceIdLink(cmdlet, cmdletSequenceIdLink);
            GeneralHelpers.AddRequiredParams(cmdletprop, cmdlet, null, null);
        }

        public ManagementObjects.TransportRule Get()
        {
            // This local dictionary hides the requiredParam property, so Get sends only Identity
            // and not ErrorAction.
            Dictionary<string, object> requiredParam = new Dictionary<string, object>();
            requiredParam.Add("Identity", transportRuleIdentity);
            Collection<PSObject> result = exchClient.Execute("Get-TransportRule", requiredParam);
            // An empty result makes result[0] throw; only the first returned rule is converted.
            var item = result[0].PsObjectToCSObject<ManagementObjects.TransportRule>(true);
            return item;
        }

        public bool Execute()
        {
            bool success = true;
            foreach(var item in cmdletprop.Keys)
            {
                // A cmdlet whose sequence ids are not in management mode is skipped and marks the
                // run as failed, while the remaining cmdlets still run.
                if(cmdletSequenceIdLink.ContainsKey(item) && !Mgmt.Utils.GeneralHelpers.IsManagementModeEnabled(tenantId, cmdletSequenceIdLink[item]))
                {
                    success = false;
                    continue;
                }

                // Merges the shared parameters into this cmdlet's own, so each run carries
                // ErrorAction and, when set, Identity.
                cmdletprop[item].Add(requiredParam);
                try
                {
                    exchClient.Execute(item, cmdletprop[item]);
                    // With no current task context, the null-conditional skips the success update.
                    ManagementTaskContext.GetCurrentContext()?.UpdateSuccess(cmdletSequenceIdLink[item]);
                }
                catch (OutlookClientException oce)
                {
                    success = false;
                    Mgmt.Utils.GeneralHelpers.UpdateExectutionError(oce, cmdletSequenceIdLink[item], "restApi");
                }
                catch (Exception e)
                {
                    success = false;
                    Mgmt.Utils.GeneralHelpers.UpdateExectutionError(e, cmdletSequenceIdLink[item], "powershell");
                }
                    
            }
            // Runs after the loop, because each cmdlet's exceptions are caught inside it.
            exchClient.Dispose();
            // True only when no cmdlet was skipped or failed; with nothing recorded, the loop is
            // empty and true is returned.
            return success;
        }
    }
}
