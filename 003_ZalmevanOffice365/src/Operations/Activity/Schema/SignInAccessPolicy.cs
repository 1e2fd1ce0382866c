/*
 * Records how one conditional access policy applied to one sign-in, keyed by tenant, sign-in id
 * and policy id. setAttributes fills an instance and returns it for chaining, and Equals and
 * GetHashCode use the same three keys.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common;
using Microsoft.Graph;
using Newtonsoft.Json;
using Quartz;
using Zalmevan.Configurations;
using Microsoft.Online.SharePoint.TenantAdministration;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SignInAccessPolicy
    {
        public virtual int tenantId { get; set; }
        public virtual string id { get; set; }
        public virtual string policyId { get; set; }
        public virtual Guid? policyGuid { get; set; }


        public virtual string policyName { get; set; }
        public virtual int conditionalAccessPolicyResultStatus { get; set; }
        public virtual long conditionsSatisfied { get; set; }
        public virtual int blockedSignIn { get; set; }
        public virtual int failedToAccessRequirement { get; set; }
        public override bool Equals(object obj)
        {
            SignInAccessPolicy res = (SignInAccessPolicy)obj;
            // String ids compare by ordinal value. A null argument gives false, while an argument
            // of another type makes the cast throw.
            if(res?.tenantId == tenantId && res?.id == id && res?.policyId == policyId) return true;
               
            return false;
        }

        public override int GetHashCode()
        {
            return string.Join("|", new List<object> { tenantId, id, policyId }).GetHashCode();
        }
        public virtual SignInAccessPolicy setAttributes(int TenantId, string Id, string accessPolicyId, string accessPolicyName, int result, long successfulConditionsSatisfied)
        {
            tenantId = TenantId;
            id = Id;
            policyId = accessPolicyId;
            // The literal SecurityDefaults leaves policyGuid null. Any other id must parse as a
            // Guid, or the constructor throws and the fields after this point stay unset.
            if (accessPolicyId != "SecurityDefaults")
                policyGuid = new Guid(accessPolicyId);
            policyName = accessPolicyName;
            conditionalAccessPolicyResultStatus = result;
            conditionsSatisfied = successfulConditionsSatisfied;
            // A result of 0 sets blockedSignIn to 1, and a result of 2 sets
            // failedToAccessRequirement to 1. Any other result leaves both as they were, which is
            // 0 on a new instance.
            if(result == 0)blockedSignIn = 1;
            else if(result == 2) failedToAccessRequirement = 1;
            return this;
        }
    }
}
