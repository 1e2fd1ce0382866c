/*
 * Serves tenant setup checks under ActiveDirectory/serviceAccounts: whether a tenant has computers
 * before audit policies are applied, whether domains carry the NormalUser flag, which domain
 * controllers a tenant has, and whether this host can reach its own domain when no tenant exists
 * yet. Several endpoints take tenant ids as a comma-separated string in which "0" means all
 * records. Most handlers turn exceptions into false, null or a message string instead of an HTTP
 * error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ActiveDirectory.ADEntities;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.Operations.Activity.Configurations;
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Criterion;

namespace Zalmevan.ActiveDirectory.Controllers
{
    [Route(nameof(ActiveDirectory) + "/" + "serviceAccounts")]
    public class ADServiceAccountController : ControllerBase
    {
        /// <summary>
        /// Returns false without touching audit settings when no computers are stored for the
        /// scope; otherwise it runs the advanced audit policy step and then the object-level audit
        /// step, and any exception from either is logged and reported as false.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("create")]
        public bool Create(int tenantId)
        {
            try
            {

                var totalDomains = DBService.GetSession().CreateCriteria<ADComputersEntity>()
                    .Add(Restrictions.Eq("ScopeId", tenantId))
                    .List<ADComputersEntity>().ToList();

                if (totalDomains.Count == 0)
                {
                    return false;
                }

                ADAuditPreConfiguration.ConfigureAdvAuditPolicies1(tenantId);
                ADAuditPreConfiguration.ConfigureObjectLevelAudit1(tenantId);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        [AcceptVerbs("GET", "POST")]
        [Route("normalUser/status")]
        public object GetNormalUser(string tenantId)
        {
            return isNormalUserStatus(tenantId);
        }
        
        /// <summary>
        /// With "0" it is true if any domain has NormalUser; with several ids, such as "3,5", it is
        /// true only if every listed domain has it; with a single id it returns that domain's flag.
        /// Any exception, including a failed lookup, gives false.
        /// </summary>
        public static bool isNormalUserStatus(string tenantId)
        {
            try
            {
                // Splitting comes before the "0" test; "0" yields one element, so the branch order
                // decides which path runs.
                string[] tenantIds = tenantId.Split(',');
                if (tenantId == "0")
                {
                    List<Zalmevan.ActiveDirectory.AD.PersistentObject.ADDomains> domains = DBService.FetchDatabaseItems<Zalmevan.ActiveDirectory.AD.PersistentObject.ADDomains>().ToList();
                    foreach(Zalmevan.ActiveDirectory.AD.PersistentObject.ADDomains domain in domains)
                    {
                        if(domain.NormalUser)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                else
                {
                    if (tenantIds.Count() > 1)
                    {
                        foreach (string id in tenantIds)
                        {
                            Zalmevan.ActiveDirectory.AD.PersistentObject.ADDomains domain = TableCache.Get<Zalmevan.ActiveDirectory.AD.PersistentObject.ADDomains>(id).DeepCopy();
                            // Returns as soon as one domain lacks the flag, so later ids are never
                            // looked up.
                            if (!domain.NormalUser)
                                return false;
                        }
                        return true;
                    }
                    // Single id, looked up as one key; a miss throws and so returns false.
                    Zalmevan.ActiveDirectory.AD.PersistentObject.ADDomains adDomains = TableCache.Get<Zalmevan.ActiveDirectory.AD.PersistentObject.ADDomains>((tenantId.ToString())).DeepCopy();
                    if (adDomains.NormalUser)
                    {
                        return true;
                    }
                    return false;
                }


            }
            catch (Exception e)
            {
                return false;
            }

        }

        /// <summary>
        /// Only changes ConfigureAudit while it is false, so once it is true no call here sets it
        /// back; the cache is reinitialized after the database update so later Get calls see the
        /// new value, and true is returned in every case.
        /// </summary>
        public static bool update(int tenantId,bool status)
        {
            var Domain = ScopeInfoCache<AdTenantInfo>.Get(tenantId);
            if(!Domain.ConfigureAudit)
            {
                Domain.ConfigureAudit = status;
                DBService.Update(Domain);
                ScopeInfoCache<AdTenantInfo>.Initialize();
            }
            return true;
        }


        /// <summary>
        /// Returns false both when the check passes and for the computer entity type, and a message
        /// string when no computers are found or an error occurs, so callers must tell false apart
        /// from a string.
        /// </summary>
        [AcceptVerbs("GET", "POST")]
        [Route("AuditCategory/status")]
        public object AuditCatogoryCheck(string tenantId, string persistantModel)
        {
            try
            {
                //skip Check In for computer sync.
                if (persistantModel == "Zalmevan.ActiveDirectory.ADEntities.ADComputersEntity")
                {
                    return false;
                }
                List<ADComputersEntity> count = new List<ADComputersEntity>();
                string[] tenantIds = tenantId.Split(',');
                if (tenantId == "0")
                {
                    count = DBService.FetchDatabaseItems<ADComputersEntity>().ToList();
                }
                else
                {
                    if (tenantIds.Count() > 1)
                    {
                        // For "2,7" it queries ScopeId 2 and then 7 and joins the rows; a
                        // non-numeric id makes int.Parse throw, which ends in the error message
                        // below.
                        foreach (string id in tenantIds)
                        {
                            List<ADComputersEntity> rowCount = DBService.GetSession().CreateCriteria<ADComputersEntity>()
                            .Add(Restrictions.Eq("ScopeId", int.Parse(id)))
                            .List<ADComputersEntity>().ToList();
                            count.AddRange(rowCount);
                        }
                    }
                    else
                    {
                        count = DBService.GetSession().CreateCriteria<ADComputersEntity>() //fetch data from computer register
                    .Add(Restrictions.Eq("ScopeId", int.Parse(tenantId)))
                    .List<ADComputersEntity>().ToList();
                    }
                }


                if (count.Count() == 0)
                {
                    return "Please add computers in your domain to start audit data collection.";
                }


                return false;

            }
            catch (Exception e)
            {
                Log.Exception(e,"Exception occurred while checking AuditCategory Enabled settings");
                return "Exception occurred while checking AuditCategory Enabled settings.";

            }
        }
        

        /// <summary>
        /// Maps the DNS host name of each domain controller of the tenant to whether it equals the
        /// domain's dcName; repeated host names overwrite one another, and null is returned after
        /// any exception.
        /// </summary>
        [AcceptVerbs("GET", "POST")]
        [Route("dcList")]
        public object DCList(int tenantId)
        {
            try
            {
                var dcDict = new Dictionary<string, object>();
                var domain = TableCache.Get<AD.PersistentObject.ADDomains>(tenantId.ToString()).DeepCopy();
                var dcInfo =
                    DBService.GetSession().CreateCriteria<AD.PersistentObject.ADComputers>().Add(
                            Restrictions.And(Restrictions.Eq(ADCommonFunctions.TenantID, tenantId),
                                Restrictions.Eq("MachineTypeId", (int)Operations.Activity.Schema.MachineType.DomainController))
                        )
                        .List<AD.PersistentObject.ADComputers>();
                foreach(AD.PersistentObject.ADComputers dc in dcInfo)
                {
                    if(domain.dcName == dc.DnsHostName)
                    {
                        dcDict[dc.DnsHostName] = true;
                    }
                    else
                    {
                        dcDict[dc.DnsHostName] = false;
                    }
                }
                return dcDict;


            }
            catch (Exception e)
            {
                Log.Exception(e,"The DC not available ");
            }

            return null;
        }
        /// <summary>
        /// Returns false as soon as any AdTenantInfo exists, so the domain probe runs only before
        /// the first tenant is set up.
        /// </summary>
        [AcceptVerbs("GET", "POST")]
        [Route("domain/check")]
        public object domainCheck()
        {
            try
            {
                List<AdTenantInfo>  adTenantInfos = DBService.FetchDatabaseItems<AdTenantInfo>().ToList();
                if(adTenantInfos.Count() != 0)
                {
                    return false;
                }
                System.Net.NetworkInformation.IPGlobalProperties properties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                string result = string.Format(properties.DomainName);
                // DomainName is empty when the host reports no domain, which ends in false.
                if (result != "")
                {
                    try
                    {
                        using (System.DirectoryServices.DirectoryEntry rootDSE = ADCommonFunctions.GetRootDse(ADCommonFunctions.MergeLDAPString(result + "/RootDSE", null)))
                        {
                            // Reading Guid forces the DirectoryEntry to bind, so an unreachable
                            // domain throws here and is reported as false.
                            string test = rootDSE.Guid.ToString();
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        return false;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
