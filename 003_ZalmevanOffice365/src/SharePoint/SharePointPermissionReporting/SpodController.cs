/*
 * Exposes a localhost-only, super-admin-only GET endpoint that resyncs SharePoint or OneDrive
 * monitoring entities for a tenant. When both site and web are "*", it starts a background full
 * resync for that entity type. The full run clears the tenant's rule-table data, then resyncs
 * every stored entity with CostingStatus 1 in that tenant's scope. A static dictionary keyed by
 * entity type refuses a second full run while one is marked active. Any other site/web pair
 * resyncs a single cached entity in the background. Either way, the returned string only reports
 * that the work was started.
 */
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zalmevan.Office365.SharePoint.SharePointPermissionReporting
{
    [Route("api/test")]
    [ApiController]
    public class SpodController : ControllerBase
    {
        /// <summary>
        /// Shared by all requests. An entry exists and is true while a full run for that entity
        /// type string is active, and the background task removes it when it finishes or throws.
        /// </summary>
        public static Dictionary<string, bool> resyncFullStatus = new Dictionary<string, bool>();

        [AcceptVerbs("GET")]
        [Route("ResyncEntity")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public string runShraepointActivityAuditLog(int tenantId, string siteId, string webId, string entityType)
        {
            try
            {
                Type entityPersistent = null;
                // The comparison is exact: any other value, including a differently cased one,
                // resolves to OneDriveEntity but is still used as its own key in resyncFullStatus.
                if (entityType == "SharePoint")
                {
                    entityPersistent = typeof(SharepointEntity);
                }
                else
                {
                    entityPersistent = typeof(OneDriveEntity);
                }

                // Both must be "*" for a full run. A single "*" takes the per-entity path, with
                // "*" inside the cache key.
                if(siteId == "*" && webId == "*")
                {
                    if(resyncFullStatus.ContainsKey(entityType) && resyncFullStatus[entityType])
                    {
                        return $"full Sync already running for {entityType} entity";
                    }
                    resyncFullStatus[entityType] = true;
                    // Runs in the background. The success string is returned at once, and
                    // exceptions thrown inside the task are not seen by the catch below.
                    Task.Run(() =>
                    {
                        try
                        {
                            MonitoringEntityConfig entityConfig = MonitoringEntityConfig.Get(entityPersistent);

                            List<string> repoterRulePersistentTypes = new List<string>();
                            foreach (String str in entityConfig.relatedPersistentModelsForFilter)
                            {
                                // Entries such as "A,B" contribute only "A", the part before the
                                // first comma. Entries without a comma are kept whole.
                                if (str.Contains(','))
                                {
                                    repoterRulePersistentTypes.Add( str.Split(',')[0]);
                                }
                                else
                                {
                                    repoterRulePersistentTypes.Add(str);
                                }
                            }

                            // Existing rule data for the tenant is cleared before any entity is
                            // resynced, so the loop below rebuilds it.
                            Office365PuRuleUtil.removeDataFromPuRuleTables(tenantId, default, default, repoterRulePersistentTypes, null,false,null,entityPersistent);

                            // Selects only rows whose CostingStatus equals 1 and whose ScopeId
                            // equals the requested tenant.
                            Conjunction cn1 = new Conjunction();
                            cn1.Add(NHibernate.Criterion.Restrictions.Eq("CostingStatus", 1));
                            cn1.Add(NHibernate.Criterion.Restrictions.Eq("ScopeId", tenantId));
                            var dbItems = DBService.FetchDatabaseItemsForType(entityPersistent, cn1);

                            foreach (var rec in dbItems)
                            {
                                ResyncEntityParam resync = new ResyncEntityParam((Zalmevan.ProductCore.Entity.Costing.ICostableEntity) rec, DateTime.Now, entityPersistent);
                                // true marks this as part of a full resync. The single-entity path
                                // passes false.
                                Office365PuRuleUtil.resyncForSharepointAndOnedriveEntity(resync, true);
                            }
                        }
                        finally
                        {
                            lock (resyncFullStatus)
                            {
                                resyncFullStatus.Remove(entityType);
                            }
                        }
                    });
                    return "resync success Entity : " + tenantId + "_" + siteId + "_" + webId;
                }
                else
                {
                    // Looks up the cached entity by a key joined with underscores, e.g. tenant 5,
                    // site "abc" and web "def" give "5_abc_def".
                    var sharepointEntity = (Zalmevan.ProductCore.Entity.Costing.ICostableEntity)TableCache.GetForType(entityPersistent, $"{tenantId}_{siteId}_{webId}");

                    var resync = new ResyncEntityParam(sharepointEntity, DateTime.Now, entityPersistent);
                    Task.Run(() => Office365PuRuleUtil.resyncForSharepointAndOnedriveEntity(resync, false));
                    return "resync success Entity : " + tenantId + "_" + siteId + "_" + webId;
                }
            }
            catch (Exception ex)
            {
                // Errors raised before a task is started end up here and fall through to the
                // failure string below.
                Common.Utils.Log.Error("resync failed for entity " + ex.ToJsonString() );
            }
            return "resync failed Entity : " + tenantId + "_" + siteId + "_" + webId;

        }
    }
}
