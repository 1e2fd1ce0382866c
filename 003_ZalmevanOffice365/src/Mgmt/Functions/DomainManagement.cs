/*
 * Wraps Microsoft Graph domain calls for one tenant. It can read a single domain, or list all
 * domains filtered by verification state, and it stages property changes on a local Domain that
 * Execute sends as one PATCH. Every constructor goes through Initialize, which opens the Graph
 * client and creates the staging object. UpdateDomainProperties records a sequence id and change
 * info in the current task context for each call. Execute checks management mode against those ids
 * and then reports success or the error to them.
 */
using Zalmevan.Office365.Util;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph.Models;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Nito.AsyncEx;

namespace Zalmevan.Office365.Mgmt.Functions
{
    public class DomainManagement : IManagementFunction<Domain>
    {
        public int tenantId;

        public string domainId;

        public GraphServiceClient graphClient;

        /// <summary>
        /// Collects one sequence id per UpdateDomainProperties call, so Execute reports its single
        /// outcome against every staged change.
        /// </summary>
        private List<string> sequenceIds;

        //Properties
        public Domain objectToUpdate { get; set; }

        public Domain targetObject { get; set; }

        public bool isObjectToBeAdded { get; set; }

        public Dictionary<string, object> requiredParam { get; set; }

        public Dictionary<string, object> propertiesToBeUpdated { get; set; }

        public DomainManagement(int tenantId) 
        {
            Initialize(tenantId);
        }

        public DomainManagement(int tenantId, string domainName)
        {
            Initialize(tenantId, domainName);
        }

        public DomainManagement(TenantMgmt tenantInfo)
        {
            Initialize(tenantInfo.tenantId);
        }

        public DomainManagement(TenantMgmt tenantInfo, string domainName)
        {
            Initialize(tenantInfo.tenantId, domainName);
        }

        /// <summary>
        /// Shared by all constructors; without a domain name domainId stays null, which is enough
        /// for the list methods but not for single-domain reads or Execute.
        /// </summary>
        private void Initialize(int tenantId, string? domainName = null)
        {
            this.tenantId = tenantId;

            domainId = domainName;

            objectToUpdate = new Domain();

            propertiesToBeUpdated = new Dictionary<string, object>();

            graphClient = MicrosoftGraphUtil.ConnectDirectory(tenantId);

            sequenceIds = new List<string>();
        }

        public Domain Get()
        {
            return this.GetDomain();
        }
        public Domain GetDomain()
        {
            // AsyncContext.Run blocks the caller until the Graph request completes and returns its
            // result synchronously.
            var domains = AsyncContext.Run(async () => await graphClient.Domains[domainId].GetAsync());

            return domains;
        }

        /// <summary>
        /// Any failure is logged and turned into null rather than rethrown; the filtered lists
        /// below turn that null into an empty list.
        /// </summary>
        public List<Domain> GetAllDomains()
        {
            try
            {
                var domains = AsyncContext.Run(async () => await graphClient.Domains.GetAsync());

                return domains?.Value?.ToList();
            }catch(Exception ex)
            {
                Log.Error(ex.Message);

                return null;
            }
        }

        public List<Domain> GetAllVerifiedDomains()
        {
            var domains = this.GetAllDomains();

            var verifiedDomains = new List<Domain>();

            if(domains != null)
                verifiedDomains = domains.Where(domains => domains.IsVerified == true).ToList();

            return verifiedDomains;
        }

        public List<Domain> GetAllUnverifiedDomains()
        {
            var domains = this.GetAllDomains();

            var unverifiedDomains = new List<Domain>();

            if (domains != null)
                unverifiedDomains = domains.Where(domains => domains.IsVerified == false).ToList();

            return unverifiedDomains;
        }

        /// <summary>
        /// Each key is mapped to a Domain property name. Null values are not written to
        /// objectToUpdate but are still recorded in propertiesToBeUpdated and the change info.
        /// Repeated calls accumulate, and a later value for the same property overwrites the
        /// earlier one.
        /// </summary>
        public void UpdateDomainProperties(Dictionary<string, object> toUpdate)
        {
            GeneralHelpers.AddSequenceId(sequenceIds);

            var properties = PropertyDescriptorCollectionCache.Get(typeof(Domain));

            foreach (var updateAttribute in toUpdate)
            {
                string propertyName = ManagementObjectManager.GetPropertyName<Domain>(updateAttribute.Key)!;

                if (updateAttribute.Value != null)
                    properties[propertyName].SetValue(objectToUpdate, updateAttribute.Value);

                propertiesToBeUpdated[propertyName] = updateAttribute.Value;

                ManagementTaskContext.GetCurrentContext()?.AddChangeInfo<Domain>(this, updateAttribute.Key, propertyName, updateAttribute.Value!);
            }
        }

        public void SetPasswordToNeverExpire()
        {
            var domainToUpdate = new Dictionary<string, object>();
            // The key is lowercased like the other setting keys, and int.MaxValue is passed as the
            // validity period in days.
            domainToUpdate["O365.Domain:PasswordValidityPeriodInDays".ToLower()] = int.MaxValue;
            UpdateDomainProperties(domainToUpdate);
        }

        public bool Execute()
        {
            try
            {
                // When management mode is off for the collected ids, no Graph call is made and the
                // staged changes are left as they are.
                if (!Mgmt.Utils.GeneralHelpers.IsManagementModeEnabled(this.tenantId, sequenceIds))
                    return false;
                // All staged properties go out together in this one PATCH to the domain named by
                // domainId.
                var domains = AsyncContext.Run(async () => await graphClient.Domains[domainId].PatchAsync(objectToUpdate));
                  
                ManagementTaskContext.GetCurrentContext().UpdateSuccess(sequenceIds);

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including a Graph error, is recorded against all collected
                // sequence ids, and the method returns false.
                Mgmt.Utils.GeneralHelpers.UpdateExectutionError(ex, sequenceIds);
                return false;
            }
        }
    }
}
